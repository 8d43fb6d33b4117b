using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Response returned after agent registration.
/// </summary>
public sealed record AgentRegistrationResponse
{
    /// <summary>
    /// Agent identifier.
    /// </summary>
    public required Guid AgentId { get; init; }

    /// <summary>
    /// Tenant identifier.
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Current agent status.
    /// </summary>
    public required AgentStatus Status { get; init; }

    /// <summary>
    /// Device trust level.
    /// </summary>
    public required DeviceTrustLevel TrustLevel { get; init; }

    /// <summary>
    /// Agent contract version.
    /// </summary>
    public required string ContractVersion { get; init; }

    /// <summary>
    /// Agent registration timestamp.
    /// </summary>
    public required DateTimeOffset RegisteredAtUtc { get; init; }

    /// <summary>
    /// Whether this is a new agent registration.
    /// </summary>
    public bool IsNewRegistration { get; init; }

    /// <summary>
    /// Heartbeat interval in seconds.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; init; }

    /// <summary>
    /// Remote operations approved for this agent.
    /// </summary>
    public IReadOnlyList<string> ApprovedOperations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Correlation identifier.
    /// </summary>
    public Guid CorrelationId { get; init; }
}
