/*
 * Declares a token provider that exposes the signed-in account as strings and acquires tokens
 * asynchronously, reporting the outcome as a GraphTokenStatus.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dalvoza.Decisions.SharePoint;

public interface IGraphTokenProvider
{
    string SignedInUsername { get; }
    string SignedInTenantId { get; }
    string SignedInHomeAccountId { get; }
    bool UsesSharedPublicClient { get; }
    Task<GraphTokenResult> AcquireAsync(GraphTokenRequest request, CancellationToken ct);
}

public enum GraphTokenStatus
{
    Success,
    NeedsSignIn,
    NeedsConsent,
    Cancelled,
    AccountMismatch,
    Failed
}
