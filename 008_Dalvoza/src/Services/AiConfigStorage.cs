using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;
using Dalvoza.Services.Agent;

namespace Dalvoza.Services;

/// <summary>
/// Result of a <see cref="AiAnalysisService.RunAdvancedHuntingAsync"/> call.
/// Distinguishes "query succeeded but returned zero rows" from
/// "the endpoint version was wrong" or "throttled".
/// </summary>
public sealed class AdvancedHuntingRunResult
{
    /// <summary>
    /// True only when the query ran and the result is usable; Events may still be empty on success,
    /// so check this flag rather than the row count.
    /// </summary>
    public bool Success { get; set; }
    public List<AdvancedHuntingEvent> Events { get; set; } = new();

    /// <summary>HTTP status of the final attempt.</summary>
    public int HttpStatusCode { get; set; }

    /// <summary>Error description when the run failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The endpoint version we ended up succeeding against.</summary>
    public string? EndpointUsed { get; set; }

    /// <summary>Number of raw rows the server returned across all pages.</summary>
    public int RawRowCount { get; set; }

    /// <summary>Distinct binaries in those rows (group by sha256/binary+path).</summary>
    public int DistinctBinariesFound { get; set; }

    /// <summary>True if the server hit the row cap.</summary>
    public bool WasTruncated { get; set; }

    /// <summary>Hit a 429. Caller should back off.</summary>
    public TimeSpan? RetryAfter { get; set; }
}

/// <summary>
/// Reads / writes AI configuration.
///
/// Two files in play:
///   1. <c>ai.settings.json</c> next to the executable — SHARED. Contains endpoint,
///      deployment, vault settings, auth mode, tenant, KeyMode and, except in
///      DpapiUser mode, the encrypted key.
///   2. <c>%APPDATA%\Dalvoza\ai.user.config.json</c> — PER-USER. Holds KeyMode
///      and, in DpapiUser mode, the DPAPI user-scope encrypted key.
/// Load()  — reads the shared config first, then overlays the per-user key
///           fields, then applies the HKLM admin policy.
/// The "ai.config.json" under ProgramData is the LEGACY unified config path —
/// we read it for back-compat but never write to it again.
/// </summary>
public static class AiConfigStorage
{
    /// <summary>
    /// Diagnostic: after a successful KeyVault fetch, this holds the identity
    /// the bearer token resolved to (UPN/email or AppId), so the UI can tell
    /// the user exactly who needs Key Vault access.
    /// </summary>
    public static string? LastKeyVaultIdentity { get; private set; }

    /// <summary>
    /// Shared settings live beside the executable; SaveSplit always writes here and LoadShared
    /// reads it first.
    /// </summary>
    public static string SolutionConfigPath =>
        Path.Combine(AppContext.BaseDirectory, "ai.settings.json");

    /// <summary>
    /// Per-user config — KeyMode and the DPAPI user-scope encrypted key.
    /// </summary>
    public static string UserConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Dalvoza", "ai.user.config.json");

    // Legacy path — still readable as a migration source and as a final
    // fallback for systems where the shared config wasn't yet deployed.
    [Obsolete("Use SolutionConfigPath + UserConfigPath instead.")]
    public static string SharedConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Dalvoza", "ai.config.json");

    // ── LOAD ────────────────────────────────────────────────────────────────

    public static AiConfig Load()
    {
        // Order matters: shared file first, then the per-user overlay, then HKLM policy, so each
        // later layer can replace what the earlier one set.
        var cfg = LoadShared();

        // Layer the per-user key fields on top of the shared config.
        MergeUserSecret(cfg);

        // Admin-enforced endpoint/deployment/vault from HKLM registry.
        // Applied last so it overrides anything the user typed or the shared ai.settings.json contains.
        var policy = AiPolicyOverrides.Load();
        // Policy is applied only when it carries at least one value, so an empty policy never
        // blanks fields loaded from the files.
        if (policy.HasAny) policy.ApplyTo(cfg);

        return cfg;
    }

    /// <summary>
    /// Returns the current HKLM admin policy snapshot. Useful for the UI to show
    /// which fields are locked (grey out inputs whose field has a non-empty value).
    /// </summary>
    public static AiPolicyOverrides GetActivePolicy() => AiPolicyOverrides.Load();

    /// <summary>
    /// A missing or unparsable file never throws here; the next source is tried, and with neither
    /// file usable the caller gets a default AiConfig.
    /// </summary>
    private static AiConfig LoadShared()
    {
        // Solution-root config wins (that's where Save now writes).
        // Falls through gracefully if the file doesn't exist or is malformed.
        if (File.Exists(SolutionConfigPath))
        {
            try { return AiConfig.Load(SolutionConfigPath); }
            catch { /* fall through to legacy */ }
        }
        // The legacy ProgramData file is consulted only when the solution file is absent or fails
        // to parse.
        if (File.Exists(SharedConfigPath))
        {
            try { return AiConfig.Load(SharedConfigPath); }
            catch { /* fall through */ }
        }
        return new AiConfig();   // empty defaults
    }

    /// <summary>
    /// Every failure in this method is swallowed, so a corrupt per-user file leaves the shared
    /// values in place.
    /// </summary>
    private static void MergeUserSecret(AiConfig cfg)
    {
        try
        {
            if (!File.Exists(UserConfigPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(UserConfigPath));
            var root = doc.RootElement;
            // KeyMode from the per-user file replaces the shared one only when it parses as a
            // known enum name; an unknown or missing value keeps the shared mode.
            if (root.TryGetProperty("KeyMode", out var m) &&
                Enum.TryParse<AiKeyStorageMode>(m.GetString(), out var mode))
            {
                cfg.KeyMode = mode;
            }

            // DPAPI user: key can live only in ai.user.config.json and must not
            // override the shared file when policy chose Azure Key Vault or Entra.
            if (cfg.KeyMode == AiKeyStorageMode.DpapiUser &&
                root.TryGetProperty("EncryptedKey", out var k))
            {
                // In DpapiUser mode the per-user ciphertext always wins, even when it is empty,
                // because SaveSplit never writes DpapiUser ciphertext to the shared file.
                cfg.EncryptedKey = k.GetString() ?? "";
            }
            else if (cfg.KeyMode == AiKeyStorageMode.DpapiMachine &&
                     string.IsNullOrEmpty(cfg.EncryptedKey) &&
                     root.TryGetProperty("EncryptedKey", out var km))
            {
                // DpapiMachine ciphertext can only be decrypted by LocalMachine DPAPI.
                // If the user file had EncryptedKey, prefer it only when the shared
                // file did not already carry ciphertext (e.g. legacy split saves).
                cfg.EncryptedKey = km.GetString() ?? cfg.EncryptedKey;
            }
        }
        catch { /* per-user file optional */ }
    }

    // ── SAVE ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Convenience wrapper — splits the config and saves both files in one
    /// call so any legacy caller (e.g. the AI Settings Save button) writes
    /// to the correct locations without code change.
    /// </summary>
    public static void Save(AiConfig cfg) => SaveSplit(cfg);

    /// <summary>
    /// Why this method keeps DpapiUser ciphertext out of the shared file:
    ///
    /// 1. On an Intune/SYSTEM machine, the AI Settings UI runs ELEVATED, so
    ///    <c>WindowsIdentity.GetCurrent()</c> is Administrator (SID-500), NOT
    ///    SYSTEM. A key encrypted under Administrator's DPAPI user store cannot
    ///    be decrypted by any other process (the agent running as SYSTEM fails
    ///    with CryptographicException "Invalid data", and Azure OpenAI returns 401).
    ///
    /// 2. Global Admins should have a single, machine-wide setting they can
    ///    configure once and every device picks up. Per-user DPAPI keys
    ///    are useful for individuals, but they belong in a separate
    ///    per-user file, not overlaid on top of the shared AI Settings file.
    ///
    /// Consequences:
    ///   • DpapiUser — ciphertext ONLY in ai.user.config.json; shared EncryptedKey cleared.
    ///   • All other modes — EncryptedKey is written to ai.settings.json as is.
    /// </summary>
    public static void SaveSplit(AiConfig cfg)
    {
        // Solution-root file — metadata + KeyMode. Shared by App and Viewer.
        // Per-user file holds the DPAPI user-scope encrypted key.
        EnsureDir(SolutionConfigPath);
        // Both directories are created up front, so a first save on a clean machine does not fail
        // on a missing folder.
        EnsureDir(UserConfigPath);

        // Only the listed fields are copied, so any other AiConfig field is left at its default in
        // the shared file.
        var shared = new AiConfig
        {
            Endpoint            = cfg.Endpoint,
            Deployment          = cfg.Deployment,
            VaultUrl            = cfg.VaultUrl,
            VaultSecretName     = cfg.VaultSecretName,
            VaultSecretVersion  = cfg.VaultSecretVersion,
            VaultClientId       = cfg.VaultClientId,
            AuthMode            = cfg.AuthMode,
            TenantId            = cfg.TenantId,
            KeyMode             = cfg.KeyMode,
            EncryptedKey        = cfg.KeyMode == AiKeyStorageMode.DpapiUser
                ? ""
                : cfg.EncryptedKey
        };
        // The shared file is written before the per-user file; if the second write throws, the two
        // files can disagree until the next save.
        shared.Save(SolutionConfigPath);

        // ── Per-user file ─────────────────────────────────────────────────
        // Only durable user data: KeyMode and the DpapiUser-encrypted key.
        var user = new
        {
            KeyMode      = cfg.KeyMode.ToString(),
            EncryptedKey = cfg.KeyMode == AiKeyStorageMode.DpapiUser ? cfg.EncryptedKey : ""
        };
        // The per-user file is rewritten in full on every save, so outside DpapiUser mode any
        // earlier per-user ciphertext is replaced with an empty string.
        var opts = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(UserConfigPath, JsonSerializer.Serialize(user, opts));

        // Notify any running MdeMonitor.App instance that AI Settings changed so
        // it can re-probe + refresh the Agent Readiness bar immediately.
        AiStateNotifier.Raise();
    }

    private static void EnsureDir(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    // ── DPAPI ────────────────────────────────────────────────────────────────

    // Entropy is a fixed marker so a copy of the encrypted blob from another
    // app cannot be decrypted by Dalvoza, and vice versa. Not a secret.
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("MDE_MONITORING_APP_AI_V1");

    /// <summary>
    /// On the early return KeyMode is left unchanged; only a successful encryption sets it to the
    /// requested mode.
    /// </summary>
    public static void SetDpapiKey(AiConfig cfg, string plainKey, AiKeyStorageMode mode)
    {
        // Azure Key Vault mode: the API key lives in the vault, not on disk.
        // Refuse to encrypt-and-store on the client, and scrub any prior value.
        if (mode == AiKeyStorageMode.AzureKeyVault || string.IsNullOrWhiteSpace(plainKey))
        {
            cfg.EncryptedKey = "";
            return;
        }

        // Any mode other than DpapiMachine, including EntraSignIn, is encrypted under the current
        // user's scope.
        var scope = mode == AiKeyStorageMode.DpapiMachine
            ? DataProtectionScope.LocalMachine
            : DataProtectionScope.CurrentUser;

        var bytes  = System.Text.Encoding.UTF8.GetBytes(plainKey);
        // The same Entropy bytes must be passed to Unprotect, or decryption fails.
        var cipher = ProtectedData.Protect(bytes, Entropy, scope);
        cfg.EncryptedKey = Convert.ToBase64String(cipher);
        cfg.KeyMode      = mode;
    }

    /// <summary>
    /// Resolves the runtime API key. For DPAPI modes it decrypts from disk.
    /// For AzureKeyVault mode it builds a credential via <see cref="AiCredentialFactory"/>
    /// and reads the secret from the configured vault. The decrypted key is never
    /// written to disk.
    /// Returns null if nothing can be resolved.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> ResolveApiKeyAsync(
        AiConfig cfg,
        bool interactiveLoginAllowed = true,
        System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // EntraSignIn has no API key; that mode authenticates with a bearer token from
        // AcquireBearerTokenAsync instead.
        switch (cfg.KeyMode)
        {
            case AiKeyStorageMode.DpapiUser:
                return TryDecryptDpapiKey(cfg, DataProtectionScope.CurrentUser);

            case AiKeyStorageMode.DpapiMachine:
                return TryDecryptDpapiKey(cfg, DataProtectionScope.LocalMachine);

            case AiKeyStorageMode.AzureKeyVault:
                // With interactiveLoginAllowed true, this call may open a browser sign-in when no
                // cached token exists.
                return await FetchFromKeyVaultAsync(cfg, interactiveLoginAllowed, cancellationToken).ConfigureAwait(false);

            case AiKeyStorageMode.EntraSignIn:
            default:
                return null;
        }
    }

    /// <summary>
    /// Result of <see cref="AcquireBearerTokenAsync"/> from the last call.
    /// Surfaced in the UI so a 401 isn't opaque.
    /// </summary>
    public static string? LastBearerError { get; private set; }

    /// <summary>
    /// For Entra sign-in, return a Bearer token whose audience is the
    /// Cognitive Services scope derived from the configured Endpoint host.
    /// Caller is responsible for adding the 'Authorization: Bearer' header
    /// to HTTP requests. Returns null and sets <see cref="LastBearerError"/>
    /// on failure.
    ///
    /// Uses ManagedIdentityCredential when AuthMode=ManagedIdentity and a
    /// client id is configured — needed on devices where the agent runs as
    /// SYSTEM with no user context.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> AcquireBearerTokenAsync(
        AiConfig cfg,
        bool interactiveLoginAllowed = false,   // DEFAULT false — background only
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The error is reset on every call, so a stale message never outlives a later success.
        LastBearerError = null;
        if (cfg.KeyMode != AiKeyStorageMode.EntraSignIn)
        {
            LastBearerError = $"KeyMode is {cfg.KeyMode}, not ManagedIdentity.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(cfg.Endpoint))
        {
            LastBearerError = "AiEndpoint is empty. Set HKLM\\SOFTWARE\\Policies\\Dalvoza\\AiEndpoint or configure via AI Settings.";
            return null;
        }

        try
        {
            // interactiveLoginAllowed must reach the credential factory so
            // background calls never pop browser windows when there is no
            // cached token.
            var cred = AiCredentialFactory.Build(cfg, interactiveLoginAllowed);

            // Derive the scope ourselves from the configured endpoint hostname
            // rather than relying on the SDK's derivation.
            var scope = GetCognitiveServicesScope(cfg.Endpoint);

            var ctx   = new Azure.Core.TokenRequestContext(new[] { scope });

            // Same early-abort wrapper as the Key Vault path, with shorter caps:
            // 45 s overall and a 20 s idle cap.
            var token = await GetTokenWithEarlyAbortAsync(
                cred, ctx,
                overallTimeout: TimeSpan.FromSeconds(45),
                idleTimeout:    TimeSpan.FromSeconds(20),
                pollInterval:   TimeSpan.FromSeconds(1),
                externalCancellation: cancellationToken).ConfigureAwait(false);
            // The identity is recorded in LastKeyVaultIdentity even on this path, so the UI shows
            // which identity got the AI token.
            LastKeyVaultIdentity = DecodeIdentity(token.Token);   // reuse: shows MI OID
            return token.Token;
        }
        catch (OperationCanceledException)
        {
            LastBearerError = "Authentication cancelled or timed out.";
            // Cancellation is rethrown rather than turned into null, so callers can tell a timeout
            // from an authentication failure.
            throw;
        }
        catch (Exception ex)
        {
            LastBearerError = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Clears the in-process credential cache and deletes the persisted
    /// DalvozaAI token cache files under %LOCALAPPDATA%\.IdentityService.
    /// </summary>
    public static void ClearAiSignInCache()
    {
        // The in-memory credentials are dropped first, so no cached credential keeps using tokens
        // from the deleted files.
        AiCredentialFactory.ClearCache();
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ".IdentityService");
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.EnumerateFiles(dir, "DalvozaAI*"))
                {
                    // Each file is deleted on its own; a locked file is skipped and the rest are
                    // still removed.
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { /* file system inaccessible — fine */ }
        LastBearerError = null;
    }

    // ── Vault URL ⇆ resource URI helpers ────────────────────────────────────

    /// <summary>
    /// Returns the Cognitive Services '.default' scope to use for an endpoint.
    /// Hostname drives the cloud:
    ///   *.openai.azure.us / *.cognitiveservices.azure.us → https://cognitiveservices.azure.us
    ///   *.openai.azure.cn / *.cognitiveservices.azure.cn → https://cognitiveservices.azure.cn
    ///   anything else                                     → https://cognitiveservices.azure.com
    /// </summary>
    private static string GetCognitiveServicesScope(string endpoint)
    {
        try
        {
            var host = new Uri(endpoint).Host.ToLowerInvariant();
            if (host.EndsWith(".openai.azure.us") || host.EndsWith(".cognitiveservices.azure.us"))
                return "https://cognitiveservices.azure.us/.default";
            if (host.EndsWith(".openai.azure.cn") || host.EndsWith(".cognitiveservices.azure.cn"))
                return "https://cognitiveservices.azure.cn/.default";
        }
        catch { }
        return "https://cognitiveservices.azure.com/.default";
    }

    private static string? TryDecryptDpapiKey(AiConfig cfg, DataProtectionScope scope)
    {
        // An empty or whitespace ciphertext yields null and DPAPI is never called.
        if (string.IsNullOrWhiteSpace(cfg.EncryptedKey)) return null;
        try
        {
            // Bad base64, the wrong scope, or a blob made by another user or machine all end in
            // null rather than an exception.
            var cipher = Convert.FromBase64String(cfg.EncryptedKey);
            var plain  = ProtectedData.Unprotect(cipher, Entropy, scope);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Machine key recovery handled upstream by UI prompting for re-key.
            return null;
        }
    }

    /// <summary>
    /// Last error message from the Azure / Key Vault resolution path (UI diagnostics).
    /// </summary>
    public static string? LastKeyVaultError { get; private set; }

    /// <summary>
    /// Retrieves the API key from Azure Key Vault using the credential built by
    /// <see cref="AiCredentialFactory"/> (managed identity or interactive browser
    /// sign-in). Sets <see cref="LastKeyVaultIdentity"/> and
    /// <see cref="LastKeyVaultError"/> for UI diagnostics.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> FetchFromKeyVaultAsync(
        AiConfig cfg, bool interactiveAllowed, System.Threading.CancellationToken cancellationToken)
    {
        LastKeyVaultIdentity = null;
        LastKeyVaultError    = null;

        // Only an absolute, well-formed VaultUrl and a non-blank secret name reach the credential,
        // so a malformed value never triggers a sign-in.
        if (string.IsNullOrWhiteSpace(cfg.VaultUrl) || !Uri.IsWellFormedUriString(cfg.VaultUrl, UriKind.Absolute)
            || string.IsNullOrWhiteSpace(cfg.VaultSecretName))
        {
            LastKeyVaultError = "VaultUrl or SecretName is empty / not a valid URL.";
            return null;
        }

        // If the admin pasted a full secret URL (…/secrets/<name>/<version>) into
        // VaultUrl, split it into vault URL + name + version. The bare vault root
        // is what Azure.Security.KeyVault.Secrets.SecretClient expects.
        var vaultUrl        = cfg.VaultUrl;
        var secretName      = cfg.VaultSecretName;
        var secretVersion   = cfg.VaultSecretVersion;
        try
        {
            var uri     = new Uri(vaultUrl);
            var segs    = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int secIdx  = Array.FindIndex(segs, s =>
                string.Equals(s, "secrets", StringComparison.OrdinalIgnoreCase));
            if (secIdx >= 0 && segs.Length > secIdx + 1)
            {
                vaultUrl = uri.GetLeftPart(UriPartial.Authority) + "/";
                var embeddedName = segs[secIdx + 1];
                // A configured name is replaced only when it is blank or looks like a 32-hex
                // version string that was pasted into the name slot.
                if (string.IsNullOrWhiteSpace(secretName) || IsLikelyVersion(secretName))
                    secretName = embeddedName;
                // A version embedded in the URL never overrides an explicitly configured version.
                if (segs.Length > secIdx + 2 && string.IsNullOrWhiteSpace(secretVersion))
                    secretVersion = segs[secIdx + 2];
            }
        }
        catch { /* keep original value */ }

        Azure.Core.TokenCredential? credential = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            credential = AiCredentialFactory.Build(cfg, interactiveAllowed: interactiveAllowed);

            // Belt-and-braces: ALWAYS compute the vault-specific scope from the URL
            // hostname and pass it explicitly. Don't trust the SDK's auto-derivation.
            var scope = GetVaultResourceScope(vaultUrl) + "/.default";

            var context = new Azure.Core.TokenRequestContext(new[] { scope });

            // Early-abort wrapper: overall cap at 2 minutes, but also abort if no redirect
            // arrives for 35 seconds. Addresses the "AAD error then hang" scenario
            // where the browser shows an error page (e.g. AADSTS50011 redirect mismatch)
            // which never produces a redirect, so the credential waits out its full internal
            // timeout before the UI unblocks.
            var token = await GetTokenWithEarlyAbortAsync(
                credential, context,
                overallTimeout: TimeSpan.FromMinutes(2),
                idleTimeout:    TimeSpan.FromSeconds(35),
                pollInterval:   TimeSpan.FromSeconds(1),
                externalCancellation: cancellationToken).ConfigureAwait(false);

            // Stash the identity we just authenticated as,
            // so the UI can render a focused hint. DecodeIdentity never throws,
            // so a JWT decoding failure never prevents the secret fetch from running.
            LastKeyVaultIdentity = DecodeIdentity(token.Token);

            cancellationToken.ThrowIfCancellationRequested();
            // The secret is read with the same credential instance, so the token from the call
            // above is normally reused from its cache.
            var client = new Azure.Security.KeyVault.Secrets.SecretClient(new Uri(vaultUrl), credential);
            var resp   = await client.GetSecretAsync(
                secretName,
                string.IsNullOrWhiteSpace(secretVersion) ? null : secretVersion,
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The secret value is only returned, never stored, so it stays in memory only as long
            // as the caller keeps it.
            return resp?.Value?.Value;
        }
        catch (OperationCanceledException)
        {
            LastKeyVaultError = "Authentication cancelled or timed out.";
            throw;
        }
        catch (Exception ex)
        {
            LastKeyVaultError = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Looks at the first path segment after "secrets" in a Key Vault URL and
    /// returns true if it looks like a 32-char hex secret version (which it never
    /// is in the name slot — Azure secret names allow only [A-Za-z0-9-]).
    /// </summary>
    private static bool IsLikelyVersion(string s)
    {
        // Only exactly 32 hex characters count as a version. For example, "abc" or a 33-character
        // string returns false.
        if (string.IsNullOrEmpty(s) || s.Length != 32) return false;
        foreach (var c in s)
        {
            bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!hex) return false;
        }
        return true;
    }

    /// <summary>
    /// Wraps an Azure.Core.TokenCredential.GetTokenAsync() with two layers of
    /// early-abort:
    ///
    ///   1. An overall <paramref name="overallTimeout"/>, linked to the caller's token.
    ///   2. An idle cap that fires <paramref name="idleTimeout"/> after the token
    ///      task starts, unless the task has produced a token by then.
    ///
    /// The idle cap covers the case where an AAD redirect lands on an error page
    /// (e.g. AADSTS50011 redirect mismatch): there is no redirect, so the
    /// credential would otherwise wait out its internal timeout.
    ///
    /// Either abort throws OperationCanceledException.
    /// </summary>
    private static async Task<Azure.Core.AccessToken> GetTokenWithEarlyAbortAsync(
        Azure.Core.TokenCredential credential,
        Azure.Core.TokenRequestContext context,
        TimeSpan overallTimeout,
        TimeSpan idleTimeout,
        TimeSpan pollInterval,
        System.Threading.CancellationToken externalCancellation)
    {
        // The overall source is linked to the caller's token, so outside cancellation also stops
        // the pending token request.
        using var overallCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(externalCancellation);
        overallCts.CancelAfter(overallTimeout);

        // The token request observes only the overall timeout. When the idle cap fires, this
        // method throws, but the request itself keeps running in the background.
        var tokenTask = credential.GetTokenAsync(context, overallCts.Token).AsTask();
        // The idle cap starts counting here and is never reset, so it acts as a second, shorter
        // deadline from the start of the request.
        using var idleCts = new System.Threading.CancellationTokenSource(idleTimeout);

        // Poll until the token task completes or we abort.
        while (true)
        {
            // A completed task is checked before the cancellation flags, so a token that arrived
            // at the deadline is still returned.
            if (tokenTask.IsCompleted) return await tokenTask.ConfigureAwait(false);

            if (overallCts.IsCancellationRequested)
                throw new OperationCanceledException(
                    "Authentication canceled (overall timeout).", overallCts.Token);

            if (idleCts.IsCancellationRequested)
                throw new OperationCanceledException(
                    "Authentication abandoned (no redirect received; browser likely closed).",
                    externalCancellation);

            // Waking at least once per pollInterval lets the idle cap be noticed even when no task
            // completes. A cancelled delay simply ends the wait and is handled on the next pass.
            await Task.WhenAny(tokenTask, Task.Delay(pollInterval, overallCts.Token)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Derives the OAuth2 resource URI for a Key Vault host. Returns the bare
    /// resource URI (NO trailing slash) — callers append <c>/.default</c> to get
    /// a complete token scope.
    ///   *.vault.azure.net          (public)        → https://vault.azure.net
    ///   *.vault.usgovcloudapi.net  (AzureGov)     → https://vault.usgovcloudapi.net
    ///   *.vault.azure.cn           (China)        → https://vault.azure.cn
    ///   *.vault.microsoftazure.de  (Germany)      → https://vault.microsoftazure.de
    /// Falls back to the public-cloud value on parse failure.
    ///
    /// This is a BELT-AND-SUSPENDERS alternative to relying on the Azure.Identity
    /// SDK to derive the scope from VaultUrl. In our tests the SDK was sometimes
    /// falling back to the generic 'azure.com/.default' scope which Key Vault
    /// rejects with 401, so we always pass it explicitly here.
    /// </summary>
    private static string GetVaultResourceScope(string vaultUrl)
    {
        try
        {
            // Any host that does not match the gov, China or Germany vault suffixes maps to the
            // public vault resource.
            var host = new Uri(vaultUrl).Host.ToLowerInvariant();
            if (host.EndsWith(".vault.usgovcloudapi.net"))    return "https://vault.usgovcloudapi.net";
            if (host.EndsWith(".vault.azure.cn"))             return "https://vault.azure.cn";
            if (host.EndsWith(".vault.microsoftazure.de"))    return "https://vault.microsoftazure.de";
        }
        catch { /* parse failed — fall through to default */ }
        return "https://vault.azure.net";
    }

    /// <summary>
    /// Decodes the sign-in identity carried in an AAD JWT for display in the UI.
    /// No signature validation — this is diagnostics only. Reports the upn,
    /// preferred_username, oid and tid claims.
    /// </summary>
    private static string DecodeIdentity(string? jwt)
    {
        try
        {
            // A null jwt throws here and is caught below, so the method returns "(decode failed)"
            // instead of throwing.
            var parts = jwt!.Split('.');
            if (parts.Length < 2) return "(unknown)";
            var b64 = parts[1];
            // Base64url pad
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(b64);
            var json  = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            string Get(string n) => doc.RootElement.TryGetProperty(n, out var p)
                ? p.GetString() ?? ""
                : "";
            return $"UPN={Get("upn")}; Preferred={Get("preferred_username")}; OID={Get("oid")}; TID={Get("tid")}";
        }
        catch { return "(decode failed)"; }
    }

    internal static string? TryGetPlainKey(AiConfig cfg) => null; // never expose plaintext cache
}
