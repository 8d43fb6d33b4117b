/*
 * Records for application-control trend data: an AppControlTrend holds a scope, the scope names on
 * offer and a list of dated points, each carrying per-date device counts and per-policy version
 * shares. AppControlSetConvergence separately holds counts and hour figures for one scope and
 * strategy, measured from a change time.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlVersionShare(string PolicyId, string Name, string Version, int Devices);

public sealed record AppControlTrendPoint
{
    public DateOnly Date { get; init; }
    public int Devices { get; init; }
    public int Reporting { get; init; }
    public int Matching { get; init; }
    public int Drifted { get; init; }
    public int Pending { get; init; }
    public int Stale { get; init; }
    public int Incomplete { get; init; }
    public int Unknown { get; init; }
    public int Failed { get; init; }
    public int Missing { get; init; }
    public int Unexpected { get; init; }
    public int BelowVersion { get; init; }
    public int AuditOnly { get; init; }
    public int UserModeEnforced { get; init; }
    public int UserModeAudit { get; init; }
    public int Fingerprints { get; init; }
    public int Oscillating { get; init; }
    public int Changed { get; init; }

    /// <summary>
    /// Null when Devices is zero, so there is no division by zero; otherwise rounds down, e.g. 2
    /// matching of 3 devices gives 66.67, reported as 66.
    /// </summary>
    public int? MatchingPercent => Devices == 0 ? null : (int)Math.Floor(100.0 * Matching / Devices);

    /// <summary>
    /// Defaults to an empty list, so readers need not null-check it unless a caller sets null.
    /// </summary>
    public IReadOnlyList<AppControlVersionShare> Versions { get; init; } = [];
}

public sealed record AppControlTrend
{
    public string Scope { get; init; } = string.Empty;
    public IReadOnlyList<AppControlTrendPoint> Points { get; init; } = [];
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public bool AllDevicesAvailable { get; init; }
    /// <summary>
    /// Required, so every initializer must set it, unlike the defaulted members above.
    /// </summary>
    public required string ContractVersion { get; init; }
}

public sealed record AppControlSetConvergence
{
    public string Scope { get; init; } = string.Empty;
    public AppControlStrategy Strategy { get; init; }
    public DateTimeOffset ChangedAtUtc { get; init; }
    public int Devices { get; init; }
    public int Matching { get; init; }
    public int Converged { get; init; }
    public int? MedianHours { get; init; }
    public int? P90Hours { get; init; }
    public int Pending { get; init; }
    public int NeverConverged { get; init; }
}
