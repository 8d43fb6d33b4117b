namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What an operator may do in the dashboard — one bit per action, so an operator
/// can read the fleet without being able to retask it.
/// </summary>
/// <remarks>
/// Separate from <see cref="FleetRole"/>, which is what a device is. Adding a bit
/// here changes no serialized value: the flags travel as their numbers, and an
/// older console that meets a bit it does not know ignores it.
/// </remarks>
[Flags]
public enum FleetPermission
{
    /// <summary>No action at all.</summary>
    None = 0,

    /// <summary>See the device list, a device, its posture and the roster. Nothing else.</summary>
    View = 1 << 0,

    /// <summary>Ask devices questions, check them in now, refresh posture, save queries.</summary>
    RunQueries = 1 << 1,

    /// <summary>Approve, disable, reinstate and revoke devices.</summary>
    ManageDevices = 1 << 2,

    /// <summary>Change posture baselines.</summary>
    ManageBaselines = 1 << 3,

    /// <summary>Write, change and delete custom queries.</summary>
    ManageCustomQueries = 1 << 4,

    /// <summary>Enrollment secrets and token revocation.</summary>
    ManageEnrollment = 1 << 5,

    /// <summary>Create enrollment secrets. Separate from managing them, so minting one leaves a record of why.</summary>
    MintEnrollmentSecrets = 1 << 6,

    /// <summary>
    /// Open, triage, comment on and assign App Control reviews, create rule
    /// candidates for a decision, propose a rule and withdraw that proposal, and
    /// send a decision to the Board. What an application reviewer does.
    /// </summary>
    AppControlReview = 1 << 7,

    /// <summary>Record a security review. The review the classification rests on.</summary>
    AppControlSecurityReview = 1 << 8,

    /// <summary>Record a technical review — what the app does and where it runs.</summary>
    AppControlTechnicalReview = 1 << 9,

    /// <summary>
    /// Record an Application Control Board decision. Separate from reviewing, so an
    /// operator who can recommend a rule cannot also gate it.
    /// </summary>
    AppControlBoardDecision = 1 << 10,

    /// <summary>
    /// Second-stage gate, separate from the reviewers: generating candidates,
    /// proposing and withdrawing a rule. It writes nothing to any session and does
    /// not require Board membership — gating what a rule may say and being able to
    /// say it are different jobs, which is why approval below is its own bit.
    /// </summary>
    AppControlRuleAuthor = 1 << 11,

    /// <summary>
    /// Approve or reject a proposed rule. The fourth distinct duty: an operator who
    /// can propose a rule cannot also authorise it.
    /// </summary>
    AppControlRuleApproval = 1 << 12,

    /// <summary>
    /// Deployment, not approval: plan a deployment, record that a ring was deployed
    /// (in Intune or elsewhere), pass a ring at its gate, and roll one back. Separate
    /// from every approval bit, because knowing a rule is approved is not ability to
    /// promote, or undo, the baseline that was enforced.
    /// </summary>
    AppControlDeployment = 1 << 13,

    /// <summary>
    /// ASR: request an exclusion. A requester must also be able to *run queries* on
    /// the device — that check lives on the endpoint, because the session cookie is
    /// scoped to the fleet API and cannot authorise a query proxy.
    /// </summary>
    AsrExclusionRequest = 1 << 14,

    /// <summary>
    /// ASR: approve or deny a request. Always refused for one's own request — the
    /// record's pid is checked against the resolved principal as well as this bit.
    /// </summary>
    AsrExclusionApproval = 1 << 15,

    /// <summary>Every action. What a console administrator means by "no scope", and the default for a grant that names none.</summary>
    All = View
          | RunQueries
          | ManageDevices
          | ManageBaselines
          | ManageCustomQueries
          | ManageEnrollment
          | MintEnrollmentSecrets
          | AppControlReview
          | AppControlSecurityReview
          | AppControlTechnicalReview
          | AppControlBoardDecision
          | AppControlRuleAuthor
          | AppControlRuleApproval
          | AppControlDeployment
          | AsrExclusionRequest
          | AsrExclusionApproval,
}

/// <summary>What the permission bits mean, and the shapes they are handed out in.</summary>
public static class FleetPermissions
{
    /// <summary>
    /// What an operator who carries no grant at all may do — the common case before a
    /// console administrator has touched the roster, and the one that previously got
    /// <see cref="FleetPermission.All"/> by default. It is the fleet view and
    /// <see cref="FleetPermission.RunQueries"/>, and nothing that changes a device.
    /// </summary>
    public const FleetPermission UnassignedOperator = FleetPermission.View | FleetPermission.RunQueries;

    /// <summary>
    /// The seven application-control bits. Named so a policy can be written against
    /// "the App Control governance split" without enumerating each bit, and so the
    /// claim names the reference gives each are stated once — the edit page resolves
    /// every bit, including these, against this group rather than spelling them out.
    /// </summary>
    public const FleetPermission AppControlGovernance =
        FleetPermission.AppControlReview
        | FleetPermission.AppControlSecurityReview
        | FleetPermission.AppControlTechnicalReview
        | FleetPermission.AppControlBoardDecision
        | FleetPermission.AppControlRuleAuthor
        | FleetPermission.AppControlRuleApproval
        | FleetPermission.AppControlDeployment;

    /// <summary>Published on the wire as the claims.json <c>permission</c> group names.</summary>
    public const FleetPermission Defined =
        FleetPermission.View
        | FleetPermission.RunQueries
        | FleetPermission.ManageDevices
        | FleetPermission.ManageBaselines
        | FleetPermission.ManageCustomQueries
        | FleetPermission.ManageEnrollment
        | FleetPermission.MintEnrollmentSecrets
        | FleetPermission.AppControlReview
        | FleetPermission.AppControlSecurityReview
        | FleetPermission.AppControlTechnicalReview
        | FleetPermission.AppControlBoardDecision
        | FleetPermission.AppControlRuleAuthor
        | FleetPermission.AppControlRuleApproval
        | FleetPermission.AppControlDeployment
        | FleetPermission.AsrExclusionRequest
        | FleetPermission.AsrExclusionApproval;

    /// <summary>
    /// The ASR bits. Opt-in per operator, never implied (R-GA1): unlike
    /// <see cref="FleetPermission.All"/>, a console administrator with no scope is
    /// not given these — the requester bit is separately gated by the device check.
    /// </summary>
    public const FleetPermission AsrExclusions =
        FleetPermission.AsrExclusionRequest | FleetPermission.AsrExclusionApproval;

    /// <summary>What an operator scoped to a device group may do about it — no fleet-wide action.</summary>
    public const FleetPermission DeviceScoped = FleetPermission.View | FleetPermission.RunQueries | FleetPermission.ManageDevices;

    /// <summary>
    /// Each bit with the label and the sentence the grant form shows beside it.
    /// The claim names are not listed here: a policy refers to a bit by the name
    /// the reference gives it, and the one thing both have to agree on is the
    /// mapping, which <c>references.json</c> carries.
    /// </summary>
    public static IReadOnlyList<(FleetPermission Permission, string Label, string Description)> Each { get; } = new[]
    {
        (FleetPermission.View, "View", "See devices, posture, query results and history."),
        (FleetPermission.RunQueries, "Run queries", "Ask devices questions, check in now, refresh posture, save queries."),
        (FleetPermission.ManageDevices, "Manage devices", "Approve, disable, reinstate and revoke devices."),
        (FleetPermission.ManageBaselines, "Baselines", "Change posture baselines."),
        (FleetPermission.ManageCustomQueries, "Custom queries", "Write, change and delete custom queries."),
        (FleetPermission.ManageEnrollment, "Enrollment", "Device identity settings, approval rules, enrollment token list and revoke."),
        (FleetPermission.MintEnrollmentSecrets, "Mint secrets", "Create enrollment secrets, with a recorded justification."),
        (FleetPermission.AppControlReview, "App reviewer", "App Control: open and triage reviews, comment, assign owners, request reviews, send to the Board."),
        (FleetPermission.AppControlSecurityReview, "Security reviewer", "App Control: record security reviews."),
        (FleetPermission.AppControlTechnicalReview, "Technical reviewer", "App Control: record technical reviews."),
        (FleetPermission.AppControlBoardDecision, "Board member", "App Control: record Application Control Board decisions."),
        (FleetPermission.AppControlRuleAuthor, "Rule author", "App Control: generate rule candidates for a decision, propose and withdraw a rule."),
        (FleetPermission.AppControlRuleApproval, "Rule approver", "App Control: approve or reject a proposed rule."),
        (FleetPermission.AppControlDeployment, "Deployment operator", "App Control: plan deployments, record each ring deployed in Intune or another channel, pass rings and roll back."),
        (FleetPermission.AsrExclusionRequest, "Exclusion requester", "ASR: ask for an exclusion on a device you can run queries on."),
        (FleetPermission.AsrExclusionApproval, "Exclusion approver", "ASR: approve or deny an exclusion request. Never your own."),
    };

    /// <summary>The tiers a console administrator reaches for most. A tier, not a ceiling — the checkboxes are the full form.</summary>
    public static IReadOnlyList<(string Label, FleetPermission Permissions)> Presets { get; } = new[]
    {
        ("Read only", FleetPermission.View),
        ("Operator", FleetPermission.View | FleetPermission.RunQueries),
        ("Device manager", FleetPermission.View | FleetPermission.RunQueries | FleetPermission.ManageDevices),
        ("Policy author", FleetPermission.View | FleetPermission.RunQueries | FleetPermission.ManageBaselines | FleetPermission.ManageCustomQueries),
        ("Enrollment officer", FleetPermission.View | FleetPermission.ManageEnrollment | FleetPermission.MintEnrollmentSecrets),
        ("Delegated admin", FleetPermission.All),
        ("App Control reviewer", FleetPermission.View | FleetPermission.AppControlReview),
        ("App Control security reviewer", FleetPermission.View | FleetPermission.AppControlSecurityReview),
        ("App Control technical reviewer", FleetPermission.View | FleetPermission.AppControlTechnicalReview),
        ("App Control Board member", FleetPermission.View | FleetPermission.AppControlBoardDecision),
        ("App Control rule author", FleetPermission.View | FleetPermission.AppControlRuleAuthor),
        ("App Control rule approver", FleetPermission.View | FleetPermission.AppControlRuleApproval),
        ("App Control deployment operator", FleetPermission.View | FleetPermission.AppControlDeployment),
        ("ASR exclusion requester", FleetPermission.View | FleetPermission.RunQueries | FleetPermission.AsrExclusionRequest),
        ("ASR exclusion approver", FleetPermission.View | FleetPermission.AsrExclusionApproval),
    };

    /// <summary>A short description for the grant rows in the console.</summary>
    public static string Describe(FleetPermission permissions)
    {
        // View is OR-ed in first, so a value that lacks View still names its preset. RunQueries
        // alone reads "Operator", and zero reads "Read only". The first preset in list order wins.
        var preset = Presets.FirstOrDefault(p => p.Permissions == (permissions | FleetPermission.View));
        // On a miss, FirstOrDefault yields a default tuple whose Label is null.
        if (preset.Label is not null) return preset.Label;
        // Lists every bit the value fully holds, in Each order, joined by commas. Bits with no
        // entry in Each are not shown.
        return string.Join(", ", Each.Where(e => (permissions & e.Permission) == e.Permission).Select(e => e.Label));
    }

    /// <summary>
    /// Normalises a stored or posted value: only defined bits, and <see cref="FleetPermission.View"/> always —
    /// nothing is worth retasking if the page that shows it is refused.
    /// </summary>
    public static FleetPermission Normalize(FleetPermission permissions)
        => (permissions & Defined) | FleetPermission.View;
}
