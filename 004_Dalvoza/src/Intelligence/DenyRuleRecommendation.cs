using Dalvoza.Models;

namespace Dalvoza.Intelligence;

/// <summary>
/// How difficult a deny rule is to defeat by someone actively trying to run the application.
/// </summary>
public enum EvasionResistance
{
    /// <summary>Defeated by renaming or copying a file.</summary>
    Trivial = 0,

    /// <summary>Defeated by minor changes an attacker routinely makes.</summary>
    Weak = 1,

    /// <summary>Survives renaming, copying, and tampering, but breaks on a legitimate update.</summary>
    Strong = 2,

    /// <summary>Only defeated by the vendor deliberately changing a hardware-backed identity.</summary>
    VeryStrong = 3,
}

/// <summary>
/// How likely a deny rule is to block something other than the intended application.
/// </summary>
public enum OverBlockRisk
{
    /// <summary>Matches only the exact binaries listed. Nothing else is affected.</summary>
    None = 0,

    /// <summary>Affects only the one application. No other application is known to share the property.</summary>
    Low = 1,

    /// <summary>Also denies other applications the fleet is actively using.</summary>
    High = 2,

    /// <summary>Affects operating-system components or kernel-mode drivers.</summary>
    Unacceptable = 3,
}

/// <summary>
/// One way to block an application, with its resistance to evasion, its over-block risk, and the
/// measured blast radius of adopting it.
/// </summary>
public sealed class DenyStrategy
{
    /// <summary>The kind of deny rule this represents.</summary>
    public DenyRuleKind Kind { get; init; }

    /// <summary>Short name of the strategy.</summary>
    public string Title { get; init; } = "";

    /// <summary>What the rule actually matches, in plain language.</summary>
    public string Matches { get; init; } = "";

    /// <summary>Resistance to defeat, in plain language.</summary>
    public string ResistanceReason { get; init; } = "";

    /// <summary>Over-block risk, in plain language.</summary>
    public string OverBlockReason { get; init; } = "";

    /// <summary>Ready-to-deploy OMA-URI value using the block() action. Empty when unavailable.</summary>
    public string Xml { get; init; } = "";

    /// <summary>False when the telemetry does not contain the data this rule needs.</summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>Why this strategy is unavailable, when it is not.</summary>
    public string UnavailableReason { get; init; } = "";

    /// <summary>Measured consequence of adopting this rule.</summary>
    public BlastRadius Radius { get; init; } = new();

    /// <summary>How hard this rule is to defeat.</summary>
    public EvasionResistance Resistance { get; init; }

    /// <summary>How likely this rule is to block something other than the intended application.</summary>
    public OverBlockRisk OverBlock { get; init; }

    /// <summary>Resistance as a display string.</summary>
    public string ResistanceDisplay => Resistance switch
    {
        EvasionResistance.Trivial => "Trivial to evade",
        EvasionResistance.Weak => "Weak",
        EvasionResistance.Strong => "Strong",
        _ => "Very strong",
    };

    /// <summary>Over-block risk as a display string.</summary>
    public string OverBlockDisplay => OverBlock switch
    {
        OverBlockRisk.None => "Exact match only",
        OverBlockRisk.Low => "Low",
        OverBlockRisk.High => "High",
        _ => "Unacceptable",
    };

    /// <summary>True when the telemetry does not contain the data this rule needs.</summary>
    public bool IsUnavailable => !IsAvailable;
}
