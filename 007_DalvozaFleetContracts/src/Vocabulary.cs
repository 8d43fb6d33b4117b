/*
 * Declares the shared vocabulary of the fleet contracts. It contains plain enums for agent state
 * and for App Control alerts, reviews, rules, packages and deployments, three [Flags] enums whose
 * members are single bits that combine into sets, and three static classes of string constants
 * whose text equals each constant's name. The plain enums take their numbers from declaration
 * order starting at zero, so the first member is the value a default-initialised field holds. The
 * using directive is what brings FlagsAttribute into scope.
 */
using System;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Unknown is 0, so a value that was never set reads as Unknown rather than as Healthy.
/// </summary>
public enum AgentHealthStatus
{
    Unknown,
    Healthy,
    Degraded,
    Unhealthy,
}

/// <summary>
/// Numbers follow declaration order, so Unknown is 0 and Offline is 4; inserting a member in the
/// middle shifts every later number wherever the number rather than the name is stored or compared.
/// </summary>
public enum AgentLiveness
{
    Unknown,
    NeverReported,
    Online,
    Stale,
    Offline,
}

/// <summary>
/// The default value is Unknown, not PendingApproval or Active.
/// </summary>
public enum AgentStatus
{
    Unknown,
    PendingApproval,
    Active,
    Disabled,
    Revoked,
}

public enum AppControlAlertAction
{
    Acknowledge,
    Assign,
    Investigate,
    Wait,
    Resolve,
    Suppress,
    Close,
    Reopen,
    Comment,
}

/// <summary>
/// Low is 0 and Critical is 3, so a numeric comparison ranks severities from least to most severe.
/// </summary>
public enum AppControlAlertSeverity
{
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>
/// A default-initialised state is New.
/// </summary>
public enum AppControlAlertState
{
    New,
    Acknowledged,
    Assigned,
    Investigating,
    Waiting,
    Resolved,
    Suppressed,
    Closed,
}

public enum AppControlAlertType
{
    PolicyDriftDetected,
    MissingExpectedPolicy,
    UnexpectedPolicy,
    PolicyVersionMismatch,
    EnforcementModeMismatch,
    DeploymentNotConverged,
    CollectionStale,
    CollectorFailure,
    ApprovedButBlocked,
    DeniedButRunning,
    RecertificationDue,
    ExceptionExpiring,
}

public enum AppControlApplicationEvidence
{
    Any,
    Blocked,
    Audited,
    Installed,
}

/// <summary>
/// Each member is a distinct bit, so a set of capabilities is a bitwise OR and None is the empty
/// set; for example, PolicyInventory | LocalEvents is 1 + 4 = 5, and ApplicationFiles is bit 12,
/// worth 4096.
/// </summary>
[Flags]
public enum AppControlCapability
{
    None = 0,
    PolicyInventory = 1 << 0,
    ApplicationInventory = 1 << 1,
    LocalEvents = 1 << 2,
    AdvancedHunting = 1 << 3,
    IntuneMetadata = 1 << 4,
    Governance = 1 << 5,
    Notifications = 1 << 6,
    RuleRecommendation = 1 << 7,
    PolicySimulation = 1 << 8,
    PackageGeneration = 1 << 9,
    Deployment = 1 << 10,
    PostDeploymentValidation = 1 << 11,
    ApplicationFiles = 1 << 12,
}

public enum AppControlChannelKind
{
    Webhook,
    Teams,
}

/// <summary>
/// Several gaps can hold at once; for example, PolicyHashesMissing | OsBuildMissing is 2 + 16 = 18,
/// and None means the collection has no gap.
/// </summary>
[Flags]
public enum AppControlCollectionGap
{
    None = 0,
    PolicyListTruncated = 1 << 0,
    PolicyHashesMissing = 1 << 1,
    PolicyOptionsMissing = 1 << 2,
    ModeUnknown = 1 << 3,
    OsBuildMissing = 1 << 4,
}

public enum AppControlComplianceState
{
    Matching,
    Drifted,
    PendingConvergence,
    Stale,
    Incomplete,
    Unknown,
    CollectionFailed,
}

/// <summary>
/// Its names match five AppControlReviewState members, but the numbers differ (Approved is 0 here
/// and 7 there), so a numeric cast between the two would not line up.
/// </summary>
public enum AppControlDecisionOutcome
{
    Approved,
    ApprovedWithConditions,
    Denied,
    TemporaryException,
    Deferred,
}

public enum AppControlDeliveryState
{
    Pending,
    Delivered,
    DeadLetter,
    Dropped,
}

public enum AppControlDeploymentAction
{
    Approve,
    Reject,
    ApproveRing,
    MarkDeployed,
    Advance,
    Validate,
    Rollback,
    Cancel,
}

public enum AppControlDeploymentChannel
{
    Intune,
    ConfigurationManager,
    CustomerProcess,
    LabScript,
}

public enum AppControlDeploymentState
{
    AwaitingApproval,
    Approved,
    InProgress,
    Validating,
    Completed,
    RolledBack,
    Cancelled,
    Rejected,
}

/// <summary>
/// One device can carry several findings at once; for example, Missing | Forbidden is 1 + 64 = 65.
/// AppControlDifferenceKind reuses some of these names, but as a plain enum it holds one kind per
/// value.
/// </summary>
[Flags]
public enum AppControlDeviceFinding
{
    None = 0,
    Missing = 1 << 0,
    BelowMinimumVersion = 1 << 1,
    NotActive = 1 << 2,
    AuditOnly = 1 << 3,
    Unexpected = 1 << 4,
    NoPolicyList = 1 << 5,
    Forbidden = 1 << 6,
}

public enum AppControlDifferenceKind
{
    Missing,
    NotActive,
    BelowMinimumVersion,
    AuditOnly,
    Unexpected,
    Added,
    Removed,
    VersionDiffers,
    HashDiffers,
    ActiveDiffers,
    OptionsDiffer,
    BaseDiffers,
    ModeDiffers,
    Forbidden,
}

public enum AppControlEventKind
{
    Audit,
    Block,
}

public enum AppControlEventSource
{
    Agent,
    AdvancedHuntingImport,
}

/// <summary>
/// Low is 0 and High is 2, so comparisons rank confidence in ascending order.
/// </summary>
public enum AppControlIdentityConfidence
{
    Low,
    Medium,
    High,
}

public enum AppControlIdentityKind
{
    Unknown,
    ManagedPackage,
    MsiUpgradeCode,
    PackageFamily,
    PublisherProductFile,
    PublisherProduct,
    SignerFile,
    UnsignedPathHash,
    HashOnly,
    ProductOnly,
}

public enum AppControlImpactBasis
{
    Observed,
    Projected,
    Unknown,
}

public enum AppControlImpactOutcome
{
    Applies,
    PartlyApplies,
    DoesNotApply,
    Unknown,
    Stale,
}

/// <summary>
/// Disabled is 0, so an unset mode reads as Disabled.
/// </summary>
public enum AppControlManagementMode
{
    Disabled,
    VisibilityOnly,
    Governance,
    Recommend,
    Generate,
    DeployToLab,
    DeployByRings,
    FullLifecycle,
}

public enum AppControlPackageAction
{
    Approve,
    Reject,
}

public enum AppControlPackageKind
{
    Supplemental,
    DenyBase,
}

public enum AppControlPackageState
{
    Draft,
    Validated,
    Approved,
    Rejected,
    Superseded,
}

public enum AppControlPolicyContentState
{
    NotCollected,
    Collecting,
    Collected,
    Failed,
    TooLarge,
}

public enum AppControlRequiredState
{
    Active,
    ActiveAndEnforcing,
    Present,
    Absent,
}

public enum AppControlReviewAction
{
    Comment,
    AddEvidence,
    AssignOwner,
    Assign,
    RequestJustification,
    ProvideJustification,
    RequestSecurityReview,
    RecordSecurityReview,
    RequestTechnicalReview,
    RecordTechnicalReview,
    SendToBoard,
    Decide,
    Reopen,
    Close,
    Retire,
    Recertify,
}

public enum AppControlReviewEntryKind
{
    Opened,
    Transition,
    Comment,
    Evidence,
    Assignment,
    Decision,
    Service,
    Rule,
}

public enum AppControlReviewState
{
    NewlyDiscovered,
    NeedsTriage,
    AwaitingOwner,
    AwaitingBusinessJustification,
    AwaitingSecurityReview,
    AwaitingTechnicalReview,
    AwaitingBoardDecision,
    Approved,
    ApprovedWithConditions,
    Denied,
    TemporaryException,
    Deferred,
    Superseded,
    Retired,
    NeedsRule,
    RuleProposed,
    RuleApproved,
    ReadyForLab,
    LabValidation,
    PilotValidation,
    ReadyForProduction,
    ProductionDeployment,
    ValidationFailed,
    Closed,
}

public enum AppControlRingState
{
    Pending,
    Deployed,
    Passed,
    RolledBack,
}

public enum AppControlRuleAction
{
    Allow,
    Deny,
}

/// <summary>
/// Several names repeat in CiPolicyLevel, but the two enums order and number them differently.
/// </summary>
public enum AppControlRuleKind
{
    PackageFamily,
    SignerProduct,
    FilePublisher,
    FileAttribute,
    ProtectedPath,
    Hash,
    Publisher,
    PcaCertificate,
    SignedVersion,
    LeafCertificate,
    FilePath,
    LevelSet,
}

public enum AppControlRuleProposalAction
{
    Propose,
    Approve,
    Reject,
    Withdraw,
}

public enum AppControlRuleProposalStatus
{
    Candidate,
    Proposed,
    Approved,
    Rejected,
    Withdrawn,
    Superseded,
}

public enum AppControlRuleRisk
{
    Low,
    Medium,
    High,
}

public enum AppControlStageStatus
{
    Pending,
    Current,
    Done,
    Failed,
    Skipped,
}

public enum AppControlStrategy
{
    Unspecified,
    AllowList,
    DenyList,
}

/// <summary>
/// These are constants rather than an enum, so they travel and compare as their text. Being const,
/// their values are compiled into every caller.
/// </summary>
public static class BaselineStability
{
    public const string Quiet = "Quiet";
    public const string Stable = "Stable";
    public const string Variable = "Variable";
    public const string Sparse = "Sparse";
}

public enum CapabilityAccessLevel
{
    Denied,
    ReadOnly,
    LimitedChange,
}

/// <summary>
/// Each value is the same text as its name, so a stored string can be matched directly against
/// these constants.
/// </summary>
public static class CausalClasses
{
    public const string StrongEvidenceOfImpact = "StrongEvidenceOfImpact";
    public const string LikelyRelated = "LikelyRelated";
    public const string PossibleRisk = "PossibleRisk";
    public const string NoMeasurableImpact = "NoMeasurableImpact";
    public const string InsufficientEvidence = "InsufficientEvidence";
    public const string EvidenceOfImprovement = "EvidenceOfImprovement";
    public const string UnrelatedEnvironmentalEvent = "UnrelatedEnvironmentalEvent";
}

public enum CiPolicyLevel
{
    Hash,
    FilePath,
    FileName,
    LeafCertificate,
    FilePublisher,
    SignedVersion,
    Publisher,
    PcaCertificate,
}

/// <summary>
/// Unspecified is 0, so an unset condition is distinguishable from every real test.
/// </summary>
public enum CustomCheckCondition
{
    Unspecified,
    Exists,
    Missing,
    Matches,
    NotMatches,
    AtLeast,
    AtMost,
    Contains,
}

public enum CustomCheckKind
{
    Unspecified,
    Registry,
    File,
    Service,
}

public enum CustomCheckMatch
{
    All,
    AnyOf,
}

/// <summary>
/// Refused and Error are separate members, so a check that was not run is not confused with one
/// that failed.
/// </summary>
public enum CustomCheckState
{
    Unknown,
    Met,
    NotMet,
    Refused,
    Error,
}

public enum DeviceJoinType
{
    Unknown,
    Workgroup,
    ActiveDirectory,
    EntraId,
    Hybrid,
}

/// <summary>
/// Untrusted is 0 and Attested is 4; the default value is the lowest level.
/// </summary>
public enum DeviceTrustLevel
{
    Untrusted,
    Unverified,
    TenantVerified,
    DomainVerified,
    Attested,
}

/// <summary>
/// Like the other constant classes, each value is the plain text of its name.
/// </summary>
public static class FirewallFreshness
{
    public const string Current = "Current";
    public const string Delayed = "Delayed";
    public const string Partial = "Partial";
    public const string Stale = "Stale";
}
