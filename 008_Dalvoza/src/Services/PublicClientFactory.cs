using Dalvoza.Models;
using Microsoft.Identity.Client;

namespace public_client;

/// <summary>
/// Builds the MSAL public client the app signs in with (browser sign-in, loopback redirect),
/// against the authority host of the chosen cloud and the given tenant ("organizations" when blank).
/// </summary>
public static class PublicClientFactory
{
    public static IPublicClientApplication Build(string clientId, string? tenantId, AdvancedHuntingEnvironmentInfo environment)
    {
        var tenant = string.IsNullOrWhiteSpace(tenantId) ? "organizations" : tenantId.Trim();
        return PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority($"{environment.AuthorityHost.TrimEnd('/')}/{tenant}")
            .WithRedirectUri("http://localhost")
            .Build();
    }
}
