/*
 * Holds a fixed table of four cloud environments for the Defender advanced-hunting API. Each entry
 * gives base URLs for the current, legacy and Graph endpoints, a sign-in authority host, and the
 * resource URIs that scopes are built from. Callers look up an entry by enum value with For, then
 * read derived properties that join a base URL or resource URI with a fixed path or permission
 * name. Entries are built once in the static All list, and their properties are init-only, so they
 * don't change after construction.
 */
namespace Dalvoza.Models;

/// <summary>
/// Cloud environment for the Microsoft Defender advanced-hunting API. Determines the base URL and OAuth resource.
/// </summary>
public sealed class AdvancedHuntingEnvironmentInfo
{
    public string DisplayName { get; init; } = "";
    public string ApiBaseUrl { get; init; } = "";              // https://api.security.microsoft.com
    public string LegacyApiBaseUrl { get; init; } = "";         // https://api.securitycenter.microsoft.com
    public string GraphApiBaseUrl { get; init; } = "";          // https://graph.microsoft.com
    public string AuthorityHost { get; init; } = "";            // https://login.microsoftonline.com
    public string ResourceUri { get; init; } = "";              // https://api.security.microsoft.com  (no trailing slash; we add /AdvancedHunting.Read)
    public string LegacyResourceUri { get; init; } = "";         // https://api.securitycenter.microsoft.com (legacy scope)
    public string GraphResourceUri { get; init; } = "";          // https://graph.microsoft.com  (ThreatHunting.Read.All)
    public AdvancedHuntingEnvironment Environment { get; init; }

    /// <summary>
    /// Trailing slashes are trimmed before the path is appended, so a base stored with or without a
    /// final slash yields exactly one separator. An empty base gives a path-only string such as
    /// "/api/advancedhunting/run".
    /// </summary>
    public string AdvancedHuntingUrl => ApiBaseUrl.TrimEnd('/') + "/api/advancedhunting/run";
    public string LegacyAdvancedQueriesUrl => LegacyApiBaseUrl.TrimEnd('/') + "/api/advancedqueries/run";
    public string GraphAdvancedHuntingUrl => GraphApiBaseUrl.TrimEnd('/') + "/v1.0/security/runHuntingQuery";
    /// <summary>
    /// Each scope joins a resource URI with a permission name. Scopes below carries only the Graph
    /// form; this one and the legacy one are exposed only through their own properties.
    /// </summary>
    public string DelegatedScope => ResourceUri.TrimEnd('/') + "/AdvancedHunting.Read";
    public string LegacyDelegatedScope => LegacyResourceUri.TrimEnd('/') + "/AdvancedQuery.Read";
    public string GraphDelegatedScope => GraphResourceUri.TrimEnd('/') + "/ThreatHunting.Read.All";

    /// <summary>The sign-in scopes: the default path (Microsoft Graph) runs hunting queries with this one.</summary>
    public IReadOnlyList<string> Scopes => new[] { GraphDelegatedScope };

    /// <summary>
    /// Gcc shares the commercial Graph and authority hosts but has its own Defender API hosts.
    /// GccHigh and Dod share every Defender and authority value and differ only in their Graph host
    /// and Graph resource.
    /// </summary>
    public static IReadOnlyList<AdvancedHuntingEnvironmentInfo> All { get; } = new[]
    {
        new AdvancedHuntingEnvironmentInfo { Environment = AdvancedHuntingEnvironment.Commercial,
            DisplayName = "Commercial (Worldwide)",
            ApiBaseUrl = "https://api.security.microsoft.com",
            LegacyApiBaseUrl = "https://api.securitycenter.microsoft.com",
            GraphApiBaseUrl = "https://graph.microsoft.com",
            AuthorityHost = "https://login.microsoftonline.com",
            ResourceUri = "https://api.security.microsoft.com",
            LegacyResourceUri = "https://api.securitycenter.microsoft.com",
            GraphResourceUri = "https://graph.microsoft.com" },
        new AdvancedHuntingEnvironmentInfo { Environment = AdvancedHuntingEnvironment.Gcc,
            DisplayName = "US Gov GCC",
            ApiBaseUrl = "https://api-gcc.security.microsoft.us",
            LegacyApiBaseUrl = "https://api-gcc.securitycenter.microsoft.us",
            GraphApiBaseUrl = "https://graph.microsoft.com",
            AuthorityHost = "https://login.microsoftonline.com",
            ResourceUri = "https://api-gcc.security.microsoft.us",
            LegacyResourceUri = "https://api-gcc.securitycenter.microsoft.us",
            GraphResourceUri = "https://graph.microsoft.com" },
        new AdvancedHuntingEnvironmentInfo { Environment = AdvancedHuntingEnvironment.GccHigh,
            DisplayName = "US Gov GCC High",
            ApiBaseUrl = "https://api-gov.security.microsoft.us",
            LegacyApiBaseUrl = "https://api-gov.securitycenter.microsoft.us",
            GraphApiBaseUrl = "https://graph.microsoft.us",
            AuthorityHost = "https://login.microsoftonline.us",
            ResourceUri = "https://api-gov.security.microsoft.us",
            LegacyResourceUri = "https://api-gov.securitycenter.microsoft.us",
            GraphResourceUri = "https://graph.microsoft.us" },
        new AdvancedHuntingEnvironmentInfo { Environment = AdvancedHuntingEnvironment.Dod,
            DisplayName = "US Gov DoD",
            ApiBaseUrl = "https://api-gov.security.microsoft.us",
            LegacyApiBaseUrl = "https://api-gov.securitycenter.microsoft.us",
            GraphApiBaseUrl = "https://dod-graph.microsoft.us",
            AuthorityHost = "https://login.microsoftonline.us",
            ResourceUri = "https://api-gov.security.microsoft.us",
            LegacyResourceUri = "https://api-gov.securitycenter.microsoft.us",
            GraphResourceUri = "https://dod-graph.microsoft.us" },
    };

    /// <summary>
    /// First throws InvalidOperationException when no row carries the value, so any new enum member
    /// needs a matching row in All. If two rows carry the same value, the earlier one wins.
    /// </summary>
    public static AdvancedHuntingEnvironmentInfo For(AdvancedHuntingEnvironment env) =>
        All.First(e => e.Environment == env);
}
