namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Agent-to-control heartbeat request.
/// </summary>
public sealed record AgentHeartbeatRequest
{
    /// <summary>
    /// Gets optional stable agent identifier.
    /// </summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// Gets required tenant identifier.
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Gets required stable device identifier.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// Gets required contract version.
    /// </summary>
    public required string ContractVersion { get; init; }

    /// <summary>
    /// Gets required agent version.
    /// </summary>
    public required string AgentVersion { get; init; }

    /// <summary>
    /// Gets optional health status summary.
    /// </summary>
    public AgentHealthStatus Health { get; init; }

    /// <summary>
    /// Gets heartbeat sequence number.
    /// </summary>
    public long Sequence { get; init; }

    /// <summary>
    /// Gets UTC timestamp when the agent issued this heartbeat.
    /// </summary>
    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>
    /// Gets optional pending change count awaiting desired-state application.
    /// </summary>
    public int? PendingChangeCount { get; init; }

    /// <summary>
    /// Gets optional correlation identifier.
    /// </summary>
    public Guid CorrelationId { get; init; }
}
