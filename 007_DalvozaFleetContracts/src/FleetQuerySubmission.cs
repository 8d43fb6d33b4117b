/*
 * Defines the data shapes of a fleet query: the submission a caller sends, the acknowledgement
 * returned once it is accepted, and one result per targeted agent. A submission names an operation
 * and contract version, how targets are chosen, and a nonce with issue and optional expiry times.
 * The acknowledgement echoes the operation and contract version and adds target counts.
 */
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

public sealed record FleetQuerySubmission
{
    public required string ContractVersion { get; init; }
    public required string Operation { get; init; }
    /// <summary>
    /// When a submission leaves this unset, it takes AllCapableAgents.
    /// </summary>
    public FleetQueryTargetSelector TargetSelector { get; init; } = FleetQueryTargetSelector.AllCapableAgents;
    /// <summary>
    /// Defaults to an empty array, so an omitted list reads as no ids rather than null.
    /// </summary>
    public IReadOnlyList<Guid> TargetAgentIds { get; init; } = Array.Empty<Guid>();
    public string? TargetTag { get; init; }
    public Guid? SavedQueryId { get; init; }
    public string? Parameters { get; init; }
    public required string Nonce { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public Guid CorrelationId { get; init; }
}

public sealed record FleetQueryAccepted
{
    public required Guid QueryId { get; init; }
    public required Guid TenantId { get; init; }
    public required string Operation { get; init; }
    public FleetQueryStatus Status { get; init; }
    public int TargetCount { get; init; }
    public int RefusedTargetCount { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public DateTimeOffset AcceptedAtUtc { get; init; }
    public required string ContractVersion { get; init; }
    public Guid CorrelationId { get; init; }
}

public sealed record FleetQueryAgentResult
{
    public required Guid AgentId { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public FleetMessageStatus Status { get; init; }
    public string? ResultJson { get; init; }
    public string? ErrorCode { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
}
