namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Stable client-safe error code catalogue. Codes never contain secrets, certificate
/// material, stack traces, or internal endpoint topology.
/// </summary>
public static class FleetErrorCodes
{
    /// <summary>Authentication could not be established.</summary>
    public const string AuthenticationFailed = "HW-AUTH-001";
    /// <summary>Authorisation rejected the operation.</summary>
    public const string NotAuthorized = "HW-AUTHZ-001";
    /// <summary>Tenant in the request did not match the authenticated agent.</summary>
    public const string TenantMismatch = "HW-TENANT-001";
    /// <summary>Target domain is outside the agent's authorised domain scope.</summary>
    public const string DomainNotAuthorized = "HW-DOMAIN-001";
    /// <summary>Source agent identifier is not registered.</summary>
    public const string AgentNotRegistered = "HW-AGENT-001";
    /// <summary>Source agent is disabled.</summary>
    public const string AgentDisabled = "HW-AGENT-002";
    /// <summary>Source agent enrollment is revoked.</summary>
    public const string AgentRevoked = "HW-AGENT-003";
    /// <summary>The request timestamp is outside the accepted clock-skew window.</summary>
    public const string RequestExpired = "HW-REQUEST-001";
    /// <summary>A request with this nonce has already been processed.</summary>
    public const string DuplicateRequest = "HW-REQUEST-002";
    /// <summary>An invalid signature or nonce was observed.</summary>
    public const string ReplayDetected = "HW-REQUEST-003";
    /// <summary>The message type is not supported by this platform version.</summary>
    public const string UnsupportedOperation = "HW-REQUEST-004";
    /// <summary>Contract version cannot be processed.</summary>
    public const string UnsupportedContractVersion = "HW-REQUEST-005";
    /// <summary>One or more contract-level input validations failed.</summary>
    public const string InvalidRequest = "HW-REQUEST-006";
    /// <summary>Certificate chain or transport identity validation failed.</summary>
    public const string CertificateValidationFailed = "HW-CERT-001";
    /// <summary>A requested capability is not available on this endpoint.</summary>
    public const string CapabilityUnavailable = "HW-CAP-001";
    /// <summary>Local privilege required by the operation is unavailable.</summary>
    public const string LocalPrivilegeUnavailable = "HW-CAP-002";
    /// <summary>Query targets exceeded the configured limit.</summary>
    public const string QueryTargetLimitExceeded = "HW-QUERY-001";
    /// <summary>The request quota was exceeded.</summary>
    public const string QuotaExceeded = "HW-QUOTA-001";
    /// <summary>The named request is not known to the platform.</summary>
    public const string RequestNotFound = "HW-MSG-001";
    /// <summary>The request is not in a state that permits the requested action.</summary>
    public const string RequestNotActionable = "HW-MSG-002";
    /// <summary>Tenant has not opted in to external model analysis.</summary>
    public const string ModelEgressNotPermitted = "HW-AI-001";
    /// <summary>Device rejected a model disclosure request.</summary>
    public const string ModelEgressRejected = "HW-AI-002";

    /// <summary>Enrollment token is unknown, expired, revoked, unreadable or exhausted. No oracle between causes.</summary>
    public const string EnrollmentTokenInvalid = "HW-ENROL-001";
    /// <summary>Device is not committed and enrollment policy requires it.</summary>
    public const string EnrollmentRequired = "HW-ENROL-002";
    /// <summary>Device id is already committed; enrollment cannot proceed.</summary>
    public const string DeviceAlreadyEnrolled = "HW-ENROL-003";
    /// <summary>Identity record could not be auto-created or located.</summary>
    public const string DeviceIdentityUnavailable = "HW-IDENT-001";
    /// <summary>Device certificate is not trusted, is revoked, or does not chain to a tenant CA.</summary>
    public const string DeviceCertificateInvalid = "HW-IDENT-002";
    /// <summary>Injected context claims a different device than the authenticated certificate.</summary>
    public const string DeviceKeyConflict = "HW-IDENT-003";
    /// <summary>
    /// This code has no summary. Its user-facing wording is defined only in SafeMessage.
    /// </summary>
    public const string AppControlModuleDisabled = "HW-APPCTL-001";

    /// <summary>
    /// License codes use a longer three-part form, e.g. "HW-LIC-EXPIRED-001", unlike the two-part
    /// codes above. They are still matched only by exact string in SafeMessage. Changing any
    /// constant's text changes the code clients see on the wire. SafeMessage switches on these
    /// constant values, so two codes sharing one string would make a later arm unreachable, and the
    /// switch expression would not compile.
    /// </summary>
    public const string LicenseMissing = "HW-LIC-MISSING-001";
    public const string LicenseExpired = "HW-LIC-EXPIRED-001";
    public const string LicenseSignature = "HW-LIC-SIGNATURE-001";
    public const string LicenseBinding = "HW-LIC-BINDING-001";
    public const string LicenseFeature = "HW-LIC-FEATURE-001";
    public const string LicenseLimit = "HW-LIC-LIMIT-001";
    public const string LicenseSchema = "HW-LIC-SCHEMA-001";
    public const string LicenseKey = "HW-LIC-KEY-001";
    public const string LicenseFile = "HW-LIC-FILE-001";
    public const string LicenseConcurrency = "HW-LIC-CONCURRENCY-001";

    /// <summary>
    /// Maps an error code to a plain-English message safe to show end users,
    /// the problem the platform detected and what to do about it, without
    /// raising a support ticket. A code with no entry here falls back to a
    /// generic message rather than leaking internal state.
    /// </summary>
    public static string SafeMessage(string errorCode) => errorCode switch
    {
        AuthenticationFailed => "Authentication failed.",
        NotAuthorized => "Operation not authorized.",
        TenantMismatch => "Tenant mismatch.",
        DomainNotAuthorized => "Domain not authorized.",
        AgentNotRegistered => "Agent not registered.",
        AgentDisabled => "Agent disabled.",
        AgentRevoked => "Agent revoked.",
        RequestExpired => "Request expired.",
        DuplicateRequest => "Duplicate request.",
        ReplayDetected => "Replay detected.",
        UnsupportedOperation => "Unsupported operation.",
        UnsupportedContractVersion => "Unsupported contract version.",
        InvalidRequest => "Request was invalid.",
        CertificateValidationFailed => "Certificate validation failed.",
        CapabilityUnavailable => "Capability unavailable.",
        LocalPrivilegeUnavailable => "Local privilege unavailable.",
        QueryTargetLimitExceeded => "Query target limit exceeded.",
        QuotaExceeded => "Request quota exceeded.",
        RequestNotFound => "Request not found.",
        RequestNotActionable => "Request is not in an actionable state.",
        ModelEgressNotPermitted => "Model analysis is not enabled for this tenant.",
        ModelEgressRejected => "Model disclosure request rejected.",
        EnrollmentTokenInvalid => "Enrollment token is not valid.",
        EnrollmentRequired => "Device must be enrolled before it can register.",
        DeviceAlreadyEnrolled => "Device is already enrolled.",
        DeviceIdentityUnavailable => "Device identity is not available.",
        DeviceCertificateInvalid => "Device certificate is not valid.",
        DeviceKeyConflict => "Device key conflict; an administrator must reinstate the device.",
        AppControlModuleDisabled => "App Control management is not enabled for this.",
        LicenseMissing => "No Dalvoza Fleet license is installed.",
        LicenseExpired => "The Dalvoza Fleet license has expired; the portal is read-only until a new license is imported.",
        LicenseSignature => "The license file is not valid.",
        LicenseBinding => "The license is for a different tenant, organization or installation.",
        LicenseFeature => "This feature is not included in the installed license.",
        LicenseLimit => "A licensed limit has been reached.",
        LicenseSchema => "The license file format is not supported by this version.",
        LicenseKey => "The license was not signed by a key this version trusts.",
        LicenseFile => "The file is not a usable Dalvoza license.",
        LicenseConcurrency => "The license was changed by someone else; reload and try again.",
        _ => "Request rejected."
    };
}

/// <summary>Client-safe error envelope.</summary>
public sealed record FleetErrorResponse
{
    /// <summary>
    /// Create does not check this against the catalogue. An unknown or mistyped code passes through
    /// unchanged, and its Message becomes the generic "Request rejected."
    /// </summary>
    public required string ErrorCode { get; init; }
    /// <summary>
    /// Filled from SafeMessage when built through Create. Setting it directly bypasses the
    /// catalogue wording, so the same code could then carry different text on different paths.
    /// </summary>
    public required string Message { get; init; }
    /// <summary>
    /// Guid.Empty when no correlation id is available. It is copied as given and not generated
    /// here.
    /// </summary>
    public Guid CorrelationId { get; init; }
    /// <summary>
    /// Not required, so an envelope built without Create and without this property carries
    /// default(DateTimeOffset). Create takes the timestamp from the caller rather than reading the
    /// clock, so the same inputs always produce an equal record.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>
    /// Creates an envelope for a catalogue <paramref name="errorCode"/>, filling
    /// the human-readable <see cref="Message"/> from
    /// <see cref="FleetErrorCodes.SafeMessage"/> so every transport produces
    /// the same wording for the same failure.
    /// </summary>
    public static FleetErrorResponse Create(string errorCode, Guid correlationId, DateTimeOffset timestampUtc) =>
        new()
        {
            ErrorCode = errorCode,
            Message = FleetErrorCodes.SafeMessage(errorCode),
            CorrelationId = correlationId,
            TimestampUtc = timestampUtc
        };
}
