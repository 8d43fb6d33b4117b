using Dalvoza.Models;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// The Microsoft Graph and SharePoint Online endpoints of one cloud, built on the Advanced Hunting
/// environment table so SharePoint access always goes to the cloud the user signed in to.
/// </summary>
public sealed class SharePointCloudProfile
{
    private SharePointCloudProfile(AdvancedHuntingEnvironmentInfo info, IReadOnlyList<string> sharePointHostSuffixes)
    {
        Environment = info.Environment;
        DisplayName = info.DisplayName;
        GraphBaseUri = new Uri(info.GraphApiBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        GraphResource = info.GraphResourceUri.TrimEnd('/');
        SharePointHostSuffixes = sharePointHostSuffixes;
    }

    public AdvancedHuntingEnvironment Environment { get; }

    public string DisplayName { get; }

    /// <summary>The Graph root with a trailing slash, so relative paths append to it.</summary>
    public Uri GraphBaseUri { get; }

    private string GraphResource { get; }

    /// <summary>Host suffixes of SharePoint Online in this cloud, each with its leading dot.</summary>
    public IReadOnlyList<string> SharePointHostSuffixes { get; }

    /// <exception cref="NotSupportedException">The environment has no SharePoint Online endpoint known here.</exception>
    public static SharePointCloudProfile For(AdvancedHuntingEnvironment environment)
    {
        IReadOnlyList<string> suffixes = environment switch
        {
            AdvancedHuntingEnvironment.Commercial or AdvancedHuntingEnvironment.Gcc => new[] { ".sharepoint.com" },
            AdvancedHuntingEnvironment.GccHigh => new[] { ".sharepoint.us" },
            AdvancedHuntingEnvironment.Dod => new[] { ".sharepoint-mil.us" },
            _ => throw new NotSupportedException($"The SharePoint Decision Store is not available for cloud '{environment}'."),
        };
        return new SharePointCloudProfile(AdvancedHuntingEnvironmentInfo.For(environment), suffixes);
    }

    /// <summary>True only for an HTTPS address on this cloud's Graph host (default port).</summary>
    public bool IsGraphUri(Uri uri)
        => uri is { IsAbsoluteUri: true }
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.IsDefaultPort
           && string.Equals(uri.Host, GraphBaseUri.Host, StringComparison.OrdinalIgnoreCase);

    public bool IsSharePointHost(string host)
        => !string.IsNullOrWhiteSpace(host)
           && SharePointHostSuffixes.Any(s => host.EndsWith(s, StringComparison.OrdinalIgnoreCase) && host.Length > s.Length);

    /// <summary>The delegated Graph scopes for a permission mode; the first is the one an administrator consents to.</summary>
    public IReadOnlyList<string> ScopesFor(SharePointPermissionMode mode) => mode switch
    {
        SharePointPermissionMode.ListsSelectedOperations => new[] { GraphResource + "/Lists.SelectedOperations.Selected" },
        SharePointPermissionMode.SiteSelected => new[] { GraphResource + "/Sites.Selected" },
        SharePointPermissionMode.SitesReadWriteAll => new[] { GraphResource + "/Sites.ReadWrite.All" },
        SharePointPermissionMode.SitesManageAll => new[] { GraphResource + "/Sites.Manage.All" },
        _ => throw new NotSupportedException($"Unknown SharePoint permission mode '{mode}'."),
    };
}
