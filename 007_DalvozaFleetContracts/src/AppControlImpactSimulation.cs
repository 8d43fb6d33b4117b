using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One "what would this policy change do" report over the fleet -- the
/// deterministic scope narrowing plus, where enough encrypted endpoint
/// telemetry exists, a measured compatibility view. Licensed feature: the
/// API/UI gate on it, but the contract always deserializes.
///
/// Forensic capture (triage plan §5.3, frozen): <see cref="SimulationId"/>
/// names the immutable evidence snapshot sealed at simulation time. Audit
/// and reviews cite it, so the exact figures remain identifiable after the
/// live snapshot has moved. Missing and stale data is reported, never
/// counted as compatible.
/// </summary>
public sealed record AppControlImpactSimulation
{
    /// <summary>
    /// The immutable forensic snapshot's id. May be the NEW-snapshot
    /// sentinel (<see cref="Guid.Empty"/>) on the pre-load view.
    /// </summary>
    public Guid SimulationId { get; init; }

    /// <summary>The draft simulated, or <see cref="Guid.Empty"/> (preview).</summary>
    public Guid ProposalId { get; init; }

    /// <summary>The review the simulation is part of, when there is one.</summary>
    public Guid ReviewId { get; init; }

    /// <summary>The action being simulated.</summary>
    public AppControlRuleAction Action { get; init; }

    /// <summary>The rule kind
    /// (publisher fallback / file-name catch-all / path catch-all...).</summary>
    public AppControlRuleKind Kind { get; init; }

    /// <summary>The rule's display title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The target policy, when the draft names one.</summary>
    public string? TargetPolicyId { get; init; }

    /// <summary>The target policy's display identity, when it names one.</summary>
    public string? TargetPolicyName { get; init; }

    /// <summary>When the simulation was computed (the snapshot's time).</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>Who computed/sealed it.</summary>
    public string? CreatedByName { get; init; }

    /// <summary>The evidence window the snapshot used, in days.</summary>
    public int EvidenceDays { get; init; }

    /// <summary>Telemetry older than this many hours counts as stale.</summary>
    public int StaleAfterHours { get; init; }

    /// <summary>The operator-facing one-glance summary.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>The headline figures (affected devices, publishers,
    /// binaries, unknown, stale, missing).</summary>
    public IReadOnlyList<AppControlImpactFigure> Figures { get; init; } = [];

    /// <summary>Other applications the publisher also signs.</summary>
    public IReadOnlyList<AppControlImpactApplication> OtherApplications { get; init; } = [];

    /// <summary>Plain-English conflicts (e.g. an earlier deny that wins).</summary>
    public IReadOnlyList<string> Conflicts { get; init; } = [];

    /// <summary>Binary/file names of Windows or critical device components
    /// the rule would affect.</summary>
    public IReadOnlyList<string> CriticalComponents { get; init; } = [];

    /// <summary>Observed installer/update process names, when endpoint
    /// sandbox evidence exists.</summary>
    public IReadOnlyList<string> InstallerProcesses { get; init; } = [];

    /// <summary>Impact grouped by business context (first catalog tag),
    /// sorted by device count descending.</summary>
    public IReadOnlyList<AppControlImpactGroup> Groups { get; init; } = [];

    /// <summary>Impact grouped by OS product + version, sorted by device
    /// count descending.</summary>
    public IReadOnlyList<AppControlImpactGroup> OsBuilds { get; init; } = [];

    /// <summary>The affected devices, impacted ones first, sorted by name.</summary>
    public IReadOnlyList<AppControlImpactDevice> Devices { get; init; } = [];

    /// <summary>Scoped active devices with no application-control status
    /// row (triage §5.3: missing, not compatible).</summary>
    public int DevicesNotListed { get; init; }

    /// <summary>Affected devices excluded because they sit outside the
    /// scoped rule's device scope.</summary>
    public int DevicesOutsideScope { get; init; }

    /// <summary>Explicit named missing-evidence reasons (e.g. endpoint
    /// telemetry disabled).</summary>
    public IReadOnlyList<string> MissingData { get; init; } = [];

    /// <summary>Names of the stale status sources.</summary>
    public IReadOnlyList<string> StaleData { get; init; } = [];

    /// <summary>Evidence categories not available yet (e.g. same-pattern
    /// grouping before the rule-concept capture phase lands).</summary>
    public IReadOnlyList<string> Unsupported { get; init; } = [];

    /// <summary>Free-text caveats (heuristic widening, classifier
    /// context-dependence...).</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
