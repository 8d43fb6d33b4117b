using System;
using System.Collections.Generic;

namespace Dalvoza.Models;

/// <summary>
/// A single scorecard entry (DoD-42 style). Each control either contributes its
/// MaxPoints (fully implemented) or 0 (not implemented). A control Dalvoza cannot
/// determine is reported as NotScored with 0 applicable points and is excluded from
/// the overall percentage rather than counted as a failure.
/// </summary>
public sealed record SecurityControl
{
    /// <summary>DoD-42 control identifier, e.g. "01.01" or "02.15".</summary>
    public string Id { get; init; } = "";

    /// <summary>Category code such as "01", "02", ... "07".</summary>
    public string Category { get; init; } = "";

    /// <summary>Control name, e.g. "Antivirus" or "Linux Security Modules".</summary>
    public string Name { get; init; } = "";

    /// <summary>Detailed explanation of what the control covers.</summary>
    public string Description { get; init; } = "";

    /// <summary>Maximum points this control contributes when fully implemented.</summary>
    public int MaxPoints { get; init; }

    /// <summary>Points currently achieved. Always 0 or MaxPoints - never partial.</summary>
    public int CurrentPoints { get; init; }

    /// <summary>Whether the control is Implemented (scored) or NotScored.</summary>
    public SecurityControlStatus Status { get; init; }

    /// <summary>Plain-English reason, e.g. "Windows Defender is active" or "Linux Security Modules could not be determined".</summary>
    public string StatusReason { get; init; } = "";

    /// <summary>Suggested next step shown for NotImplemented / NotScored controls.</summary>
    public string RemediationAction { get; init; } = "";

    /// <summary>Optional learn-more URL. Empty when Dalvoza has no authoritative link.</summary>
    public string LearnMoreUrl { get; init; } = "";

    /// <summary>Importance of the control, independent of its score.</summary>
    public SecurityControlPriority Priority { get; init; } = SecurityControlPriority.Medium;

    /// <summary>Percentage of this control's max weight that is currently achieved.</summary>
    public double PercentComplete => MaxPoints > 0 ? (double)CurrentPoints / MaxPoints * 100 : 0;

    /// <summary>True when the control is fully implemented and contributes its full MaxPoints.</summary>
    public bool IsFullyImplemented => CurrentPoints >= MaxPoints;

    /// <summary>Priority as a display string.</summary>
    public string PriorityDisplay => Priority.ToString();
}

/// <summary>
/// Full DoD-42 scorecard for the local machine. Use this anywhere Dalvoza needs
/// to show a security score - do not fall back to a narrower or legacy score.
/// </summary>
public sealed record SecurityScoreReport
{
    /// <summary>UTC timestamp when the scan completed.</summary>
    public DateTimeOffset GeneratedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Set when a provider threw during the scan. The report is still returned so the
    /// page can render, but this message is shown instead of a silently incomplete score.
    /// </summary>
    public string? DataError { get; set; }

    /// <summary>Sum of MaxPoints across Implemented controls only (NotScored are excluded).</summary>
    public int TotalMaxPoints { get; init; }

    /// <summary>Sum of CurrentPoints across controls.</summary>
    public int TotalCurrentPoints { get; init; }

    /// <summary>True when at least one control could be scored.</summary>
    public bool IsScored => TotalMaxPoints > 0;

    /// <summary>
    /// CurrentPoints / MaxPoints * 100 - computed only from Implemented controls.
    /// Controls that are NotScored contribute 0 points and 0 applicable points, so
    /// they never drag this down or count as gaps. Returns 0 when nothing is scorable.
    /// </summary>
    public double PercentageScore => TotalMaxPoints > 0 ? (double)TotalCurrentPoints / TotalMaxPoints * 100 : 0;

    /// <summary>Letter grade derived from PercentageScore.</summary>
    public string Grade => IsScored ? PercentageScore switch
    {
        >= 90 => "A",
        >= 80 => "B",
        >= 70 => "C",
        >= 60 => "D",
        _ => "F"
    } : "-";

    /// <summary>Human-readable description for the current <see cref="Grade"/>.</summary>
    public string GradeDescription => !IsScored
        ? "Not scored - no control could be determined on this machine"
        : Grade switch
        {
            "A" => "Excellent - Your security posture is strong",
            "B" => "Good - Minor improvements recommended",
            "C" => "Fair - Several security controls need attention",
            "D" => "Poor - Significant security gaps exist",
            _ => "Critical - Immediate action required"
        };

    /// <summary>All 42 controls in full DoD order. Never split into separating/adjacent pillars.</summary>
    public IReadOnlyList<SecurityControl> Controls { get; init; } = Array.Empty<SecurityControl>();

    /// <summary>Controls that are not fully implemented and still available - the recommendations.</summary>
    public IReadOnlyList<SecurityControl> TopRecommendations { get; init; } = Array.Empty<SecurityControl>();

    /// <summary>Score totals grouped by DoD category code.</summary>
    public IReadOnlyDictionary<string, CategoryScore> CategoryScores { get; init; } = new Dictionary<string, CategoryScore>();
}

/// <summary>Per-category score breakdown for the DoD-42 scorecard.</summary>
public sealed record CategoryScore
{
    /// <summary>Category code, e.g. "01" or "07".</summary>
    public string Category { get; init; } = "";

    /// <summary>Sum of MaxPoints for Implemented controls in this category.</summary>
    public int MaxPoints { get; init; }

    /// <summary>Sum of CurrentPoints for Implemented controls in this category.</summary>
    public int CurrentPoints { get; init; }

    /// <summary>CurrentPoints / MaxPoints * 100 for this category, or 0 when nothing scored.</summary>
    public double Percentage => MaxPoints > 0 ? (double)CurrentPoints / MaxPoints * 100 : 0;

    /// <summary>Total controls in this category (Implemented + NotScored + NotImplemented + NotAvailable).</summary>
    public int ControlCount { get; init; }

    /// <summary>Controls in this category that are fully implemented.</summary>
    public int ImplementedCount { get; init; }

    /// <summary>"CurrentPoints/MaxPoints" formatted for display.</summary>
    public string ScoreDisplay => $"{CurrentPoints}/{MaxPoints}";

    /// <summary>"ImplementedCount/ControlCount" formatted for display.</summary>
    public string ControlsDisplay => $"{ImplementedCount}/{ControlCount}";
}

/// <summary>A recent malware/threat detection as reported by Microsoft Defender.</summary>
public sealed record RecentThreatDetection
{
    /// <summary>Threat name as Defender reports it (e.g. "Win32/EICAR"). Empty when unknown.</summary>
    public string ThreatName { get; init; } = "";

    /// <summary>Threat category (trojan, virus, potentially unwanted software, ...).</summary>
    public string Category { get; init; } = "";

    /// <summary>Severity label (Low/Medium/High/Severe) as reported by Defender.</summary>
    public string Severity { get; init; } = "Unknown";

    /// <summary>Remediation status (quarantined, removed, allowed, blocked, ...).</summary>
    public string Status { get; init; } = "";

    /// <summary>When the detection was recorded by Defender.</summary>
    public DateTime DetectedAt { get; init; }

    /// <summary>File or process path involved in the detection, if known. Empty when Defender did not provide one.</summary>
    public string Path { get; init; } = "";

    /// <summary>Display name: the threat name, falling back to Category when the name is unknown.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(ThreatName) ? Category : ThreatName;

    /// <summary>Detection time formatted for display, or empty when Defender reported no timestamp.</summary>
    public string DetectedAtDisplay => DetectedAt != default ? DetectedAt.ToString("g") : "";

    /// <summary>Path involved in the detection, formatted for display. Empty when unknown.</summary>
    public string InfoDisplay => string.IsNullOrWhiteSpace(Path) ? "" : Path;
}
