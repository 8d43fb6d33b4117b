using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalvoza.Decisions;
using Dalvoza.Decisions.SharePoint;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.AppControl;

public class SharePointDecisionStoreTests
{
    private const string Tenant = "6f1e2d3c-4b5a-4978-8a6b-5c4d3e2f1a0b";
    private const string User = "ann@contoso.com";
    private const string SiteId = "contoso.sharepoint.com,11111111-1111-4111-8111-111111111111,22222222-2222-4222-8222-222222222222";

    private sealed class Tokens : IGraphTokenProvider
    {
        public string SignedInUsername => User;
        public string SignedInTenantId => Tenant;
        public string SignedInHomeAccountId => "home";
        public bool UsesSharedPublicClient => false;
        public List<IReadOnlyList<string>> Scopes { get; } = new();

        public Task<GraphTokenResult> AcquireAsync(GraphTokenRequest request, CancellationToken ct)
        {
            Scopes.Add(request.Scopes);
            return Task.FromResult(new GraphTokenResult { Status = GraphTokenStatus.Success, AccessToken = "token", Username = User, TenantId = Tenant });
        }
    }

    /// <summary>An in-memory SharePoint site with lists, columns and items, answering the Graph calls the store makes.</summary>
    private sealed class FakeGraph : HttpMessageHandler
    {
        private sealed class FakeList
        {
            public string Id = Guid.NewGuid().ToString();
            public string Name = "";
            public List<JsonObject> Columns = new();
            public List<JsonObject> Items = new();
        }

        private readonly List<FakeList> _lists = new();
        private int _nextItem = 1;
        public Queue<HttpStatusCode> CreateItemFaults { get; } = new();
        public List<string> Calls { get; } = new();

        public IReadOnlyList<JsonObject> Items(string listId) => _lists.Single(l => l.Id == listId).Items;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.Equal("Bearer", request.Headers.Authorization?.Scheme);
            var uri = request.RequestUri!;
            Assert.Equal("graph.microsoft.com", uri.Host);
            var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            var query = Uri.UnescapeDataString(uri.Query);
            var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct))!.AsObject();
            var method = request.Method.Method;
            Calls.Add(method + " " + path);
            var parts = path.Split('/');

            if (path == "v1.0/sites/contoso.sharepoint.com:/sites/sec" || path == "v1.0/sites/" + SiteId)
                return Json(new JsonObject { ["id"] = SiteId, ["displayName"] = "Security", ["webUrl"] = "https://contoso.sharepoint.com/sites/sec" });
            Assert.Equal(SiteId, parts[2]);

            if (parts.Length == 4 && method == "GET")
            {
                var name = query.Split('\'')[1];
                return Json(new JsonObject { ["value"] = new JsonArray(_lists.Where(l => l.Name == name).Select(ListJson).ToArray()) });
            }
            if (parts.Length == 4 && method == "POST")
            {
                var list = new FakeList { Name = body!["displayName"]!.GetValue<string>() };
                list.Columns.Add(new JsonObject { ["id"] = "title", ["name"] = "Title", ["displayName"] = "Title", ["text"] = new JsonObject() });
                foreach (var c in body["columns"]!.AsArray()) AddColumn(list, c!.AsObject());
                _lists.Add(list);
                return Json(ListJson(list), HttpStatusCode.Created);
            }

            var target = _lists.SingleOrDefault(l => l.Id == parts[4]);
            if (target is null) return Error(HttpStatusCode.NotFound, "itemNotFound");
            var rest = string.Join('/', parts.Skip(5));

            switch (method, rest.Split('/')[0])
            {
                case ("GET", ""): return Json(ListJson(target));
                case ("GET", "columns"): return Json(new JsonObject { ["value"] = new JsonArray(target.Columns.Select(c => c.DeepClone()).ToArray()) });
                case ("POST", "columns"): AddColumn(target, body!); return Json(body!, HttpStatusCode.Created);
                case ("PATCH", "columns"):
                    var column = target.Columns.Single(c => c["id"]!.GetValue<string>() == parts[6]);
                    foreach (var (k, v) in body!) column[k] = v?.DeepClone();
                    return Json(column);
                case ("GET", "contentTypes"): return Json(new JsonObject { ["value"] = new JsonArray() });
                case ("GET", "items"):
                    var items = target.Items.AsEnumerable();
                    if (query.Contains("fields/DecisionKey eq '"))
                    {
                        var key = query.Split("fields/DecisionKey eq '")[1].Split('\'')[0];
                        items = items.Where(i => i["fields"]!["DecisionKey"]?.GetValue<string>() == key);
                    }
                    return Json(new JsonObject { ["value"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) });
                case ("POST", "items"):
                    if (CreateItemFaults.TryDequeue(out var fault)) return Error(fault, "serviceNotAvailable");
                    var item = new JsonObject { ["id"] = (_nextItem++).ToString(), ["fields"] = body!["fields"]!.DeepClone() };
                    Stamp(item);
                    target.Items.Add(item);
                    return Json(item.DeepClone().AsObject(), HttpStatusCode.Created);
                case ("PATCH", "items"):
                    var existing = target.Items.Single(i => i["id"]!.GetValue<string>() == parts[6]);
                    if (request.Headers.TryGetValues("If-Match", out var match) && match.Single() != existing["eTag"]!.GetValue<string>())
                        return Error(HttpStatusCode.PreconditionFailed, "resourceModified");
                    foreach (var (k, v) in body!) existing["fields"]![k] = v?.DeepClone();
                    Stamp(existing);
                    return Json(existing["fields"]!.DeepClone().AsObject());
            }
            return Error(HttpStatusCode.BadRequest, "invalidRequest");
        }

        private static void AddColumn(FakeList list, JsonObject definition)
        {
            var column = (JsonObject)definition.DeepClone();
            column["id"] = Guid.NewGuid().ToString();
            list.Columns.Add(column);
        }

        private static void Stamp(JsonObject item)
        {
            var etag = $"\"{Guid.NewGuid()},1\"";
            item["eTag"] = etag;
            item["fields"]!["@odata.etag"] = etag;
        }

        private static JsonObject ListJson(FakeList l) =>
            new() { ["id"] = l.Id, ["displayName"] = l.Name, ["webUrl"] = "https://contoso.sharepoint.com/sites/sec/Lists/" + l.Name.Replace(" ", "") };

        private static HttpResponseMessage Json(JsonObject body, HttpStatusCode code = HttpStatusCode.OK) =>
            new(code) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

        private static HttpResponseMessage Error(HttpStatusCode code, string error) =>
            Json(new JsonObject { ["error"] = new JsonObject { ["code"] = error, ["message"] = error } }, code);
    }

    [Fact]
    public async Task Decision_store_is_provisioned_opened_and_synchronised_against_Graph()
    {
        var graph = new FakeGraph();
        var tokens = new Tokens();
        using var http = new HttpClient(graph);
        var settings = new SharePointDecisionStoreSettings
        {
            Enabled = true, TenantId = Tenant, SiteUrl = "https://contoso.sharepoint.com/sites/sec", UploadsFiles = true,
        };

        // Provisioning: the list does not exist yet, so it is created with the managed columns.
        var client = new SharePointGraphClient(http, tokens, SharePointCloudProfile.For(Dalvoza.Models.AdvancedHuntingEnvironment.Commercial),
            settings.PermissionMode, Tenant);
        var provisioned = await new SharePointSchemaService(client).ProvisionAsync(SiteId, "", "",
            new ProvisioningConfirmation { SiteId = SiteId, ListName = DecisionFieldCatalog.DefaultListName, ConfirmedBy = User }, CancellationToken.None);
        Assert.Equal(ProvisioningStatus.Succeeded, provisioned.Status);
        Assert.True(provisioned.CreatedList);
        Assert.Equal("https://graph.microsoft.com/Lists.SelectedOperations.Selected", tokens.Scopes[0].Single());

        // Opening validates the site, the list and the schema.
        settings.ListId = provisioned.ListId;
        var open = await SharePointDecisionSession.OpenAsync(http, tokens, settings, null, false, CancellationToken.None,
            (_, _) => Task.CompletedTask);
        Assert.True(open.IsOpen, open.Error);
        Assert.Equal(SharePointConnectionStatus.Connected, open.Connection!.Status);
        Assert.Equal(SchemaValidationStatus.Valid, open.Schema!.Status);
        Assert.Equal(SiteId, settings.SiteId);

        // A sync creates one item per application; the first create meets a 503 and is retried.
        graph.CreateItemFaults.Enqueue(HttpStatusCode.ServiceUnavailable);
        var evaluations = AppControlCoreTests.Evaluations().Take(1).ToList();
        var inventory = AppControlInventoryService.Build(evaluations);
        var context = new DecisionQueryContext { TenantId = Tenant, CloudEnvironment = "Commercial", QueryId = "q1", Actor = User };
        var summary = await open.Session!.SynchronizeQueryAsync(inventory.Applications, evaluations.Select(e => e.Event), context, null, CancellationToken.None);
        Assert.True(summary.IsComplete, summary.Describe());
        Assert.Equal(1, summary.Created);
        var stored = Assert.Single(graph.Items(settings.ListId));
        Assert.Equal(2, graph.Calls.Count(c => c.StartsWith("POST ") && c.EndsWith("/items")));

        // A write against a stale eTag is refused by the server and reported as a conflict.
        var itemId = stored["id"]!.GetValue<string>();
        var stale = await open.Session.Store.UpdateAsync(itemId, "\"stale,1\"",
            new Dictionary<string, object?> { ["DecisionNotes"] = "late edit" }, CancellationToken.None);
        Assert.Equal(DecisionStoreStatus.PreconditionFailed, stale.Status);

        var (loaded, records) = await open.Session.RefreshAsync(CancellationToken.None);
        Assert.True(loaded.IsSuccess);
        Assert.Equal(stored["fields"]!["DecisionKey"]!.GetValue<string>(), Assert.Single(records).DecisionKey);
    }

    [Fact]
    public async Task A_sharing_link_in_a_cloud_without_SharePoint_is_an_invalid_configuration()
    {
        using var http = new HttpClient(new FakeGraph());
        var settings = new SharePointDecisionStoreSettings { SiteUrl = "https://contoso.sharepoint.com/sites/sec", CloudEnvironment = "7" };
        var resolved = await new SharePointConnectionService(http, new Tokens()).ResolveSharingLinkAsync(settings, false, CancellationToken.None);
        Assert.Equal(SharePointConnectionStatus.InvalidConfiguration, resolved.Status);
    }

    [Theory]
    [InlineData("https://contoso.sharepoint.com/sites/sec/Lists/Decisions/AllItems.aspx", true, "contoso.sharepoint.com:/sites/sec")]
    [InlineData("https://contoso.sharepoint.com/", true, "contoso.sharepoint.com")]
    [InlineData("https://contoso.sharepoint.us/sites/sec", false, "")]
    [InlineData("http://contoso.sharepoint.com/sites/sec", false, "")]
    public void Site_addresses_are_accepted_only_on_the_cloud_SharePoint_host(string url, bool ok, string segment)
    {
        var profile = SharePointCloudProfile.For(Dalvoza.Models.AdvancedHuntingEnvironment.Commercial);
        Assert.Equal(ok, SharePointSiteAddress.TryParse(url, profile, out var site, out var error));
        Assert.Equal(ok ? segment : null, site?.GraphSiteSegment);
        Assert.Equal(ok, error is null);
        Assert.False(profile.IsGraphUri(new Uri("https://graph.microsoft.us/v1.0/sites")));
    }

    [Fact]
    public async Task A_token_for_another_tenant_is_never_sent()
    {
        var graph = new FakeGraph();
        using var http = new HttpClient(graph);
        var client = new SharePointGraphClient(http, new Tokens(), SharePointCloudProfile.For(Dalvoza.Models.AdvancedHuntingEnvironment.Commercial),
            SharePointPermissionMode.ListsSelectedOperations, "0a0b0c0d-0000-4000-8000-000000000000");

        var response = await client.SendAsync(HttpMethod.Get, "v1.0/sites/" + SiteId);

        Assert.Equal(DecisionStoreStatus.Forbidden, response.Status);
        Assert.Equal("TenantMismatch", response.ErrorCode);
        Assert.Empty(graph.Calls);
    }
}
