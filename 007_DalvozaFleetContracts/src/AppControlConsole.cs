namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// App Control Console §4.6.1 — one Smart App Control fragmentation warning: a hardware fingerprint
/// whose devices run different trust postures.
/// </summary>
/// <param name="Group" >The <see cref="RingMembership.Group"/> the devices belong to.</param>
/// <param name="Devices">Devices in <paramref name="Group"/> with that fingerprint.</param>
/// <param name="Fingerprints">Distinct fingerprints <paramref name="Group"/> holds — how much of the group has diverged.</param>
public sealed record AppControlFragmentation(string Group, int Devices, int Fingerprints);

/// <summary>
/// The fingerprint register — every hardware fingerprint the fleet reports, newest first.
/// </summary>
/// <param name="Fingerprints">Newest-first, so the first failure in the UI is the first one to investigate.</param>
/// <param name="Distinct">All the fingerprints the fleet has ever reported — those that have since aged out included.</param>
/// <param name="Reporting">Devices whose summary carries any fingerprint at all. <c>Devices − Reporting</c> is the silent population.</param>
/// <param name="Fragmented">Groups whose devices run more than one fingerprint, widest first.</param>
public sealed record AppControlFingerprintList
{
    /// <summary>
    /// Defaults to an empty array, so a list built without fingerprints reads as empty rather than
    /// null, and callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<AppControlFingerprintSummary> Fingerprints { get; init; } = Array.Empty<AppControlFingerprintSummary>();

    public int Distinct { get; init; }

    /// <summary>
    /// Defaults to zero when unset, which reads as "no device reports a fingerprint", not as
    /// "unknown".
    /// </summary>
    public int Reporting { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a fleet where no group has split shows no warnings instead of
    /// a null list.
    /// </summary>
    public IReadOnlyList<AppControlFragmentation> Fragmented { get; init; } = Array.Empty<AppControlFragmentation>();

    /// <summary>
    /// Marked required, so every object initializer must set it; a list cannot be built without
    /// stating the contract shape it follows.
    /// </summary>
    public required string ContractVersion { get; init; }
}

/// <summary>
/// How many of a fingerprint's devices fall into each bucket of a breakdown — in one group, on one OS build,
/// in one trust state.
/// </summary>
/// <param name="Label">The bucket: a group name, an OS build, or a state label.</param>
/// <param name="Devices">Devices in the bucket, same fingerprint.</param>
public sealed record AppControlBreakdown(string Label, int Devices);

/// <summary>
/// Why devices that should match one <see cref="RingMembership.Group"/> do not — what differs, and how
/// wide the divergence is.
/// </summary>
/// <param name="ExpectedSet">The policy set the group is expected to run. The group name for now: policy sets are a later phase.</param>
/// <param name="Strategy">Grouping strategy the members were matched on.</param>
/// <param name="Devices">Devices that belong to the group.</param>
/// <param name="Differences">Differences part-way to differing, widest divergence first.</param>
public sealed record AppControlExplanation(
    string                              ExpectedSet,
    AppControlStrategy                  Strategy,
    int                                 Devices,
    IReadOnlyList<AppControlDifference> Differences);

/// <summary>
/// One fingerprint and the devices that run it — the answer to "which devices run this hardware
/// fingerprint?". Every count other than <see cref="Summary" />'s own is one cut of the same devices:
/// their totals over the group, the build, or the state they belong to, so they sum to the same number.
/// </summary>
public sealed record AppControlFingerprintDetail
{
    /// <summary>
    /// Both this and Content are required, so a detail never exists without the fingerprint it
    /// describes.
    /// </summary>
    public required AppControlFingerprintSummary Summary { get; init; }

    public required AppControlFingerprintContent Content { get; init; }

    /// <summary>
    /// Each of ByGroup, ByOsBuild and ByState cuts the same devices differently, so their Devices
    /// totals should match. For example, 12 devices might split 8 and 4 by group and 10 and 2 by
    /// build.
    /// </summary>
    public IReadOnlyList<AppControlBreakdown> ByGroup { get; init; } = Array.Empty<AppControlBreakdown>();

    public IReadOnlyList<AppControlBreakdown> ByOsBuild { get; init; } = Array.Empty<AppControlBreakdown>();

    public IReadOnlyList<AppControlBreakdown> ByState { get; init; } = Array.Empty<AppControlBreakdown>();

    /// <summary>
    /// Empty when no group has members that differ, not null.
    /// </summary>
    public IReadOnlyList<AppControlExplanation> Explanations { get; init; } = Array.Empty<AppControlExplanation>();

    /// <summary>
    /// Zero when unset, so a missing value and "nothing arrived" look the same.
    /// </summary>
    public int ArrivedLast7Days { get; init; }

    public required string ContractVersion { get; init; }
}

/// <summary>
/// One fingerprint, side by side against another.
/// </summary>
/// <param name="Left">The fingerprint being examined.</param>
/// <param name="Right">The fingerprint it is measured against — not necessarily "wrong": a fleet is
/// rarely uniform, and the difference can be deliberate.</param>
/// <param name="Differences">Where the two differ, widest divergence first.</param>
public sealed record AppControlFingerprintComparison
{
    public required AppControlFingerprintSummary Left { get; init; }

    public required AppControlFingerprintSummary Right { get; init; }

    /// <summary>
    /// Defaults to an empty array, so two identical fingerprints compare with an empty list of
    /// differences.
    /// </summary>
    public IReadOnlyList<AppControlDifference> Differences { get; init; } = Array.Empty<AppControlDifference>();

    public required string ContractVersion { get; init; }
}
