/*
 * Carries an issued certificate back to a device agent, with its agent and tenant ids, status, the
 * certificate and its chain, and expiry time.
 */
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

public sealed record DeviceCertificateResponse
{
    public required Guid AgentId { get; init; }
    public required Guid TenantId { get; init; }
    public required AgentStatus Status { get; init; }
    public required string Certificate { get; init; }
    public required IReadOnlyList<string> Chain { get; init; }
    public required DateTimeOffset NotAfterUtc { get; init; }
    public Guid CorrelationId { get; init; }
}
