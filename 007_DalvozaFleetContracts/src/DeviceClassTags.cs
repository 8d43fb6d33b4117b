/*
 * Maps a Windows product-type string to automatic device-class tags and merges them with a
 * policy's tag string.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>System-managed automatic membership slugs derived from the online endpoint's Windows ProductType.</summary>
public static class DeviceClassTags
{
    public const string Workstation = "Workstation";
    public const string Server = "Server";
    public const string DomainController = "DomainController";

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " LanmanNT " gives Server and
    /// DomainController; null or unknown input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> FromProductType(string? productType)
        => productType?.Trim().ToUpperInvariant() switch
        {
            "WINNT" => [Workstation],
            "SERVERNT" => [Server],
            "LANMANNT" => [Server, DomainController],
            _ => [],
        };

    /// <summary>
    /// Automatic tags come before the split policy tags in the joined string passed to
    /// FleetTags.Normalize.
    /// </summary>
    public static string Combine(string? policyTags, IReadOnlyList<string> automatic)
    {
        ArgumentNullException.ThrowIfNull(automatic);
        return FleetTags.Normalize(string.Join(',', automatic.Concat(FleetTags.Split(policyTags))));
    }
}
