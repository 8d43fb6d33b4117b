namespace Dalvoza.Fleet.Security;

public interface ITenantBoundaryValidator
{
    /// <summary>
    /// Whether the tenant a device reports is the tenant it authenticated as.
    /// </summary>
    TrustDecision ValidateDeviceTenant(
        Guid authenticatedTenantId,
        Guid? deviceReportedTenantId
    );

    /// <summary>
    /// Compares a tenant claimed in a request with the authenticated one.
    /// </summary>
    TrustDecision ValidateClaim(Guid authenticatedTenantId, Guid claimedTenantId);

    /// <summary>
    /// Checks that source and target are in the same tenant.
    /// </summary>
    TrustDecision ValidateSameTenant(Guid sourceTenantId, Guid targetTenantId);
}
