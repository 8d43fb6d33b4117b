/*
 * Describes the license caps next to the current device and tenant counts, and how a license is
 * bound to a tenant, organization or installation.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record FleetLicenseLimitsView
{
    public int? MaxDevices { get; init; }

    public int Devices { get; init; }

    public int? MaxAdministrators { get; init; }

    public int? MaxTenants { get; init; }

    public int Tenants { get; init; }

    public bool DeviceLimitReached { get; init; }
}

public sealed record FleetLicenseBindingView
{
    public Guid? TenantId { get; init; }

    public string? OrganizationId { get; init; }

    public Guid? InstallationId { get; init; }

    /// <summary>
    /// Unless these are set, a binding reports a match and carries the unbound description.
    /// </summary>
    public bool Matches { get; init; } = true;

    public string Description { get; init; } =
        "Not bound: valid on any installation.";
}
