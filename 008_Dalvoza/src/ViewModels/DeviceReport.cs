/*
 * Holds one device's report for display: its name, verdict, body text, an error flag with summary,
 * and four lists of detail rows. The Has flags are computed from list counts on each read, so rows
 * added after construction show up.
 */
namespace Dalvoza.ViewModels;

public sealed class DeviceReport
{
    public string DeviceName  { get; init; } = "";
    public string Verdict     { get; init; } = "";
    public string Body        { get; init; } = "";
    public bool   HasErrors   { get; init; }
    public string ErrorSummary { get; init; } = "";

    // Structured rows for the detail tables. Empty list = no findings.
    public List<CveDetail>         Vulnerabilities { get; } = new();
    public List<EnforcementDetail> Enforcement     { get; } = new();
    public List<ConfigGapDetail>   ConfigGaps      { get; } = new();
    public List<ActivityDetail>    Activity        { get; } = new();

    public bool HasVulns       => Vulnerabilities.Count > 0;
    public bool HasEnforcement => Enforcement.Count > 0;
    public bool HasConfigGaps  => ConfigGaps.Count > 0;
    public bool HasActivity    => Activity.Count > 0;
    /// <summary>
    /// True once any of the four lists holds a row; false for a new report, since each list starts
    /// empty.
    /// </summary>
    public bool HasAnyDetails  => HasVulns || HasEnforcement || HasConfigGaps || HasActivity;
}
