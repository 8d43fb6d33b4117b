namespace Dalvoza.Fleet.Contracts;

/// <summary>Desired-state source of truth pushed to a remote agent. Agent-defined setting keys are booleans.</summary>
public sealed record AgentClientConfiguration
{
    /// <summary>
    /// Revision identifies which desired state the agent was given; it must be set, since it has no
    /// default.
    /// </summary>
    public required string Revision { get; init; }
    public IReadOnlyDictionary<string, bool> Settings { get; init; } = new Dictionary<string, bool>();
    public IReadOnlyList<WatchEntry> WatchEntries { get; init; } = Array.Empty<WatchEntry>();
}
