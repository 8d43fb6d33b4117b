namespace Dalvoza.Fleet.Contracts;

/// <summary>Record of a command the cloud is willing to send and a device is willing to run.</summary>
/// <param name="ContractVersion">Must equal <see cref="FleetContractVersions.V1" />.</param>
/// <param name="TargetAgentId">The device the command is addressed to.</param>
/// <param name="Operation">Registered command name, for example <c>dns-flush</c>.</param>
/// <param name="Nonce">At least 16 characters of high entropy, unique per tenant.</param>
/// <param name="IssuedAtUtc">Signing time, for example <c>2026-04-30T00:00:00Z</c>.</param>
/// <param name="ExpiresAtUtc">When the device must refuse to run, for example <c>IssuedAtUtc</c> plus ten minutes.</param>
/// <param name="CorrelationId">Carried through to the result for tracing.</param>
public sealed record FleetRequestSubmission
{
    /// <summary>Must equal <see cref="FleetContractVersions.V1" />.</summary>
    public required string ContractVersion { get; init; }

    /// <summary>The device the command is addressed to.</summary>
    public required Guid TargetAgentId { get; init; }

    /// <summary>Registered command name, for example <c>dns-flush</c>.</summary>
    public required string Operation { get; init; }

    /// <summary>At least 16 characters of high entropy, unique per tenant.</summary>
    public required string Nonce { get; init; }

    /// <summary>Signing time, for example <c>2026-04-30T00:00:00Z</c>.</summary>
    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>When the device must refuse to run, for example <c>IssuedAtUtc</c> plus ten minutes.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>Carried through to the result for tracing.</summary>
    public Guid CorrelationId { get; init; }
}

/// <summary>Acknowledgement that the cloud accepted a command for queuing.</summary>
/// <param name="RequestId">The queued command is created as <c>Queued</c>.</param>
/// <param name="TenantId">Poll and respond carry this tenant context.</param>
/// <param name="TargetAgentId">Cannot be sent to revoked devices.</param>
/// <param name="Operation">Echoed from the request.</param>
/// <param name="Status">At queue time the stored status is always <c>Queued</c>.</param>
/// <param name="ExpiresAtUtc">Mirrors the request so the caller can tell the two apart.</param>
/// <param name="AcceptedAtUtc">When the command entered the outbox.</param>
/// <param name="ContractVersion">Identifies which response shape to deserialise.</param>
/// <param name="CorrelationId">Echoed from the request.</param>
public sealed record FleetRequestAccepted
{
    /// <summary>The queued command is created as <c>Queued</c>.</summary>
    public required Guid RequestId { get; init; }

    /// <summary>Poll and respond carry this tenant context.</summary>
    public required Guid TenantId { get; init; }

    /// <summary>Cannot be sent to revoked devices.</summary>
    public required Guid TargetAgentId { get; init; }

    /// <summary>Echoed from the request.</summary>
    public required string Operation { get; init; }

    /// <summary>At queue time the stored status is always <c>Queued</c>.</summary>
    public FleetMessageStatus Status { get; init; }

    /// <summary>Mirrors the request so the caller can tell the two apart.</summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>When the command entered the outbox.</summary>
    public DateTimeOffset AcceptedAtUtc { get; init; }

    /// <summary>Identifies which response shape to deserialise.</summary>
    public required string ContractVersion { get; init; }

    /// <summary>Echoed from the request.</summary>
    public Guid CorrelationId { get; init; }
}

/// <summary>Current state of a queued command and its eventual outcome.</summary>
/// <remarks>
/// Status transitions are Queued → Claimed → Completed or Failed, with Queued → Expired when
/// the command outlives its window. Outcomes are atomic: a result and a failure are never
/// recorded together.
/// </remarks>
/// <param name="RequestId">Poll the same id that the accepted response returned.</param>
/// <param name="TargetAgentId">No validation is performed on this value.</param>
/// <param name="Operation">Echoed from the request.</param>
/// <param name="Status">Terminal states are <c>Completed</c>, <c>Failed</c> and <c>Expired</c>.</param>
/// <param name="CreatedAtUtc">When the cloud accepted the command.</param>
/// <param name="ExpiresAtUtc">When a waiting command turns into <c>Expired</c>.</param>
/// <param name="DispatchedAtUtc">Set once, when the command is first handed to a device.</param>
/// <param name="CompletedAtUtc">Set at the terminal transition; remains null while in flight.</param>
/// <param name="ResultJson">The device's result JSON, present only with status Completed.</param>
/// <param name="ErrorCode">A command-specific failure, present only with status Failed.</param>
/// <param name="DeliveryAttempts">How many times the command has been handed to a device.</param>
/// <param name="CorrelationId">Echoed from the request.</param>
/// <param name="ContractVersion">Identifies which response shape to deserialise.</param>
public sealed record FleetRequestStatus
{
    /// <summary>Poll the same id that the accepted response returned.</summary>
    public required Guid RequestId { get; init; }

    /// <summary>No validation is performed on this value.</summary>
    public required Guid TargetAgentId { get; init; }

    /// <summary>Echoed from the request.</summary>
    public required string Operation { get; init; }

    /// <summary>Terminal states are <c>Completed</c>, <c>Failed</c> and <c>Expired</c>.</summary>
    public FleetMessageStatus Status { get; init; }

    /// <summary>When the cloud accepted the command.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>When a waiting command turns into <c>Expired</c>.</summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Set once, when the command is first handed to a device.</summary>
    public DateTimeOffset? DispatchedAtUtc { get; init; }

    /// <summary>Set at the terminal transition; remains null while in flight.</summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>The device's result JSON, present only with status <c>Completed</c>.</summary>
    public string? ResultJson { get; init; }

    /// <summary>A command-specific failure, present only with status <c>Failed</c>.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>How many times the command has been handed to a device.</summary>
    public int DeliveryAttempts { get; init; }

    /// <summary>Echoed from the request.</summary>
    public Guid CorrelationId { get; init; }

    /// <summary>Identifies which response shape to deserialise.</summary>
    public required string ContractVersion { get; init; }
}
