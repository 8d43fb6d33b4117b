namespace Dalvoza.Fleet.Agent;

/// <summary>An acquired portal access token and when it stops being valid.</summary>
/// <param name="Token">The bearer token.</param>
/// <param name="ExpiresOnUtc">When the token expires.</param>
public readonly record struct FleetAccessToken(string Token, DateTimeOffset ExpiresOnUtc);

/// <summary>Used for the mTLS-only endpoints, where no bearer token applies; never called there.</summary>
public sealed class NoFleetTokenProvider : IFleetTokenProvider
{
    /// <summary>
    /// Private so Instance is the only one; holding no state, it can be shared by any number of
    /// callers.
    /// </summary>
    private NoFleetTokenProvider()
    {
    }

    /// <summary>Always fails, since an mTLS-authenticated endpoint requests no token.</summary>
    public ValueTask<FleetAccessToken> GetAccessTokenAsync(string scope, CancellationToken cancellationToken)
    {
        // Throws instead of returning an empty token, so a misconfigured mode fails loudly rather
        // than sending an empty bearer header.
        throw new InvalidOperationException(
            "No access token is available: the fleet agent is configured for a certificate authentication mode.");
    }

    /// <summary>The shared instance.</summary>
    public static NoFleetTokenProvider Instance { get; } = new();
}
