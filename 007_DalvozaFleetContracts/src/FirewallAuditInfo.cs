using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

// FirewallListeningEndpoint is declared once, in FirewallAnalytics.cs (the copy 002 builds).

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

// FirewallRuleChangeAudit is declared once, in FleetDomain.Firewall.cs (the copy 002 builds).
