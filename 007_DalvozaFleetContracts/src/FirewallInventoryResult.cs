using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Read-only snapshot of the machine's Windows Defender Firewall configuration and rules.
/// </summary>
/// <remarks>
/// The sample is bounded server-side to a maximum of <see cref="MaxRules"/> rules. When
/// <see cref="Truncated"/> is true the client should window the bounded sample rather than assume
/// the result is complete.
/// </remarks>
public sealed record FirewallInventoryResult
{
    /// <summary>
    /// Maximum number of rules included in a single inventory result; a truncation guard against huge payloads.
    /// </summary>
    public const int MaxRules = 600;

    /// <summary>True when the firewall inventory was gathered successfully.</summary>
    public bool Available { get; init; }

    /// <summary>Timestamp (UTC) when the inventory was collected.</summary>
    public DateTimeOffset CollectedAtUtc { get; init; }

    /// <summary>True when the Windows Defender Firewall service (mpssvc) is running; null if unknown.</summary>
    public bool? ServiceRunning { get; init; }

    /// <summary>True when the firewall filtering engine is currently active; null if unknown.</summary>
    public bool? FilteringEngineRunning { get; init; }

    /// <summary>
    /// Effective firewall profile state for Domain, Private, Public, and any additional profiles.
    /// </summary>
    public IReadOnlyList<FirewallProfileInfo> Profiles { get; init; } = Array.Empty<FirewallProfileInfo>();

    /// <summary>
    /// Profiles currently active for this machine (based on the active network connections).
    /// </summary>
    public IReadOnlyList<string> ActiveProfiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Sampled rules, bounded to <see cref="MaxRules"/>.
    /// </summary>
    public IReadOnlyList<FirewallRuleInfo> Rules { get; init; } = Array.Empty<FirewallRuleInfo>();

    /// <summary>Total number of rules available to the machine before bound truncation.</summary>
    public int TotalRules { get; init; }

    /// <summary>True when <see cref="TotalRules"/> exceeds <see cref="Rules"/>.Count due to the <see cref="MaxRules"/> cap.</summary>
    public bool Truncated { get; init; }

    /// <summary>Zero-based window offset for this sample.</summary>
    public int Offset { get; init; }

    /// <summary>Offset of the next request window when <see cref="Truncated"/> is true; null otherwise.</summary>
    public int? NextOffset { get; init; }

    /// <summary>Backend source used for the inventory (e.g. WMI, netsh).</summary>
    public string Source { get; init; }

    /// <summary>
    /// True when the collector received structured profile/rule data. A structured collector may still have
    /// zero rules when the platform exposes no active rules for the machine.
    /// </summary>
    public bool EffectiveStateKnown { get; init; }

    /// <summary>Human-readable warnings, access hints, or caveats about the sample.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Bounded local audit sample of recent firewall rule changes.
    /// Correlates rule id, previous/new state, timestamp, operation, and process when resolvable.
    /// </summary>
    public IReadOnlyList<FirewallRuleChangeAudit> RuleAudits { get; init; } = Array.Empty<FirewallRuleChangeAudit>();

    /// <summary>
    /// Bounded snapshot of machine-scoped TCP listening endpoints joined to firewall evidence
    /// ("port may be open in firewall rules", not per-port firewall verification).
    /// </summary>
    public IReadOnlyList<FirewallListeningEndpoint> Listening { get; init; } = Array.Empty<FirewallListeningEndpoint>();
}
