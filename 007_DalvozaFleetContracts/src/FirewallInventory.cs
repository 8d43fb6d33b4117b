namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One latest-current Windows Firewall summary row for the shared Firewall collection report. It deliberately mirrors
/// the stable row fields that exports must reproduce while excluding device-owned justification and filesystem detail.
/// </summary>
public sealed record FirewallDeviceRow
{
    /// <summary>Immutable fleet identity.</summary>
    public required Guid AgentId { get; init; }

    /// <summary>Device name as received at collection time.</summary>
    public required string DeviceName { get; init; }

    /// <summary>Firewall inventory state.</summary>
    public string FirewallState { get; init; } = FirewallFact.InventoryState.Unknown;

    /// <summary>Stable comma-separated active profile summary.</summary>
    public required string ActiveProfiles { get; init; }

    /// <summary>Firewall collection readiness.</summary>
    public string Readiness { get; init; } = FirewallReadiness.NotEnabled;

    /// <summary>Evidence freshness such as Current, Stale, or NoEvidence.</summary>
    public string Freshness { get; init; } = nameof(FirewallFreshness.Stale);

    /// <summary>Latest accepted inventory or activity report time, or <see langword="null"/> when absent.</summary>
    public DateTimeOffset? LastReportUtc { get; init; }

    /// <summary>Number of enabled inventory rules.</summary>
    public int Rules { get; init; }

    /// <summary>Events resulting in Windows Firewall blocks in the inclusive report interval.</summary>
    public long Blocks { get; init; }

    /// <summary>Events resulting in Windows Firewall allows in the inclusive report interval.</summary>
    public long Allows { get; init; }

    /// <summary>Count of persisted security-signal findings that remain current at the selected evaluation time.</summary>
    public int SecurityConcerns { get; init; }

    /// <summary>Count of persisted troubleshooting-signal findings that remain current at the selected evaluation time.</summary>
    public int TroubleshootingConcerns { get; init; }

    /// <summary>Most severe current assessment, or <c>Okay</c> when none.</summary>
    public string TopSeverity { get; init; } = FirewallFindingSeverity.Okay;

    /// <summary>Short current finding code, or <c>None</c> when none.</summary>
    public string TopFinding { get; init; } = FirewallFindingCode.None;
}

/// <summary>
/// One interval-filtered page of a shared current-summary result. The full summary count family is present on every
/// page so the UI and exports can prove consistency even when only rows are paged.
/// </summary>
public sealed record FirewallDevicePage
{
    /// <summary>Current page in stable collection order.</summary>
    public IReadOnlyList<FirewallDeviceRow> Items { get; init; } = [];

    /// <summary>Number of eligible rows whose effective freshness time falls in the requested interval.</summary>
    public required int Total { get; init; }

    /// <summary>All eligible fleet-scope rows before interval and page are applied.</summary>
    public required int All { get; init; }

    /// <summary>Eligible visible rows with at least one current concern.</summary>
    public required int WithConcerns { get; init; }

    /// <summary>Eligible visible rows with no current concerns.</summary>
    public required int NoConcerns { get; init; }

    /// <summary>Eligible visible rows that are otherwise current by time but have a protection or persistence problem.</summary>
    public required int NotCurrent { get; init; }

    /// <summary>True when the hard collection cap hid at least one otherwise eligible row.</summary>
    public required bool Truncated { get; init; }

    /// <summary>Inclusive lower bound applied to filtered rows and counts.</summary>
    public required DateTimeOffset From { get; init; }

    /// <summary>Inclusive upper bound applied to filtered rows and counts.</summary>
    public required DateTimeOffset To { get; init; }
}

/// <summary>
/// One latest-current read-health row following the explicit disclosure policy in the Firewall collection feature.
/// Legacy aggregate rows without per-stream timestamps intentionally expose no inferred time.
/// </summary>
public sealed record FirewallCollectionHealthRow
{
    /// <summary>Latest accepted aggregate agent identity, including visible pending/uninstalling entities.</summary>
    public required Guid AgentId { get; init; }

    /// <summary>Latest received device name.</summary>
    public required string DeviceName { get; init; }

    /// <summary>Collection mechanism readiness.</summary>
    public string Readiness { get; init; } = FirewallReadiness.NotEnabled;

    /// <summary>Persisted audit-allow stream state, or <c>null</c> for legacy unknown state.</summary>
    public bool? AuditAllows { get; init; }

    /// <summary>Persisted audit-block stream state, or <c>null</c> for legacy unknown state.</summary>
    public bool? AuditBlocks { get; init; }

    /// <summary>Latest inventory evidence time, or <c>null</c> when no new-format evidence exists.</summary>
    public DateTimeOffset? InventoryUtc { get; init; }

    /// <summary>Latest applied activity time, or <c>null</c> when no new-format evidence exists.</summary>
    public DateTimeOffset? ActivityUtc { get; init; }

    /// <summary>Latest audit checkpoint/no-data refresh time, or <c>null</c> when no new-format state exists.</summary>
    public DateTimeOffset? CheckpointUtc { get; init; }

    /// <summary>Events enumerated in the requested lookback; zero is valid and distinct from disclosed.</summary>
    public required long EventsRead24h { get; init; }

    /// <summary>Reader-reported dropped records in the requested lookback.</summary>
    public required long EventsDropped24h { get; init; }

    /// <summary>Freshness relative to the accepted inventory freshness window.</summary>
    public string Freshness { get; init; } = nameof(FirewallFreshness.Stale);

    /// <summary>Actionable guidance without a user-identity claim.</summary>
    public string? Guidance { get; init; }
}
