namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// Degraded means only some provisioning steps finished, so the list may be neither old nor new.
/// </summary>
public enum ProvisioningStatus
{
    Succeeded,
    Unchanged,
    Refused,
    Blocked,
    InsufficientPermission,
    Failed,
    Degraded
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
    AccessDenied
}

public enum SharePointPermissionMode
{
    ListsSelectedOperations,
    SiteSelected,
    SitesReadWriteAll,
    SitesManageAll
}
