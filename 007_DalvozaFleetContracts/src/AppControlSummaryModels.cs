/*
 * Immutable records that carry app control compliance summaries: device counts per compliance
 * state, expected-versus-observed policy differences, fingerprint changes with the previous value
 * and time, fingerprint content built from mode strings and a policy list, and per-fingerprint
 * totals.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlStateCount(AppControlComplianceState State, int Devices);

public sealed record AppControlDifference(
    AppControlDifferenceKind Kind,
    string PolicyId,
    string Name,
    string Expected,
    string Observed);

public sealed record AppControlFingerprintChange(
    string Fingerprint,
    string PreviousFingerprint,
    DateTimeOffset ChangedAtUtc);

public sealed record AppControlFingerprintPolicy
{
    public string PolicyId { get; init; } = string.Empty;
    public string BasePolicyId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public bool Active { get; init; }
    public bool Supplemental { get; init; }
    public bool System { get; init; }
    /// <summary>
    /// Defaults to an empty list, so Options can be enumerated without a null check when it is not
    /// set.
    /// </summary>
    public IReadOnlyList<string> Options { get; init; } = [];
}

public sealed record AppControlFingerprintContent
{
    public string KernelMode { get; init; } = string.Empty;
    /// <summary>
    /// Unlike KernelMode, an unset UserMode reads as "unavailable" rather than an empty string.
    /// </summary>
    public string UserMode { get; init; } = "unavailable";
    public IReadOnlyList<AppControlFingerprintPolicy> Policies { get; init; } = [];
}

public sealed record AppControlFingerprintSummary
{
    public string Fingerprint { get; init; } = string.Empty;
    public int Devices { get; init; }
    public int Matching { get; init; }
    public int Drifted { get; init; }
    public int Groups { get; init; }
    public int PolicyCount { get; init; }
    /// <summary>
    /// Uses the same "unavailable" default as the content record's UserMode.
    /// </summary>
    public string UserMode { get; init; } = "unavailable";
    /// <summary>
    /// These three stay null when not set, while the members above default to empty or zero.
    /// </summary>
    public string? Description { get; init; }
    public DateTimeOffset? FirstSeenUtc { get; init; }
    public DateTimeOffset? LastSeenUtc { get; init; }
}
