using System.Net.Http.Headers;
using System.Text.Json;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// The online sources behind deep research, each tagged with how far it can be trusted: Microsoft
/// Learn (vendor), issues in Microsoft's documentation repositories (vendor-adjacent) and, only
/// when the ceiling allows, practitioner Q&amp;A (community). Only the operator's own question is
/// sent, bounded and encoded the same way as the Learn lookup.
/// </summary>
internal static class ResearchSources
{
    private const int PerSource = 6;

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // GitHub's API refuses requests without a product token.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Dalvoza", "1.0"));
        return http;
    }

    /// <summary>
    /// Findings from every source at or above <paramref name="ceiling"/>. A source that fails is
    /// skipped; only when every source fails is the last failure thrown, so the caller can say the
    /// sources could not be reached rather than that nothing was found.
    /// </summary>
    public static async Task<List<ResearchFinding>> SearchAsync(string query, ResearchTier ceiling, CancellationToken ct)
    {
        var q = LearnSearch.Normalise(query);
        if (q is null) return new List<ResearchFinding>();

        var searches = new List<Func<Task<List<ResearchFinding>>>>
        {
            () => LearnAsync(q, ct),
            () => GitHubAsync(q, ct),
        };
        if (ceiling <= ResearchTier.Community)
            searches.Add(() => StackExchangeAsync(q, ct));

        var findings = new List<ResearchFinding>();
        Exception? last = null;
        int failed = 0;
        foreach (var search in searches)
        {
            try { findings.AddRange(await search().ConfigureAwait(false)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; failed++; }
        }
        if (failed == searches.Count && last is not null) throw last;
        return findings;
    }

    private static async Task<List<ResearchFinding>> LearnAsync(string q, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(LearnSearch.BuildUrl(q, PerSource)!, ct).ConfigureAwait(false);
        var list = new List<ResearchFinding>();
        if (!doc.RootElement.TryGetProperty("results", out var results)) return list;
        foreach (var r in results.EnumerateArray().Take(PerSource))
        {
            var title = Str(r, "title");
            var url = Str(r, "url");
            if (title.Length == 0 || url.Length == 0) continue;
            list.Add(new ResearchFinding
            {
                Tier = ResearchTier.Vendor,
                Title = title,
                Url = url,
                Snippet = Str(r, "description"),
                SourceName = "Microsoft Learn",
                PublishedUtc = Date(Str(r, "lastUpdatedDate")),
            });
        }
        return list;
    }

    private static async Task<List<ResearchFinding>> GitHubAsync(string q, CancellationToken ct)
    {
        var url = "https://api.github.com/search/issues?q=" + Uri.EscapeDataString(q + " org:MicrosoftDocs") + $"&per_page={PerSource}";
        using var doc = await GetJsonAsync(url, ct).ConfigureAwait(false);
        var list = new List<ResearchFinding>();
        if (!doc.RootElement.TryGetProperty("items", out var items)) return list;
        foreach (var r in items.EnumerateArray().Take(PerSource))
        {
            var body = Str(r, "body");
            list.Add(new ResearchFinding
            {
                Tier = ResearchTier.VendorAdjacent,
                Title = Str(r, "title"),
                Url = Str(r, "html_url"),
                Snippet = body.Length > 400 ? body[..400] : body,
                SourceName = "GitHub (MicrosoftDocs)",
                PublishedUtc = Date(Str(r, "updated_at")),
            });
        }
        return list;
    }

    private static async Task<List<ResearchFinding>> StackExchangeAsync(string q, CancellationToken ct)
    {
        var url = "https://api.stackexchange.com/2.3/search/advanced?order=desc&sort=relevance&site=superuser"
                  + $"&pagesize={PerSource}&q=" + Uri.EscapeDataString(q);
        using var doc = await GetJsonAsync(url, ct).ConfigureAwait(false);
        var list = new List<ResearchFinding>();
        if (!doc.RootElement.TryGetProperty("items", out var items)) return list;
        foreach (var r in items.EnumerateArray().Take(PerSource))
        {
            list.Add(new ResearchFinding
            {
                Tier = ResearchTier.Community,
                Title = System.Net.WebUtility.HtmlDecode(Str(r, "title")),
                Url = Str(r, "link"),
                SourceName = "Super User",
                PublishedUtc = r.TryGetProperty("last_activity_date", out var d) && d.TryGetInt64(out var secs)
                    ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime : null,
            });
        }
        return list;
    }

    private static async Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // Stack Exchange compresses its replies whatever the request says.
        var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        if (resp.Content.Headers.ContentEncoding.Contains("gzip"))
            stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static DateTime? Date(string s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;
}
