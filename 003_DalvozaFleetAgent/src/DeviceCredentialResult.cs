using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Failure and IsReady are set independently; nothing here keeps them consistent.
/// </summary>
public sealed record DeviceCredentialResult
{
    public bool IsReady { get; init; }

    public DeviceCredentialFailure Failure { get; init; }

    public string? ErrorCode { get; init; }

    public string? Detail { get; init; }

    public TimeSpan RetryAfter { get; init; }

    public Guid? AgentId { get; init; }

    public AgentStatus? Status { get; init; }

    public bool IsNewlyIssued { get; init; }

    /// <summary>
    /// Only Refused and InvalidResponse count as final; every other failure reason, including
    /// none, leaves IsTerminal false so the caller may retry after RetryAfter.
    /// </summary>
    public bool IsTerminal => Failure is DeviceCredentialFailure.Refused or DeviceCredentialFailure.InvalidResponse;
}
