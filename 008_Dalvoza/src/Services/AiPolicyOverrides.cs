using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Reads the AI policy values from the policy key and applies them on top of the user's local
/// <see cref="AiConfig"/> -- policy values REPLACE local config for each non-null field.
/// Keys consumed: AiEndpoint, AiDeployment, AiKeyStorageMode, AiKeyVaultUrl, AiKeyVaultSecretName,
/// AiKeyVaultSecretVersion, AiTenantId, AiManagedIdentityClientId, AiAuthMode. Missing/empty values
/// are skipped -- they don't clear local config. Policy is OPTIONAL: absent key → this class returns
/// an empty override set and the local config is used unchanged.
/// </summary>
public sealed class AiPolicyOverrides
{
    public string? Endpoint { get; init; }
    public string? Deployment { get; init; }
    public AiKeyStorageMode? KeyMode { get; init; }
    public string? VaultUrl { get; init; }
    public string? VaultSecretName { get; init; }
    public string? VaultSecretVersion { get; init; }
    public string? TenantId { get; init; }
    public string? ManagedIdentityClientId { get; init; }
    public AiAuthMode? AuthMode { get; init; }

    /// <summary>True when anything at all was set -- false means the caller can treat this as "no policy".</summary>
    public bool HasAny =>
        Endpoint != null || Deployment != null || KeyMode != null
        || VaultUrl != null || VaultSecretName != null || VaultSecretVersion != null
        || TenantId != null || ManagedIdentityClientId != null || AuthMode != null;

    /// <summary>Read whatever policy values exist. Never throws -- absent policy returns an empty override set.</summary>
    public static AiPolicyOverrides Load()
    {
        try
        {
            // Policy is optional: an absent or empty key yields an override set where HasAny is
            // false, so the local config stays as it is.
            using var k = PolicyKey.Open();
            if (k.IsEmpty) return new AiPolicyOverrides();
            return new AiPolicyOverrides
            {
                Endpoint = ReadString(k, "AiEndpoint"),
                Deployment = ReadString(k, "AiDeployment"),
                KeyMode = ParseKeyMode(ReadString(k, "AiKeyStorageMode")),
                VaultUrl = ReadString(k, "AiKeyVaultUrl"),
                VaultSecretName = ReadString(k, "AiKeyVaultSecretName"),
                VaultSecretVersion = ReadString(k, "AiKeyVaultSecretVersion"),
                TenantId = ReadString(k, "AiTenantId"),
                ManagedIdentityClientId = ReadString(k, "AiManagedIdentityClientId"),
                AuthMode = ParseAuthMode(ReadString(k, "AiAuthMode")),
            };
        }
        catch { return new AiPolicyOverrides(); }
    }

    /// <summary>Merge non-null overrides into the supplied <paramref name="cfg"/> in-place. Null fields skip.</summary>
    public void ApplyTo(AiConfig cfg)
    {
        // Null fields are skipped, so a policy can pin single values (for example only Endpoint)
        // and leave the rest of the user's config alone.
        if (cfg is null) return;
        if (Endpoint != null) cfg.Endpoint = Endpoint;
        if (Deployment != null) cfg.Deployment = Deployment;
        if (KeyMode is { } km) cfg.KeyMode = km;
        if (VaultUrl != null) cfg.VaultUrl = VaultUrl;
        if (VaultSecretName != null) cfg.VaultSecretName = VaultSecretName;
        if (VaultSecretVersion != null) cfg.VaultSecretVersion = VaultSecretVersion;
        if (TenantId != null) cfg.TenantId = TenantId;
        if (ManagedIdentityClientId != null) cfg.ManagedIdentityClientId = ManagedIdentityClientId;
        if (AuthMode is { } am) cfg.AuthMode = am;
    }

    private static string? ReadString(PolicyKey key, string name)
    {
        // A value stored as a non-string type reads as null here and is ignored, just like a
        // missing value.
        var v = key.GetValue(name) as string;
        // Whitespace-only values count as absent, so a blank policy entry can never clear a local
        // setting.
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    private static AiKeyStorageMode? ParseKeyMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // An unrecognised enum name is dropped instead of throwing. Matching ignores case, so
        // "managedidentity" and "ManagedIdentity" give the same member.
        return Enum.TryParse<AiKeyStorageMode>(raw, ignoreCase: true, out var mode) ? mode : null;
    }

    private static AiAuthMode? ParseAuthMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return Enum.TryParse<AiAuthMode>(raw, ignoreCase: true, out var mode) ? mode : null;
    }
}
