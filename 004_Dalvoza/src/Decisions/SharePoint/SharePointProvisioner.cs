/*
 * Data carriers for provisioning the managed SharePoint list: ProvisioningConfirmation records
 * which site and list the owner agreed to and who confirmed it, and ProvisioningResult reports the
 * outcome, including any schema comparison and the columns created, indexed or left failed.
 */
namespace Dalvoza.Decisions.SharePoint;

/// <summary>The owner's confirmation of the site and list to provision.</summary>
public sealed class ProvisioningConfirmation
{
    public string SiteId { get; init; } = "";

    public string ListName { get; init; } = "";

    public string ConfirmedBy { get; init; } = "";
}

/// <summary>The outcome of creating or adopting the managed list.</summary>
public sealed class ProvisioningResult
{
    public ProvisioningStatus Status { get; init; }

    public bool CreatedList { get; init; }

    /// <summary>
    /// Nullable, so a result can carry no schema comparison at all.
    /// </summary>
    public SchemaValidationResult? Validation { get; init; }

    public string ListId { get; init; } = "";

    public string ListWebUrl { get; init; } = "";

    public IReadOnlyList<string> CreatedColumns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> IndexedColumns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> FailedColumns { get; init; } = Array.Empty<string>();

    public string Message { get; init; } = "";

    public string Remediation { get; init; } = "";
}
