/*
 * Contract judging whether a request's issue time, and optional expiry, are acceptable.
 */
namespace Dalvoza.Fleet.Security;

public interface IRequestFreshnessValidator
{
    TrustDecision Validate(DateTimeOffset issuedAtUtc, DateTimeOffset? expiresAtUtc = null);
}
