using Dalvoza.Models;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// Non-secret settings of one SharePoint decision store, stored per cloud and tenant. Site and list
/// IDs are filled in by a successful connection test; CloudEnvironment holds an
/// <see cref="AdvancedHuntingEnvironment"/> name.
/// </summary>
public sealed class SharePointDecisionStoreSettings
{
    public bool Enabled { get; set; }
    public string CloudEnvironment { get; set; } = nameof(AdvancedHuntingEnvironment.Commercial);
    public string TenantId { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string SiteDisplayName { get; set; } = "";
    public string ListId { get; set; } = "";
    public string ListName { get; set; } = DecisionFieldCatalog.DefaultListName;
    public string ListWebUrl { get; set; } = "";
    public SharePointPermissionMode PermissionMode { get; set; } = SharePointPermissionMode.ListsSelectedOperations;
    public int SchemaVersion { get; set; }

    /// <summary>True when the list takes file-level rows (the full column set), not only applications.</summary>
    public bool UploadsFiles { get; set; }

    /// <summary>The profile key: one store per cloud and tenant, whatever the tenant ID's formatting.</summary>
    public static string KeyFor(string cloud, string tenantId)
    {
        var tenant = System.Guid.TryParse(tenantId?.Trim(), out var g) ? g.ToString("D") : (tenantId ?? "").Trim().ToLowerInvariant();
        return (cloud ?? "").Trim() + "|" + tenant;
    }
}
