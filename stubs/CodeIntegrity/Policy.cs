// Stand-in for Windows' Microsoft.Security.CodeIntegrity policy parser (not served off Windows).
// Only the members WdacPolicyConversionService calls. A binary .cip/.p7b cannot be parsed here:
// ParseToSiPolicy throws PlatformNotSupportedException, which WdacPolicyConversionService.Convert
// reports as the result's Status ("Error: ...").
namespace Microsoft.Security.CodeIntegrity;

public static class Policy
{
    public static SiPolicy ParseToSiPolicy(byte[] policyBytes) =>
        throw new PlatformNotSupportedException(
            "Binary App Control policies (.cip/.p7b) can only be parsed by Windows' CodeIntegrity policy parser.");
}
