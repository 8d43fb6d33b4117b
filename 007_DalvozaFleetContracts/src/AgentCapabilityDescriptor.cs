namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Declares an agent capability without exposing implementation-specific providers.
/// </summary>
public sealed record AgentCapabilityDescriptor
{
    /// <summary>
    /// Gets capability name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets capability version.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Gets requested capability access level.
    /// </summary>
    public CapabilityAccessLevel AccessLevel { get; init; } = CapabilityAccessLevel.ReadOnly;

    /// <summary>
    /// Gets a value indicating whether this capability is enabled on the agent.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Gets UTC timestamp when the capability was last evaluated.
    /// </summary>
    public DateTimeOffset LastEvaluatedUtc { get; init; }

    /// <summary>
    /// Gets supported operation names for typed operation envelopes.
    /// </summary>
    public IReadOnlyList<string> SupportedOperations { get; init; } = Array.Empty<string>();
}
