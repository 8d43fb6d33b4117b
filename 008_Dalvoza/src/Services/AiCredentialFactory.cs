using System;
using System.Collections.Concurrent;
using Azure.Core;
using Azure.Identity;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Builds an Azure.Core.TokenCredential based on the app's configured KeyMode.
///
/// KeyMode      | Credential (detail in <see cref="Build"/>)
/// -------------|---------------------------------------------
/// AuthMode=ManagedIdentity with a client id → ManagedIdentityCredential
/// otherwise                                 → InteractiveBrowserCredential
///
/// Only AzureKeyVault and EntraSignIn key modes are supported. Credentials are
/// cached per configuration and authority host.
/// </summary>
public static class AiCredentialFactory
{
    private static readonly ConcurrentDictionary<string, TokenCredential> _cache = new();

    public static TokenCredential Build(AiConfig cfg, bool interactiveAllowed = true)
    {
        // Only the vault and Entra modes have a credential to build; DPAPI modes must not reach
        // here.
        if (cfg.KeyMode != AiKeyStorageMode.AzureKeyVault && cfg.KeyMode != AiKeyStorageMode.EntraSignIn)
            throw new InvalidOperationException("Credential requested but KeyMode is not AzureKeyVault or ManagedIdentity.");

        var authority = InferAuthorityHost(cfg);
        // In Entra mode the managed identity client id takes precedence and the vault client id is
        // only a fallback when it is null.
        var clientId = cfg.KeyMode == AiKeyStorageMode.EntraSignIn
            ? (cfg.ManagedIdentityClientId ?? cfg.VaultClientId)
            : cfg.VaultClientId;
        // The key includes interactiveAllowed, so a background credential that cannot prompt is
        // never handed to an interactive caller, and vice versa.
        var key      = $"{cfg.KeyMode}|{cfg.AuthMode}|{clientId}|{cfg.TenantId}|{authority}|{interactiveAllowed}";
        // Check-then-store is not atomic; two threads may both build, and the last write wins,
        // which is harmless because either credential works.
        if (_cache.TryGetValue(key, out var cached)) return cached;

        TokenCredential builtCredential;
        // A managed identity is used only when both the client id is set and AuthMode is
        // ManagedIdentity; any other combination falls back to browser sign-in.
        if (!string.IsNullOrWhiteSpace(clientId) && cfg.AuthMode == AiAuthMode.ManagedIdentity)
        {
            var miOpts = new ManagedIdentityCredentialOptions
            {
                AuthorityHost = authority
            };
            builtCredential = new ManagedIdentityCredential(clientId, miOpts);
        }
        else
        {
            var opts = new InteractiveBrowserCredentialOptions
            {
                RedirectUri = new Uri("http://localhost"), // default redirect to avoid mismatched builds
                TenantId    = string.IsNullOrWhiteSpace(cfg.TenantId) ? null : cfg.TenantId,
                AuthorityHost = authority,
                DisableAutomaticAuthentication = !interactiveAllowed,
                // Persist the AAD refresh token to a protected file cache so later
                // calls reuse the earlier sign-in until the refresh token expires,
                // without a fresh browser login. Tokens stay encrypted at rest.
                TokenCachePersistenceOptions = new TokenCachePersistenceOptions
                {
                    Name                       = "DalvozaAI",
                    UnsafeAllowUnencryptedStorage = false
                }
            };
            // DisableAutomaticAuthentication makes GetToken throw instead of opening a browser
            // when no cached account can be used silently.
            builtCredential = new InteractiveBrowserCredential(opts);
        }

        _cache[key] = builtCredential;
        return builtCredential;
    }

    public static void ClearCache() => _cache.Clear();

    /// <summary>
    /// The endpoint host is checked before the vault host, so a gov or China AI endpoint decides
    /// the cloud even when the vault URL points elsewhere.
    /// </summary>
    private static Uri InferAuthorityHost(AiConfig cfg)
    {
        // Azure OpenAI / Cognitive Services endpoints determine the cloud for token audience.
        if (!string.IsNullOrWhiteSpace(cfg.Endpoint))
        {
            try
            {
                var host = new Uri(cfg.Endpoint).Host.ToLowerInvariant();
                if (host.EndsWith(".openai.azure.us") || host.EndsWith(".cognitiveservices.azure.us"))
                    return AzureAuthorityHosts.AzureGovernment;
                if (host.EndsWith(".openai.azure.cn") || host.EndsWith(".cognitiveservices.azure.cn"))
                    return AzureAuthorityHosts.AzureChina;
            }
            catch { /* fall through */ }
        }

        // Vault host decides the cloud when the endpoint gave no hint.
        if (!string.IsNullOrWhiteSpace(cfg.VaultUrl))
        {
            try
            {
                var host = new Uri(cfg.VaultUrl).Host.ToLowerInvariant();
                if (host.EndsWith(".vault.usgovcloudapi.net"))
                    return AzureAuthorityHosts.AzureGovernment;
                if (host.EndsWith(".vault.azure.cn"))
                    return AzureAuthorityHosts.AzureChina;
                if (host.EndsWith(".vault.microsoftazure.de"))
                    return AzureAuthorityHosts.AzureGermany;
            }
            catch { /* fall through */ }
        }

        return AzureAuthorityHosts.AzurePublicCloud;
    }
}
