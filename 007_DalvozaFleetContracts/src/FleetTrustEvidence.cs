/*
 * Immutable records carry a device's identity and a trust assessment split into categories, where
 * each category lists the deductions behind its score. Records compare by value, but the
 * Deductions list inside a category compares by reference.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record DeviceIdentity
{
    /// <summary>
    /// DeviceId and DeviceName are required, so an object initializer that omits either one fails
    /// to compile.
    /// </summary>
    public required string DeviceId { get; init; }

    public required string DeviceName { get; init; }

    public string DeviceFqdn { get; init; }

    public Guid? EntraTenantId { get; init; }

    public string EntraDeviceId { get; init; }

    public string MdeSenseId { get; init; }

    public string ActiveDirectoryDomain { get; init; }

    public string DnsDomain { get; init; }

    public string ForestName { get; init; }

    public DeviceJoinType JoinType { get; init; }

    public string OperatingSystem { get; init; }

    public string DeviceTag { get; init; }

    public string OrgUnit { get; init; }

    public string Environment { get; init; }
}

public sealed record TrustDeduction
{
    public int Points { get; init; }

    /// <summary>
    /// A deduction built without a severity reports "Medium".
    /// </summary>
    public string Severity { get; init; } = "Medium";

    public string Finding { get; init; } = string.Empty;

    public string Evidence { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public string Recommendation { get; init; } = string.Empty;

    public string Link { get; init; }
}

public sealed record TrustCategory
{
    public string Key { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Score is nullable, so a category can exist without a score, and Deductions starts as an
    /// empty array when none are given.
    /// </summary>
    public int? Score { get; init; }

    public int Weight { get; init; }

    public string Basis { get; init; } = string.Empty;

    public IReadOnlyList<TrustDeduction> Deductions { get; init; } = Array.Empty<TrustDeduction>();
}
