namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A single action a person may be granted. Roles group these: an Administrator
/// holds <see cref="All"/>, an Analyst never holds <see cref="MintEnrollmentSecrets"/>.
/// Keeping the set small and concrete makes it possible to refuse the things
/// a report would otherwise be tempted to do.
/// </summary>
[Flags]
public enum FleetPermission
{
    None = 0,
    View = 1 << 0,
    RunQueries = 1 << 1,
    ManageDevices = 1 << 2,
    ManageBaselines = 1 << 3,
    ManageCustomQueries = 1 << 4,
    ManageEnrollment = 1 << 5,
    MintEnrollmentSecrets = 1 << 6,
    /// <summary>
    /// All covers only the seven flags above; the app-control and exclusion flags below are not
    /// part of it.
    /// </summary>
    All = View | RunQueries | ManageDevices | ManageBaselines
        | ManageCustomQueries | ManageEnrollment | MintEnrollmentSecrets,

    /// <summary>
    /// Bits 7 and up lie outside All, so holding All does not grant any of them.
    /// </summary>
    AppControlReview = 1 << 7,
    AppControlSecurityReview = 1 << 8,
    AppControlTechnicalReview = 1 << 9,
    AppControlBoardDecision = 1 << 10,
    AppControlRuleAuthor = 1 << 11,
    AppControlRuleApproval = 1 << 12,
    AppControlDeployment = 1 << 13,

    AsrExclusionRequest = 1 << 14,
    AsrExclusionApproval = 1 << 15,
}
