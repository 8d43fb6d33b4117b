/*
 * Plain enums numbered implicitly from 0. Numeric order runs opposite ways: InsightSeverity puts
 * Critical at 0, while MpSupportIssueSeverity puts Info at 0 and Critical at 3, so < and > mean
 * different things between them.
 */
namespace Dalvoza.Services;

public enum AppControlPolicyTemplate
{
    EmptySupplemental,
    DefaultWindows,
    AllowMicrosoft,
    SignedAndReputable
}

public enum AppLockerConversion
{
    Ready,
    NeedsSigner,
    Review,
    NotConverted,
    StaysInAppLocker
}

public enum DeviceAccessLevel
{
    Allow,
    Deny,
    AuditAllow,
    AuditDeny
}

public enum HealthSeverity
{
    /// <summary>
    /// Unknown comes after Critical, at 3, so the highest value here is not the worst known state.
    /// </summary>
    Good,
    Warning,
    Critical,
    Unknown
}

public enum InsightSeverity
{
    Critical,
    High,
    Medium,
    Low,
    Informational
}

public enum LocalVerificationStatus
{
    Verified,
    NotFound,
    HashMismatch,
    Unsigned,
    SignatureInvalid,
    Error
}

public enum MpSupportIssueSeverity
{
    Info,
    Warning,
    Error,
    Critical
}

public enum OverviewTone
{
    Good,
    Caution,
    Critical,
    Info,
    Unknown
}

public enum PageAudience
{
    Disabled,
    AdminOnly,
    UserOnly,
    Both
}

public enum PageDataScope
{
    FollowsTarget,
    PartiallyLocal,
    LocalOnly,
    NotMachineSpecific
}

public enum WfpFilterCountMode
{
    UniqueFilterIds,
    AllNameElements,
    LegacyDoubleNameHeuristic,
    PowerShellEmulation
}
