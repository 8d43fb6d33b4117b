/*
 * Checks that a configured SharePoint site and list can be reached through Microsoft Graph with
 * the signed-in Advanced Hunting account. It reports the outcome as a status, message, remediation
 * and warnings. TestConnectionAsync first runs local checks on the settings and token state: URL,
 * cloud, tenant, ID characters and host prefix. Only then does it send Graph requests, for the
 * site first and then for the list by ID or by display name. ResolveSharingLinkAsync turns a
 * pasted sharing link into site and list values written back into the settings, and ApplyResolved
 * copies a connected result's IDs into settings. FromGraph maps Graph failures to statuses, and
 * most failure results are built through Result so that absent fields default to empty strings.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;

namespace Dalvoza.Decisions.SharePoint;

/// <summary>Connection and diagnostic state for the SharePoint decision store.</summary>
public enum SharePointConnectionStatus
{
    NotConfigured,
    NotSignedIn,
    /// <summary>
    /// Produced both by the local tenant comparison and by Graph responses that carry the
    /// TenantMismatch error code.
    /// </summary>
    TenantMismatch,
    AccountMismatch,
    InvalidConfiguration,
    Connected,
    /// <summary>
    /// Comes from an Unauthorized Graph response whose error code is InteractionRequired.
    /// </summary>
    InteractionRequired,
    AccessDenied,
    SiteNotFound,
    ListNotFound,
    Unauthorized,
    Throttled,
    Offline,
    Cancelled,
    /// <summary>
    /// Fallback for any Graph status that FromGraph does not map explicitly.
    /// </summary>
    Failed
}

/// <summary>Result of testing the configured site and list. Never includes a decision record's full content.</summary>
public sealed class SharePointConnectionResult
{
    public SharePointConnectionStatus Status { get; init; }
    public string Message { get; init; } = "";
    public string Remediation { get; init; } = "";
    public string Username { get; init; } = "";
    public string TenantId { get; init; } = "";
    public string SiteId { get; init; } = "";
    public string SiteDisplayName { get; init; } = "";
    public string SiteWebUrl { get; init; } = "";
    public string ListId { get; init; } = "";
    public string ListDisplayName { get; init; } = "";
    public string ListWebUrl { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array so callers can enumerate it without a null check; results
    /// produced after the Graph requests start replace it with the collected list.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// The only status treated as success; ApplyResolved does nothing unless this is true.
    /// </summary>
    public bool IsConnected => Status == SharePointConnectionStatus.Connected;
}

/// <summary>
/// Tests the configured SharePoint site and list, resolving the list by ID (falling back to name
/// only when no ID is supplied) while enforcing host, tenant and identity constraints. Dalvoza
/// never creates a site: a missing site or list is reported truthfully.
/// </summary>
public sealed class SharePointConnectionService
{
    /// <summary>
    /// Shared by every SharePointGraphClient built per call; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies the signed-in username and tenant that are compared against the store settings, and
    /// the UsesSharedPublicClient flag behind the first warning.
    /// </summary>
    private readonly IGraphTokenProvider _tokens;

    public SharePointConnectionService(HttpClient http, IGraphTokenProvider tokens)
    {
        // Both dependencies are required up front, so a null throws here rather than inside a
        // later request.
        _http = http ?? throw new System.ArgumentNullException(nameof(http));
        _tokens = tokens ?? throw new System.ArgumentNullException(nameof(tokens));
    }

    /// <summary>
    /// Returns on the first failing check, so a result carries at most one problem status.
    /// Configuration failures before the Graph requests carry no warnings, and allowInteractive and
    /// ct are passed to every Graph request.
    /// </summary>
    public async Task<SharePointConnectionResult> TestConnectionAsync(SharePointDecisionStoreSettings settings, bool allowInteractive, CancellationToken ct)
    {
        if (settings == null) throw new System.ArgumentNullException(nameof(settings));
        var warnings = new List<string>();

        // A blank URL is checked first, so an unconfigured store is reported as NotConfigured
        // rather than as an invalid configuration.
        if (string.IsNullOrWhiteSpace(settings.SiteUrl))
            return Result(SharePointConnectionStatus.NotConfigured, "Enter the SharePoint site URL that hosts the decisions list.");

        // The parse is case-sensitive as called here, so the setting must match an
        // AdvancedHuntingEnvironment member name exactly.
        if (!System.Enum.TryParse(settings.CloudEnvironment, out AdvancedHuntingEnvironment cloud))
            return Result(SharePointConnectionStatus.InvalidConfiguration, $"Unknown cloud environment '{settings.CloudEnvironment}'.");

        SharePointCloudProfile profile;
        // A NotSupportedException from For becomes an InvalidConfiguration result carrying the
        // exception's message; any other exception propagates.
        try { profile = SharePointCloudProfile.For(cloud); }
        catch (System.NotSupportedException ex) { return Result(SharePointConnectionStatus.InvalidConfiguration, ex.Message); }

        // The parsed address supplies the Host used by every later host comparison and the
        // GraphSiteSegment used when no Site ID is configured; siteError is only read when parsing
        // fails.
        if (!SharePointSiteAddress.TryParse(settings.SiteUrl, profile, out var site, out var siteError))
            return Result(SharePointConnectionStatus.InvalidConfiguration, siteError!);

        // Identity and tenant are validated before any SharePoint request is attempted.
        if (string.IsNullOrWhiteSpace(_tokens.SignedInUsername) || string.IsNullOrWhiteSpace(_tokens.SignedInTenantId))
            return Result(SharePointConnectionStatus.NotSignedIn, "Sign in to Advanced Hunting first. SharePoint access uses the same account.");

        // The store tenant must be a GUID; it is later formatted with "D" (hyphenated) and passed
        // to the Graph client.
        if (!System.Guid.TryParse(settings.TenantId, out var storeTenant))
            return Result(SharePointConnectionStatus.InvalidConfiguration, "The decision store is not bound to a tenant ID.");

        // A signed-in tenant that is not a GUID is reported as a mismatch, not as a sign-in
        // failure.
        if (!System.Guid.TryParse(_tokens.SignedInTenantId, out var signedInTenant) || signedInTenant != storeTenant)
            return Result(SharePointConnectionStatus.TenantMismatch,
                $"The Advanced Hunting sign-in is for tenant {_tokens.SignedInTenantId}, but this decision store is configured for tenant {storeTenant:D}. Synchronisation is blocked.",
                "Sign in to Advanced Hunting with an account in the configured tenant, or configure a decision store for this tenant.");

        // Blank IDs pass IsSafeId, so this only rejects non-blank IDs containing other characters;
        // both IDs are inserted into Graph URL paths without escaping.
        if (!IsSafeId(settings.SiteId) || !IsSafeId(settings.ListId))
            return Result(SharePointConnectionStatus.InvalidConfiguration, "The Site ID or List ID contains invalid characters.");

        // A configured Site ID must start with the URL's host plus a comma, ignoring case and
        // surrounding spaces. For example, host x.sharepoint.com accepts
        // 'x.sharepoint.com,1111,2222' but not 'y.sharepoint.com,1111,2222'.
        if (!string.IsNullOrWhiteSpace(settings.SiteId)
            && !settings.SiteId.Trim().StartsWith(site.Host + ",", System.StringComparison.OrdinalIgnoreCase))
            return Result(SharePointConnectionStatus.InvalidConfiguration, "The configured Site ID does not belong to the site URL's host.");

        // Warnings never stop the test; they are attached to the results returned from here on.
        if (_tokens.UsesSharedPublicClient)
            warnings.Add("Dalvoza is using the shared Microsoft Graph Command Line Tools client ID. A list or site grant to that client applies to every user of it in your tenant; register a Dalvoza-specific public client and set its client ID.");
        if (settings.PermissionMode == SharePointPermissionMode.SitesReadWriteAll)
            warnings.Add("Sites.ReadWrite.All is a tenant-wide permission. Use Lists.SelectedOperations.Selected or Sites.Selected where available.");

        // One client serves every request in this test, so its Username and TenantId describe the
        // account that actually made them.
        var graph = new SharePointGraphClient(_http, _tokens, profile, settings.PermissionMode, storeTenant.ToString("D"));

        // Resolve the site.
        string siteId = settings.SiteId?.Trim() ?? "";
        // These stay empty when the least-privilege branch skips site resolution, so the result
        // then has no site name or URL.
        string siteName = "", siteWebUrl = "";
        // A configured Site ID takes precedence; otherwise the site is addressed by the segment
        // derived from the URL.
        var siteResponse = await graph.SendAsync(HttpMethod.Get,
            siteId.Length > 0 ? $"v1.0/sites/{siteId}?$select=id,displayName,webUrl" : $"v1.0/sites/{site.GraphSiteSegment}?$select=id,displayName,webUrl",
            ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        if (siteResponse.IsSuccess)
        {
            // On success the Graph-returned id replaces the configured one, so the list request
            // uses the ID Graph reports.
            siteId = SharePointGraphClient.Str(siteResponse.Body, "id");
            siteName = SharePointGraphClient.Str(siteResponse.Body, "displayName");
            siteWebUrl = SharePointGraphClient.Str(siteResponse.Body, "webUrl");
            // An empty or relative webUrl also fails SameHost, so a site response without a usable
            // URL is rejected.
            if (!SameHost(siteWebUrl, site.Host))
                return Result(SharePointConnectionStatus.InvalidConfiguration, "Microsoft Graph resolved the site to a different host than the configured URL.");
        }
        else if (siteResponse.Status == DecisionStoreStatus.Forbidden
            && siteResponse.ErrorCode.Length == 0
            && settings.PermissionMode == SharePointPermissionMode.ListsSelectedOperations
            && siteId.Length > 0
            && !string.IsNullOrWhiteSpace(settings.ListId))
        {
            // Least-privilege path: Lists.SelectedOperations.Selected grants list operations but no
            // site read, so resolving the site here would misreport a valid grant as a failure.
            // Proceed with the configured IDs; the list read below proves the access.
        }
        else
        {
            // Any other site failure, including Forbidden when any least-privilege condition is
            // unmet, is classified as a site error, so NotFound becomes SiteNotFound.
            return FromGraph(siteResponse, graph, true, settings.PermissionMode, warnings);
        }

        // Resolve the list by ID when supplied, otherwise by name against the resolved site ID.
        GraphResponse listResponse;
        // An explicit List ID bypasses the name lookup entirely, and ListName is then ignored.
        if (!string.IsNullOrWhiteSpace(settings.ListId))
        {
            listResponse = await graph.SendAsync(HttpMethod.Get,
                $"v1.0/sites/{siteId}/lists/{settings.ListId.Trim()}?$select=id,displayName,webUrl",
                ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        }
        else
        {
            var name = string.IsNullOrWhiteSpace(settings.ListName) ? "Dalvoza App Control Decisions" : settings.ListName.Trim();
            // The name goes through ODataString before being quoted. The whole filter is then
            // percent-encoded so that spaces and quotes survive in the query string.
            var filter = System.Uri.EscapeDataString($"displayName eq '{SharePointGraphClient.ODataString(name)}'");
            var byName = await graph.SendAsync(HttpMethod.Get,
                $"v1.0/sites/{siteId}/lists?$filter={filter}&$select=id,displayName,webUrl", ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
            // A failed name query is classified as a list error, so NotFound maps to ListNotFound.
            if (!byName.IsSuccess) return FromGraph(byName, graph, false, settings.PermissionMode, warnings);
            var matches = new List<System.Text.Json.JsonElement>();
            // Matches come from the response's 'value' array; any other body shape leaves the list
            // empty and ends as ListNotFound.
            if (byName.Body is { ValueKind: System.Text.Json.JsonValueKind.Object } o
                && o.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in v.EnumerateArray()) matches.Add(item);

            // Site details and warnings stay on this result so the user can see which site was
            // searched.
            if (matches.Count == 0)
                return Result(SharePointConnectionStatus.ListNotFound,
                    $"No list named '{name}' was found on the site.",
                    "Create the list with 'Create or Validate List' (requires setup permission), or ask the site owner to provision it.",
                    graph, siteId, siteName, siteWebUrl, warnings);
            // Duplicate display names are refused rather than picking one, since the first match
            // might not be the intended list.
            if (matches.Count > 1)
                return Result(SharePointConnectionStatus.InvalidConfiguration,
                    $"More than one list named '{name}' exists. Enter the List ID explicitly.",
                    graph: graph, siteId: siteId, siteName: siteName, siteWebUrl: siteWebUrl, warnings: warnings);
            // A synthetic success response lets the ID path and the name path share the checks
            // that follow.
            listResponse = new GraphResponse { Status = DecisionStoreStatus.Success, Body = matches[0] };
        }

        if (!listResponse.IsSuccess)
            return FromGraph(listResponse, graph, false, settings.PermissionMode, warnings);

        // Unlike the site check, an absent list webUrl is tolerated; only a present URL on another
        // host fails.
        var listWebUrl = SharePointGraphClient.Str(listResponse.Body, "webUrl");
        if (listWebUrl.Length > 0 && !SameHost(listWebUrl, site.Host))
            return Result(SharePointConnectionStatus.InvalidConfiguration, "The list belongs to a different SharePoint host than the configured site.");

        // The account the Graph client used must equal the signed-in username, ignoring case; the
        // check runs after the requests have been made under that client.
        if (!string.Equals(graph.Username, _tokens.SignedInUsername, System.StringComparison.OrdinalIgnoreCase))
            return Result(SharePointConnectionStatus.AccountMismatch,
                $"SharePoint access used {graph.Username}, but Advanced Hunting is signed in as {_tokens.SignedInUsername}. Synchronisation is blocked.");

        // Username and tenant come from the Graph client, and the site fields hold the values
        // resolved above, which are empty on the least-privilege path.
        return new SharePointConnectionResult
        {
            Status = SharePointConnectionStatus.Connected,
            Message = $"Connected as {graph.Username}.",
            Username = graph.Username,
            TenantId = graph.TenantId,
            SiteId = siteId,
            SiteDisplayName = siteName,
            SiteWebUrl = siteWebUrl,
            ListId = SharePointGraphClient.Str(listResponse.Body, "id"),
            ListDisplayName = SharePointGraphClient.Str(listResponse.Body, "displayName"),
            ListWebUrl = listWebUrl,
            Warnings = warnings
        };
    }

    /// <summary>IDs used in Graph paths: GUIDs, or host-prefixed Site IDs. Rejects anything else.</summary>
    internal static bool IsSafeId(string id)
    {
        // Blank means not configured and is accepted; callers decide separately whether an ID is
        // required.
        if (string.IsNullOrWhiteSpace(id)) return true;
        var trimmed = id.Trim();
        foreach (var c in trimmed)
        {
            // Only ASCII letters and digits plus '-', '.' and ',' pass, so characters that would
            // change a URL path, such as '/', '?', '#', '%' or spaces, are rejected. For example,
            // 'a,b-1.c' passes and 'a/b' fails.
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ',')) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares only the host part, ignoring case; a relative or malformed URL gives false.
    /// </summary>
    private static bool SameHost(string url, string host)
        => System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) && string.Equals(u.Host, host, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the pasted SharePoint address is a sharing link (the path segment after the host
    /// starts with ':', for example /:f:/r/sites/...), which must be resolved through Microsoft
    /// Graph's /shares endpoint rather than parsed as /sites/{site}/Lists/{list}.
    /// </summary>
    public static bool IsSharingLink(string url)
        => System.Uri.TryCreate(url?.Trim(), System.UriKind.Absolute, out var u)
            && u.AbsolutePath.StartsWith("/:", System.StringComparison.Ordinal);

    /// <summary>
    /// Resolves a pasted SharePoint sharing link to the list it points at and fills the settings'
    /// site and list fields. Runs the normal identity checks: the host must be a SharePoint host
    /// and the signed-in tenant must be the store tenant.
    /// </summary>
    public async Task<SharePointConnectionResult> ResolveSharingLinkAsync(SharePointDecisionStoreSettings settings, bool allowInteractive, CancellationToken ct)
    {
        // The same cloud checks as TestConnectionAsync, repeated so that this method does not
        // depend on a prior connection test.
        if (!System.Enum.TryParse(settings.CloudEnvironment, out AdvancedHuntingEnvironment cloud))
            return Result(SharePointConnectionStatus.InvalidConfiguration, $"Unknown cloud environment '{settings.CloudEnvironment}'.");
        SharePointCloudProfile profile;
        try { profile = SharePointCloudProfile.For(cloud); }
        catch (System.NotSupportedException ex) { return Result(SharePointConnectionStatus.InvalidConfiguration, ex.Message); }

        // The link is read from SiteUrl, and on success that field is replaced by the resolved
        // site address.
        var link = settings.SiteUrl?.Trim() ?? "";
        // Only HTTPS links on a host the cloud profile recognises reach the network; the message
        // lists the accepted host suffixes.
        if (!System.Uri.TryCreate(link, System.UriKind.Absolute, out var uri)
            || uri.Scheme != System.Uri.UriSchemeHttps
            || !profile.IsSharePointHost(uri.Host))
            return Result(SharePointConnectionStatus.InvalidConfiguration,
                $"The link is not a SharePoint Online link for {profile.DisplayName} (expected *{string.Join(" or *", profile.SharePointHostSuffixes)}). Check the Advanced Hunting cloud selection.");

        // One check covers both a missing username and a non-GUID signed-in tenant, and reports
        // both as NotSignedIn.
        if (string.IsNullOrWhiteSpace(_tokens.SignedInUsername) || !System.Guid.TryParse(_tokens.SignedInTenantId, out var signedInTenant))
            return Result(SharePointConnectionStatus.NotSignedIn, "Sign in to Advanced Hunting first. SharePoint access uses the same account.");

        // A missing or unparsable store tenant is reported here as TenantMismatch, not
        // InvalidConfiguration.
        if (!System.Guid.TryParse(settings.TenantId, out var storeTenant) || storeTenant != signedInTenant)
            return Result(SharePointConnectionStatus.TenantMismatch, "The Advanced Hunting sign-in is for a different tenant than this decision store.");

        var graph = new SharePointGraphClient(_http, _tokens, profile, settings.PermissionMode, storeTenant.ToString("D"));

        // Graph share identifier: "u!" plus the base64url (unpadded) encoding of the sharing URL.
        var encoded = "u!" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(link))
            .TrimEnd('=').Replace('/', '_').Replace('+', '-');

        // parentReference is requested because it carries the list's site ID.
        var response = await graph.SendAsync(HttpMethod.Get,
            $"v1.0/shares/{encoded}/list?$select=id,displayName,webUrl,parentReference",
            ct: ct, allowInteractive: allowInteractive).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            // Classified as a list error; only its status, message and remediation are reused, so
            // account and warnings are not returned.
            var diag = FromGraph(response, graph, false, settings.PermissionMode, new List<string>());
            return new SharePointConnectionResult
            {
                Status = diag.Status,
                Message = $"The sharing link could not be resolved. {diag.Message}",
                Remediation = $"Enter the site address instead (for example https://{uri.Host}/sites/YourSite) and the list name. {diag.Remediation}"
            };
        }

        var listId = SharePointGraphClient.Str(response.Body, "id");
        var listWebUrl = SharePointGraphClient.Str(response.Body, "webUrl");
        // A non-object body or a missing parentReference leaves the site ID empty, which fails the
        // check below.
        var parentSiteId = response.Body is { ValueKind: System.Text.Json.JsonValueKind.Object } o
                           && o.TryGetProperty("parentReference", out var parent)
            ? SharePointGraphClient.Str(parent, "siteId") : "";
        var listUrlIndex = listWebUrl.IndexOf("/Lists/", System.StringComparison.OrdinalIgnoreCase);
        var siteWebUrl = listUrlIndex > 0 ? listWebUrl[..listUrlIndex] : "";

        // Every derived value is validated before any setting is changed, so a rejected link
        // leaves the settings untouched.
        if (listId.Length == 0 || parentSiteId.Length == 0 || siteWebUrl.Length == 0
            || !IsSafeId(parentSiteId) || !IsSafeId(listId) || !SameHost(listWebUrl, uri.Host))
            return Result(SharePointConnectionStatus.InvalidConfiguration, "The sharing link does not point to a SharePoint list on this host.");

        // Overwrites the pasted link with the site address.
        settings.SiteUrl = siteWebUrl;
        settings.SiteId = parentSiteId;
        settings.ListId = listId;
        settings.ListWebUrl = listWebUrl;
        var name = SharePointGraphClient.Str(response.Body, "displayName");
        // A blank display name keeps the existing ListName.
        if (name.Length > 0) settings.ListName = name;

        // The site's display name is not fetched here, so SiteDisplayName stays empty.
        return new SharePointConnectionResult
        {
            Status = SharePointConnectionStatus.Connected,
            Message = $"Sharing link resolved to list '{name}'.",
            Username = graph.Username,
            TenantId = graph.TenantId,
            SiteId = parentSiteId,
            SiteWebUrl = siteWebUrl,
            ListId = listId,
            ListDisplayName = name,
            ListWebUrl = listWebUrl
        };
    }

    /// <summary>Fills resolved site/list IDs into settings after a successful connection test.</summary>
    public static void ApplyResolved(SharePointDecisionStoreSettings settings, SharePointConnectionResult result)
    {
        // Non-connected results are ignored, so a failed test never clears configured IDs.
        if (!result.IsConnected) return;
        settings.SiteId = result.SiteId;
        settings.ListId = result.ListId;
        // May become empty when the least-privilege path skipped reading the site.
        settings.SiteDisplayName = result.SiteDisplayName;
        settings.ListWebUrl = result.ListWebUrl;
        // ListName only changes when Graph returned a non-blank display name.
        if (!string.IsNullOrWhiteSpace(result.ListDisplayName)) settings.ListName = result.ListDisplayName;
    }

    private static SharePointConnectionResult FromGraph(GraphResponse r, SharePointGraphClient graph, bool isSite, SharePointPermissionMode mode, List<string> warnings)
    {
        // The first scope the profile lists for this permission mode is the one named in the
        // AccessDenied advice.
        var requiredScope = graph.Profile.ScopesFor(mode)[0];
        // Arms are tested in order, so the error-code arms must stay above the general Forbidden
        // and Unauthorized arms. For example, Forbidden with 'WrongAccount' gives AccountMismatch,
        // and Forbidden with any other code gives AccessDenied.
        var (status, remediation) = r.Status switch
        {
            DecisionStoreStatus.Forbidden when r.ErrorCode == "TenantMismatch" => (SharePointConnectionStatus.TenantMismatch, "Sign in with an account in the configured tenant."),
            DecisionStoreStatus.Forbidden when r.ErrorCode == "WrongAccount" => (SharePointConnectionStatus.AccountMismatch, "Choose the same account used for Advanced Hunting."),
            DecisionStoreStatus.Forbidden => (SharePointConnectionStatus.AccessDenied,
                $"Ask an administrator to (1) consent to delegated '{requiredScope}' for the Dalvoza client and (2) grant the client 'write' on this {(mode == SharePointPermissionMode.ListsSelectedOperations ? "list" : "site")}. " +
                "You also need Edit permission on the list. With list-only grants, enter the Site ID and List ID supplied by the administrator."),
            DecisionStoreStatus.Unauthorized when r.ErrorCode == "InteractionRequired" => (SharePointConnectionStatus.InteractionRequired, "Use Test Connection to sign in or consent."),
            DecisionStoreStatus.Unauthorized => (SharePointConnectionStatus.NotSignedIn, "Sign in to Advanced Hunting again."),
            DecisionStoreStatus.NotFound => (isSite ? SharePointConnectionStatus.SiteNotFound : SharePointConnectionStatus.ListNotFound,
                isSite ? "Check the site URL. Dalvoza never creates sites." : "Check the List ID or list name."),
            DecisionStoreStatus.Throttled => (SharePointConnectionStatus.Throttled, "SharePoint is throttling requests. Try again shortly."),
            DecisionStoreStatus.Offline => (SharePointConnectionStatus.Offline, "Check the network connection."),
            DecisionStoreStatus.Cancelled => (SharePointConnectionStatus.Cancelled, ""),
            _ => (SharePointConnectionStatus.Failed, "")
        };
        // The Graph message becomes the result message; the site fields stay empty, while the
        // client's account and the warnings are kept.
        return Result(status, r.Message, remediation, graph, warnings: warnings);
    }

    /// <summary>
    /// Omitted arguments become empty strings; a null graph gives empty account fields and a null
    /// warnings list gives an empty array.
    /// </summary>
    private static SharePointConnectionResult Result(SharePointConnectionStatus s, string message, string remediation = "",
        SharePointGraphClient? graph = null, string siteId = "", string siteName = "", string siteWebUrl = "", List<string>? warnings = null)
        => new()
        {
            Status = s, Message = message, Remediation = remediation,
            Username = graph?.Username ?? "", TenantId = graph?.TenantId ?? "",
            SiteId = siteId, SiteDisplayName = siteName, SiteWebUrl = siteWebUrl,
            Warnings = warnings ?? (IReadOnlyList<string>)System.Array.Empty<string>()
        };
}
