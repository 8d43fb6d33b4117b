namespace Dalvoza.Decisions.SharePoint;

/// <summary>What <see cref="IGraphTokenProvider.AcquireAsync"/> is asked for.</summary>
public sealed class GraphTokenRequest
{
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();

    /// <summary>Whether the provider may prompt (sign-in or consent); otherwise silent only.</summary>
    public bool AllowInteractive { get; init; }
}

/// <summary>The outcome of one Graph token request; a token is carried only on success.</summary>
public sealed class GraphTokenResult
{
    public GraphTokenStatus Status { get; init; }
    public bool IsSuccess => Status == GraphTokenStatus.Success && !string.IsNullOrEmpty(AccessToken);
    public string AccessToken { get; init; } = "";
    public string Username { get; init; } = "";
    public string TenantId { get; init; } = "";
    public string HomeAccountId { get; init; } = "";
    public DateTimeOffset ExpiresOn { get; init; }
    public string Message { get; init; } = "";
}
