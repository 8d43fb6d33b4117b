/*
 * Plain records for agent messaging: a poll request and its response carrying message envelopes,
 * then a result submission for one message and its acceptance. The submission and acceptance carry
 * a MessageId, and every record carries a CorrelationId; all but the envelope also carry a
 * ContractVersion.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AgentMessagePollRequest
{
    public required string ContractVersion { get; init; }

    public required string DeviceId { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>
    /// Defaults to 1 when the sender leaves it unset; the record itself enforces no range.
    /// </summary>
    public int MaxMessages { get; init; } = 1;

    /// <summary>
    /// Null separates an unreported count from a reported zero.
    /// </summary>
    public int? PendingChangeCount { get; init; }

    public Guid CorrelationId { get; init; }
}

public sealed record AgentMessageEnvelope
{
    public required Guid MessageId { get; init; }

    public required string Operation { get; init; }

    public Guid CorrelationId { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }

    public string? Parameters { get; init; }
}

public sealed record AgentMessagePollResponse
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a response built without messages still
    /// exposes an empty list.
    /// </summary>
    public IReadOnlyList<AgentMessageEnvelope> Messages { get; init; } = Array.Empty<AgentMessageEnvelope>();

    public DateTimeOffset ServerTimeUtc { get; init; }

    public int NextPollSeconds { get; init; }

    public required string ContractVersion { get; init; }

    public Guid CorrelationId { get; init; }
}

public sealed record AgentMessageResultSubmission
{
    public required string ContractVersion { get; init; }

    public required Guid MessageId { get; init; }

    public required string DeviceId { get; init; }

    public required string Operation { get; init; }

    public bool Succeeded { get; init; }

    public string? ResultJson { get; init; }

    public string? ErrorCode { get; init; }

    /// <summary>
    /// The record applies no format check to the nonce; FleetNonce.IsWellFormed is the check
    /// defined alongside it.
    /// </summary>
    public required string Nonce { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    public Guid CorrelationId { get; init; }
}

public sealed record AgentMessageResultAccepted
{
    public required Guid MessageId { get; init; }

    public FleetMessageStatus Status { get; init; }

    public DateTimeOffset ServerTimeUtc { get; init; }

    public required string ContractVersion { get; init; }

    public Guid CorrelationId { get; init; }
}
