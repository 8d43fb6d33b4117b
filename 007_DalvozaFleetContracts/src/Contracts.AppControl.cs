using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>App Control constrains allowed binaries. Its purpose is prevention, not a reason to relax other controls.</summary>
public sealed record AppControlRuleCoverage
{
    /// <summary>
    /// Each Covered value is a count within the matching Total, so coverage is Covered over Total,
    /// e.g. 45 of 60 events is 75%. A Total of zero gives no ratio.
    /// </summary>
    public int CoveredEvents { get; init; }
    public int TotalEvents { get; init; }
    public int CoveredDevices { get; init; }
    public int TotalDevices { get; init; }
    public int CoveredBinaries { get; init; }
    public int TotalBinaries { get; init; }
    public int CoveredVersions { get; init; }
    public int TotalVersions { get; init; }
    public int UnsignedNotCovered { get; init; }
    /// <summary>
    /// Names of items the rule misses; defaults to an empty list, so a missing value reads as
    /// nothing uncovered, never null.
    /// </summary>
    public IReadOnlyList<string> NotCovered { get; init; } = [];
    public int OtherApplications { get; init; }
    public IReadOnlyList<string> OtherApplicationNames { get; init; } = [];
}

/// <summary>
/// Actual and declared deny-[+] impact. Actual evidence deliberately omits ParentProcess:
/// downloader and installer parents may be part of a legitimate acquisition path.
/// </summary>
public sealed record AppControlDenyImpact
{
    public IReadOnlyList<string> Versions { get; init; } = [];
    /// <summary>
    /// Observed parent processes are kept apart from the actual evidence listed above, since a
    /// parent may be a legitimate downloader or installer.
    /// </summary>
    public IReadOnlyList<string> ParentProcesses { get; init; } = [];
    public IReadOnlyList<string> LikelyUpdatersOrHelpers { get; init; } = [];
    public IReadOnlyList<string> SharedComponents { get; init; } = [];

    /// <summary>
    /// Other same-signer published applications eligible for Microsoft AppLocker
    /// signer-name wildcard trust. Declared scope only; not observed fleet impact.
    /// </summary>
    public IReadOnlyList<string> SameSignerApplications { get; init; } = [];

    /// <summary>Approved same-signer applications that expressly need Microsoft's
    /// signer-name publisher-only trust, not parent or binary publisher identity.</summary>
    public IReadOnlyList<string> ApprovedSameSignerApplications { get; init; } = [];
    /// <summary>
    /// Running and installed device counts are kept separately.
    /// </summary>
    public int DevicesRunning { get; init; }
    public int DevicesInstalled { get; init; }
    public string Owner { get; init; } = string.Empty;
    public string Pilot { get; init; } = string.Empty;
}
