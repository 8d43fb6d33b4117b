using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

// The fleet's whole firewall story in one read: how many machines reported, how
// many were healthy, what the most pressing findings are, and the headline
// traffic numbers for the chosen window.
public sealed record FirewallOverview
{
    /// <summary>
    /// The window the counts cover; the previous window is the same length ending where this one
    /// starts.
    /// </summary>
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
    public int DevicesReporting { get; init; }
    public int DevicesEnabled { get; init; }

    // Reporting and the firewall is on - the headline "healthy" count.
    public int FirewallHealthy { get; init; }

    // Reporting something that needs a look - disabled, not running, or an open finding.
    public int DevicesNeedingAttention { get; init; }

    /// <summary>
    /// Counts for the window. Inbound plus outbound blocks need not equal Blocks if some events
    /// carry no direction.
    /// </summary>
    public long Blocks { get; init; }
    public long Allows { get; init; }
    public long InboundBlocks { get; init; }
    public long OutboundBlocks { get; init; }
    public long ExternalConnections { get; init; }
    /// <summary>
    /// An int, unlike the long event counters above it.
    /// </summary>
    public int NewExternalDestinations { get; init; }

    // The same numbers for the window immediately before, so a page can say
    // "up" / "down" against something.
    public long PreviousBlocks { get; init; }
    /// <summary>
    /// Zero for an empty previous window, so compare with care before showing a percentage change.
    /// </summary>
    public long PreviousAllows { get; init; }
    public long PreviousExternal { get; init; }

    // A trust signal: Fresh, Aging, Stale, or NotCollecting, judged off the
    // newest report.
    public string Freshness { get; init; } = "Stale";

    // UTC - the browser owns local rendering.
    public DateTimeOffset? NewestReportUtc { get; init; }
    /// <summary>
    /// Null when nothing has reported in the window, together with NewestReportUtc.
    /// </summary>
    public DateTimeOffset? OldestReportUtc { get; init; }

    // Findings counted by severity, as one map an API client can read without
    // walking the list. Keys are the FirewallFindingSeverity names.
    public IReadOnlyDictionary<string, int> Readiness { get; init; }
        = new Dictionary<string, int>();

    // One sentence on how the fleet stands, already worded - a client
    // surfaces it verbatim.
    public string Headline { get; init; } = string.Empty;

    /// <summary>
    /// Empty, never null, when unset.
    /// </summary>
    public IReadOnlyList<FirewallFindingInfo> Findings { get; init; }
        = Array.Empty<FirewallFindingInfo>();
}
