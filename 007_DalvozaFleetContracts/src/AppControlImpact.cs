/*
 * Holds the simulated impact of a proposed app-control rule for one application and turns impact
 * enum values into display labels. The view record bundles the proposal, the newest uploaded
 * simulation, its history and approval settings, while the static helper maps values to text and
 * falls back to the enum name for any value it does not list.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Simulated impact for the proposed rule.
/// </summary>
public sealed record AppControlImpactView
{
    public required AppControlRuleProposal Proposal { get; init; }
    public Guid ApplicationId { get; init; }
    public string ApplicationName { get; init; } = string.Empty;

    /// <summary>Newest simulation for the proposed rule, if one has been uploaded.</summary>
    public AppControlImpactSimulation? Latest { get; init; }

    public bool Current { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset history reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<AppControlImpactHistoryRow> History { get; init; } =
        Array.Empty<AppControlImpactHistoryRow>();

    public bool CanSimulate { get; init; }

    public bool RequiredForApproval { get; init; }

    public int MaxAgeHours { get; init; }
}

public static class AppControlImpact
{
    public static string Describe(AppControlImpactBasis basis) =>
        basis switch
        {
            AppControlImpactBasis.Observed => "Observed",
            AppControlImpactBasis.Projected => "Projected",
            AppControlImpactBasis.Unknown => "Unknown",
            _ => basis.ToString()
        };

    /// <summary>
    /// Applies and PartlyApplies are worded by the rule action: Allow reads as unblocked and any
    /// other action as blocked, so Applies with Allow gives "Would be unblocked".
    /// </summary>
    public static string Describe(AppControlImpactOutcome outcome, AppControlRuleAction action) =>
        outcome switch
        {
            AppControlImpactOutcome.Applies =>
                action == AppControlRuleAction.Allow ? "Would be unblocked" : "Would be blocked",
            AppControlImpactOutcome.PartlyApplies =>
                action == AppControlRuleAction.Allow ? "Partly unblocked" : "Partly blocked",
            AppControlImpactOutcome.DoesNotApply => "Rule would not apply",
            AppControlImpactOutcome.Unknown => "Unknown",
            AppControlImpactOutcome.Stale => "Stale inventory",
            _ => outcome.ToString()
        };
}
