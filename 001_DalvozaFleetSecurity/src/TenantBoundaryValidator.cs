namespace Dalvoza.Fleet.Security;

/// <summary>
/// Enforces tenant isolation — the platform-wide forbidden case of never answering
/// across a tenant boundary (OWASP A01:2025).
/// </summary>
public sealed class TenantBoundaryValidator : ITenantBoundaryValidator
{
    /// <inheritdoc />
    public TrustDecision ValidateClaim(Guid authenticatedTenantId, Guid claimedTenantId)
    {
        // An empty tenant is never a usable value on either side of the comparison.
        if (authenticatedTenantId == Guid.Empty)
        {
            return TrustDecision.Deny(
                "HW-AUTH-001",
                "Authenticated principal carried no tenant.");
        }

        // A request that declares no tenant is denied rather than defaulted to the authenticated
        // tenant.
        if (claimedTenantId == Guid.Empty)
        {
            return TrustDecision.Deny(
                "HW-TENANT-001",
                "Request declared no tenant.");
        }

        return claimedTenantId == authenticatedTenantId
            ? TrustDecision.Allow()
            : TrustDecision.Deny(
                "HW-TENANT-001",
                "Declared tenant does not match authenticated tenant.");
    }

    /// <inheritdoc />
    public TrustDecision ValidateDeviceTenant(
        Guid authenticatedTenantId,
        Guid? deviceReportedTenantId)
    {
        // The authenticated side is checked first, so an empty principal tenant is denied even
        // when the device reports none.
        if (authenticatedTenantId == Guid.Empty)
        {
            return TrustDecision.Deny(
                "HW-AUTH-001",
                "Authenticated principal carried no tenant.");
        }

        // A device that reports no tenant is allowed; only a reported tenant is compared.
        if (deviceReportedTenantId is null || deviceReportedTenantId == Guid.Empty)
        {
            return TrustDecision.Allow();
        }

        return deviceReportedTenantId.Value == authenticatedTenantId
            ? TrustDecision.Allow()
            : TrustDecision.Deny(
                "HW-TENANT-001",
                "Device is joined to a different tenant than the authenticated tenant.");
    }

    /// <inheritdoc />
    public TrustDecision ValidateSameTenant(Guid sourceTenantId, Guid targetTenantId)
    {
        // If both ids were empty they would compare equal and pass the match below, so an empty
        // value on either side is denied first.
        if (sourceTenantId == Guid.Empty || targetTenantId == Guid.Empty)
        {
            return TrustDecision.Deny(
                "HW-TENANT-001",
                "Both endpoints of a message must carry a tenant.");
        }

        return sourceTenantId == targetTenantId
            ? TrustDecision.Allow()
            : TrustDecision.Deny(
                "HW-TENANT-001",
                "Source and target agents are in different tenants.");
    }
}
