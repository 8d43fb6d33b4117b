namespace Dalvoza.Fleet.Contracts;

/// <summary>The pure state machine the Application Control Board follows. It lives in the shared
/// contracts so the server, the console and the tests agree on what a transition means. <para>
/// Nothing here touches a device. A decision recorded on an application is documentation and a gate on the
/// rules Dalvoza will generate later; it changes no WDAC policy, and producing one does not either.</para></summary>
public static class AppControlReviewWorkflow
{
    /// <summary>A temporary exception may not be longer than this.</summary>
    public static readonly TimeSpan MaxException = TimeSpan.FromDays(180);

    /// <summary>An approval may be recertified for at most this long.</summary>
    public static readonly TimeSpan MaxRecertification = TimeSpan.FromDays(730);

    /// <summary>States the Board moves an application between.</summary>
    public static IReadOnlyList<AppControlReviewState> Reachable { get; } =
    [
        AppControlReviewState.NeedsTriage,
        AppControlReviewState.AwaitingOwner,
        AppControlReviewState.AwaitingBusinessJustification,
        AppControlReviewState.AwaitingSecurityReview,
        AppControlReviewState.AwaitingTechnicalReview,
        AppControlReviewState.AwaitingBoardDecision,
        AppControlReviewState.Approved,
        AppControlReviewState.ApprovedWithConditions,
        AppControlReviewState.TemporaryException,
        AppControlReviewState.Denied,
        AppControlReviewState.Deferred,
        AppControlReviewState.NeedsRule,
        AppControlReviewState.RuleProposed,
        AppControlReviewState.RuleApproved,
        AppControlReviewState.Retired,
        AppControlReviewState.Closed,
    ];

    /// <summary>An application is still being worked when nobody has answered its question yet.</summary>
    public static bool IsOpen(AppControlReviewState state) =>
        state is AppControlReviewState.NeedsTriage
            or AppControlReviewState.AwaitingOwner or AppControlReviewState.AwaitingBusinessJustification
            or AppControlReviewState.AwaitingSecurityReview or AppControlReviewState.AwaitingTechnicalReview
            or AppControlReviewState.AwaitingBoardDecision;

    /// <summary>An answer is recorded, whether the answer was to allow, allow with conditions, refuse,
    /// or allow for a while.</summary>
    public static bool IsDecided(AppControlReviewState state) =>
        state is AppControlReviewState.Approved or AppControlReviewState.ApprovedWithConditions
            or AppControlReviewState.Denied or AppControlReviewState.TemporaryException;

    /// <summary>The post-decision rule stages.</summary>
    public static bool IsRuleStage(AppControlReviewState state) =>
        state is AppControlReviewState.NeedsRule or AppControlReviewState.RuleProposed
            or AppControlReviewState.RuleApproved;

    /// <summary>An answer is already on record — with or without a rule behind it. These are the states
    /// that may be retired or recertified, because there is something to retire.</summary>
    public static bool HoldsDecision(AppControlReviewState state) => IsDecided(state) || IsRuleStage(state);

    /// <summary>Nothing is coming. Retired, Superseded and Closed are kept on the record so an old decision
    /// cannot be silently reopened.</summary>
    public static bool IsFinal(AppControlReviewState state) =>
        state is AppControlReviewState.Retired or AppControlReviewState.Superseded
            or AppControlReviewState.Closed;

    /// <summary>What a caller needs to hold before it may move a record anywhere at all. The endpoint still
    /// checks the target state — holding the permission only means the caller may change <em>something</em>.</summary>
    public static FleetPermission Requires(AppControlReviewAction action) =>
        action switch
        {
            AppControlReviewAction.RecordSecurityReview => FleetPermission.AppControlSecurityReview,
            AppControlReviewAction.RecordTechnicalReview => FleetPermission.AppControlTechnicalReview,
            AppControlReviewAction.Decide or AppControlReviewAction.Retire
                or AppControlReviewAction.Recertify => FleetPermission.AppControlBoardDecision,
            _ => FleetPermission.AppControlReview,
        };

    /// <summary>The state an action leads to, or <see langword="null"/> when it does not apply. A final
    /// record is never moved, whatever the caller asks for.</summary>
    public static AppControlReviewState? Next(
        AppControlReviewState state, AppControlReviewAction action, AppControlDecisionOutcome? outcome = null)
    {
        // The final-state check comes first, so no action can move Retired, Superseded or Closed,
        // not even Comment or Close. Every arm below can assume a non-final state.
        if (IsFinal(state)) return null;
        // Open means one of the six intake or awaiting states. Deferred, the decided states and
        // the rule stages are not open, so asking for justification, for either review, or for the
        // Board on them falls through to null.
        var open = IsOpen(state);

        // Arms are tried in order, so a guarded arm must stay above the unguarded arm for the same
        // action (AssignOwner, Decide). Returning the current state means the action is allowed
        // but moves nothing; null means it does not apply. For example,
        // Next(AwaitingSecurityReview, Comment) gives AwaitingSecurityReview, while
        // Next(AwaitingSecurityReview, RequestSecurityReview) gives null. Close has no guard, so
        // any non-final record, open or decided, can be closed.
        return action switch
        {
            // Writing things down or sharing the work never changes where the record stands.
            AppControlReviewAction.Comment or AppControlReviewAction.AddEvidence
                or AppControlReviewAction.Assign => state,

            // Naming an owner moves a record off the intake queue; anywhere else it leaves the record where it is.
            AppControlReviewAction.AssignOwner when state == AppControlReviewState.NeedsTriage
                => AppControlReviewState.AwaitingOwner,
            AppControlReviewAction.AssignOwner => state,

            // Asking for the business justification puts the question to the person who answers it; giving
            // it hands the case back to triage.
            AppControlReviewAction.RequestJustification when open
                => AppControlReviewState.AwaitingBusinessJustification,
            AppControlReviewAction.ProvideJustification
                when state is AppControlReviewState.AwaitingBusinessJustification
                         or AppControlReviewState.AwaitingOwner
                => AppControlReviewState.NeedsTriage,

            // Security review and technical review are reachable from anywhere open, but repeating one
            // already outstanding is nothing. Recording either answer goes back to the Board.
            AppControlReviewAction.RequestSecurityReview when open
                && state != AppControlReviewState.AwaitingSecurityReview
                => AppControlReviewState.AwaitingSecurityReview,
            AppControlReviewAction.RecordSecurityReview
                when state == AppControlReviewState.AwaitingSecurityReview
                => AppControlReviewState.AwaitingBoardDecision,
            AppControlReviewAction.RequestTechnicalReview when open
                && state != AppControlReviewState.AwaitingTechnicalReview
                => AppControlReviewState.AwaitingTechnicalReview,
            AppControlReviewAction.RecordTechnicalReview
                when state == AppControlReviewState.AwaitingTechnicalReview
                => AppControlReviewState.AwaitingBoardDecision,

            // Putting a case before the Board, and the Board deciding, are kept apart: a case goes to the
            // Board from anywhere open, and only a case awaiting the Board can be decided.
            AppControlReviewAction.SendToBoard when open
                && state != AppControlReviewState.AwaitingBoardDecision
                => AppControlReviewState.AwaitingBoardDecision,
            AppControlReviewAction.Decide when state == AppControlReviewState.AwaitingBoardDecision
                && outcome is not null
                => outcome switch
                {
                    AppControlDecisionOutcome.Approved => AppControlReviewState.Approved,
                    AppControlDecisionOutcome.ApprovedWithConditions => AppControlReviewState.ApprovedWithConditions,
                    AppControlDecisionOutcome.Denied => AppControlReviewState.Denied,
                    AppControlDecisionOutcome.TemporaryException => AppControlReviewState.TemporaryException,
                    AppControlDecisionOutcome.Deferred => AppControlReviewState.Deferred,
                    _ => (AppControlReviewState?)null,
                },
            // Deciding without an outcome leaves the case before the Board.
            AppControlReviewAction.Decide when state == AppControlReviewState.AwaitingBoardDecision
                => state,

            // Reopening is deciding again, so only a record that carries an answer, or was deferred,
            // may go back to the queue.
            AppControlReviewAction.Reopen when HoldsDecision(state)
                || state == AppControlReviewState.Deferred
                => AppControlReviewState.NeedsTriage,

            AppControlReviewAction.Close => AppControlReviewState.Closed,

            // Recertifying renews the decision, so the case stays where its answer is rather than going
            // back to the queue.
            AppControlReviewAction.Retire when HoldsDecision(state)
                => AppControlReviewState.Retired,
            AppControlReviewAction.Recertify when HoldsDecision(state)
                => state,

            _ => null,
        };
    }

    /// <summary>Human wording for states, kept beside the workflow so the display and the validation
    /// cannot drift apart.</summary>
    public static string Describe(AppControlReviewState state) => state switch
    {
        AppControlReviewState.NewlyDiscovered => "Newly discovered",
        AppControlReviewState.NeedsTriage => "Needs triage",
        AppControlReviewState.AwaitingOwner => "Awaiting owner",
        AppControlReviewState.AwaitingBusinessJustification => "Awaiting justification",
        AppControlReviewState.AwaitingSecurityReview => "Awaiting security review",
        AppControlReviewState.AwaitingTechnicalReview => "Awaiting technical review",
        AppControlReviewState.AwaitingBoardDecision => "Awaiting Board decision",
        AppControlReviewState.Approved => "Approved",
        AppControlReviewState.ApprovedWithConditions => "Approved with conditions",
        AppControlReviewState.Denied => "Denied",
        AppControlReviewState.TemporaryException => "Temporary exception",
        AppControlReviewState.Deferred => "Deferred",
        AppControlReviewState.Superseded => "Superseded",
        AppControlReviewState.Retired => "Retired",
        AppControlReviewState.NeedsRule => "Needs rule",
        AppControlReviewState.RuleProposed => "Rule proposed",
        AppControlReviewState.RuleApproved => "Rule approved",
        AppControlReviewState.ReadyForLab => "Ready for lab",
        AppControlReviewState.LabValidation => "Lab validation",
        AppControlReviewState.PilotValidation => "Pilot validation",
        AppControlReviewState.ReadyForProduction => "Ready for production",
        AppControlReviewState.ProductionDeployment => "Production deployment",
        AppControlReviewState.ValidationFailed => "Validation failed",
        AppControlReviewState.Closed => "Closed",
        _ => state.ToString(),
    };

    /// <summary>
    /// Labels for actions. A value with no arm falls back to its enum name, so an action added
    /// later still shows something readable.
    /// </summary>
    public static string Describe(AppControlReviewAction action) => action switch
    {
        AppControlReviewAction.Comment => "Comment",
        AppControlReviewAction.AddEvidence => "Add evidence",
        AppControlReviewAction.AssignOwner => "Assign owner",
        AppControlReviewAction.Assign => "Assign reviewer",
        AppControlReviewAction.RequestJustification => "Request justification",
        AppControlReviewAction.ProvideJustification => "Record justification",
        AppControlReviewAction.RequestSecurityReview => "Request security review",
        AppControlReviewAction.RecordSecurityReview => "Record security review",
        AppControlReviewAction.RequestTechnicalReview => "Request technical review",
        AppControlReviewAction.RecordTechnicalReview => "Record technical review",
        AppControlReviewAction.SendToBoard => "Send to Board",
        AppControlReviewAction.Decide => "Record decision",
        AppControlReviewAction.Reopen => "Reopen",
        AppControlReviewAction.Close => "Close",
        AppControlReviewAction.Retire => "Retire application",
        AppControlReviewAction.Recertify => "Recertify approval",
        _ => action.ToString(),
    };

    /// <summary>
    /// Covers the five outcomes Next maps to a state. Any other value is shown by its enum name,
    /// and Decide with it yields null in Next.
    /// </summary>
    public static string Describe(AppControlDecisionOutcome outcome) => outcome switch
    {
        AppControlDecisionOutcome.Approved => "Approved",
        AppControlDecisionOutcome.ApprovedWithConditions => "Approved with conditions",
        AppControlDecisionOutcome.Denied => "Denied",
        AppControlDecisionOutcome.TemporaryException => "Temporary exception",
        AppControlDecisionOutcome.Deferred => "Deferred",
        _ => outcome.ToString(),
    };

    /// <summary>Only an approval that still stands may be renewed.</summary>
    public static bool CanRecertify(AppControlReviewState state, AppControlDecisionOutcome? decision) =>
        HoldsDecision(state) && decision is AppControlDecisionOutcome.Approved
            or AppControlDecisionOutcome.ApprovedWithConditions;

    /// <summary>
    /// TryParse on its own also accepts numeric text that names no member; IsDefined turns those
    /// away. Null, empty or unknown text gives null. Matching ignores case, so "approved" and
    /// "Approved" parse alike.
    /// </summary>
    public static AppControlReviewState? ParseState(string? value) =>
        Enum.TryParse<AppControlReviewState>(value, ignoreCase: true, out var state) && Enum.IsDefined(state)
            ? state
            : null;
}
