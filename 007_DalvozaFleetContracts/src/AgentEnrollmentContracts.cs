/*
 * Immutable request and response records for agent enrollment. Members marked required must be set
 * in an object initializer, so a request can't be built without its secret, tenant, device,
 * versions and nonce.
 */
using System;

namespace Dalvoza.Fleet.Contracts;

public sealed record AgentEnrollmentRequest
{
    public required string EnrollmentSecret { get; init; }
    public required Guid TenantId { get; init; }
    public required DeviceIdentity Device { get; init; }
    public required string AgentVersion { get; init; }
    public required string ContractVersion { get; init; }
    /// <summary>
    /// This is optional: if it is omitted it stays default(DateTimeOffset), not the current time.
    /// </summary>
    public DateTimeOffset IssuedAtUtc { get; init; }
    public required string Nonce { get; init; }
    public Guid CorrelationId { get; init; }
}

public sealed record AgentEnrollmentResponse
{
    public required Guid AgentId { get; init; }
    public required Guid TenantId { get; init; }
    public required AgentStatus Status { get; init; }
    public required DateTimeOffset EnrolledAtUtc { get; init; }
    public required string ContractVersion { get; init; }
    public Guid CorrelationId { get; init; }
}
