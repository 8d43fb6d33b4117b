namespace Dalvoza.Services;

/// <summary>
/// An attack surface reduction rule row of the Knowledge Base's ASR Rules tab.
/// </summary>
public sealed record AsrRuleInfo
{
    public string RuleGuid { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
    public string[] AttackScenarios { get; init; } = [];
    public string[] PotentialImpact { get; init; } = [];
    public bool RecommendedForEnterprise { get; init; }
    public string? LearnMoreUrl { get; init; }
}
