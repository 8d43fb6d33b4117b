/*
 * Contract turning a contract version string into a trust decision.
 */
namespace Dalvoza.Fleet.Security;

public interface IContractVersionValidator
{
    TrustDecision Validate(string contractVersion);
}
