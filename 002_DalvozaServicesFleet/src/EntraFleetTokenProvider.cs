/*
 * Gets bearer tokens from an Azure TokenCredential and reuses the last one while it stays valid
 * for the same scope; a semaphore serializes the cache check and any refresh.
 */
using Azure.Core;
using Azure.Identity;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>Acquires and caches bearer tokens for the management service.</summary>
public sealed class EntraFleetTokenProvider : IFleetTokenProvider
{
    private readonly TokenCredential _credential;
    /// <summary>
    /// A single token is cached, and a request for another scope replaces it. Before the first
    /// fetch _cachedScope is null, so the default token is never returned.
    /// </summary>
    private AccessToken _cached;
    private string? _cachedScope;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EntraFleetTokenProvider(TokenCredential credential)
    {
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
    }

    public async ValueTask<FleetAccessToken> GetAccessTokenAsync(string scope, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("A scope is required.", nameof(scope));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reuse needs more than five minutes left: a token expiring at 10:30 is reused at
            // 10:24 and refreshed at 10:25.
            if (string.Equals(_cachedScope, scope, StringComparison.Ordinal)
                && _cached.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                return new FleetAccessToken(_cached.Token, _cached.ExpiresOn);
            }

            var token = await _credential.GetTokenAsync(new TokenRequestContext([scope]), cancellationToken).ConfigureAwait(false);
            _cached = token;
            _cachedScope = scope;
            return new FleetAccessToken(token.Token, token.ExpiresOn);
        }
        catch (AuthenticationFailedException exception)
        {
            // Authentication failures become InvalidOperationException; cancellation and other
            // errors pass through unchanged.
            throw new InvalidOperationException("Failed to acquire an access token for the Dalvoza management service.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }
}
