namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The tenant-wide App Control rollup: the management settings, how many devices
/// sit in each state, how many findings are firing across the fleet, and the
/// per-policy rollout.
/// </summary>
public sealed record AppControlOverview
{
    public required AppControlManagementSettings Settings { get; init; }
    public int Devices { get; init; }
    public int Reporting { get; init; }
    public int NotReported { get; init; }
    public int Compliant { get; init; }
    public int WithFindings { get; init; }
    public int UserModeEnforced { get; init; }
    public int UserModeAudit { get; init; }
    public int WithExpectedSet { get; init; }
    public IReadOnlyList<AppControlStateCount> States { get; init; } = [];
    public int Fingerprints { get; init; }
    public int Oscillating { get; init; }
    public int ConvergenceHours { get; init; }
    public IReadOnlyList<AppControlFindingCount> Findings { get; init; } = [];
    public IReadOnlyList<AppControlFleetPolicy> Policies { get; init; } = [];
    public int StaleAfterHours { get; init; }
    public DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// This is required, so an overview cannot be built without stating which contract shape it
    /// follows.
    /// </summary>
    public required string ContractVersion { get; init; }
}

/// <summary>Devices sharing one finding code.</summary>
public sealed record AppControlFindingCount(AppControlDeviceFinding Finding, int Devices);

/// <summary>
/// One policy across the whole fleet. A policy is versioned device by device, so
/// a fleet can run several versions of the same policy at once; this is that
/// rollout, in one row.
/// </summary>
public sealed record AppControlFleetPolicy
{
    public string PolicyId { get; init; } = string.Empty;
    public string Name { get; init; }
    public string BasePolicyId { get; init; }
    public int Devices { get; init; }
    /// <summary>
    /// Mixed counts a rollout as partial only when Active is above zero and below Devices. With
    /// Devices 10 and Active 4, the rollout is mixed; with Active 0 or 10 on one version, it is
    /// not.
    /// </summary>
    public int Active { get; init; }
    /// <summary>
    /// Any value above 1 makes Mixed true, whatever Active holds.
    /// </summary>
    public int Versions { get; init; }
    /// <summary>
    /// These are nullable, so a row may carry no version range at all.
    /// </summary>
    public string? NewestVersion { get; init; }
    public string? OldestVersion { get; init; }
    public bool Expected { get; init; }

    /// <summary>
    /// The rollout is disturbed: some devices hold the policy and others don't, or
    /// the fleet is on more than one policy version.
    /// </summary>
    public bool Mixed => (Active > 0 && Active < Devices) || Versions > 1;
}
