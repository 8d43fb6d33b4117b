/*
 * Data shapes for the fleet-wide what-if report. The top record pairs the proposed changes with
 * per-invariant and per-state tallies, plus a short list of affected devices. The types hold
 * init-only values and no logic. Counts default to zero and lists to empty, so an unset section
 * reads as empty rather than null.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed class HorizonInvariantImpact
{
    public string InvariantId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to "Medium" when none is set, the same default HorizonCustomInvariant uses.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public int NewlyViolated { get; init; }
    public int NewlyUnknown { get; init; }
    public int Recovered { get; init; }
}

public sealed class HorizonStateImpact
{
    public string StateId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Weakened { get; init; }
    public int Strengthened { get; init; }
}

/// <summary>Devices whose posture would meaningfully change, capped — the
/// aggregate kinds above count everyone, this list doesn't.</summary>
public sealed class HorizonAffectedDevice
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
}

/// <summary>POST /admin/fleet/horizon/simulate report.</summary>
public sealed class FleetHorizonFleetSimulation
{
    public DateTimeOffset AsOfUtc { get; init; }
    public int Devices { get; init; }
    public int DevicesWeakened { get; init; }
    public bool HasMore { get; init; }
    public IReadOnlyList<HorizonProposedChange> Changes { get; init; } = [];
    public IReadOnlyList<HorizonInvariantImpact> Invariants { get; init; } = [];
    public IReadOnlyList<HorizonStateImpact> States { get; init; } = [];
    /// <summary>
    /// Because this list is capped, its length can fall short of the aggregate counts; take totals
    /// from the counts.
    /// </summary>
    public IReadOnlyList<HorizonAffectedDevice> Affected { get; init; } = [];
    public string Limits { get; init; } = string.Empty;
}
