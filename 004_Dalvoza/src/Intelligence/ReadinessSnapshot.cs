using System.Collections.Generic;

namespace Dalvoza.Intelligence;

/// <summary>
/// One point on the readiness history: the score, grade and the few figures a
/// trend is drawn from.
///
/// <para>Deliberately small. The history is what makes "is my readiness
/// improving" answerable, and storing the whole assessment would bury that
/// question in detail nobody asked for.</para>
/// </summary>
public sealed record ReadinessSnapshot
{
    public DateTime TakenUtc { get; init; }
    public int Score { get; init; }
    public string Grade { get; init; } = "";
    public double PolicyCoverage { get; init; }
    public double SignedShare { get; init; }
    public double DurableRuleShare { get; init; }
    public int ApplicationsObserved { get; init; }
    public int ApplicationsNeedingRules { get; init; }
    public int BlockerCount { get; init; }

    /// <summary>
    /// Whether policy coverage was measured when this was taken.
    /// </summary>
    public bool CoverageKnown { get; init; }
}

/// <summary>
/// A trend across the history.
///
/// <para>The direction matters as much as the latest score. A fleet sitting at 62
/// and climbing is in a different position from one that was 80 last month, and a
/// point-in-time number cannot say which.</para>
/// </summary>
public sealed class ReadinessTrend
{
    public IReadOnlyList<ReadinessSnapshot> Points { get; init; } = Array.Empty<ReadinessSnapshot>();
    public ReadinessSnapshot? First { get; init; }
    public ReadinessSnapshot? Latest { get; init; }

    /// <summary>
    /// A trend needs at least two snapshots. With one snapshot, First and Latest can be the same
    /// point and the change is zero.
    /// </summary>
    public bool HasTrend => Points.Count >= 2;

    /// <summary>The latest score minus the first; 0 when either is missing.</summary>
    public int ScoreChange =>
        First == null || Latest == null ? 0 : Latest.Score - First.Score;

    /// <summary>
    /// Only the sign of the score change matters here. For example, a first score of 62 and a
    /// latest of 70 give a change of 8, which reads as "improving".
    /// </summary>
    public string Direction => ScoreChange switch
    {
        > 0 => "improving",
        < 0 => "declining",
        _ => "unchanged",
    };

    public string Summary
    {
        get
        {
            if (!HasTrend) return "Not enough history yet. Assess readiness again later to see a trend.";
            // The null-forgiving operators rely on HasTrend implying that First and Latest are
            // set, which is up to the caller. Points being filled does not by itself guarantee it.
            var days = (Latest!.TakenUtc - First!.TakenUtc).TotalDays;
            // A span under one whole day is labelled "today". Otherwise the day count is formatted
            // with N0, which rounds, so 1.6 days shows as 2.
            var span = days >= 1 ? $"{days:N0} day(s)" : "today";
            if (ScoreChange == 0) return $"Readiness is unchanged at {Latest.Score}/100 over {span}.";
            return $"Readiness has moved {(ScoreChange > 0 ? "up" : "down")} "
                + $"{Math.Abs(ScoreChange)} point(s) to {Latest.Score}/100 over {span}.";
        }
    }
}
