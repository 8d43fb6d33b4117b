namespace Dalvoza.Services;

/// <summary>The four Overview cards and the findings list the Findings card summarises.</summary>
public sealed record OverviewSnapshot(
    OverviewCard Antivirus,
    OverviewCard Sensor,
    OverviewCard FindingsCard,
    OverviewCard Freshness,
    IReadOnlyList<OverviewFinding> Findings);
