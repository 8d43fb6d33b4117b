namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Control-plane heartbeat response containing acknowledgement and guidance.
/// </summary>
public sealed record AgentHeartbeatResponse
{
    /// <summary>
    /// Gets tenant-scoped agent identifier.
    /// </summary>
    public required Guid AgentId { get; init; }

    /// <summary>
    /// Gets tenant identifier for response scoping.
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Gets authoritative agent status.
    /// </summary>
    public required AgentStatus Status { get; init; }

    /// <summary>
    /// Gets the latest acknowledged sequence accepted by control plane.
    /// </summary>
    public long AcknowledgedSequence { get; init; }

    /// <summary>
    /// Gets recommended next heartbeat interval in seconds.
    /// </summary>
    public int NextHeartbeatSeconds { get; init; }

    /// <summary>
    /// Gets mutable operational configuration the client should apply or cache.
    /// </summary>
    public AgentClientConfiguration? ClientConfiguration { get; init; }

    /// <summary>
    /// Gets server UTC time used to detect clock drift.
    /// </summary>
    public DateTimeOffset ServerTimeUtc { get; init; }

    /// <summary>
    /// Gets required contract version accepted by control plane.
    /// </summary>
    public required string ContractVersion { get; init; }

    /// <summary>
    /// Gets correlation identifier echoed from request when present.
    /// </summary>
    public Guid CorrelationId { get; init; }
}
