using System;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

// A technician-facing observation the fleet firewall workspace reads - a device
// whose firewall is off or not running, a blocked connection that many machines
// share, a new LAN route. Range selection is page state, so the link and the
// finding never carry it.
public sealed record FirewallFindingInfo
{
    /// <summary>
    /// Stable identity; Link is built from this value alone.
    /// </summary>
    public Guid FindingId { get; init; }

    // FirewallFindingTypeNames.
    public required string Type { get; init; }

    // FirewallLensNames - where the finding belongs on the workspace:
    // context, behavior, pressure, leakage, or exposure.
    public required string Lens { get; init; }

    // FirewallFindingSeverity names: Critical, High, Medium, Low, Info.
    public required string Severity { get; init; }

    // "10.0.31.14 - Windows Defender Firewall is not running"; when one finding
    // spans more than one machine the detail box carries the breakdown.
    public required string Title { get; init; }
    /// <summary>
    /// Both default to empty rather than null, so a client can render them without a null check.
    /// </summary>
    public string Why { get; init; } = string.Empty;
    public string NextStep { get; init; } = string.Empty;

    // A short plain sentence on why we think this - the kind of evidence, not a
    // raw rule blob.
    public string Evidence { get; init; } = string.Empty;

    // High / Medium / Low; Medium unless set.
    public string Confidence { get; init; } = "Medium";

    // How many devices share this evidence. One row, many devices, never a
    // screen per device - 36 gateways reporting the same allow is one finding.
    public int Devices { get; init; }

    // The device a device-shaped finding points at, and its display name. Null
    // for a shared finding - the breakdown lives in the detail dialog, never in
    // the title.
    public Guid? AgentId { get; init; }
    /// <summary>
    /// Set together with AgentId for a device-shaped finding and null for a shared one.
    /// </summary>
    public string? DeviceName { get; init; }

    // What the finding is about, when the title and the evidence don't already
    // say it; null otherwise.
    public string? Subject { get; init; }
    /// <summary>
    /// Both in UTC. FirstSeenUtc stays fixed while LastSeenUtc moves forward as the same evidence
    /// keeps arriving.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    /// <summary>
    /// True unless set, so a finding built without this field counts as open and feeds
    /// DevicesNeedingAttention.
    /// </summary>
    public bool Open { get; init; } = true;

    // AbsolutePath to this finding's own page. Carries only the findingId - the
    // range and view stay page state.
    public string Link { get; init; } = string.Empty;
}
