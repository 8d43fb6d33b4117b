using System.Globalization;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Policy-driven Azure cloud routing.
///
/// Most tenants sign in through the public <c>login.microsoftonline.com</c> authority;
/// others need a different Azure environment. The target is carried as a single policy
/// value. When it is unset the agent keeps its default, the public cloud.
/// </summary>
public sealed record FleetCloudOptions
{
    public string? TenantId { get; init; }

    public string? AzureEnvironment { get; init; } = "Public";

    public string? AuthorityHostOverride { get; init; }

    /// <summary>Reads the cloud target from machine policy.</summary>
    public static FleetCloudOptions FromMachinePolicy()
    {
        using var policy = PolicyKey.Open();
        return new FleetCloudOptions
        {
            TenantId = Read(policy, "TenantId"),
            AzureEnvironment = Read(policy, "AzureEnvironment") ?? "Public",
            AuthorityHostOverride = Read(policy, "AuthorityHostOverride"),
        };
    }

    private static string? Read(PolicyKey policy, string name)
    {
        // A missing value and a blank one both end up null. A non-string value such as a number
        // becomes its invariant-culture text.
        var text = Convert.ToString(policy.GetValue(name), CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
