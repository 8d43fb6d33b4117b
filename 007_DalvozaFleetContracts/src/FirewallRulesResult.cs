namespace Dalvoza.Fleet.Contracts;

using System.Collections.Immutable;

/// <summary>
/// Every list defaults to empty rather than null, so callers can enumerate without checks.
/// </summary>
public sealed record FirewallRuleDetail
{
    public required FirewallRuleRow Row { get; init; }

    // What the policy actually means, in plain words.
    public string Meaning { get; init; } = string.Empty;

    /// <summary>
    /// Initialised to null, so a reader sees null unless the builder sets it; required is on Row
    /// only.
    /// </summary>
    public FirewallRuleInfo Rule { get; init; } = null!;

    // Every device that carries this rule, and whether it is really in force there.
    public IReadOnlyList<FirewallRuleDevice> Devices { get; init; } = Array.Empty<FirewallRuleDevice>();

    // This rule's own change history.
    public IReadOnlyList<FirewallChangeInfo> Changes { get; init; } = Array.Empty<FirewallChangeInfo>();

    // Anything about this rule worth a second look.
    public IReadOnlyList<string> Concerns { get; init; } = Array.Empty<string>();

    // How much traffic this rule matched.
    public long MatchedActivity { get; init; }
}

public sealed record FirewallRuleDevice
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    // Really in force on this device, and the policy that says so.
    public bool Enabled { get; init; }
    public string Source { get; init; } = string.Empty;

    // What this rule is doing to this device. Enabled is the raw flag; this is what
    // it and Source make of it.
    public string Effective { get; init; } = "Unknown";
}

/// <summary>
/// One blocked (or otherwise logged) connection on a device, as shown on the Firewall events page.
/// </summary>
public sealed record FirewallEventRow
{
    public long EventId { get; init; }
    public DateTimeOffset TimeUtc { get; init; }
    public Guid AgentId { get; init; }
    public string? DeviceName { get; init; }

    /// <summary>
    /// Until they are set, a row reads as an outbound block over any protocol.
    /// </summary>
    public string Action { get; init; } = "Block";
    public string Direction { get; init; } = "Outbound";
    public string Protocol { get; init; } = "Any";

    public string? LocalAddress { get; init; }
    /// <summary>
    /// Ports are nullable; null means no port was recorded, which differs from port zero.
    /// </summary>
    public int? LocalPort { get; init; }
    public string? RemoteAddress { get; init; }
    public int? RemotePort { get; init; }

    public string? Application { get; init; }
    public string RemoteClass { get; init; } = "Unknown";
    public string? Network { get; init; }
    public string? Country { get; init; }

    // Which policy decided, and how sure the attribution to a rule is.
    public string? Decider { get; init; }
    /// <summary>
    /// Until something sets it, a row claims no rule attribution.
    /// </summary>
    public string Attribution { get; init; } = "InsufficientEvidence";

    // How many identical events this row stands for.
    public int Count { get; init; } = 1;
}

/// <summary>
/// The Firewall events page: one screenful of events over a sample of recent events.
/// </summary>
public sealed record FirewallEventPage
{
    /// <summary>
    /// Empty by default, so a page with no events has no items and a Total of zero rather than
    /// null.
    /// </summary>
    public IReadOnlyList<FirewallEventRow> Items { get; init; } = Array.Empty<FirewallEventRow>();

    // How many matched before the page was cut. This is a count of the sample,
    // not of every event ever logged.
    public int Total { get; init; }

    // True by default: the page is drawn from a sample, not the complete history.
    public bool SamplesOnly { get; init; } = true;
}
