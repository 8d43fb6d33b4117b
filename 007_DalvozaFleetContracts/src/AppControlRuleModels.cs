/*
 * Declares init-only data shapes for application-control rule reviews: a rule set snapshot with
 * the review's state, proposals, allowed actions, simulation settings and target policy choices,
 * plus request bodies for generating rules and acting on a proposal. The types hold no logic; the
 * rule set exposes a concurrency stamp that both request types can carry back.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlRuleSet
{
    /// <summary>
    /// Being required, any object initializer that omits ReviewId fails to compile.
    /// </summary>
    public required Guid ReviewId { get; init; }
    public AppControlReviewState State { get; init; }
    public AppControlDecisionOutcome? Decision { get; init; }
    public AppControlRuleAction? Action { get; init; }
    public string ReviewConcurrencyStamp { get; init; } = string.Empty;
    /// <summary>
    /// Collections default to empty lists, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
    public IReadOnlyList<AppControlRuleProposal> Proposals { get; init; } = [];
    public bool CanGenerate { get; init; }
    public IReadOnlyList<AppControlRuleAvailableAction> AvailableActions { get; init; } = [];
    public IReadOnlyList<Guid> ApproveAfterSimulation { get; init; } = [];
    public string? Blocked { get; init; }
    public bool SimulationRequired { get; init; }
    public int SimulationMaxAgeHours { get; init; }
    public AppControlGovernanceAccess Access { get; init; } = new();
    public IReadOnlyList<AppControlRuleTargetChoice> TargetChoices { get; init; } = [];
    public DateTimeOffset? NewerScanAtUtc { get; init; }
    public Guid? CreatedProposalId { get; init; }
}

public sealed record AppControlRuleTargetChoice(string PolicyId, string Name, string Source, int Devices);
/// <summary>
/// Pairs a proposal id with one action offered for that proposal.
/// </summary>
public sealed record AppControlRuleAvailableAction(Guid ProposalId, AppControlRuleProposalAction Action);
public sealed record AppControlRuleGenerateRequest
{
    public string? ConcurrencyStamp { get; init; }
}

public sealed record AppControlRuleActionRequest
{
    public AppControlRuleProposalAction Action { get; init; }
    public string? Note { get; init; }
    public string? RiskAcceptance { get; init; }
    public string? TargetPolicyId { get; init; }
    public string? ConcurrencyStamp { get; init; }
    /// <summary>
    /// As a const, the value 2000 is copied into referencing assemblies when they are built.
    /// </summary>
    public const int MaxText = 2000;
}
