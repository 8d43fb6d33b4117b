namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// One value per way a connection to the shared list can fail, so the caller can give specific
/// guidance.
/// </summary>
public enum SharePointConnectionStatus
{
    Connected,
    NotConfigured,
    InvalidConfiguration,
    NotSignedIn,
    TenantMismatch,
    AccountMismatch,
    InteractionRequired,
    PermissionDenied,
    SiteNotFound,
    ListNotFound,
    Throttled,
    Offline,
    Cancelled,
    Failed
}

/// <summary>
/// Partial means only some provisioning steps finished, so the list may be neither old nor new.
/// </summary>
public enum ProvisioningStatus
{
    Completed,
    NothingToDo,
    Refused,
    Blocked,
    PermissionDenied,
    Failed,
    Partial
}

public enum SchemaValidationStatus
{
    Valid,
    NeedsUpgrade,
    Incompatible,
    /// <summary>
    /// The list schema is newer than this build understands, unlike NeedsUpgrade where this build
    /// can upgrade it.
    /// </summary>
    NewerThanSupported,
    ListNotFound,
    Error
}

public enum SharePointPermissionMode
{
    ListSelected,
    SiteSelected,
    SitesReadWriteAll,
    SitesManageAll
}
