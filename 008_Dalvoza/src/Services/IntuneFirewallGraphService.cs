using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dalvoza.Models;
using Microsoft.Identity.Client;
using public_client;

namespace Dalvoza.Services;

/// <summary>
/// Microsoft Graph (Intune) side of the firewall migration: browser sign-in, the existing
/// configuration policy names, the Endpoint Security "Windows Firewall Rules" template's setting
/// map, and creating one configuration policy per payload (POST beta/deviceManagement/configurationPolicies).
/// </summary>
public sealed class IntuneFirewallGraphService
{
    // Client used when no custom client ID is configured (same as Advanced Hunting).
    private const string DefaultClientId = "00000000-0000-0000-0000-000000000000";
    private const string Scope = "DeviceManagementConfiguration.ReadWrite.All";

    private readonly HttpClient _http;
    private IPublicClientApplication? _msal;
    private AuthenticationResult? _authResult;

    public IntuneFirewallGraphService() : this(new HttpClient { Timeout = TimeSpan.FromMinutes(2) }) { }

    /// <summary>Seam for a caller that supplies its own HTTP pipeline.</summary>
    public IntuneFirewallGraphService(HttpClient http) => _http = http;

    public string? TenantId { get; set; }
    public string? CustomClientId { get; set; }
    public bool UseAzureGov { get; set; }

    public bool IsAuthenticated => _authResult is not null && _authResult.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(1);
    public string? AuthenticatedUser => _authResult?.Account?.Username;

    /// <summary>Id of the Endpoint Security firewall rules template found by the last GetTemplateSettingMapAsync, or null.</summary>
    public string? EndpointSecurityTemplateIdValue { get; private set; }

    private AdvancedHuntingEnvironmentInfo Cloud =>
        AdvancedHuntingEnvironmentInfo.For(UseAzureGov ? AdvancedHuntingEnvironment.GccHigh : AdvancedHuntingEnvironment.Commercial);

    private string GraphBeta => Cloud.GraphApiBaseUrl.TrimEnd('/') + "/beta/";

    private string[] Scopes => new[] { Cloud.GraphResourceUri.TrimEnd('/') + "/" + Scope };

    public async Task<(bool Success, string Message)> AuthenticateAsync(CancellationToken ct = default)
    {
        var clientId = string.IsNullOrWhiteSpace(CustomClientId) ? DefaultClientId : CustomClientId!;
        _msal = PublicClientFactory.Build(clientId, TenantId, Cloud);
        try
        {
            foreach (var account in await _msal.GetAccountsAsync())
            {
                try
                {
                    _authResult = await _msal.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
                    return (true, "Signed in as " + _authResult.Account?.Username);
                }
                catch (MsalException) { /* next account, then the browser */ }
            }

            using var timeout = new CancellationTokenSource(AdvancedHuntingService.InteractiveSignInTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, ct);
            _authResult = await _msal.AcquireTokenInteractive(Scopes).ExecuteAsync(linked.Token);
            return (true, "Signed in as " + _authResult.Account?.Username);
        }
        catch (OperationCanceledException)
        {
            return (false, "Sign-in was cancelled or timed out.");
        }
        catch (MsalException ex)
        {
            return (false, $"Sign-in failed ({ex.ErrorCode}): {ex.Message}");
        }
    }

    public async Task SignOutAsync()
    {
        if (_msal is not null)
        {
            foreach (var account in await _msal.GetAccountsAsync())
                await _msal.RemoveAsync(account);
        }
        _authResult = null;
    }

    /// <summary>Names of the configuration policies already in the tenant (case-insensitive).</summary>
    public async Task<HashSet<string>> GetExistingPolicyNamesAsync(CancellationToken ct = default)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? url = GraphBeta + "deviceManagement/configurationPolicies?$select=name&$top=100";
        while (url != null)
        {
            using var doc = await GetJsonAsync(url, ct).ConfigureAwait(false);
            if (doc.RootElement.TryGetProperty("value", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (item.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name)
                        names.Add(name);
                }
            }
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
        }
        return names;
    }

    /// <summary>
    /// Finds the Endpoint Security firewall rules template and maps each of its setting
    /// definition ids to the settingInstanceTemplateId a policy built on it must reference.
    /// An empty map when the template cannot be read.
    /// </summary>
    public async Task<Dictionary<string, string>> GetTemplateSettingMapAsync(CancellationToken ct = default)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var templates = await GetJsonAsync(GraphBeta +
                "deviceManagement/configurationPolicyTemplates?$filter=templateFamily eq 'endpointSecurityFirewall'", ct).ConfigureAwait(false);
            string? templateId = null;
            if (templates.RootElement.TryGetProperty("value", out var items))
            {
                foreach (var t in items.EnumerateArray())
                {
                    var name = t.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? "" : "";
                    var state = t.TryGetProperty("lifecycleState", out var ls) ? ls.GetString() ?? "" : "";
                    if (name.Contains("Rules", StringComparison.OrdinalIgnoreCase) &&
                        !state.Equals("deprecated", StringComparison.OrdinalIgnoreCase))
                    {
                        templateId = t.GetProperty("id").GetString();
                        break;
                    }
                }
            }
            EndpointSecurityTemplateIdValue = templateId;
            if (templateId == null) return map;

            using var settings = await GetJsonAsync(GraphBeta +
                $"deviceManagement/configurationPolicyTemplates('{templateId}')/settingTemplates?$expand=settingDefinitions&$top=1000", ct).ConfigureAwait(false);
            CollectTemplateIds(settings.RootElement, map);
        }
        catch (HttpRequestException)
        {
            map.Clear();
        }
        return map;
    }

    /// <summary>Walks the template JSON and records every settingDefinitionId / settingInstanceTemplateId pair.</summary>
    internal static void CollectTemplateIds(JsonElement element, Dictionary<string, string> map)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                if (element.TryGetProperty("settingDefinitionId", out var def) &&
                    element.TryGetProperty("settingInstanceTemplateId", out var tmpl) &&
                    def.GetString() is { Length: > 0 } defId && tmpl.GetString() is { Length: > 0 } tmplId)
                {
                    map.TryAdd(defId, tmplId);
                }
                foreach (var p in element.EnumerateObject())
                    CollectTemplateIds(p.Value, map);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    CollectTemplateIds(item, map);
                break;
        }
    }

    /// <summary>Creates one configuration policy from a payload FirewallMigrationService built.</summary>
    public async Task<MigrationPushResult> PushPolicyAsync(string name, string json, int ruleCount, CancellationToken ct = default)
    {
        var result = new MigrationPushResult { PolicyName = name, RuleCount = ruleCount };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, GraphBeta + "deviceManagement/configurationPolicies")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(ct).ConfigureAwait(false));
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                result.ErrorMessage = $"HTTP {(int)response.StatusCode}: {GraphError(body)}";
                return result;
            }
            using var doc = JsonDocument.Parse(body);
            result.PolicyId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
            result.Success = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        if (_msal is null || _authResult?.Account is null)
            throw new InvalidOperationException("Not signed in to Microsoft Graph.");
        if (!IsAuthenticated)
            _authResult = await _msal.AcquireTokenSilent(Scopes, _authResult.Account).ExecuteAsync(ct).ConfigureAwait(false);
        return _authResult.AccessToken;
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(ct).ConfigureAwait(false));
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {GraphError(body)}");
        return JsonDocument.Parse(body);
    }

    /// <summary>The error.message of a Graph error body, or the body itself.</summary>
    private static string GraphError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m))
                return m.GetString() ?? body;
        }
        catch (JsonException) { }
        return body.Length > 300 ? body[..300] : body;
    }
}
