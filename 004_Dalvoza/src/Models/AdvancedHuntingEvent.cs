using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.Models;

/// <summary>
/// Strongly-typed model for a single decoded CodeIntegrity event from Microsoft Defender advanced hunting.
/// Fields are populated from the AdditionalFields JSON blob plus the row envelope columns.
/// </summary>
public sealed class AdvancedHuntingEvent
{
    /// <summary>
    /// Envelope columns and AdditionalFields values are all nullable because any of them may be
    /// absent from a row. The Effective* getters and FolderOnly/FullPath fall back accordingly.
    /// </summary>
    public DateTime? Timestamp { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? ActionType { get; set; }          // AppControlCodeIntegrityPolicyBlocked / Audited / SigningInformation / ScriptBlocked / ScriptAudited
    public string? FileName { get; set; }
    public string? FolderPath { get; set; }
    public string? SHA1 { get; set; }
    public string? SHA256 { get; set; }
    public string? IssuerName { get; set; }
    public string? IssuerTBSHash { get; set; }
    public string? PublisherName { get; set; }
    public string? PublisherTBSHash { get; set; }
    public string? AuthenticodeHash { get; set; }
    public string? PolicyId { get; set; }
    public string? PolicyName { get; set; }
    public string? OriginalFileName { get; set; }
    public string? ProductName { get; set; }
    public string? InternalName { get; set; }
    public string? FileDescription { get; set; }
    public string? FileVersion { get; set; }
    public string? HostProductName { get; set; }
    public string? HostProductVersion { get; set; }
    public string? HostCompanyName { get; set; }
    public string? HostFileName { get; set; }
    public string? EtwCorrelationId { get; set; }

    // Parsed Signatures array
    public List<AdvancedHuntingSigner> Signers { get; set; } = new();

    // Devices this event was seen on.
    public List<string> DeviceIds { get; set; } = new();

    // Why this row's signer data looks the way it does - populated at hydration
    // time so the UI can say something useful instead of a blank.
    public string? LocalDetails { get; set; }

    /// <summary>
    /// Counts every entry in Signers, including ones that are not usable.
    /// </summary>
    public bool HasMultipleSigners => Signers.Count > 1;

    /// <summary>
    /// True if a LOCAL verification pass recovered usable signer data for this row.
    /// </summary>
    public bool LocalSignerRecovered =>
        Signers.Any(s => s.Source == SignerSource.LiveVerification && s.IsUsable);

    /// <summary>
    /// A usable signer from the Signers list when the row carries no issuer hash of its own;
    /// null otherwise.
    /// </summary>
    public AdvancedHuntingSigner? EffectiveSigner =>
        string.IsNullOrWhiteSpace(IssuerTBSHash)
            ? Signers.FirstOrDefault(s => s.IsUsable)
            : null;

    /// <summary>
    /// Issuer hash to PIN. Row value wins; otherwise the recovered signer's.
    /// </summary>
    public string? EffectiveIssuerTBSHash =>
        string.IsNullOrWhiteSpace(IssuerTBSHash) ? EffectiveSigner?.IssuerTBSHash : IssuerTBSHash;

    /// <summary>
    /// Same rule as EffectiveIssuerTBSHash. The row value wins when it has text. Otherwise the
    /// recovered signer's value is used, which exists only when the row's own IssuerTBSHash is
    /// blank.
    /// </summary>
    public string? EffectiveIssuerName =>
        string.IsNullOrWhiteSpace(IssuerName) ? EffectiveSigner?.IssuerName : IssuerName;

    public string? EffectivePublisherName =>
        string.IsNullOrWhiteSpace(PublisherName) ? EffectiveSigner?.PublisherName : PublisherName;

    /// <summary>
    /// If the row has an issuer hash but no publisher hash, this stays null. EffectiveSigner is
    /// null whenever IssuerTBSHash is set, so the Signers list is never consulted.
    /// </summary>
    public string? EffectivePublisherTBSHash =>
        string.IsNullOrWhiteSpace(PublisherTBSHash) ? EffectiveSigner?.PublisherTBSHash : PublisherTBSHash;

    /// <summary>Distinct devices the file was seen on (set when the grid aggregates by signer).</summary>
    public long? DeviceCount { get; set; }

    /// <summary>Total events collapsed into this row (set when the grid aggregates by signer).</summary>
    public long? EventCount { get; set; }

    /// <summary>True when this event is a signer-level aggregate rather than a single device execution.</summary>
    public bool AggregatedSource { get; set; }

    public string FolderOnly
    {
        get
        {
            var path = FolderPath;
            // When there is no path or no file name, the path is returned as is, and an empty
            // string is returned for null.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(FileName))
            {
                return path ?? "";
            }

            // The match needs a backslash before the name, so a folder ending in text such as
            // "xcmd.exe" is not trimmed for FileName "cmd.exe".
            if (!path.EndsWith("\\" + FileName, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            // Removes the name plus its separator. "C:\\Tools\\a.exe" with FileName "a.exe"
            // (length 5, plus 1) gives "C:\\Tools".
            return path.Substring(0, path.Length - FileName.Length - 1);
        }
    }

    public string FullPath
    {
        get
        {
            if (!string.IsNullOrEmpty(FolderPath))
            {
                // Unlike FolderOnly, this check needs no separator, so any FolderPath that already
                // ends with the file name is taken as the full path.
                if (FileName != null && FolderPath.EndsWith(FileName, StringComparison.OrdinalIgnoreCase))
                {
                    return FolderPath;
                }

                // Path.Combine uses the platform's separator, and a FileName that is itself rooted
                // would replace the folder.
                return Path.Combine(FolderPath, FileName ?? "");
            }

            return FileName ?? "";
        }
    }

    /// <summary>
    /// Both the code-integrity and script variants count, compared case-insensitively.
    /// </summary>
    public bool IsBlock => string.Equals(ActionType, "AppControlCodeIntegrityPolicyBlocked", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(ActionType, "AppControlCIScriptBlocked", StringComparison.OrdinalIgnoreCase);
    public bool IsAudit => string.Equals(ActionType, "AppControlCodeIntegrityPolicyAudited", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(ActionType, "AppControlCIScriptAudited", StringComparison.OrdinalIgnoreCase);
    public bool IsSigningInfo => string.Equals(ActionType, "AppControlCodeIntegritySigningInformation", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True if any signer hint is present, even a publisher name alone or a signer that is not
    /// usable. This is broader than having a hash that can be pinned.
    /// </summary>
    public bool IsSigned => !string.IsNullOrWhiteSpace(PublisherName) ||
                            !string.IsNullOrWhiteSpace(PublisherTBSHash) ||
                            !string.IsNullOrWhiteSpace(IssuerTBSHash) ||
                            Signers.Count > 0;

    /// <summary>
    /// Matches "Microsoft" anywhere, or both "Windows" and "Component" together, in either the
    /// effective publisher or the effective issuer. &amp;&amp; binds tighter than ||.
    /// </summary>
    public bool IsMicrosoftSigned => ContainsMicrosoft(EffectivePublisherName) || ContainsMicrosoft(EffectiveIssuerName);

    /// <summary>
    /// Decided from the ".sys" extension of FileName alone.
    /// </summary>
    public bool IsKernelMode => !string.IsNullOrEmpty(FileName) && FileName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase);

    public bool IsScript => string.Equals(ActionType, "AppControlCIScriptBlocked", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(ActionType, "AppControlCIScriptAudited", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsMicrosoft(string? s)
        => !string.IsNullOrEmpty(s) && (s.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                                        s.Contains("Windows", StringComparison.OrdinalIgnoreCase) &&
                                        s.Contains("Component", StringComparison.OrdinalIgnoreCase));
}
