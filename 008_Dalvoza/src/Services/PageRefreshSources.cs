/*
 * Maps page tags to the evidence source names each page depends on. For matches tags
 * case-insensitively and returns a fresh set with ordinal comparison, or null for blank or
 * unlisted tags. AllSources is a fixed list of source names, and Entries exposes the table's pairs
 * directly. Source strings must match the table exactly, case included.
 */
namespace Dalvoza.Services;

/// <summary>
/// Which evidence sources each page consumes, named by the source strings the collectors record.
/// </summary>
public static class PageRefreshSources
{
    /// <summary>
    /// Returns null for pages that watch nothing.
    /// </summary>
    public static IReadOnlySet<string>? For(string? pageTag)
    {
        // Unlisted tags such as "Overview" get null, the same as a blank tag.
        if (string.IsNullOrWhiteSpace(pageTag) || !_map.TryGetValue(pageTag, out var sources))
            return null;
        // Each call copies the array into a new set, so callers never share the table's arrays.
        // Ordinal comparison means "defender status" does not match "Defender status".
        return new HashSet<string>(sources, StringComparer.Ordinal);
    }

    /// <summary>
    /// Read-only view of the table, for parity tests. Never a shared <c>HashSet</c> instance.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string[]>> Entries => _map;

    /// <summary>
    /// Holds 22 names, and every source used in the table below appears here. Its initialiser does
    /// not depend on the table.
    /// </summary>
    public static readonly IReadOnlyList<string> AllSources = new[]
    {
        "Device Control events",
        "Defender logs",
        "Defender status",
        "Firewall drops",
        "WFP filters",
        "Defender policies",
        "Latest versions",
        "Intune sync",
        "App Control CI",
        "App Control logs",
        "Device Guard",
        "Device Control policy",
        "Firewall profiles",
        "Intune enrollment",
        "MDE onboarding",
        "WDAC policies",
        "Policy Manager",
        "System info",
        "AV coexistence",
        "Pending reboot",
        "Storage health",
        "Firewall rules",
    };

    /// <summary>
    /// Several pages share a source. "Defender status" appears under five tags, so one source name
    /// can concern several pages. As with index initialisers generally, a repeated tag would
    /// overwrite the earlier entry.
    /// </summary>
    private static readonly Dictionary<string, string[]> _map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["AVStatus"]                  = new[] { "Defender status", "Latest versions" },
            ["MdePolicies"]               = new[] { "Defender policies" },
            ["WfpFilters"]                = new[] { "WFP filters" },
            ["FirewallPolicies"]          = new[] { "Firewall rules" },
            ["DCOverview"]                = new[] { "Device Control policy", "Defender status", "Device Control events" },
            ["DCPolicies"]                = new[] { "Device Control policy", "Defender status" },
            ["AppControlOverview"]        = new[] { "App Control CI", "WDAC policies", "App Control logs", "Device Guard" },
            ["WdacPolicies"]              = new[] { "WDAC policies" },
            ["AppControlDeviceStatus"]    = new[] { "Device Guard", "App Control CI", "Defender status" },
            ["DeviceDetails"]             = new[] { "Defender status", "Latest versions", "System info",
                                                    "Intune sync", "Intune enrollment", "MDE onboarding",
                                                    "AV coexistence", "Pending reboot", "Storage health",
                                                    "Device Guard", "Firewall profiles", "App Control CI" },
        };
}
