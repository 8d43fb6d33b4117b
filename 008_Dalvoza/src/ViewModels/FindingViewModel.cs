/*
 * Flattens CVE, enforcement and config-gap records into one init-only shape so that a list of
 * mixed findings can bind to the same template. From picks the mapping by runtime type and returns
 * null for anything else, so callers must drop nulls before binding. The Has flags are computed
 * from the mapped strings on every read, so an empty or null-coalesced remediation hides its
 * section.
 */
namespace Dalvoza.ViewModels;

/// <summary>
/// Unified view model for findings.
/// Makes CVE, enforcement, and config gap data bindable from a single typed collection.
/// </summary>
public sealed class FindingViewModel
{
    /// <summary>Bind remediation section visibility.</summary>
    public bool HasPowerShell => !string.IsNullOrEmpty(PowerShell);

    /// <summary>Bind remediation section visibility.</summary>
    public bool HasIntune => !string.IsNullOrEmpty(Intune);

    /// <summary>Bind remediation section visibility.</summary>
    public bool HasGpo => !string.IsNullOrEmpty(Gpo);

    /// <summary>Bind remediation section visibility.</summary>
    public bool HasDocs => !string.IsNullOrEmpty(DocsUrl);

    /// <summary>
    /// Creates a view model from any supported finding type.
    /// Returns <see langword="null"/> for unrecognized concrete types.
    /// </summary>
    public static FindingViewModel? From(object source) => source switch
    {
        CveDetail cve => new FindingViewModel
        {
            Kind = "CVE",
            Title = cve.Cve,
            Subtitle = $"CVSS {cve.CvssDisplay} · {cve.Severity} · {cve.SoftwareName} {cve.SoftwareVersion}",
            Priority = cve.Priority,
            PriorityLabel = cve.PriorityLabel,
            PriorityColor = cve.PriorityColor,
            Impact = cve.Impact,
            PowerShell = cve.RemediationPowerShell,
            Intune = cve.RemediationIntune,
            Gpo = cve.RemediationGpo,
            DocsUrl = cve.DocsUrl,
        },
        EnforcementDetail enf => new FindingViewModel
        {
            Kind = "Enforcement",
            Title = enf.Component + ": " + enf.FriendlyName,
            Subtitle = $"{enf.Verdict} · {enf.Count}× · e.g. {enf.Sample}",
            Priority = enf.Priority,
            PriorityLabel = enf.PriorityLabel,
            PriorityColor = enf.PriorityColor,
            Impact = enf.Impact ?? "",
            PowerShell = enf.RemediationPs ?? "",
            Intune = enf.RemediationIntune ?? "",
            Gpo = enf.RemediationGpo ?? "",
            DocsUrl = enf.DocsUrl,
        },
        ConfigGapDetail gap => new FindingViewModel
        {
            Kind = "ConfigGap",
            Title = gap.FriendlyName,
            Subtitle = gap.Category + " · " + gap.ConfigurationId,
            Priority = gap.Priority,
            PriorityLabel = gap.PriorityLabel,
            PriorityColor = gap.PriorityColor,
            Impact = gap.Impact ?? "",
            PowerShell = gap.RemediationPs ?? "",
            Intune = gap.RemediationIntune ?? "",
            Gpo = gap.RemediationGpo ?? "",
            DocsUrl = gap.DocsUrl,
        },
        _ => null,
    };

    /// <summary>
    /// From sets this to "CVE", "Enforcement" or "ConfigGap"; it stays empty only when the object
    /// is built directly with an initializer.
    /// </summary>
    public string Kind { get; init; } = "";

    public string Title { get; init; } = "";

    /// <summary>
    /// Built per kind: a config gap with Category "Network" and ConfigurationId "C1" gives "Network
    /// · C1".
    /// </summary>
    public string Subtitle { get; init; } = "";

    /// <summary>
    /// The "medium" default matches the ConfigGapDetail default, and From always overwrites it with
    /// the source priority.
    /// </summary>
    public string Priority { get; init; } = "medium";

    public string PriorityLabel { get; init; } = "";

    /// <summary>
    /// This default matches the grey that ConfigGapDetail uses for low or unrecognised priorities.
    /// </summary>
    public string PriorityColor { get; init; } = "#888888";

    public string Impact { get; init; } = "";

    /// <summary>
    /// Null remediation text from enforcement or gap sources becomes "", which makes HasPowerShell
    /// false; Intune and Gpo follow the same rule.
    /// </summary>
    public string PowerShell { get; init; } = "";

    public string Intune { get; init; } = "";

    public string Gpo { get; init; } = "";

    public string DocsUrl { get; init; } = "";
}
