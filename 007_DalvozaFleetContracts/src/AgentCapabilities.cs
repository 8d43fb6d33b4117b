namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Structured view of a single capability of an agent.
/// </summary>
public sealed record AgentCapabilityView
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public CapabilityAccessLevel AccessLevel { get; init; }
    public bool Enabled { get; init; }
    public DateTimeOffset LastEvaluatedUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array so readers can enumerate without a null check when the value is
    /// omitted.
    /// </summary>
    public IReadOnlyList<string> SupportedOperations { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Structured per-agent capability view.
/// </summary>
public sealed record AgentCapabilitiesView
{
    public required Guid AgentId { get; init; }
    public required string DeviceName { get; init; }
    public AgentStatus Status { get; init; }
    public AgentLiveness Liveness { get; init; }
    public DeviceTrustLevel TrustLevel { get; init; }
    /// <summary>
    /// Null is allowed here, unlike the non-nullable timestamps, which default to the minimum
    /// DateTimeOffset.
    /// </summary>
    public DateTimeOffset? LastRegistrationUtc { get; init; }
    /// <summary>
    /// Agent-level approved operations are held separately from each capability's
    /// SupportedOperations; nothing here keeps the two lists consistent.
    /// </summary>
    public IReadOnlyList<string> ApprovedOperations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AgentCapabilityView> Capabilities { get; init; } = Array.Empty<AgentCapabilityView>();
}

/// <summary>
/// Page-level discovery result. Total is the full matching population;
/// the page may be truncated.
/// </summary>
public sealed record FleetCapabilityDiscoveryResult
{
    public required Guid TenantId { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Counts every matching agent, so it can exceed Agents.Count when IsTruncated is true.
    /// </summary>
    public int TotalMatchingAgents { get; init; }
    public bool IsTruncated { get; init; }
    public IReadOnlyList<string> ApprovedOperationCatalog { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AgentCapabilitiesView> Agents { get; init; } = Array.Empty<AgentCapabilitiesView>();
}
