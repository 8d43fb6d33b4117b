namespace Dalvoza.Fleet.Contracts;

/// <summary>The seven operations behind a device's baseline checks. Report and trend share this allow-list.</summary>
public static class FleetPostureOperations
{
    /// <summary>
    /// The order here is the order the seven sections are listed in; a report's per-device results
    /// may hold fewer entries than this.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        FleetOperations.GetComplianceSummary,
        FleetOperations.GetDefenderStatus,
        FleetOperations.GetAsrStatus,
        FleetOperations.GetWdacStatus,
        FleetOperations.GetFirewallStatus,
        FleetOperations.GetDeviceControlStatus,
        FleetOperations.GetDalvozaConfigurationSummary
    ];

    /// <summary>
    /// Null is rejected outright, and matching is ordinal, like the main allow-list.
    /// </summary>
    public static bool Contains(string? operation) =>
        operation is not null && All.Contains(operation, StringComparer.Ordinal);
}

/// <summary>
/// Every enrolled device's stored posture. Rows are cached by the server from the agents' replies; nothing here
/// is produced on demand, so reading this is indifferent to whether the devices are online.
/// </summary>
public sealed class FleetPostureReport
{
    public required Guid TenantId { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Echoed with the report so a reader can judge result freshness against the server's own
    /// refresh cadence.
    /// </summary>
    public required int RefreshIntervalMinutes { get; init; }
    /// <summary>
    /// Results older than this many days are what a reader should treat as beyond the retention the
    /// server applies.
    /// </summary>
    public required int MaxResultAgeDays { get; init; }

    /// <summary>
    /// When the viewer asked for a fleet refresh, if they did. Null when this call was a plain read.
    /// </summary>
    public DateTimeOffset? FleetRefreshRequestedAtUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate without a null check;
    /// the other list properties follow the same rule.
    /// </summary>
    public IReadOnlyList<FleetPostureBaseline> TaggedBaselines { get; init; } = Array.Empty<FleetPostureBaseline>();

    /// <summary>The enrolled baseline, or <c>null</c> for tagged-only or ad-hoc collection.</summary>
    public FleetPostureBaseline? Baseline { get; init; }

    /// <summary>One entry per enrolled, non-retired device.</summary>
    public IReadOnlyList<FleetDevicePosture> Devices { get; init; } = Array.Empty<FleetDevicePosture>();

    /// <summary>True when more devices remain than <c>take</c> allowed. Fetch the next page with <see cref="NextCursor"/>.</summary>
    public bool Truncated { get; init; }

    /// <summary>The opaque cursor for the next page, or <c>null</c> on the last page. Pass it back as <c>after</c>.</summary>
    public string? NextCursor { get; init; }

    /// <summary>
    /// Required on every response type here, so a client can detect a shape it does not understand
    /// before parsing the rest.
    /// </summary>
    public required string ContractVersion { get; init; }
}

/// <summary>One device in <see cref="FleetPostureReport"/>, with one entry per posture operation.</summary>
public sealed class FleetDevicePosture
{
    public required FleetDeviceSummary Device { get; init; }

    /// <summary>
    /// When a refresh was accepted for this device in this request; null otherwise.
    /// </summary>
    public DateTimeOffset? RefreshRequestedAtUtc { get; init; }

    /// <summary>
    /// One entry per operation with a stored result. Sections missing from here have never been collected; sections
    /// present may be stale, which <see cref="FleetPostureResult.CompletedAtUtc"/> makes explicit.
    /// </summary>
    public IReadOnlyList<FleetPostureResult> Results { get; init; } = Array.Empty<FleetPostureResult>();
}

/// <summary>
/// One operation's most recently captured result, as cached by the server. This is the exact payload the device
/// returned at <see cref="CompletedAtUtc"/>, never rewritten; reading it therefore runs nothing and touches nothing.
/// </summary>
public sealed class FleetPostureResult
{
    /// <summary>
    /// Expected to be one of FleetPostureOperations.All.
    /// </summary>
    public required string Operation { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>The device result payload, already serialised. Parse it client-side; never re-serialise it.</summary>
    public string? ResultJson { get; init; }
}

/// <summary>
/// Receipt for a refresh request. <see cref="AgentId"/> names the device for a one-device request and is
/// <c>null</c> for a tenant-wide one.
/// </summary>
public sealed class FleetPostureRefreshAccepted
{
    /// <summary>
    /// A null AgentId is the only marker of a tenant-wide refresh; DevicesAffected then counts
    /// every device the request reached.
    /// </summary>
    public Guid? AgentId { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    public required int DevicesAffected { get; init; }
    public required string ContractVersion { get; init; }
}

/// <summary>
/// Posture of a tenant over time, one point per day. No derived score or judgement beyond the recorded counts is
/// stored or returned.
/// </summary>
public sealed class FleetPostureTrend
{
    public required Guid TenantId { get; init; }

    /// <summary>
    /// Which break of the tenant was trended: <c>Fleet</c> (every device) or
    /// <c>tag:&lt;identifier&gt;</c> for one tag group.
    /// </summary>
    public string? Scope { get; init; }

    /// <summary>
    /// The number of days requested; Points may hold fewer when snapshots are missing for some
    /// days.
    /// </summary>
    public required int Days { get; init; }

    public bool AllDevicesAvailable { get; init; }

    /// <summary>
    /// The UTC hour of day at which daily snapshots are taken, 0 to 23.
    /// </summary>
    public int SnapshotHourUtc { get; init; }

    public IReadOnlyList<FleetPostureTrendPoint> Points { get; init; } = Array.Empty<FleetPostureTrendPoint>();

    /// <summary>
    /// Every scope this tenant has trend history for.
    /// </summary>
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();

    public required string ContractVersion { get; init; }
}

/// <summary>One day's recorded posture.</summary>
public sealed class FleetPostureTrendPoint
{
    /// <summary>
    /// Date is the calendar day the point stands for, while TakenAtUtc is the exact capture moment,
    /// which may fall after the scheduled snapshot hour when taken on demand.
    /// </summary>
    public required DateOnly Date { get; init; }
    public required DateTimeOffset TakenAtUtc { get; init; }

    /// <summary>Enrolled, non-retired devices that day.</summary>
    public int Devices { get; init; }

    /// <summary>Devices with a compliance result that day.</summary>
    public int Reporting { get; init; }

    /// <summary>Mean check pass rate across reporting devices, <c>0</c>-<c>100</c>; <c>null</c> when none reported.</summary>
    public int? AverageScore { get; init; }

    /// <summary>
    /// Each of these counts is a number of devices out of Devices for that day, not a number of
    /// findings; IssueCount is the one count of issues.
    /// </summary>
    public int DevicesWithHigh { get; init; }
    public int DevicesWithDrift { get; init; }
    public int DevicesOffBaseline { get; init; }
    public int DevicesWithBaseline { get; init; }
    public int StaleOrMissing { get; init; }
    public int Clean { get; init; }

    /// <summary>
    /// Null rather than 0 when no device that day could be measured against a baseline, so a chart
    /// can show a gap instead of a false zero.
    /// </summary>
    public int? BaselinePercent { get; init; }
    public int IssueCount { get; init; }

    /// <summary>The most widespread issues that day, already capped server-side.</summary>
    public IReadOnlyList<FleetPostureTrendIssue> TopIssues { get; init; } = Array.Empty<FleetPostureTrendIssue>();
}

/// <summary>One recurring issue as stored in a trend point.</summary>
public sealed class FleetPostureTrendIssue
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string Area { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public int Devices { get; init; }
    /// <summary>
    /// Share of that day's Devices, as a whole number. For example, 12 affected devices out of 48
    /// gives 25.
    /// </summary>
    public int PercentOfDevices { get; init; }
}

/// <summary>
/// Receipt for a request to record today's trend snapshot on demand. <see cref="LatestTakenAtUtc"/> is omitted on
/// the first snapshot ever taken for the tenant rather than faked.
/// </summary>
public sealed class FleetPostureSnapshotResult
{
    public required DateTimeOffset RequestedAtUtc { get; init; }
    /// <summary>
    /// Null only when no snapshot existed for the tenant before this request.
    /// </summary>
    public DateTimeOffset? LatestTakenAtUtc { get; init; }
    public required string ContractVersion { get; init; }
}

/// <summary>
/// A saved posture view as listed for the current viewer, either private or shared with the tenant's other viewers.
/// </summary>
public sealed class FleetSavedPostureView
{
    public required Guid ViewId { get; init; }
    public required string Name { get; init; }
    /// <summary>Report destination to open; empty preserves the original Baselines destination.</summary>
    public string? Report { get; init; }
    /// <summary>Device section to open; ignored for report destinations.</summary>
    public string? View { get; init; }
    public string? Tag { get; init; }
    public string? Query { get; init; }
    public string? Issue { get; init; }
    public string? Area { get; init; }
    /// <summary>
    /// Shared views are listed to the tenant's other viewers; IsMine and CanDelete are computed for
    /// the current viewer and are not sent back on save.
    /// </summary>
    public bool Shared { get; init; }
    public bool IsMine { get; init; }
    /// <summary>True when the current viewer may remove this view.</summary>
    public bool CanDelete { get; init; }
    public string? CreatedByName { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>A named Baselines filter for reuse, optionally visible to the tenant's other viewers.</summary>
public sealed class FleetSavedPostureViewRequest
{
    public required string Name { get; init; }
    public string? Report { get; init; }
    public string? View { get; init; }
    public string? Tag { get; init; }
    public string? Query { get; init; }
    public string? Issue { get; init; }
    public string? Area { get; init; }
    public bool Shared { get; init; }
}

/// <summary>
/// The list of saved views visible to the current viewer.
/// </summary>
public sealed class FleetSavedPostureViewList
{
    public IReadOnlyList<FleetSavedPostureView> Views { get; init; } = Array.Empty<FleetSavedPostureView>();
    public required string ContractVersion { get; init; }
}

/// <summary>
/// A viewer's automatic saved report run.
/// </summary>
public sealed class FleetPostureExportSchedule
{
    public required Guid ScheduleId { get; init; }
    public required string Name { get; init; }
    public required string Report { get; init; }
    public string? Tag { get; init; }
    public string? View { get; init; }
    public required string Frequency { get; init; }
    /// <summary>
    /// Meaningful only for a weekly frequency; a daily schedule carries the enum default, Sunday.
    /// </summary>
    public DayOfWeek DayOfWeek { get; init; }
    public int HourUtc { get; init; }
    public bool Enabled { get; init; }
    public DateTimeOffset NextRunUtc { get; init; }
    public DateTimeOffset? LastRunUtc { get; init; }
    public string? LastStatus { get; init; }
    public string? LastError { get; init; }
    public string? CreatedByName { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>
/// Frequency defaults to Daily and Enabled to true, so a request naming only Name and Report
/// creates an active daily run at hour 0 UTC.
/// </summary>
public sealed class FleetPostureExportScheduleRequest
{
    public required string Name { get; init; }
    public required string Report { get; init; }
    public string? Tag { get; init; }
    public string? View { get; init; }
    public string Frequency { get; init; } = "Daily";
    public DayOfWeek DayOfWeek { get; init; }
    public int HourUtc { get; init; }
    public bool Enabled { get; init; } = true;
}

public sealed class FleetPostureExportFile
{
    public required Guid FileId { get; init; }
    public required Guid ScheduleId { get; init; }
    public required string FileName { get; init; }
    public required string Report { get; init; }
    public string? Tag { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public int RowCount { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Hex or encoded digest of the stored file, left empty rather than null when it is not
    /// recorded.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
}

public sealed class FleetPostureExportList
{
    public IReadOnlyList<FleetPostureExportSchedule> Schedules { get; init; } = Array.Empty<FleetPostureExportSchedule>();
    public IReadOnlyList<FleetPostureExportFile> Files { get; init; } = Array.Empty<FleetPostureExportFile>();
    /// <summary>
    /// Limits echoed from the server so the client can show how many schedules remain and how long
    /// files are kept.
    /// </summary>
    public int MaxSchedules { get; init; }
    public int RetentionDays { get; init; }
    public required string ContractVersion { get; init; }
}

/// <summary>
/// One material fact change between two retained posture captures: what changed, since when, and which device
/// is affected. Assessment defaults to Changed.
/// </summary>
public sealed class FleetSecurityChange
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string FactKey { get; init; } = string.Empty;
    /// <summary>
    /// Null when the fact had no earlier recorded value, which is distinct from an earlier empty
    /// string.
    /// </summary>
    public string? PreviousValue { get; init; }
    public string NewValue { get; init; } = string.Empty;
    public string Assessment { get; init; } = "Changed";
    public string Severity { get; init; } = "Medium";
    public string Explanation { get; init; } = string.Empty;
    public DateTimeOffset ChangedAtUtc { get; init; }
    /// <summary>
    /// Names the retained capture the new value was read from.
    /// </summary>
    public Guid EvidenceMessageId { get; init; }
}

public sealed class FleetSecurityChangeList
{
    public IReadOnlyList<FleetSecurityChange> Changes { get; init; } = Array.Empty<FleetSecurityChange>();
    /// <summary>
    /// True when further changes exist beyond this page.
    /// </summary>
    public bool HasMore { get; init; }
}

/// <summary>
/// One node of the evidence graph. State is Observed, Absent or Unavailable: Unavailable means the questions have
/// not been asked, distinct from being answered with nothing.
/// </summary>
public sealed class FleetGraphNode
{
    public Guid Id { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Null when no state was recorded, which is separate from the three named states.
    /// </summary>
    public string? State { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Confidence { get; init; } = "High";
    /// <summary>Content hash for file nodes backed by an observed file; <c>null</c> otherwise.</summary>
    public string? Hash { get; init; }
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
}

/// <summary>One relationship; <see cref="EvidenceMessageId"/> is the batch each input was read from, so a later drift investigation can replay the exact evidence.</summary>
public sealed class FleetGraphEdge
{
    public Guid SourceId { get; init; }
    public Guid TargetId { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Confidence { get; init; } = "High";
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    /// <summary>
    /// Null when the relationship was not read from a single recorded batch, so that edge cannot be
    /// replayed.
    /// </summary>
    public Guid? EvidenceMessageId { get; init; }
}

public sealed class FleetSecurityGraph
{
    public IReadOnlyList<FleetGraphNode> Nodes { get; init; } = Array.Empty<FleetGraphNode>();
    public IReadOnlyList<FleetGraphEdge> Edges { get; init; } = Array.Empty<FleetGraphEdge>();
}

/// <summary>
/// One entity a timeline event involves - a device, a check, or a baseline - with its kind, key and display label.
/// </summary>
public sealed class FleetTimelineEntity
{
    public string Kind { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}

/// <summary>One entry of a timeline - a match attempt, a check result, or policy distribution.</summary>
public sealed class FleetTimelineEvent
{
    public DateTimeOffset OccurredUtc { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Severity { get; init; } = "Info";
    public string Title { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public Guid? AgentId { get; init; }
    public string? Detail { get; init; }
    public IReadOnlyList<FleetTimelineEntity> Entities { get; init; } = Array.Empty<FleetTimelineEntity>();
}

public sealed class FleetTimeline
{
    public IReadOnlyList<FleetTimelineEvent> Events { get; init; } = Array.Empty<FleetTimelineEvent>();
    /// <summary>
    /// Total counts the whole ranked set, while Events holds only the page starting at Skip;
    /// Truncated marks that more events exist than were returned.
    /// </summary>
    public int Total { get; init; }
    public int High { get; init; }
    public int Medium { get; init; }
    public int Categories { get; init; }
    public int Devices { get; init; }
    public bool Truncated { get; init; }
    /// <summary>
    /// A text description of the limits applied to this response.
    /// </summary>
    public string Limits { get; init; } = string.Empty;
    /// <summary>Viewer lacks device metadata, so administrative and Defender-operational sources were omitted server-side.</summary>
    public bool ActivityHidden { get; init; }
    /// <summary>Start of the currently inspected range.</summary>
    public DateTimeOffset SinceUtc { get; init; }
    /// <summary>Zero-based ranked-event offset; <see cref="Total"/> counts the ranked set.</summary>
    public int Skip { get; init; }
}

/// <summary>One named signal's event count in the recent window against the window before it: the answer to
/// whether a signal is clearing up or getting worse.</summary>
public sealed record FleetHealthSignalTotal
{
    public string Signal { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Events { get; init; }
    /// <summary>
    /// PreviousEvents covers the window of the same length immediately before the recent one, so
    /// Events greater than PreviousEvents means the signal is rising.
    /// </summary>
    public int PreviousEvents { get; init; }
    public int Devices { get; init; }
    /// <summary>The single hour within the recent window this signal's events peak in, or <c>null</c> when it
    /// has no events at all in that window.</summary>
    public DateTimeOffset? PeakHourUtc { get; init; }
    /// <summary>The hour's own count at <see cref="PeakHourUtc"/> (always at most <see cref="Events"/>).</summary>
    public int PeakEvents { get; init; }
}

/// <summary>One device's total event count across the recent window and which signal contributed most of it,
/// so a fleet-wide list is readable as "this device is the outlier" rather than only "these devices exist".</summary>
public sealed record FleetHealthSignalDevice
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int Events { get; init; }
    public string TopSignal { get; init; } = string.Empty;
    /// <summary>
    /// TopSignalEvents is at most Events, and equals it when one signal produced all of this
    /// device's events.
    /// </summary>
    public int TopSignalEvents { get; init; }
}
