using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A device's firewall posture beside its identity, as the Firewall triage page lists devices. It
/// pairs the device's identity (its name, reporting state, health one-liner, and the two age stamps)
/// with its latest agent-reported firewall posture (the profile states, the open findings, and the
/// traffic tally), so the row is self-describing rather than joined by the caller. A device that has
/// never reported a firewall starts with a "no report yet" health line, a <c>NotEnabled</c> readiness
/// and empty lists.
/// </summary>
public sealed record FirewallDeviceView
{
    /// <summary>The agent whose posture this is, and the device link target.</summary>
    public Guid AgentId { get; init; }

    /// <summary>
    /// The device's last reported computer name, or null when none has arrived — the caller falls back
    /// to the hex id.
    /// </summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// Whether the device has ever reported a firewall at all — the distinction between "not
    /// enabled here" and "has never reported", which look alike in the posture alone.
    /// </summary>
    public bool Reporting { get; init; }

    /// <summary>The one-line summary of the posture's state, ready to render.</summary>
    public string Health { get; init; } = "No firewall report yet.";

    /// <summary>Whether the posture is healthy.</summary>
    public bool Healthy { get; init; }

    /// <summary>When the firewall was last checked; null until the device has reported.</summary>
    public DateTimeOffset? InventoryUtc { get; init; }

    /// <summary>When traffic was last counted; null until traffic has been counted.</summary>
    public DateTimeOffset? ActivityUtc { get; init; }

    /// <summary>
    /// The device's overall readiness — <c>Ok</c>, <c>Review</c>, <c>Act</c>, or <c>NotEnabled</c> —
    /// a single reading of how this device's firewall situation stands.
    /// </summary>
    public string Readiness { get; init; } = "NotEnabled";

    /// <summary>
    /// Whether the device's firewall service was running at the latest check, or null when this
    /// device has not reported it.
    /// </summary>
    public bool? ServiceRunning { get; init; }

    /// <summary>The device's firewall profile states (Domain, Private, Public).</summary>
    public IReadOnlyList<FirewallProfileInfo> Profiles { get; init; } = Array.Empty<FirewallProfileInfo>();

    /// <summary>Things worth an operator's look.</summary>
    public IReadOnlyList<FirewallFindingInfo> Findings { get; init; } = Array.Empty<FirewallFindingInfo>();

    /// <summary>Traffic the firewall blocked, from the device's traffic tally.</summary>
    public long Blocks { get; init; }

    /// <summary>Traffic the firewall allowed, from the device's traffic tally.</summary>
    public long Allows { get; init; }

    /// <summary>The remote hosts most repeatedly blocked here.</summary>
    public IReadOnlyList<FirewallTopItem> TopBlocks { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>The remote hosts most repeatedly allowed through here.</summary>
    public IReadOnlyList<FirewallTopItem> TopAllows { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>The remote hosts most repeatedly blocked reaching this device — inbound blocks.</summary>
    public IReadOnlyList<FirewallTopItem> TopBlocksInbound { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>The remote hosts most repeatedly blocked being reached by this device — outbound blocks.</summary>
    public IReadOnlyList<FirewallTopItem> TopBlocksOutbound { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>The remote hosts most repeatedly allowed reaching this device — inbound allows.</summary>
    public IReadOnlyList<FirewallTopItem> TopAllowsInbound { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>The remote destinations most repeatedly allowed out to — outbound allows.</summary>
    public IReadOnlyList<FirewallTopItem> TopAllowsOutbound { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>Internet-routable remote hosts of any traffic, blocked and allowed combined.</summary>
    public IReadOnlyList<FirewallTopItem> ExternalDestinations { get; init; } = Array.Empty<FirewallTopItem>();

    /// <summary>What has been edited on the device's firewall.</summary>
    public IReadOnlyList<FirewallChangeInfo> Changes { get; init; } = Array.Empty<FirewallChangeInfo>();

    /// <summary>The records that fed the latest tally.</summary>
    public IReadOnlyList<FirewallEventRow> RecentEvents { get; init; } = Array.Empty<FirewallEventRow>();

    /// <summary>How many rules this device's latest report listed.</summary>
    public int RuleCount { get; init; }

    /// <summary>Whether the device reported more rules than a report may carry, a rule list that isn't complete.</summary>
    public bool RulesTruncated { get; init; }

    /// <summary>The device's log-collection health reading.</summary>
    public FirewallCollectionHealthRow Collection { get; init; }

    /// <summary>The device's remote endpoints and where they are; empty until any have been reported.</summary>
    public IReadOnlyList<DeviceLocationInfo> Locations { get; init; } = Array.Empty<DeviceLocationInfo>();
}
