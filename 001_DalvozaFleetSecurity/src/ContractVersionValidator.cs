/*
 * Checks a declared contract version with FleetContractVersion.IsSupported and returns an allow
 * decision when it is supported, or a denial coded HW-REQUEST-005 when it is not.
 */
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

public sealed class ContractVersionValidator : IContractVersionValidator
{
    public TrustDecision Validate(string contractVersion)
    {
        if (!FleetContractVersion.IsSupported(contractVersion))
        {
            return TrustDecision.Deny(
                "HW-REQUEST-005",
                "Declared contract version is not supported by this service.");
        }

        return TrustDecision.Allow();
    }
}
