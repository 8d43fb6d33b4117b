namespace Dalvoza.Decisions.SharePoint;

/// <summary>
/// A SharePoint Online site address reduced to what Graph needs: the host and the site's
/// server-relative path (root, /sites/x or /teams/x). Anything after the site (a list or page)
/// is dropped.
/// </summary>
public sealed class SharePointSiteAddress
{
    private SharePointSiteAddress(string host, string sitePath)
    {
        Host = host;
        SitePath = sitePath;
    }

    public string Host { get; }

    /// <summary>Server-relative site path without a trailing slash; empty for the root site.</summary>
    public string SitePath { get; }

    /// <summary>The site in Graph's address form: "host" for the root site, "host:/sites/x" otherwise.</summary>
    public string GraphSiteSegment => SitePath.Length == 0 ? Host : Host + ":" + SitePath;

    public static bool TryParse(string url, SharePointCloudProfile profile, out SharePointSiteAddress site, out string? error)
    {
        site = null!;
        error = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "The site URL must be an absolute https:// address.";
            return false;
        }

        if (!profile.IsSharePointHost(uri.Host))
        {
            error = $"The site URL is not a SharePoint Online site for {profile.DisplayName} (expected *{string.Join(" or *", profile.SharePointHostSuffixes)}). Check the Advanced Hunting cloud selection.";
            return false;
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string path = "";
        if (segments.Length > 0 && (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase) || segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
        {
            if (segments.Length < 2)
            {
                error = "The site URL names no site after /" + segments[0] + "/.";
                return false;
            }
            path = "/" + segments[0] + "/" + segments[1];
        }
        else if (segments.Length > 0 && segments[0].StartsWith(':'))
        {
            error = "This is a sharing link, not a site address.";
            return false;
        }

        site = new SharePointSiteAddress(uri.Host.ToLowerInvariant(), path);
        return true;
    }
}
