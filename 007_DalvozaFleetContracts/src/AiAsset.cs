using System;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One inventoried AI asset as reported by an endpoint.
/// </summary>
/// <remarks>
/// <para><b>Posture, not enforcement.</b> Every field below is what the device authored
/// or observed.</para>
/// </remarks>
public sealed record AiAsset
{
    /// <summary>Stable key: <c>ai.&lt;id&gt;.&lt;fingerprint8&gt;</c>, or <c>ai.unresolved.&lt;id&gt;</c>
    /// when the process image path could not be resolved.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Catalogue identifier, for example <c>claude-cowork</c> or <c>ollama</c>.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Asset kind, for example <c>claude</c>.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>User account that owns the asset, when known.</summary>
    public string User { get; init; } = string.Empty;

    public string? Version { get; init; }

    public string? Executable { get; init; }

    /// <summary>
    /// Null when the executable could not be hashed, for example when the image path was
    /// unresolved.
    /// </summary>
    public string? Sha256 { get; init; }

    public string? Signer { get; init; }

    // --- permission posture as authored ---

    public bool? ShellAccess { get; init; }

    public bool? PowerShellAccess { get; init; }

    /// <summary>Filesystem scope, or <c>Unknown</c> when it could not be determined.</summary>
    public string FilesystemAccess { get; init; } = "Unknown";

    public bool? NetworkAccess { get; init; }

    /// <summary>
    /// True only when the device authored approval of every action without prompting.
    /// </summary>
    public bool UnrestrictedApproval { get; init; }

    /// <summary>
    /// Zero can mean no rules were authored, not that access is unrestricted.
    /// </summary>
    public int PermissionRuleCount { get; init; }

    /// <summary>Plain-language statement of where these values came from.</summary>
    public string Basis { get; init; } = string.Empty;
}
