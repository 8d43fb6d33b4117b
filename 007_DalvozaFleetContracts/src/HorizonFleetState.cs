namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A declarative operator invariant: something that must hold across the fleet
/// ("no device runs App Control in audit mode"). Shipped invariants are
/// <see cref="FleetHorizonPolicy.Shipped"/> (Dalvoza-owned, versioned); operators
/// layer their own via <see cref="FleetHorizonPolicy.Custom"/> conditions.
/// </summary>
public sealed class HorizonInvariantInfo
{
    public string InvariantId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>"Device" or "Fleet" (count-style).</summary>
    public string Scope { get; init; } = "Device";

    /// <summary>
    /// Defaults to "Any", so an invariant that never sets a device class is not narrowed to one.
    /// </summary>
    public string ApplicableDeviceClass { get; init; } = "Any";
    /// <summary>
    /// Defaults to "Medium" when left unset; the operator can override it through a
    /// HorizonInvariantRule.
    /// </summary>
    public string Severity { get; init; } = "Medium";

    /// <summary>
    /// Every list defaults to empty rather than null, so callers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> RequiredConditions { get; init; } = [];
    public IReadOnlyList<string> ForbiddenConditions { get; init; } = [];
    public IReadOnlyList<string> EvidenceRequirements { get; init; } = [];
    public IReadOnlyList<string> CompensatingControls { get; init; } = [];
    /// <summary>
    /// Version and Owner default to "1" and "Dalvoza", which any invariant that does not set them
    /// inherits.
    /// </summary>
    public string Version { get; init; } = "1";
    public string Owner { get; init; } = "Dalvoza";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// A declared enforcement layer protecting against a dangerous state. Without
/// evidence the layer is unknown — never assumed enforced.
/// </summary>
public sealed class HorizonBarrier
{
    public string BarrierId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>"Enforced", "Weakened", "DetectOnly", "Disabled", or "Unknown".</summary>
    public string Status { get; init; } = "Unknown";
    /// <summary>
    /// Status starts as "Unknown", so a barrier reported with no status is never read as enforced.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>One named condition a device can occupy and the barriers that layer it.</summary>
public sealed class HorizonDangerousState
{
    public string StateId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<HorizonBarrier> Barriers { get; init; } = [];

    /// <summary>Aggregate of the barrier statuses (same wire strings).</summary>
    public string Status { get; init; } = "Unknown";

    /// <summary>
    /// Null when the state has no barrier named as its last one.
    /// </summary>
    public string? LastBarrier { get; init; }
}

/// <summary>Fleet report: per state, how many devices sit on its last barrier /
/// have no barrier at all / unknown.</summary>
public sealed class HorizonFleetStateSummary
{
    public string StateId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>Devices whose last barrier is intact, keyed by barrier id.</summary>
    public IReadOnlyDictionary<string, int> LastBarrierBy { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Keyed by string id like LastBarrierBy and empty by default, so a state with no data gives
    /// empty maps rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, int> ActiveBy { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Layered, LastBarrier, NoBarrier and Unknown are per-state device counts; they default to
    /// zero.
    /// </summary>
    public int Layered { get; init; }
    public int LastBarrier { get; init; }
    public int NoBarrier { get; init; }
    public int Unknown { get; init; }
}

/// <summary>POST /admin/fleet/horizon report.</summary>
public sealed class FleetLastBarrierReport
{
    public DateTimeOffset AsOfUtc { get; init; }
    public int Devices { get; init; }
    /// <summary>
    /// True when the report does not cover every device, so Devices and AtRisk may be partial.
    /// </summary>
    public bool HasMore { get; init; }
    public IReadOnlyList<HorizonFleetStateSummary> States { get; init; } = [];
    public IReadOnlyList<HorizonAtRiskDevice> AtRisk { get; init; } = [];
    /// <summary>
    /// Empty unless the report states a limit on what it covers.
    /// </summary>
    public string Limits { get; init; } = string.Empty;
}

public sealed class HorizonAtRiskDevice
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string StateName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Null when no last barrier applies to this device's state.
    /// </summary>
    public string? LastBarrier { get; init; }
}

/// <summary>One proposed fact change in a simulation. Current is absent for an
/// addition.</summary>
public sealed class HorizonProposedChange
{
    public string FactKey { get; init; } = string.Empty;
    public string Property { get; init; } = string.Empty;
    /// <summary>
    /// Null marks a proposed addition; Proposed is never null and defaults to empty.
    /// </summary>
    public string? Current { get; init; }
    public string Proposed { get; init; } = string.Empty;
}

/// <summary>Before/after of one dangerous state under the proposed change.</summary>
public sealed class HorizonStateEffect
{
    public string StateId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Before { get; init; } = "Unknown";
    public string After { get; init; } = "Unknown";

    /// <summary>
    /// Null when no barrier is named as last after the change.
    /// </summary>
    public string? LastBarrierAfter { get; init; }
}

/// <summary>POST /admin/devices/{id}/horizon/simulate report.</summary>
public sealed class FleetHorizonSimulation
{
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public DateTimeOffset AsOfUtc { get; init; }
    public IReadOnlyList<HorizonProposedChange> Changes { get; init; } = [];
    public IReadOnlyList<HorizonInvariantEffect> InvariantEffects { get; init; } = [];
    public IReadOnlyList<HorizonStateEffect> StateEffects { get; init; } = [];
    /// <summary>
    /// Defaults to "NoEffect", so a simulation that fills in no effects reads as having none.
    /// </summary>
    public string Outcome { get; init; } = "NoEffect";
    public string Limits { get; init; } = string.Empty;
}
