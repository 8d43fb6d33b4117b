namespace Dalvoza.Models;

/// <summary>
/// The rule the engine would recommend to an administrator who needs to authorise a blocked file.
/// </summary>
public sealed class AppControlRuleRecommendation
{
    /// <summary>
    /// These properties are init-only, except Alternatives, whose list contents can still be
    /// changed after construction.
    /// </summary>
    public AppControlRuleType RuleType { get; init; }
    public string Summary { get; init; } = "";
    public string Rationale { get; init; } = "";
    public string SuggestedXml { get; init; } = "";
    public List<string> Alternatives { get; init; } = new();
}
