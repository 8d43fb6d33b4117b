using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The device's firewall activity for the fixed 24-hour window: the readiness
/// result, the audit/log posture, grouped flows, a bounded recent sample and
/// mandatory accounting.
/// </summary>
public sealed record FirewallActivityResult
{
    /// <summary>Maximum flow groups returned (deterministic aggregation order).</summary>
    public const int MaxGroups = 300;

    /// <summary>Maximum recent connection samples returned.</summary>
    public const int MaxSamples = 60;

    /// <summary>Readiness of the activity source; "Error" unless set otherwise.</summary>
    public string Readiness { get; init; } = "Error";

    /// <summary>Whether auditing Allow decisions is enabled (null = unknown).</summary>
    public bool? AuditAllows { get; init; }

    /// <summary>Whether auditing Block decisions is enabled (null = unknown).</summary>
    public bool? AuditBlocks { get; init; }

    /// <summary>UTC time this bounded activity was collected.</summary>
    public DateTimeOffset CollectedAtUtc { get; init; }

    /// <summary>Inclusive start of the fixed 24-hour activity window.</summary>
    public DateTimeOffset WindowStartUtc { get; init; }

    /// <summary>Number of events matched and counted in the window.</summary>
    public int EventsRead { get; init; }

    /// <summary>Matching events dropped because a host limit was reached (0 = complete).</summary>
    public int EventsDropped { get; init; }

    /// <summary>Whether recent samples / heavy detail were trimmed to remain bounded.</summary>
    public bool Truncated { get; init; }

    /// <summary>The UTC checkpoint of the collection, if any.</summary>
    public DateTimeOffset? CheckpointUtc { get; init; }

    /// <summary>Grouped flows, deterministically ordered, at most <see cref="MaxGroups"/>.</summary>
    public IReadOnlyList<FirewallFlowGroup> Groups { get; init; } = Array.Empty<FirewallFlowGroup>();

    /// <summary>Bounded recent connection samples, at most <see cref="MaxSamples"/>.</summary>
    public IReadOnlyList<FirewallEventSample> Samples { get; init; } = Array.Empty<FirewallEventSample>();

    /// <summary>Bounded structured notes.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
