/*
 * Holds one agent's health snapshot as an immutable record; an object initializer must set every
 * required member, while the nullable members stay null when unset.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record FleetAgentHealthView
{
    public required Guid AgentId { get; init; }

    public required string DeviceName { get; init; }

    public required AgentStatus Status { get; init; }

    public required AgentLiveness Liveness { get; init; }

    public required AgentHealthStatus Health { get; init; }

    public required DeviceTrustLevel TrustLevel { get; init; }

    public string? AgentVersion { get; init; }

    public DateTimeOffset? LastHeartbeatUtc { get; init; }

    public DateTimeOffset? LastInventoryUtc { get; init; }

    public string? LastLoggedOnUser { get; init; }

    public string? LastLoggedOnDisplayName { get; init; }

    /// <summary>
    /// This is neither required nor nullable, so if it is left unset it reads as
    /// default(DateTimeOffset), not null.
    /// </summary>
    public DateTimeOffset LastRegistrationUtc { get; init; }
}
