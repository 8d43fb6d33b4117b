/*
 * Searches Microsoft Learn for a question and turns the results into markdown plus citations,
 * behind a policy gate. ExecuteAsync checks the policy, trims the query and consults a static
 * six-hour cache before building a URL with LearnSearch and issuing a GET on one shared
 * HttpClient. The response body goes to Parse, and only a result with at least one citation is
 * stored in the cache, so failures and empty searches are retried on the next call. Caller
 * cancellation propagates; every other exception, timeouts included, becomes an Unavailable
 * result.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Searches learn.microsoft.com. The only tool that leaves the machine, so it is opt-in:
/// <see cref="AgentPolicy.OnlineLookupAllowed"/> and for enterprises a per-machine policy flag
/// (HKLM\SOFTWARE\Policies\Dalvoza\AllowAiOnlineLookup).
/// </summary>
public sealed class MsLearnLookupTool : IAgentTool
{
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Shared by all instances and guarded by locking on itself; expired entries are only replaced
    /// by a later successful lookup, never removed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, AgentToolResult Result)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(6);

    public string Name => "fetch_ms_learn";

    public string Description =>
        "Searches Microsoft Learn for current official documentation on a Defender, Intune, Windows " +
        "security or Defender portal topic. Requires network access and is opt-in.";

    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        "microsoft docs", "documentation", "learn", "official", "latest", "current", "look up", "lookup",
        "research", "article",
    };

    public bool RequiresNetwork => true;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Dalvoza-Agent/1.0");
        return client;
    }

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        if (!AgentPolicy.OnlineLookupAllowed)
            return AgentToolResult.Unavailable(
                "Online documentation lookup is disabled by policy (HKLM\\SOFTWARE\\Policies\\Dalvoza\\AllowAiOnlineLookup).");

        var query = (request.GetArgument("query") ?? request.Question).Trim();
        if (query.Length == 0)
            return AgentToolResult.Unavailable("No search terms supplied.");

        // The lock covers only the lookup, not the awaited request, so two concurrent identical
        // queries can both fetch and the later write wins.
        lock (Cache)
        {
            // Keys are the trimmed query compared case-insensitively, so " ASR rules " and "asr
            // rules" share one entry.
            if (Cache.TryGetValue(query, out var hit) && DateTime.UtcNow - hit.At < CacheLifetime)
                return hit.Result;
        }

        try
        {
            var url = LearnSearch.BuildUrl(query, 5);
            if (url is null)
                return AgentToolResult.Unavailable("No usable search terms for that question.");

            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return AgentToolResult.Unavailable(
                    $"Microsoft Learn returned {(int)resp.StatusCode}. Answering from the built-in " +
                    "knowledge base only.");

            var stream = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var (md, cites) = Parse(stream);
            if (cites.Count == 0)
                return AgentToolResult.Unavailable("Microsoft Learn returned no matches for that query.");

            var result = AgentToolResult.Ok(md, $"{cites.Count} Microsoft Learn results", cites);
            lock (Cache) Cache[query] = (DateTime.UtcNow, result);
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentToolResult.Unavailable(
                $"Microsoft Learn could not be reached ({ex.Message}). Answering from the built-in knowledge base only.");
        }
    }

    /// <summary>
    /// Expects a root object with a "results" array and takes its first five entries, skipping any
    /// without a title or URL, so fewer than five citations can come back. A parse error keeps
    /// whatever was appended before it, and a non-array "results" throws on enumeration and yields
    /// an empty list.
    /// </summary>
    private static (string Markdown, List<AgentCitation> Citations) Parse(string json)
    {
        var cites = new List<AgentCitation>();
        var md = new StringBuilder("Microsoft Learn results:\n");

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("results", out var results))
                return (md.ToString(), cites);

            foreach (var r in results.EnumerateArray().Take(5))
            {
                var title = Str(r, "title");
                var url = Str(r, "url");
                var desc = Str(r, "description");
                if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(url)) continue;

                md.AppendLine($"\n### {title}");
                if (!string.IsNullOrWhiteSpace(desc)) md.AppendLine(Trim(desc, 400));
                md.AppendLine(url);

                cites.Add(new AgentCitation
                {
                    Label  = Trim(title, 60),
                    Source = "Microsoft Learn",
                    Detail = Trim(desc, 160),
                    Url    = url,
                });
            }
        }
        catch { /* a schema change at the other end is not a reason to fail the turn */ }

        return (md.ToString(), cites);
    }

    /// <summary>
    /// Missing or non-string properties become "", which the title/URL check above then skips.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Example: a 75-character title with max 60 keeps the first 60 characters, trims trailing
    /// spaces and adds an ellipsis, so the result can be one character longer than max.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "…";
}
