using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>One signer declared by a <c>&lt;Signers&gt;</c> element of an AppControl policy. Flat DTO;
/// the parsed Conditions list collapses to a human-readable <c>Match</c> string on the
/// matching <see cref="AppControlPolicyRuleView"/> for display.</summary>
public sealed record AppControlPolicySignerView
{
    /// <summary>
    /// Signer ID from the policy body, which rules and supplemental signer lists refer to.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>One of: TBS, Wellknown, FilePublisher, Publisher, Issuer, OemId, WHQLPublisher.</summary>
    public string RootType { get; init; } = string.Empty;
    /// <summary>For roots, the comma-joined root value (cert thumbprint, OID list, etc). For leaves, empty.</summary>
    public string RootValue { get; init; } = string.Empty;
    /// <summary>Inner FilePublisherSignerRule compact string. Populated for PCA-2023 unnamed
    /// signers and named cert-CN signers.</summary>
    public string? Publisher { get; init; }
    /// <summary>Inner IssuerSignerRule compact string.</summary>
    public string? Issuer { get; init; }
    /// <summary>Inner OemIdSignerRule compact string (3-char Microsoft-format ID).</summary>
    public string? OemId { get; init; }
    /// <summary>EKU OIDs (1.3.6.1.x.x.x) — populated for any signer with EKU conditions.</summary>
    public IReadOnlyList<string> Ekus { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Raw numeric attribute value carried through as an int for display.
    /// </summary>
    public int FileAttributes { get; init; }
    /// <summary>
    /// Names of the places that reference this signer; empty by default, never null.
    /// </summary>
    public IReadOnlyList<string> UsedFor { get; init; } = Array.Empty<string>();
}

/// <summary>One allow/deny rule from a <c>&lt;FileRules&gt;</c> block. Trust cert sentinels live
/// here too (see Kind="TrustCertificate") so the UI can edit them in the same grid.</summary>
public sealed record AppControlPolicyRuleView
{
    /// <summary>
    /// Rule ID from the policy body; trust-certificate entries carry their own ID here too.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>Allow | Deny | Level | FileAttrib | BasicFileAttrib | TrustCertificate.</summary>
    public string Kind { get; init; } = string.Empty;
    /// <summary>
    /// Empty rather than null when the policy gives no friendly name.
    /// </summary>
    public string FriendlyName { get; init; } = string.Empty;
    /// <summary>Human-readable text: e.g. "FilePublisher: O=… CN=… prod/signed" or "PCA-2023 HashSha256=…".</summary>
    public string Match { get; init; } = string.Empty;
    /// <summary>Optional WDAC *SCENARIO sentinel name resolved from a well-known EKU OID
    /// (e.g. <c>WDAC_SCENARIO_BINARY_SIGNING_ACCESS = 1.3.6.1.4.1.311.3.6.2.1.1</c>). Null when
    /// no scenario is encoded.</summary>
    public string? Scenario { get; init; }
}

/// <summary>
/// Request body for uploading one policy; Xml is required content, while FriendlyName and Notes may
/// be null.
/// </summary>
public sealed record AppControlPolicyUploadRequest
{
    /// <summary>Raw XML body of the policy. Hub computes SHA-256 over UTF-8 bytes.</summary>
    public string Xml { get; init; } = string.Empty;
    public string? FriendlyName { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// One stored policy version; several rows can share a PolicyId and differ by Version.
/// </summary>
public sealed record AppControlPolicySummary
{
    public Guid PolicyVersionId { get; init; }
    public Guid PolicyId { get; init; }
    /// <summary>
    /// Null when there is no base to link to, as for a base policy itself.
    /// </summary>
    public Guid? BasePolicyId { get; init; }
    public int Version { get; init; }
    public string FriendlyName { get; init; } = string.Empty;
    public bool IsBasePolicy { get; init; }
    /// <summary>uppercase hex of v.PolicyHash (the file's own root SHA-256, captured at
    /// upload from p.HashValue[0]); fallback to SHA-256(UTF-8(XML)) when the parser
    /// didn't capture a hash. Name kept for client backwards compat.</summary>
    public string XmlSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Size of the stored policy document in bytes.
    /// </summary>
    public int SizeBytes { get; init; }
    public DateTimeOffset UploadedAtUtc { get; init; }
    /// <summary>
    /// Null when no uploader was recorded.
    /// </summary>
    public string? UploadedBy { get; init; }
    public string? Notes { get; init; }
    /// <summary>True when this is a supplemental policy whose anchor SupplementalPolicySigners
    /// reference no signer the parser found in the body (typically because SI Signing Designer's
    /// output omitted the <c>&lt;Signers&gt;</c> block). Set by the list server projection;
    /// per-row POST .../publish surfaces the same warning at Publish submit time.</summary>
    public bool IsOrphanedSupplemental { get; init; }
}

public sealed record AppControlPolicyUploadResult
{
    /// <summary>
    /// Defaults to an empty summary rather than null, so callers can read fields without a null
    /// check.
    /// </summary>
    public AppControlPolicySummary Policy { get; init; } = new();
    /// <summary>True when the same XML hash was already in the catalog and we returned the existing row.</summary>
    public bool WasDuplicate { get; init; }
}

/// <summary>
/// A summary paired with the full policy XML it describes.
/// </summary>
public sealed record AppControlPolicyContent
{
    public AppControlPolicySummary Policy { get; init; } = new();
    public string Xml { get; init; } = string.Empty;
}
