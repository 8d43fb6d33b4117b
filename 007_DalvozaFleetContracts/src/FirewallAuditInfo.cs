using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Existing-port listening evidence correlated with firewall rule evaluation. It locates TCP listeners and
/// algorithmically classifies the host's own firewall rules; it is not verified per-port firewall port state.
/// </summary>
public sealed record FirewallListeningEndpoint
{
    /// <summary>TCP listening port observed on the Windows host.</summary>
    public required int Port { get; init; }

    /// <summary>Evidence source, normally TCP.</summary>
    public required string Protocol { get; init; }

    /// <summary>Local bind address reported by the host, including loopback for localhost-only listeners.</summary>
    public required string Scope { get; init; }

    /// <summary>Owning process id when Windows exposes one.</summary>
    public required int? ProcessId { get; init; }

    /// <summary>Owning process name when resolvable.</summary>
    public string? ProcessName { get; init; }

    /// <summary>
    /// Exposure assessment: ReachablePublicly, ReachableOnAllInterfaces, LocalhostOnly, or Hidden.
    /// </summary>
    public required string Exposure { get; init; }

    /// <summary>Summary of firewall rules that apply to this listening port.</summary>
    public required FirewallPortReachability Reachability { get; init; }
}

/// <summary>
/// Summary of firewall rules that evaluate traffic for a specific listening port. Counts and rule id
/// samples let consumers check payload completeness without transporting every rule.
/// </summary>
public sealed record FirewallPortReachability
{
    /// <summary>True when any inbound rule permits traffic to this port.</summary>
    public required bool InboundPermitted { get; init; }

    /// <summary>True when any outbound rule explicitly blocks traffic to this port.</summary>
    public required bool OutboundBlocked { get; init; }

    /// <summary>Inbound rules that permit traffic to this port.</summary>
    public required int InboundAllowRuleCount { get; init; }

    /// <summary>Outbound rules that explicitly block traffic to this port.</summary>
    public required int OutboundBlockRuleCount { get; init; }

    /// <summary>Total inbound rules considered against this port.</summary>
    public required int InboundRuleCount { get; init; }

    /// <summary>Total outbound rules considered against this port.</summary>
    public required int OutboundRuleCount { get; init; }

    /// <summary>Bounded deterministic sample of permitting inbound rule identifiers.</summary>
    public IReadOnlyList<string> SampleInboundAllowRuleIds { get; init; } = Array.Empty<string>();

    /// <summary>Bounded deterministic sample of blocking outbound rule identifiers.</summary>
    public IReadOnlyList<string> SampleOutboundBlockRuleIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A bounded local change/audit event for a firewall rule.
/// </summary>
public sealed record FirewallRuleChangeAudit
{
    /// <summary>Time of the best captured audit observation; rule configuration may be older.</summary>
    public required DateTimeOffset ObservedAtUtc { get; init; }

    /// <summary>Stable rule identity, or a clearly labelled partial/build-specific fingerprint.</summary>
    public required string RuleId { get; init; }

    /// <summary>Evidence source and known provider limitation.</summary>
    public required string Source { get; init; }

    /// <summary>Observed operation or, for sampled configuration changes, the property that differs.</summary>
    public required string Operation { get; init; }

    /// <summary>Previous non-secret state value when present in the source evidence.</summary>
    public string? PreviousState { get; init; }

    /// <summary>Current non-secret state value when present in the source evidence.</summary>
    public string? NewState { get; init; }

    /// <summary>Rule group when available.</summary>
    public string? Group { get; init; }

    /// <summary>Observed protocol, direction, action, ports or address scope when present.</summary>
    public string? Classification { get; init; }

    /// <summary>Resolved process identifier, or null when no native PID was captured.</summary>
    public int? ProcessId { get; init; }

    /// <summary>Resolved process name; best effort and intentionally not inferred from group/description.</summary>
    public string? ProcessName { get; init; }

    /// <summary>Audit correlation status: Exact, ConfigurationOnly, PartialIdentity, or Unavailable.</summary>
    public required string CorrelationStatus { get; init; }
}
