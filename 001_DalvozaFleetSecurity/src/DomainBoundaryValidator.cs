using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

public sealed class DomainBoundaryValidator : IDomainBoundaryValidator
{
    public TrustDecision Validate(
        IEnumerable<string>? authorizedDomains,
        bool enforce,
        params string[] claimedDomains)
    {
        // Default is off: a domain check is a tenant policy, and a tenant that has not opted in
        // must not have enrollment fail because its device did not report a domain.
        if (!enforce)
        {
            return TrustDecision.Allow();
        }

        // Authorized domains are normalized the same way as claims, so "Example.COM." on the
        // allowlist matches a claim of "example.com".
        var allowed = DomainNormalizer.NormalizeAll(authorizedDomains);

        if (allowed.Count == 0)
        {
            // Enforcing with an empty allowlist would reject every device, including the first.
            // That is a configuration error and is reported as one rather than masquerading as
            // an attack.
            return TrustDecision.Deny(
                "HW-DOMAIN-001",
                "Tenant enforces a domain allowlist but no domains are authorized.");
        }

        // A null params array is treated the same as an empty one.
        if (claimedDomains is null || claimedDomains.Length == 0)
        {
            return TrustDecision.Deny(
                "HW-DOMAIN-001",
                "Device reported no domain and the tenant enforces a domain allowlist.");
        }

        // One matching claim is enough. Claims that do not normalize are skipped rather than
        // causing a denial.
        foreach (var claimed in claimedDomains)
        {
            var domain = DomainNormalizer.Normalize(claimed);
            if (domain is not null && allowed.Contains(domain))
            {
                return TrustDecision.Allow();
            }
        }

        return TrustDecision.Deny(
            "HW-DOMAIN-001",
            "Device domain is not in the tenant's authorized domain allowlist.");
    }

    /// <summary>
    /// Validate an attested device's domains, honoring the pfSense "no domain" case.
    /// </summary>
    /// <remarks>
    /// A plain FreeBSD pfSense appliance reports <c>system.domain = "(none)"</c> by default,
    /// so its hostname arrives as a <c>hostname-only</c> identity.
    /// That is not a domain violation: it is the absence of a domain, and the failure mode with
    /// the larger blast radius is rejecting every firewall the tenant owns.
    ///
    /// When enforcement is on but every reported domain is blank or the <c>(none)</c> placeholder,
    /// this admits on the hostname identity instead of failing. Enforcement still applies the
    /// moment the device reports a domain, so the option is not a standing hole.
    /// </remarks>
    public TrustDecision ValidateAttested(
        IEnumerable<string>? authorizedDomains,
        bool enforce,
        params string[] claimedDomains)
    {
        // This bypass applies only while enforcing. When enforcement is off, Validate allows
        // anyway, and when a real domain is present, the normal check runs.
        if (enforce && ReportsNoDomain(claimedDomains))
        {
            return TrustDecision.Allow();
        }

        return Validate(authorizedDomains, enforce, claimedDomains);
    }

    /// <summary>True when every claimed domain is blank or the pfSense <c>(none)</c> placeholder.</summary>
    public static bool ReportsNoDomain(params string[] claimedDomains)
        => claimedDomains?.All(IsAbsentDomain) ?? true;

    /// <summary>
    /// The "(none)" placeholder is matched after trimming and without regard to case, so " (NONE) "
    /// also counts as absent.
    /// </summary>
    private static bool IsAbsentDomain(string? domain)
        => string.IsNullOrWhiteSpace(domain)
           || string.Equals(domain.Trim(), "(none)", StringComparison.OrdinalIgnoreCase);
}
