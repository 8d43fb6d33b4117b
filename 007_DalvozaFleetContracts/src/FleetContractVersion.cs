/*
 * Checks request contract version strings against a frozen set that holds only the current
 * version, using exact ordinal matching.
 */
using System.Collections.Frozen;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// String-based request-boundary contract versions.
/// </summary>
public static class FleetContractVersion
{
    public const string Current = "1.0";

    public static IReadOnlyCollection<string> Supported => SupportedVersions;

    /// <summary>
    /// Blank input returns false before lookup; "1.0 " also fails because matching is ordinal and
    /// untrimmed.
    /// </summary>
    public static bool IsSupported(string contractVersion)
        => !string.IsNullOrWhiteSpace(contractVersion) &&
           SupportedVersions.Contains(contractVersion);

    private static readonly FrozenSet<string> SupportedVersions =
        new[] { Current }.ToFrozenSet(StringComparer.Ordinal);
}
