using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Represents an embedded XML section within the policy file.
/// Used for capturing sections that may not be fully deserialized.
/// </summary>
public class RawSection
{
    /// <summary>
    /// Gets or sets the name of the XML section.
    /// </summary>
    [XmlAttribute]
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the data content of the XML section.
    /// </summary>
    [XmlElement]
    public string Data { get; set; } = "";
}

/// <summary>
/// Represents the complete result of converting a WDAC policy file.
/// Contains both the parsed policy object and metadata for display.
/// This class accumulates all relevant information about a WDAC policy
/// including its source file, rule counts, and current status.
/// </summary>
public sealed class WdacPolicyConversionResult
{
    /// <summary>
    /// Gets or sets the deserialized WDAC policy object containing all policy rules and settings.
    /// This is null if the policy could not be successfully parsed.
    /// </summary>
    public SiPolicy? PolicyObject { get; set; }

    /// <summary>
    /// Gets or sets the number of file rules in the policy.
    /// </summary>
    public int FileRuleCount { get; set; }

    /// <summary>
    /// Gets or sets the number of signers in the policy.
    /// </summary>
    public int SignerCount { get; set; }

    /// <summary>
    /// Gets or sets the number of signing scenarios in the policy.
    /// </summary>
    public int ScenarioCount { get; set; }

    /// <summary>
    /// Gets or sets whether the policy file is signed.
    /// </summary>
    public bool IsSigned { get; set; }

    /// <summary>
    /// Gets or sets the full file path to the source CIP (Code Integrity Policy) file.
    /// </summary>
    public string CipPath { get; set; } = "";

    /// <summary>
    /// Gets or sets the raw XML representation of the policy file.
    /// </summary>
    public string Xml { get; set; } = "";

    /// <summary>
    /// Gets or sets the current deployment status of this policy.
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Gets or sets the scope of this policy.
    /// </summary>
    public string PolicyScope { get; set; } = "";

    /// <summary>
    /// Gets the policy ID from the policy object.
    /// Returns empty string if policy object is not available.
    /// </summary>
    public string PolicyId => PolicyObject?.PolicyID ?? "";

    /// <summary>
    /// Gets the base policy ID that this policy extends.
    /// Returns empty string if policy object is not available.
    /// </summary>
    public string BasePolicyId => PolicyObject?.BasePolicyID ?? "";

    /// <summary>
    /// Gets the collection of file-based rules within this policy.
    /// Returns an empty enumerable if no policy object is available.
    /// </summary>
    public IEnumerable<FileRuleBase> FileRules =>
        PolicyObject?.FileRules?.OfType<FileRuleBase>() ?? [];

    /// <summary>
    /// True if the source file is the single-policy format file "SiPolicy.p7b".
    /// </summary>
    [XmlIgnore]
    public bool IsSinglePolicy => string.Equals(Path.GetFileName(CipPath), "SiPolicy.p7b", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The policy's own activation mode: "Audit" if the "Enabled:Audit Mode"
    /// rule option is present, otherwise "Enforced". Taken from the parsed
    /// rules when available, else from the raw XML; <see cref="string.Empty"/>
    /// if neither is available.
    /// </summary>
    [XmlIgnore]
    public string RawMode
    {
        get
        {
            // An empty rule list falls through to the XML check instead of returning "Enforced",
            // so a policy object with no rules still gets its mode from the raw text.
            if (PolicyObject?.Rules is not null && PolicyObject.Rules.Count > 0)
            {
                return
                    PolicyObject.Rules.Any(r => r.Item == OptionType.EnabledAuditMode)
                    ? "Audit" :
                    "Enforced";
            }

            if (!string.IsNullOrWhiteSpace(Xml))
            {
                // This is a plain substring search, so the option text appearing anywhere in the
                // XML, such as in a comment or a setting value, also gives "Audit".
                return
                    Xml.Contains("Enabled:Audit Mode", StringComparison.OrdinalIgnoreCase)
                    ? "Audit" :
                    "Enforced";
            }

            // Empty rather than "Enforced", so that Mode can tell "unknown" apart from a real mode
            // and fall back to InheritedMode.
            return "";
        }
    }

    /// <summary>
    /// The activation mode shown for this policy. For a supplemental policy
    /// with an inherited mode, the inherited mode is used; otherwise the
    /// policy's own <see cref="RawMode"/>, falling back to <see cref="InheritedMode"/>.
    /// </summary>
    [XmlIgnore]
    public string Mode
    {
        get
        {
            // A supplemental policy takes its base policy's mode, even if its own rule options say
            // otherwise, since that is how it will actually behave once applied.
            if (IsSupplementalPolicy && !string.IsNullOrEmpty(InheritedMode))
            {
                return InheritedMode;
            }

            // When neither parsed rules nor XML are available, RawMode is empty and the inherited
            // mode is used instead, which may itself be empty.
            return string.IsNullOrEmpty(RawMode) ? InheritedMode : RawMode;
        }
    }

    /// <summary>
    /// Inherited activation mode from the base policy for supplemental policies (set only for display).
    /// </summary>
    [XmlIgnore]
    public string InheritedMode { get; set; } = "";

    /// <summary>
    /// True if the policy declares itself a supplemental policy, or if
    /// <see cref="PolicyId"/> differs from <see cref="BasePolicyId"/>.
    /// </summary>
    [XmlIgnore]
    public bool IsSupplementalPolicy
    {
        get
        {
            // An explicit supplemental type wins outright; a policy whose type is unspecified or
            // set to base can still count as supplemental through the id comparison below.
            if (PolicyObject is { PolicyTypeSpecified: true } &&
                PolicyObject.PolicyType == PolicyType.SupplementalPolicy)
            {
                return true;
            }

            // Braces and surrounding whitespace are stripped so that "{ABC}" and "ABC" compare as
            // the same id; only a differing pair marks a supplemental policy, and a missing id or
            // base id makes it a base policy.
            var id = PolicyId?.Trim().Trim('{', '}');
            var baseId = BasePolicyId?.Trim().Trim('{', '}');

            return !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(baseId) &&
                                                        !string.Equals(id, baseId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Display text for the policy status list.
    /// Shows policy mode when available, falling back to status.
    /// </summary>
    [XmlIgnore]
    public string StatusDisplay => !string.IsNullOrEmpty(Mode) ? Mode : Status;

    /// <summary>
    /// Display name for the policies picker list.
    /// Returns the display name from the policy object, the file name, or the policy id.
    /// </summary>
    [XmlIgnore]
    public string PickerName
    {
        get
        {
            // Prefer the policy's own Name attribute; otherwise fall back to
            // the file name, then the raw policy id.
            var name = PolicyObject?.DisplayName;
            // Whitespace-only display names are skipped, so the picker never shows a blank entry.
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            if (!string.IsNullOrWhiteSpace(CipPath))
            {
                // GetFileName returns "" for a path ending in a separator, so this branch can
                // still give an empty name.
                return Path.GetFileName(CipPath);
            }

            // The placeholder text ensures the picker always gets a non-empty label.
            return !string.IsNullOrWhiteSpace(PolicyId) ? PolicyId : "(unreadable policy)";
        }
    }

    /// <summary>
    /// Human-readable kind of this policy: "Base" or "Supplemental".
    /// </summary>
    [XmlIgnore]
    public string PolicyKind => !IsSupplementalPolicy ? "Base" : "Supplemental";

    /// <summary>
    /// When the background status refresh last produced a fresh result for
    /// this specific policy (null before its own first refresh completes).
    /// </summary>
    [XmlIgnore]
    public DateTime? RefreshedAt { get; set; }

    /// <summary>
    /// Whether this policy's own last background refresh failed
    /// (that is, <see cref="RefreshIssue"/> is set).
    /// </summary>
    [XmlIgnore]
    public bool RefreshFailed => !string.IsNullOrEmpty(RefreshIssue);

    /// <summary>
    /// <see cref="RefreshedAt"/> formatted for display ("" before first refresh).
    /// </summary>
    [XmlIgnore]
    public string RefreshedAtText => RefreshedAt?.ToString("g") ?? "";

    /// <summary>
    /// When this policy was applied; null if unknown.
    /// </summary>
    [XmlIgnore]
    public DateTime? AppliedAt { get; set; }

    /// <summary>
    /// <see cref="AppliedAt"/> formatted for display.
    /// </summary>
    [XmlIgnore]
    public string AppliedAtText => AppliedAt?.ToString("g") ?? "-";

    /// <summary>
    /// This policy's own refresh outcome
    /// ("OK", the failure reason, or "" if it hasn't been refreshed yet).
    /// </summary>
    [XmlIgnore]
    public string RefreshResult => RefreshFailed ? "Failed: " + RefreshIssue : RefreshedAt is not null ? "OK" : "";

    /// <summary>
    /// The reason this policy's own last background refresh failed;
    /// empty if the last refresh succeeded or hasn't run yet.
    /// </summary>
    [XmlIgnore]
    public string RefreshIssue { get; set; } = "";
}
