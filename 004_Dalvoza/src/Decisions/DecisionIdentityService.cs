using System.Security.Cryptography;
using System.Text;
using Dalvoza.Models;

namespace Dalvoza.Decisions;

/// <summary>
/// One decision path's evidence, already normalized and parsed by the
/// collector. Any subset may be present; the service picks the fields the
/// requested scope uses. Immutable.
/// </summary>
public sealed class DecisionIdentityInput
{
    public DecisionScope Scope { get; init; }
    public string PublisherName { get; init; }
    public string IssuerName { get; init; }
    public string PublisherTBSHash { get; init; }
    public string IssuerTBSHash { get; init; }
    public string OriginalFileName { get; init; }
    public string FileName { get; init; }
    public string InternalName { get; init; }
    public string FileDescription { get; init; }
    public string ProductName { get; init; }
    public string FolderPath { get; init; }
    public string SHA256 { get; init; }
    public string ApplicationName { get; init; }
    public string ApplicationVersion { get; init; }
    public string TenantId { get; init; } = "";
}

public sealed class DecisionIdentity
{
    /// <summary>"HWDEC:v1:" + 64 lowercase hex chars of SHA-256(CanonicalMaterial).</summary>
    public string Key { get; init; } = "";
    public string CanonicalMaterial { get; init; } = "";
    public DecisionScope Scope { get; init; }

    /// <summary>
    /// False when the inputs did not support the requested scope and the key
    /// was built from the low-confidence fallback material.
    /// </summary>
    public bool IsConfident { get; init; }
    public string Reason { get; init; } = "";
}

/// <summary>
/// Computes stable, collision-resistant decision keys. The key is the sole
/// identity of a decision: it never changes when an administrator edits
/// Decision, owner, ticket, notes, review or audit fields.
///
/// Algorithm: normalize each identity field (Unicode NFC, trim, collapse
/// internal whitespace, upper-case); build a strict canonical string
/// "hwdec=v1\ntenant=&lt;D-form guid&gt;\nscope=&lt;scope&gt;" followed by
/// "field=value" lines of the fields used by that scope, in a fixed order;
/// then SHA-256 that UTF-8 string and prefix with "HWDEC:v1:".
///
/// Publisher-only scopes deliberately omit file names, SHA256 and product
/// name: one publisher signature then maps to one shared Allow/Block
/// decision while the per-file evidence stays on the file rows.
/// </summary>
public sealed class DecisionIdentityService
{
    public const string KeyPrefix = "HWDEC:v1:";
    public const string FormatVersion = "v1";

    public DecisionIdentity Compute(DecisionIdentityInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        string tenant = NormalizeTenant(input.TenantId);
        string publisher = Norm(input.PublisherName);
        string issuer = Norm(input.IssuerName);
        string issuerTB = NormHex(input.IssuerTBSHash);
        string publisherTB = NormHex(input.PublisherTBSHash);
        string org = Norm(input.OriginalFileName);
        string file = Norm(input.FileName);
        string intName = Norm(input.InternalName);
        string fileDesc = Norm(input.FileDescription);
        string product = Norm(input.ProductName);
        string folder = NormPath(input.FolderPath);
        string sha = NormHex(input.SHA256);
        // A digest that is not exactly 64 hex characters is treated as absent, so Hash scope falls
        // back rather than keying on it.
        if (sha.Length != 64) sha = ""; // never key on a partial or malformed digest
        string appName = Norm(input.ApplicationName);
        string appVersion = Norm(input.ApplicationVersion);

        // Scope determines which fields may take part (e.g. a whole-publisher
        // scope must NOT include the per-file values, or the same publisher Allow
        // would re-split by file). If the inputs don't support the chosen scope,
        // fall back to a LOW-confidence key that hashes everything in evidence, so
        // a record with rich capture is never collapsed into one empty-key rule.
        var attrs = new List<(string Name, string Value)>();
        bool hasCertChain, scopeOk;
        string reason;
        switch (input.Scope)
        {
            case DecisionScope.Publisher:
                // hasCertChain always equals scopeOk in every branch, so IsConfident is true
                // exactly when the scope's required fields were present.
                hasCertChain = publisher.Length > 0 && issuerTB.Length > 0;
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "Publisher scope requires PublisherName and IssuerTBSHash.";
                attrs.Add(("issuertbs", issuerTB));
                attrs.Add(("publisher", publisher));
                break;
            case DecisionScope.FilePublisher:
                hasCertChain = publisher.Length > 0 && issuerTB.Length > 0 && org.Length > 0;
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "FilePublisher scope requires PublisherName, IssuerTBSHash and OriginalFileName.";
                attrs.Add(("issuertbs", issuerTB));
                attrs.Add(("publisher", publisher));
                attrs.Add(("originalfilename", org));
                break;
            case DecisionScope.FileAttribute:
                hasCertChain = org.Length > 0 || intName.Length > 0;
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "FileAttribute scope requires OriginalFileName or InternalName.";
                attrs.Add(("originalfilename", org));
                attrs.Add(("internalname", intName));
                attrs.Add(("filedescription", fileDesc));
                attrs.Add(("product", product));
                break;
            case DecisionScope.FilePath:
                hasCertChain = folder.Length > 0 && (file.Length > 0 || org.Length > 0);
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "FilePath scope requires a folder path and file name.";
                attrs.Add(("folder", folder));
                // Falls back to OriginalFileName when FileName is empty, matching the requirement
                // that one of the two is present.
                attrs.Add(("file", file.Length > 0 ? file : org));
                break;
            case DecisionScope.Hash:
                hasCertChain = sha.Length == 64;
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "Hash scope requires a 64-character SHA256.";
                attrs.Add(("sha256", sha));
                break;
            case DecisionScope.Application:
                hasCertChain = appName.Length > 0;
                scopeOk = hasCertChain;
                reason = scopeOk ? "" : "Application scope requires an application or product name.";
                attrs.Add(("publisher", publisher));
                attrs.Add(("application", appName));
                attrs.Add(("version", appVersion));
                break;
            default:
                hasCertChain = false;
                scopeOk = false;
                reason = "No rule scope could be determined.";
                break;
        }
        // The requested scope's inputs are absent: escalate to the broadest key
        // so a record with rich capture is NEVER collapsed into one empty-key
        // rule even if producers mis-assign the scope.
        if (!scopeOk)
        {
            // Fallback material adds "confidence=low", so it never hashes the same as a confident
            // key with equal field values. The scope line still keeps different scopes apart.
            attrs.Clear();
            attrs.Add(("confidence", "low"));
            attrs.Add(("publisher", publisher));
            attrs.Add(("issuer", issuer));
            attrs.Add(("issuertbs", issuerTB));
            attrs.Add(("publishertbs", publisherTB));
            attrs.Add(("originalfilename", org));
            attrs.Add(("file", file));
            attrs.Add(("internalname", intName));
            attrs.Add(("filedescription", fileDesc));
            attrs.Add(("product", product));
            attrs.Add(("sha256", sha));
        }

        var canonical = new StringBuilder();
        // Field order and names are part of the key: reordering or renaming any line changes every
        // key already stored.
        canonical.Append("hwdec=").Append(FormatVersion);
        canonical.Append("\ntenant=").Append(tenant);
        // The scope enum name is part of the hash, so renaming an enum member silently re-keys all
        // its decisions.
        canonical.Append("\nscope=").Append(input.Scope.ToString().ToLowerInvariant());
        foreach (var (name, value) in attrs)
            canonical.Append('\n').Append(name).Append('=').Append(value);

        string material = canonical.ToString();
        // Example: the material is UTF-8 encoded and hashed, and 32 bytes become 64 lowercase hex
        // characters, giving a 73-character key with the prefix; IsValidKey checks exactly this
        // form.
        string key = KeyPrefix + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new DecisionIdentity
        {
            Key = key,
            CanonicalMaterial = material,
            Scope = input.Scope,
            IsConfident = hasCertChain && scopeOk,
            Reason = reason
        };
    }

    /// <summary>True for a well-formed v1 HWDEC key.</summary>
    public static bool IsValidKey(string key) =>
        key != null
        && key.Length == KeyPrefix.Length + 64
        && key.StartsWith(KeyPrefix, StringComparison.Ordinal)
        && key.AsSpan(KeyPrefix.Length).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Preferred rule scope for an exported row: Publisher, FilePublisher,
    /// FileAttribute, FilePath or Hash; Unresolved for any other rule type.
    /// </summary>
    public static DecisionScope ScopeFor(AppControlRuleType rule, bool hasOriginalFileName) => rule switch
    {
        AppControlRuleType.Publisher => hasOriginalFileName ? DecisionScope.FilePublisher : DecisionScope.Publisher,
        AppControlRuleType.FileAttribute => DecisionScope.FileAttribute,
        AppControlRuleType.FilePath => DecisionScope.FilePath,
        AppControlRuleType.Hash => DecisionScope.Hash,
        _ => DecisionScope.Unresolved
    };

    /// <summary>
    /// Canonical tenant form for keys and decision queries (GUID, D format).
    /// Keys are tenant-scoped, so an empty tenant cannot produce a valid key.
    /// </summary>
    public static string NormalizeTenant(string tenantId)
    {
        // Example: " {A1B2...} " in braces with spaces parses and becomes lowercase D form without
        // braces, so differently formatted input gives the same key. Guid.Empty is rejected.
        if (!Guid.TryParse(tenantId?.Trim(), out var guid) || guid == Guid.Empty)
            throw new ArgumentException("A tenant ID (GUID) is required for a DecisionKey; keys are tenant-scoped.", nameof(tenantId));
        return guid.ToString("D");
    }

    // NFC, trim, collapse internal whitespace (incl. control chars) to a
    // single space, upper-case.
    internal static string Norm(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder();
        bool pendingSpace = false;
        foreach (char c in s.Normalize(NormalizationForm.FormC).Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // A run of whitespace or control characters becomes one space; since the input was
                // trimmed, no space is added at either end.
                pendingSpace = true;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    // Certificate/hash values: hex digits (case as given) with optional
    // separators (space, colon, dash); separators dropped, digits
    // upper-cased. Empty string if the value is not clean hex so a garbled
    // value can never contribute to a key.
    internal static string NormHex(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Example: "ab:CD-01" becomes "ABCD01"; any other character, such as 'g', makes the
            // whole value empty.
            if (Uri.IsHexDigit(c)) sb.Append(char.ToUpperInvariant(c));
            else if (c is ' ' or '-' or ':') continue;
            else return "";
        }
        return sb.ToString();
    }

    // Backslash-separated path normalization: NFC, '/' -> '\\', collapse
    // doubled separators (repeatedly, to a fixed point), trim trailing
    // separators, upper-case.
    internal static string NormPath(string s)
    {
        string p = Norm(s).Replace('/', '\\');
        // Repeated until stable, so "a\\\\\\b" becomes "A\B"; a leading UNC "\\" is collapsed to
        // one backslash too.
        while (p.Contains(@"\\", StringComparison.Ordinal))
            p = p.Replace(@"\\", @"\", StringComparison.Ordinal);
        return p.TrimEnd('\\');
    }
}
