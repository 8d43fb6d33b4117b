namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Triage aggregate for the portal Investigation page: health tiles for the selected
/// window, plus three lists — devices needing attention, volumes below the low-disk
/// threshold, and latest vitals per device.
/// </summary>
public sealed record InvestigationSummary
{
    /// <summary>
    /// Hours is the summary window; OfflineHours is a separate threshold, and neither is validated
    /// here, so zero or negative values pass through.
    /// </summary>
    public int Hours { get; init; }
    public int OfflineHours { get; init; }
    public DateTimeOffset GeneratedUtc { get; init; }
    /// <summary>
    /// Collections default to empty arrays rather than null, so a summary built without a list
    /// still enumerates safely; callers can iterate without null checks.
    /// </summary>
    public IReadOnlyList<InvestigationTile> Tiles { get; init; } = Array.Empty<InvestigationTile>();
    public IReadOnlyList<InvestigationDeviceRow> NeedsAttention { get; init; } = Array.Empty<InvestigationDeviceRow>();
    public IReadOnlyList<InvestigationDiskRow> LowDisk { get; init; } = Array.Empty<InvestigationDiskRow>();
    public IReadOnlyList<InvestigationVitalRow> Vitals { get; init; } = Array.Empty<InvestigationVitalRow>();
}

/// <summary>One reported vital for a device.</summary>
public sealed record InvestigationVitalRow
{
    public Guid AgentId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so display code can bind it directly.
    /// </summary>
    public string DeviceName { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    /// <summary>Display value for the vital.</summary>
    public string Detail { get; init; } = string.Empty;
    public DateTimeOffset ReportedUtc { get; init; }
}

/// <summary>One mounted volume that sits at or below the low-disk threshold.</summary>
public sealed record InvestigationDiskRow
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string Drive { get; init; } = string.Empty;
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    /// <summary>
    /// Stored separately from the byte counts; it is not recomputed here, so it need not match
    /// FreeBytes/TotalBytes exactly.
    /// </summary>
    public int FreePercent { get; init; }
    public DateTimeOffset ReportedUtc { get; init; }
}

/// <summary>
/// A single search hit. <see cref="Title"/> is the row label; <see cref="Detail"/> is the
/// matched snippet; <see cref="Href"/> is the URL the row navigates to.
/// </summary>
public sealed record InvestigationHit
{
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// Null when a hit carries no timestamp; consumers must handle the missing value rather than
    /// assume a time.
    /// </summary>
    public DateTimeOffset? AtUtc { get; init; }
    public string Href { get; init; } = string.Empty;
}

/// <summary>
/// A group of hits for one bucket. <see cref="Label"/> is the group header;
/// <see cref="Key"/> identifies the bucket.
/// </summary>
public sealed record InvestigationHitGroup
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<InvestigationHit> Hits { get; init; } = Array.Empty<InvestigationHit>();
    /// <summary>
    /// True when the bucket holds more hits than Hits lists; SeeAllHref may then point to the full
    /// list, and is null otherwise.
    /// </summary>
    public bool More { get; init; }
    public string? SeeAllHref { get; init; }
}

/// <summary>Search result for the Investigation page: the query and its grouped hits.</summary>
public sealed record InvestigationSearchResult
{
    public string Query { get; init; } = string.Empty;
    public IReadOnlyList<InvestigationHitGroup> Groups { get; init; } = Array.Empty<InvestigationHitGroup>();
}
