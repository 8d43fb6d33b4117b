using System;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.AI;
using Dalvoza.Models;

namespace Dalvoza.Services.Agent
{
    /// <summary>
    /// Builds an <see cref="AiFeedbackService"/> from the SAME configuration the AI page saves, so the
    /// auth decision lives in one place. Null means "not configured" - callers must treat that as routine.
    /// </summary>
    public static class AiClientFactory
    {
        /// <summary>
        /// Any failure while loading settings counts as not configured, so this never throws. It
        /// does not check that a key or token can actually be obtained.
        /// </summary>
        public static bool IsConfigured()
        {
            try
            {
                var cfg = AiConfigStorage.Load();
                // Endpoint and deployment are both required; authentication is not checked here.
                return !string.IsNullOrWhiteSpace(cfg.Endpoint) && !string.IsNullOrWhiteSpace(cfg.Deployment);
            }
            catch { return false; }
        }

        public static async Task<AiFeedbackService?> TryCreateAsync(CancellationToken ct = default)
        {
            try
            {
                var cfg = AiConfigStorage.Load();
                // Incomplete configuration returns null before any token or key lookup runs.
                if (string.IsNullOrWhiteSpace(cfg.Endpoint) || string.IsNullOrWhiteSpace(cfg.Deployment)) return null;

                // DELIBERATELY NON-INTERACTIVE, so background work never raises a sign-in prompt.
                // "No token" falls through to null.
                string? bearer = null, key = null;
                // Only Entra sign-in uses a bearer token; every other key mode resolves an API
                // key.
                if (cfg.KeyMode == AiKeyStorageMode.EntraSignIn)
                    bearer = await AiConfigStorage.AcquireBearerTokenAsync(cfg, interactiveLoginAllowed: false, cancellationToken: ct).ConfigureAwait(false);
                else
                    key = await AiConfigStorage.ResolveApiKeyAsync(cfg, interactiveLoginAllowed: false, cancellationToken: ct).ConfigureAwait(false);

                // The trailing slash is removed so a saved value with or without one gives the
                // same base address.
                var endpoint = cfg.Endpoint.TrimEnd('/');
                // The bearer token is checked first; only one of bearer and key is ever requested,
                // so at most one is set.
                if (!string.IsNullOrEmpty(bearer))
                    return new AiFeedbackService(endpoint, cfg.Deployment, bearer!, useBearer: true);
                if (!string.IsNullOrWhiteSpace(key))
                    return new AiFeedbackService(endpoint, cfg.Deployment, key!);
                // Returns null when no credential was available; any exception above also ends as
                // null rather than reaching the caller.
                return null;
            }
            catch { return null; }
        }
    }
}
