/*
 * Defines the data returned by an App Control rollout assessment: findings, rollout waves and
 * readiness pillars, gathered into one assessment object. The types hold no assessment logic.
 * Their computed properties only turn stored values into display text, glyphs, colours and counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services;

public sealed class RolloutFinding
{
    public string LearnMoreUrl { get; init; }
    /// <summary>
    /// Any severity other than the four named cases falls to the ℹ glyph here and to grey #6B6B6B
    /// in SeverityColor.
    /// </summary>
    public string SeverityGlyph =>
        Severity switch
        {
            RolloutFindingSeverity.Blocker => "⛔",
            RolloutFindingSeverity.High => "⚠",
            RolloutFindingSeverity.Medium => "▲",
            RolloutFindingSeverity.Low => "●",
            _ => "ℹ",
        };

    public string SeverityColor =>
        Severity switch
        {
            RolloutFindingSeverity.Blocker => "#8E1B14",
            RolloutFindingSeverity.High => "#C42B1C",
            RolloutFindingSeverity.Medium => "#B7791F",
            RolloutFindingSeverity.Low => "#0078D4",
            _ => "#6B6B6B",
        };

    /// <summary>
    /// A finding built without an explicit severity counts as Medium.
    /// </summary>
    public RolloutFindingSeverity Severity { get; init; } = RolloutFindingSeverity.Medium;

    public string Title { get; init; } = "";

    public string Evidence { get; init; } = "";

    public string Impact { get; init; } = "";

    public string Recommendation { get; init; } = "";
}

public sealed class RolloutWave
{
    public int Number { get; init; }
    public string Name { get; init; } = "";
    public string Objective { get; init; } = "";
    public string RuleStrategy { get; init; } = "";
    public string ExitCriteria { get; init; } = "";
    public int ApplicationCount { get; init; }

    public double ShareOfRemainingBlocks { get; init; }

    /// <summary>
    /// P1 with the invariant culture multiplies by 100 and keeps one decimal, so 0.125 shows as
    /// 12.5 with a percent sign on every machine.
    /// </summary>
    public string ShareDisplay =>
        ShareOfRemainingBlocks.ToString("P1", System.Globalization.CultureInfo.InvariantCulture);

    public List<string> Examples { get; init; } = new();
}

public sealed record ReadinessPillar
{
    public string Name { get; init; } = "";
    public double Earned { get; init; }
    public double Possible { get; init; }
    public string Evidence { get; init; } = "";

    /// <summary>
    /// AwayFromZero makes 2.5 show as 3 instead of the banker's rounding default of 2.
    /// </summary>
    public int EarnedDisplay => (int)Math.Round(Earned, MidpointRounding.AwayFromZero);
    public int PossibleDisplay => (int)Math.Round(Possible, MidpointRounding.AwayFromZero);
    public string ScoreDisplay => $"{EarnedDisplay}/{PossibleDisplay}";
    /// <summary>
    /// A zero or negative Possible yields 0 instead of dividing by zero, and the clamp caps values
    /// over the maximum, e.g. Earned 12 of Possible 10 gives 1.
    /// </summary>
    public double Share => Possible <= 0 ? 0 : Math.Clamp(Earned / Possible, 0d, 1d);
}

public sealed class AppControlRolloutAssessment
{
    public int Score { get; init; }

    public int PenaltyPoints { get; init; }

    public string Grade { get; init; } = "";

    public string Verdict { get; init; } = "";

    public string RecommendedNextStep { get; init; } = "";

    public AppControlInventory Inventory { get; init; } = new();

    public double PolicyCoverage { get; init; }

    public bool CoverageKnown { get; init; }

    public double SignedShare { get; init; }

    public double MicrosoftSignedShare { get; init; }

    public double DurableRuleShare { get; init; }

    public IReadOnlyList<RolloutFinding> Findings { get; init; } = Array.Empty<RolloutFinding>();

    public IReadOnlyList<RolloutWave> Waves { get; init; } = Array.Empty<RolloutWave>();

    public IReadOnlyList<ReadinessPillar> Pillars { get; init; } = Array.Empty<ReadinessPillar>();

    /// <summary>
    /// Stamped with the construction time unless the creator sets it.
    /// </summary>
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// This and HighCount rescan Findings on every read instead of caching a total.
    /// </summary>
    public int BlockerCount => Findings.Count(f => f.Severity == RolloutFindingSeverity.Blocker);
    public int HighCount => Findings.Count(f => f.Severity == RolloutFindingSeverity.High);
    /// <summary>
    /// Score is not clamped here, so a value outside 0 to 100 is shown as is.
    /// </summary>
    public string ScoreDisplay => $"{Score}/100";

    public string PolicyCoverageDisplay => PolicyCoverage.ToString(
        "P1",
        System.Globalization.CultureInfo.InvariantCulture);

    public string SignedShareDisplay => SignedShare.ToString(
        "P1",
        System.Globalization.CultureInfo.InvariantCulture);

    public string DurableRuleShareDisplay => DurableRuleShare.ToString(
        "P1",
        System.Globalization.CultureInfo.InvariantCulture);
}
