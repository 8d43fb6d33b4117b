using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>One invariant's evaluation result, as carried on the timeline envelope.</summary>
public sealed class HorizonInvariantResult
{
    /// <summary>
    /// Carries the evaluated invariant's id so transitions can link their InvariantEffects to it by
    /// the same id.
    /// </summary>
    public string InvariantId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Medium" when the severity is not set, so an unrated invariant never reads as
    /// the lowest level.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    /// <summary>
    /// Enum default applies when no verdict is set, so a missing value does not throw on read.
    /// </summary>
    public HorizonVerdict Verdict { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

/// <summary>A single invariant's verdict movement caused by one change.</summary>
public sealed class HorizonInvariantEffect
{
    /// <summary>
    /// Matches HorizonInvariantResult.InvariantId for the same invariant on the timeline.
    /// </summary>
    public string InvariantId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Severity { get; init; } = "Medium";
    /// <summary>
    /// Before and After together describe the move; equal values mean the change left this
    /// invariant's verdict as it was.
    /// </summary>
    public HorizonVerdict Before { get; init; }
    public HorizonVerdict After { get; init; }
}

/// <summary>
/// One posture transition: a fact that changed between two answers. Built in the Dalvoza API from
/// an adjacent pair; Horizon renders it. Authority is the API's evidence-bound read — the
/// Horizon-side classifier still runs for board and health rollups, but the timeline trusts the
/// fact's own tag.
/// </summary>
public sealed class HorizonTransition
{
    /// <summary>
    /// Identifies this transition within the timeline; its empty default does not tell entries
    /// apart.
    /// </summary>
    public string TransitionId { get; init; } = string.Empty;

    /// <summary>The device.</summary>
    public System.Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>
    /// The changed fact's key; Property below holds just its leaf field.
    /// </summary>
    public string FactKey { get; init; } = string.Empty;

    /// <summary>The fact's leaf field — "Publisher", "ExecutionLevel", "Version".</summary>
    public string Property { get; init; } = string.Empty;
    /// <summary>
    /// Null where the fact had no earlier value, which fits a Direction of "Added".
    /// </summary>
    public string? Before { get; init; }
    public string After { get; init; } = string.Empty;

    /// <summary>"Added", "Removed" or "Changed".</summary>
    public string Direction { get; init; } = "Changed";

    /// <summary>The change, one line.</summary>
    public string Explanation { get; init; } = string.Empty;

    /// <summary>The API's verdict: "Horizon", "Policy", "Endpoint", "Managed", "LocalConfigured", "Unknown".</summary>
    public string Authority { get; init; } = "Unknown";

    /// <summary>"High", "Medium" or "Low".</summary>
    public string AuthorityConfidence { get; init; } = "Low";

    /// <summary>
    /// Free-text reason behind Authority and AuthorityConfidence; empty when none was given.
    /// </summary>
    public string AuthorityBasis { get; init; } = string.Empty;

    /// <summary>Set only when Authority is Unknown and the delta carries Publisher or OriginUnknown.</summary>
    public IReadOnlyList<string> PossibleAuthorities { get; init; } = Array.Empty<string>();

    /// <summary>How the values were observed — "Device posture answer".</summary>
    public string Source { get; init; } = "Device posture answer";

    /// <summary>When this change was first seen.</summary>
    public System.DateTimeOffset ChangedAtUtc { get; init; }

    /// <summary>Dalvoza's own message id for the answer that carried it.</summary>
    public System.Guid EvidenceMessageId { get; init; }

    /// <summary>
    /// One entry per invariant whose verdict this change moved; empty when it moved none.
    /// </summary>
    public IReadOnlyList<HorizonInvariantEffect> InvariantEffects { get; init; } =
        Array.Empty<HorizonInvariantEffect>();
}

/// <summary>
/// "What changed for this device" over a window, merged with NerveCenter activity. Produced by
/// Dalvoza.Api from two places: posture transitions come from this instance's own agent_facts
/// history (<c>/api/capabilityposture/devices/{agentId}/changes</c>), so they no longer depend on
/// Lighthouse's capability store being populated; and NerveCenter activity close to each
/// transition is attached as corroboration (and kept back as the error seam when Lighthouse is
/// down, supersonic#27).
/// </summary>
public sealed class FleetHorizonTimeline
{
    /// <summary>
    /// Device the timeline is for; each transition also carries its own AgentId.
    /// </summary>
    public System.Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public System.DateTimeOffset AsOfUtc { get; init; }
    /// <summary>
    /// Length of the look-back window in days, counted back from AsOfUtc.
    /// </summary>
    public int Days { get; init; }
    /// <summary>
    /// Identifies which invariant set produced Invariants and the effects, so results from
    /// different sets are not compared as if they were alike.
    /// </summary>
    public string InvariantSetVersion { get; init; } = string.Empty;
    /// <summary>
    /// True when more transitions exist than are listed, so Transitions is not the full history for
    /// the window.
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// Current result for each invariant at AsOfUtc; empty default when none were evaluated.
    /// </summary>
    public IReadOnlyList<HorizonInvariantResult> Invariants { get; init; } =
        Array.Empty<HorizonInvariantResult>();
    public IReadOnlyList<HorizonDangerousState> DangerousStates { get; init; } =
        Array.Empty<HorizonDangerousState>();
    /// <summary>
    /// Posture changes within the window.
    /// </summary>
    public IReadOnlyList<HorizonTransition> Transitions { get; init; } = Array.Empty<HorizonTransition>();
    /// <summary>
    /// Free-text note of the limits applied to this answer; empty when none were stated.
    /// </summary>
    public string Limits { get; init; } = string.Empty;
}
