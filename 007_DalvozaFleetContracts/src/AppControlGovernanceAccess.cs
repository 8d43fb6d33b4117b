namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What a device can do on the App control governance route (ADR-0158):
/// the four parties recorded separately.
/// </summary>
/// <param name="Review">Seeing the proposal and raising concerns. Everyone on the team can.</param>
/// <param name="SecurityReview">The security review (ADR-0157: both reviews before a decision).</param>
/// <param name="TechnicalReview">The technical review.</param>
/// <param name="BoardDecision">Accepting, asking for changes, or rejecting.</param>
/// <param name="RuleAuthor">Writing or editing the rule text, its scope, its notes, its tests.</param>
/// <param name="RuleApproval">
/// Approving the rule text for deployment: what ADR-0157 calls the second person, and what
/// ADR-0158 keeps out of every in-product role because the approval produces an unsigned file
/// on someone's disk.
/// </param>
/// <param name="RulesEnabled">App control rules are switched on for this tenant and device.</param>
/// <param name="SimulationEnabled">
/// App control simulation is switched on for this tenant: the capability that lets a proposal be
/// tested against what the devices run.
/// </param>
/// <param name="SeparationOfDuties">
/// Policy E-2 is on for this tenant: the person who writes the rule is refused the System
/// Controlled decisions on it. ADR-0156: this is not the same as the approval above, which is a
/// different act answered for by a different person.
/// </param>
/// <param name="GovernanceEnabled">App control governance is switched on for this tenant.</param>
public sealed record AppControlGovernanceAccess
{
    /// <summary>
    /// Every flag but one defaults to false, so an access record built with no values grants
    /// nothing.
    /// </summary>
    public bool Review { get; init; }

    public bool SecurityReview { get; init; }

    public bool TechnicalReview { get; init; }

    public bool BoardDecision { get; init; }

    public bool RuleAuthor { get; init; }

    /// <summary>
    /// Kept separate from RuleAuthor and from SeparationOfDuties: the approval is a different act
    /// from the separation check.
    /// </summary>
    public bool RuleApproval { get; init; }

    public bool RulesEnabled { get; init; }

    public bool SimulationEnabled { get; init; }

    /// <summary>
    /// The one flag that defaults to true, so a record built without it still applies separation of
    /// duties rather than waiving it.
    /// </summary>
    public bool SeparationOfDuties { get; init; } = true;

    /// <summary>
    /// Recorded apart from RulesEnabled and SimulationEnabled; each is switched on per tenant on
    /// its own, and the shown code draws no link between them.
    /// </summary>
    public bool GovernanceEnabled { get; init; }
}
