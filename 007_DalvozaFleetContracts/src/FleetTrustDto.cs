using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
///     Slice 7.6 fleet-level Trust Center rollup DTOs.
///     <para>
///         These are the ADMIN VIEW of posture — for one remote device (drill-in)
///         and for the whole fleet (list + totals). They NEVER mirror TrustReport
///         evidence values: the agent's rollup already strips IndicatorValue /
///         RegistryValue / Raw on the way out, and these records carry only
///         score / band / coverage / per-category tallies.
///     </para>
/// </summary>
[PublicAPI]
public sealed record FleetDeviceTrust
{
    /// <summary>
    /// Identity of the reporting agent; the list rows use the same key, so a drill-in can be
    /// matched to its summary row.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    /// <summary>
    /// Carries an offset, so a snapshot's time compares the same way whatever zone produced it.
    /// </summary>
    public DateTimeOffset ComputedUtc { get; init; }

    /// <summary>Posture score 0..100 (higher = better). ZERO identifiers —
    /// matches hivemind.trust.score in the agent catalog.</summary>
    public int Score { get; init; }

    /// <summary>Trusted / Good / AtRisk / RemediateNow.</summary>
    public string Band { get; init; } = string.Empty;

    /// <summary>0..100 — how much of the device is actually covered. Read alongside
    /// Score: low coverage + high score is "looks fine because nothing was looked at".</summary>
    public int CoveragePercent { get; init; }

    /// <summary>12.g cap note — populated at top tier when coverage &lt; 100.
    /// Names the categories that lift if broader coverage
    /// arrives via OFF0 + SPLIT22.</summary>
    public string CapNote { get; init; }
    /// <summary>
    /// Defaults to empty rather than null so consumers can render it without a null check.
    /// </summary>
    public string Method { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a device with no category breakdown serializes as [] rather
    /// than null.
    /// </summary>
    public IReadOnlyList<TrustCategory> Categories { get; init; } = Array.Empty<TrustCategory>();
}

/// <summary>One row in <see cref="FleetTrustList" /> — the per-device denormalised
/// shape that backs the dashboard table. Carries the Score, Band, Coverage,
/// per-category points/max, and the Weakest category name so the table can
/// render without a per-row drill-down round-trip.</summary>
[PublicAPI]
public sealed record FleetTrustSummary
{
    /// <summary>
    /// Same key as FleetDeviceTrust.AgentId, so a table row links to its drill-in record.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int Score { get; init; }
    public string Band { get; init; } = string.Empty;

    /// <summary>Five-category map: name → points earned. Max is fixed by the calculator
    /// (Principal 25 / Persistence 20 / Exposure 18 / Identity 17 / Network 20 = 100)
    /// so the dashboard can render the same max-bar in every cell from a constant.</summary>
    public IReadOnlyDictionary<string, int> Categories { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Has no initializer, so it is null unless the producer sets it; the dashboard must handle a
    /// missing weakest category.
    /// </summary>
    public string Weakest { get; init; }
    /// <summary>
    /// Compared against FleetTrustList.LowCoverageBelow: a value of 59 counts as low coverage,
    /// while 60 does not.
    /// </summary>
    public int CoveragePercent { get; init; }
    public DateTimeOffset ComputedUtc { get; init; }
}

/// <summary>Paginated fleet list of <see cref="FleetTrustSummary" /> plus
/// dashboard rollups: skip/total/hasMore mirrors the DeviceListProjection
/// convention (Slice 6.1); the totals (BandCounts / LowCoverage /
/// AverageScore) are computed against the FULL fleet service-side, not
/// just the page payload, so the headline numbers don't shift between
/// pages.</summary>
[PublicAPI]
public sealed record FleetTrustList
{
    /// <summary>
    /// Holds only the requested page; totals below are not derived from this list.
    /// </summary>
    public IReadOnlyList<FleetTrustSummary> Devices { get; init; } =
        Array.Empty<FleetTrustSummary>();

    /// <summary>
    /// True when more rows exist past Skip + Devices.Count; the next page request uses Skip
    /// advanced by the current page size.
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>Count of enrolled devices with no stored snapshot yet (the agent
    /// hasn't reported its first Slice 7.6 telemetry, or its enrolment isn't
    /// active). Surfaced as a separate pill on the dashboard so the operator
    /// can tell "5% of your fleet has never reported" from "5 devices are
    /// critically exposed".</summary>
    public int NotScored { get; init; }

    /// <summary>
    /// Zero-based offset of the first row in Devices within the full ordered list.
    /// </summary>
    public int Skip { get; init; }
    /// <summary>
    /// Total is the full-fleet row count the paging is measured against, while Devices holds only
    /// the current page, so Devices.Count is usually smaller than Total.
    /// </summary>
    public int Total { get; init; }
    /// <summary>
    /// Keyed by band name; counted across the full fleet, not the page, so values stay the same
    /// while paging.
    /// </summary>
    public IReadOnlyDictionary<string, int> BandCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Devices whose coverage dropped below <see cref="LowCoverageBelow"/>
    /// — so the operator hears "X of Y devices are invisible", the gap the
    /// ticket earned by defaulting to coverage-first ordering.</summary>
    public int LowCoverage { get; init; }

    /// <summary>Across the scored devices only (ones with stored snapshots).
    /// Null when no devices are scored.</summary>
    public int? AverageScore { get; init; }

    /// <summary>
    /// Count of devices with a stored snapshot; this is the denominator behind AverageScore, and
    /// when it is zero AverageScore is null rather than 0.
    /// </summary>
    public int Scored { get; init; }

    /// <summary>Threshold below which a device is counted in <see cref="LowCoverage"/> —
    /// surfaced on the dashboard's "Coverage strip" copy and on per-device rows so the
    /// operator can read both numbers in context.</summary>
    public const int LowCoverageBelow = 60;
}

/// <summary>One per-category points-per-device total for the fleet-wide
/// posture summary - e.g. "PowerShell Logging, Medium, 21 devices, 132
/// points" -> "average 6.29 points per device". Computed service-side
/// from the per-device TrustSnapshot rows so the deductions-summary card
/// doesn't need to hydrate every detail to roll the page-1 slice up
/// server-side.</summary>
[PublicAPI]
public sealed record FleetTrustDeductionTotal
{
    /// <summary>The catalog category (e.g. "ScriptEngine", "Network").</summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>Operator-facing category label (catalog-resolved at
    /// serve time so the dashboard does not hard-code category names).</summary>
    public string CategoryName { get; init; } = string.Empty;

    /// <summary>The catalog finding row (e.g. "EnableScriptBlockLogging").
    /// Empty when the category did not emit a point-lost record; the
    /// dashboard renders the card without a "Finding" line in that case.</summary>
    public string Finding { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "Medium" when the producer sets no severity, so a card always has a severity
    /// label even for rows built without one.
    /// </summary>
    public string Severity { get; init; } = "Medium";

    /// <summary>How many in-scope devices in the service's (possibly limited) scan carried
    /// a deduction in this category + finding. Not an unconditional full-fleet count: the
    /// service keeps only the highest-point deductions from each device's snapshot, and
    /// the walk is row-capped, so this is a ranking signal the agents verify with their
    /// own per-device drilldowns.</summary>
    public int Devices { get; init; }

    /// <summary>Sum of Points across the devices.</summary>
    public int TotalPoints { get; init; }

    /// <summary>Fleet-wide mean points lost per device
    /// (TotalPoints / Devices, double).</summary>
    public double OverallPointsPerDevice { get; init; }

    /// <summary>Catalog-resolved reason text (cap-note Class 2 tone).</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>Catalog-resolved remediation text.</summary>
    public string Recommendation { get; init; } = string.Empty;
}
