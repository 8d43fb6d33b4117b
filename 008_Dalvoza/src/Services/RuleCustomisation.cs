using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// What the operator changed about a rule before adding it: the file name or path to match
/// (may carry a wildcard), the version range, the signing scenario, and which of the file's
/// signers to anchor to (null: the file's own).
/// </summary>
public sealed record RuleCustomisation(
    string? MatchValue,
    string? MinimumVersion,
    string? MaximumVersion,
    RuleScenario Scenario,
    AdvancedHuntingSigner? Signer)
{
    /// <summary>No changes: the level's defaults, user-mode scenario.</summary>
    public static RuleCustomisation None { get; } = new(null, null, null, RuleScenario.Development, null);

    public bool IsWildcard => MatchValue?.Contains('*') == true;
}
