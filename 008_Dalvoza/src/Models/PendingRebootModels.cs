/*
 * Reports whether a device needs a restart, built from a list of reasons, each naming a component,
 * its severity and whether it weakens protection. Every flag, list and text here is derived from
 * Reasons on each read; nothing is cached. Summary checks query failure first, then an empty list,
 * then whether only informational reasons remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models;

/// <summary>
/// Result of checking whether a device has a pending reboot, with per-source evidence.
/// </summary>
public sealed class PendingRebootStatus
{
    /// <summary>
    /// Only an explicit false means the check failed; null is treated like success by Summary.
    /// </summary>
    public bool? QuerySucceeded { get; init; }
    public string? Error { get; init; }
    public bool PartialResult { get; init; }
    public IReadOnlyList<PendingRebootReason> Reasons { get; init; } = Array.Empty<PendingRebootReason>();

    /// <summary>
    /// Depends only on Reasons, not on QuerySucceeded.
    /// </summary>
    public bool IsRebootPending => Reasons.Count > 0;

    /// <summary>Reasons worth surfacing as a banner: all except informational ones.</summary>
    public IEnumerable<PendingRebootReason> SignificantReasons =>
        Reasons.Where(r => r.Severity != RebootSeverity.Informational);

    public bool HasSignificantReason => SignificantReasons.Any();

    public bool DegradesProtection => Reasons.Any(r => r.DegradesProtection);

    /// <summary>
    /// Uses the enum's ordering; an empty list yields Informational.
    /// </summary>
    public RebootSeverity HighestSeverity =>
        Reasons.Count > 0 ? Reasons.Max(r => r.Severity) : RebootSeverity.Informational;

    /// <summary>
    /// Sorted by severity first, then duplicate names are dropped ignoring case.
    /// </summary>
    public IReadOnlyList<string> Components =>
        Reasons.OrderByDescending(r => r.Severity)
            .Select(r => r.Component)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>One-line summary for the banner / pill tooltip.</summary>
    public string Summary
    {
        get
        {
            // Example: Reasons holding only Informational entries returns "Pending file updates
            // only (no security impact)".
            if (QuerySucceeded is false) return "Reboot state could not be determined";
            if (!IsRebootPending) return PartialResult ? "No reboot pending (partial check)" : "No reboot pending";
            if (!HasSignificantReason) return "Pending file updates only (no security impact)";

            // Names differing only in case, such as "Defender" and "defender", appear once.
            var list = string.Join(", ", SignificantReasons
                .Select(r => r.Component)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            return DegradesProtection
                ? $"Restart required - protection is degraded until then ({list})"
                : $"Restart pending - {list}";
        }
    }
}

/// <summary>A single pending-reboot signal with user-facing component name and raw evidence.</summary>
public sealed class PendingRebootReason
{
    public string Component { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Evidence { get; init; } = string.Empty;
    /// <summary>
    /// Severity defaults to Warning, so a reason built without one counts as significant.
    /// </summary>
    public RebootSeverity Severity { get; init; } = RebootSeverity.Warning;
    public bool DegradesProtection { get; init; }
}
