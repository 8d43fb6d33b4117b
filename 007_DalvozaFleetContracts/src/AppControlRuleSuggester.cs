/*
 * Immutable records hold a rule-builder view: a main level, optional fallback and third levels
 * with recommended values and per-level choices, file coverage counts, steps, generated policy XML
 * with its problems, and usability flags. They hold no logic, and the non-nullable collections and
 * strings default to empty.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlRuleBuilderView
{
    public CiPolicyLevel Main { get; init; }

    public CiPolicyLevel? Fallback { get; init; }

    public CiPolicyLevel RecommendedMain { get; init; }

    public CiPolicyLevel? RecommendedFallback { get; init; }

    public CiPolicyLevel? Third { get; init; }

    public CiPolicyLevel? RecommendedThird { get; init; }

    /// <summary>
    /// Empty defaults let a view built without choices be enumerated without null checks.
    /// </summary>
    public IReadOnlyList<AppControlRuleBuilderChoice> ThirdChoices { get; init; } = [];

    public IReadOnlyList<AppControlRuleBuilderChoice> MainChoices { get; init; } = [];

    public IReadOnlyList<AppControlRuleBuilderChoice> FallbackChoices { get; init; } = [];

    public int TotalFiles { get; init; }

    public int CoveredFiles { get; init; }

    public IReadOnlyList<AppControlRuleBuilderStep> Steps { get; init; } = [];

    public IReadOnlyList<AppControlRuleBuilderFile> Files { get; init; } = [];

    public string PolicyXml { get; init; } = string.Empty;

    public IReadOnlyList<string> PolicyProblems { get; init; } = [];

    public string TargetPolicyName { get; init; } = string.Empty;

    public string Command { get; init; } = string.Empty;

    public IReadOnlyList<string> Notes { get; init; } = [];

    public bool CanUse { get; init; }

    /// <summary>
    /// Null here carries no reason, and CanUse is set independently, since the record does not
    /// derive one from the other.
    /// </summary>
    public string? Blocked { get; init; }

    public string ReviewConcurrencyStamp { get; init; } = string.Empty;
}

/// <summary>
/// As a positional record, two choices are equal only when both Level and Files match.
/// </summary>
public sealed record AppControlRuleBuilderChoice(
    CiPolicyLevel Level,
    int Files);

public sealed record AppControlRuleBuilderStep
{
    public CiPolicyLevel Level { get; init; }

    public string Role { get; init; } = string.Empty;

    public int Files { get; init; }

    public int Rules { get; init; }

    /// <summary>
    /// ReachText is stored separately from Reach, so the record does not keep the two in step.
    /// </summary>
    public AppControlRuleRisk Reach { get; init; }

    public string ReachText { get; init; } = string.Empty;

    public string Updates { get; init; } = string.Empty;
}
