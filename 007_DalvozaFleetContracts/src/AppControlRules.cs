namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Labels and mappings for Application Control rules and their review lifecycle. <see cref="LevelOf"/> returns
/// <see langword="null" /> for every kind that is not stored at one fixed policy level.
/// </summary>
public static class AppControlRules
{
    /// <summary>The label an operator is shown for a rule kind.</summary>
    public static string Describe(AppControlRuleKind kind) => kind switch
    {
        AppControlRuleKind.PackageFamily => "Package family",
        AppControlRuleKind.SignerProduct => "Signer + product",
        AppControlRuleKind.FilePublisher => "File publisher",
        AppControlRuleKind.FileAttribute => "File attributes (unsigned)",
        AppControlRuleKind.ProtectedPath => "Protected path",
        AppControlRuleKind.Hash => "Hash",
        AppControlRuleKind.Publisher => "Publisher",
        AppControlRuleKind.PcaCertificate => "Issuing CA (PCA)",
        AppControlRuleKind.SignedVersion => "Publisher + version",
        AppControlRuleKind.LeafCertificate => "Signing certificate (leaf)",
        AppControlRuleKind.FilePath => "File path",
        AppControlRuleKind.LevelSet => "Level + fallbacks",
        _ => kind.ToString()
    };


    /// <summary>
    /// The fixed policy level a rule kind is stored at, or <see langword="null" /> for the kinds that have none
    /// (<see cref="AppControlRuleKind.PackageFamily" />, <see cref="AppControlRuleKind.LevelSet" /> and any
    /// unrecognised kind). <see cref="AppControlRuleKind.FileAttribute" /> is stored at the file-name level, and
    /// both <see cref="AppControlRuleKind.FilePath" /> and <see cref="AppControlRuleKind.ProtectedPath" /> at the
    /// file-path level.
    /// </summary>
    public static CiPolicyLevel? LevelOf(AppControlRuleKind kind) => kind switch
    {
        AppControlRuleKind.SignerProduct or AppControlRuleKind.FilePublisher => CiPolicyLevel.FilePublisher,
        AppControlRuleKind.FileAttribute => CiPolicyLevel.FileName,
        AppControlRuleKind.FilePath => CiPolicyLevel.FilePath,
        AppControlRuleKind.Hash => CiPolicyLevel.Hash,
        AppControlRuleKind.Publisher => CiPolicyLevel.Publisher,
        AppControlRuleKind.PcaCertificate => CiPolicyLevel.PcaCertificate,
        AppControlRuleKind.SignedVersion => CiPolicyLevel.SignedVersion,
        AppControlRuleKind.LeafCertificate => CiPolicyLevel.LeafCertificate,
        AppControlRuleKind.ProtectedPath => CiPolicyLevel.FilePath,
        AppControlRuleKind.LevelSet => null,
        _ => null,
    };


    /// <summary>
    /// The rules a rule actually carries. A <see cref="AppControlRuleKind.LevelSet" /> yields its Parts, leaving
    /// out any nested <see cref="AppControlRuleKind.LevelSet" />; any other rule yields itself.
    /// </summary>
    public static IReadOnlyList<AppControlRuleDefinition> Flatten(AppControlRuleDefinition rule)
    {
        // Flatten rejects a null rule outright rather than yielding an empty list, so a missing
        // node fails at the call instead of counting as "carries no rules".
        ArgumentNullException.ThrowIfNull(rule);

        // Only one level of nesting is unwrapped: a LevelSet found among the Parts is dropped
        // along with its own Parts rather than flattened, so rules authored two levels deep never
        // reach the result. A LevelSet whose Parts hold nothing but LevelSets flattens to an empty
        // list, which callers must handle.
        return rule.Kind == AppControlRuleKind.LevelSet
            ? rule.Parts.Where(p => p.Kind != AppControlRuleKind.LevelSet).ToList()
            : [rule];
    }


    /// <summary>
    /// Whether this node is an explicit fallback Plan: a <see cref="AppControlRuleKind.LevelSet" /> whose
    /// <see cref="AppControlRuleDefinition.Plan"/> names at least one entry.
    /// </summary>
    public static bool IsPlan(AppControlRuleDefinition rule)
    {
        // A null rule throws here instead of counting as "not a Plan", and Describe relies on that
        // for its own null check to hold.
        ArgumentNullException.ThrowIfNull(rule);
        // A LevelSet with an empty Plan is treated as a plain group of fallbacks, not a Plan; any
        // other kind is never a Plan, whatever its Plan holds.
        return rule.Kind == AppControlRuleKind.LevelSet && rule.Plan.Count > 0;
    }


    /// <summary>
    /// The label for one node of a rule's authored tree. A fallback Plan is labelled as one rather than as the
    /// <c>LevelSet</c> group shape it also is.
    /// </summary>
    public static string Describe(AppControlRuleDefinition rule)
    {
        // Checked here as well as in IsPlan, so a null node fails with this method's parameter
        // name before the Plan check runs.
        ArgumentNullException.ThrowIfNull(rule);

        // The Plan check must come before the kind label, because a Plan is also a LevelSet and
        // would otherwise read as "Level + fallbacks". Changing IsPlan changes which label a
        // LevelSet node gets here.
        return IsPlan(rule)
            ? "Plan (your rule order)"
            : Describe(rule.Kind);
    }


    /// <summary>The label an operator is shown for a review outcome.</summary>
    public static string Describe(AppControlRuleProposalStatus status) => status switch
    {
        AppControlRuleProposalStatus.Candidate => "Candidate",
        AppControlRuleProposalStatus.Proposed => "Proposed",
        AppControlRuleProposalStatus.Approved => "Approved",
        AppControlRuleProposalStatus.Rejected => "Rejected",
        AppControlRuleProposalStatus.Withdrawn => "Withdrawn",
        AppControlRuleProposalStatus.Superseded => "Superseded",
        _ => status.ToString()
    };


    /// <summary>The label an operator reads off the audit trail.</summary>
    public static string Describe(AppControlRuleProposalAction action) => action switch
    {
        AppControlRuleProposalAction.Propose => "Propose rule",
        AppControlRuleProposalAction.Approve => "Approve rule",
        AppControlRuleProposalAction.Reject => "Reject rule",
        AppControlRuleProposalAction.Withdraw => "Withdraw rule",
        _ => action.ToString()
    };


    /// <summary>
    /// The permission each review action requires: approving or rejecting needs the approval permission, every
    /// other action the authoring permission.
    /// </summary>
    public static FleetPermission Requires(AppControlRuleProposalAction action) => action switch
    {
        AppControlRuleProposalAction.Approve or AppControlRuleProposalAction.Reject
            => FleetPermission.AppControlRuleApproval,
        _ => FleetPermission.AppControlRuleAuthor
    };


    /// <summary>
    /// The rule action an authorisation outcome recommends, or <see langword="null" /> for the outcomes that
    /// recommend no rule. Approved, approved-with-conditions and temporary-exception outcomes recommend an Allow;
    /// a denial recommends a Deny.
    /// </summary>
    public static AppControlRuleAction? ActionFor(AppControlDecisionOutcome? decision) => decision switch
    {
        AppControlDecisionOutcome.Approved or AppControlDecisionOutcome.ApprovedWithConditions
            or AppControlDecisionOutcome.TemporaryException => AppControlRuleAction.Allow,
        AppControlDecisionOutcome.Denied => AppControlRuleAction.Deny,
        _ => null
    };


    /// <summary>The rule kinds offered by default, in the order they are offered.</summary>
    public static IReadOnlyList<AppControlRuleKind> DefaultPreference { get; } =
    [
        AppControlRuleKind.PackageFamily,
        AppControlRuleKind.SignerProduct,
        AppControlRuleKind.FilePublisher,
        AppControlRuleKind.FileAttribute,
        AppControlRuleKind.ProtectedPath,
        AppControlRuleKind.Hash
    ];
}
