namespace Dalvoza.Fleet.Security;

public interface IDomainBoundaryValidator
{
    /// <summary>
    /// Single enforcement gate for a domain-scoping decision.
    /// </summary>
    TrustDecision Validate(
        IEnumerable<string> authorizedDomains,
        bool enforce,
        params string[] claimedDomains
    );

    /// <summary>
    /// Domain-scoping decision for domains reported by a device.
    /// </summary>
    TrustDecision ValidateAttested(
        IEnumerable<string> authorizedDomains,
        bool enforce,
        params string[] claimedDomains
    );
}
