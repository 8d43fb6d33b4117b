namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The accountable deduction leaderboard across every device: one row per rule-specific
/// subject, however many devices it landed on. Fleet-wide, personal callers included
/// (<see cref="IFleetTrustStore.ListSubjectDeductionsAsync"/>); WHICH devices carry a
/// subject is deliberately not here: the per-device figures on a device's own page stay
/// there, where the viewer is authorised to read that device.
/// </summary>
public sealed record FleetTrustDeductionList
{
    /// <summary>One row per subject, largest deducted amount first, subject label as the tiebreak.</summary>
    public IReadOnlyList<FleetTrustDeductionTotal> Items { get; init; } = [];

    /// <summary>How many devices were examined to build this list (the bounded window).</summary>
    public int DevicesAnalysed { get; init; }

    /// <summary>
    /// Whether the window was full, i.e. the list may be cut off at the oldest end of
    /// the fleet rather than complete.
    /// </summary>
    public bool HasMore { get; init; }
}
