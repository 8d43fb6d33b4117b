using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Snapshot of the security configuration of the target machine.
/// </summary>
public sealed class SettingsSnapshot
{
    /// <summary>
    /// Strings default to empty and lists to empty arrays so a partly filled snapshot can be bound
    /// and shown without null checks.
    /// </summary>
    public string TargetMachine { get; set; } = "";
    public DateTime CollectedUtc { get; set; }
    public string JoinType { get; set; } = "";
    public string CurrentUser { get; set; } = "";
    public DefenderStatus Defender { get; set; } = new();
    public IReadOnlyList<PolicySetting> DefenderPolicies { get; set; } = Array.Empty<PolicySetting>();
    public IReadOnlyList<FirewallProfileStatus> FirewallProfiles { get; set; } = Array.Empty<FirewallProfileStatus>();
    /// <summary>
    /// Null means the filter count was not read, which is kept apart from a real count of zero.
    /// </summary>
    public int? WfpFilterCount { get; set; }
    public IReadOnlyList<WfpRuleNameCount> WfpRuleCounts { get; set; } = Array.Empty<WfpRuleNameCount>();
    public IReadOnlyList<WdacPolicyConversionResult> WdacPolicies { get; set; } = Array.Empty<WdacPolicyConversionResult>();
    /// <summary>Display text for the Intune enrollment check.</summary>
    public string IntuneEnrollmentDisplay { get; set; } = "";
    /// <summary>Human-readable result of the remote-agent capability check.</summary>
    public string RemoteCapabilityStatus { get; set; } = "";
    /// <summary>
    /// Has no initializer, unlike Defender, so it stays null unless set from inside this assembly.
    /// </summary>
    public DefenderStatus DefenderStatus { get; internal set; }
}

/// <summary>
/// A keyword and the number of times it occurs.
/// </summary>
public class KeywordSummary
{
    public string Keyword { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>
/// Network and power state at the time of a scan.
/// </summary>
public class ScanCorrelation
{
    public DateTime ScanTimestamp { get; set; }
    public string ScanType { get; set; } = "";
    public string BatteryState { get; set; } = "";
    public string NetworkState { get; set; } = "";
}

/// <summary>
/// A policy setting whose defined value is overridden by another value.
/// </summary>
public class PolicyConflict
{
    public string Setting { get; set; } = "";
    public string DefinedValue { get; set; } = "";
    public string OverrideValue { get; set; } = "";
    public string ConflictReason { get; set; } = "";
}
