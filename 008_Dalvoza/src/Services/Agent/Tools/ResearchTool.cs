using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Opt-in online research. Unlike the other agent tools this one makes network requests, so it is explicitly excluded from offline routing and is
/// only ever invoked when the user asks for it.
///
/// It searches Microsoft's documentation and Microsoft's own GitHub repositories by default, and optionally the wider practitioner Q&A
/// sites when the user or policy allows it.
///
/// Every finding is tagged with where it came from and how old it is, and the external sites are clearly separated, because the single most
/// damaging thing an online-research tool can do is present advice scraped from an unverified post as though it were guidance.
/// </summary>
public sealed class ResearchTool : IAgentTool
{
    public string Name             => "research_web";
    public string Description      =>
        "Deep research across Microsoft documentation, Microsoft's GitHub repositories and practitioner Q&A sites. Reports each finding with its " +
        "source and age, and separates vendor-documented from community-reported. Requires network access and is opt-in.";
    public IReadOnlyList<string> Triggers => System.Array.Empty<string>();

    public bool RequiresNetwork => true;

    private static readonly Dictionary<string, (DateTime CachedUtc, AgentToolResult Result)> Cache    = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(6);

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        if (!AgentPolicy.OnlineLookupAllowed)
            return AgentToolResult.Unavailable(
                "Online lookup is disabled by policy (HKLM\\SOFTWARE\\Policies\\Dalvoza\\AllowAiOnlineLookup).");

        // An explicit "query" argument takes precedence over the user's question.
        string query = (request.GetArgument("query") ?? request.Question).Trim();
        if (query.Length == 0)
            return AgentToolResult.Unavailable("No search terms supplied.");

        ResearchTier ceiling = AgentPolicy.ResearchTierCeiling;

        // The tier ceiling has to be part of the key: a result fetched at the default depth must not be
        // handed back to a user who since raised the ceiling and is expecting the wider sources.
        string cacheKey = $"{(int)ceiling}|{query}";
        // The lock only guards the dictionary. Two concurrent identical queries can both miss,
        // both search, and the later write wins. Expired entries are overwritten on the next
        // store, never removed.
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheKey, out var hit) && DateTime.UtcNow - hit.CachedUtc < CacheLifetime)
                return hit.Result;
        }

        List<ResearchFinding> findings;
        // Cancellation is rethrown so that the caller's cancel is not reported as an unreachable
        // source. Failures and empty results return before the cache is written, so neither is
        // cached and the next call tries again.
        try { findings = await ResearchSources.SearchAsync(query, ceiling, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return AgentToolResult.Unavailable(
                $"Research sources could not be reached ({ex.Message}). Answering from local evidence and the built-in knowledge base only.");
        }

        if (findings.Count == 0)
            return AgentToolResult.Unavailable(
                "No research results for that query. Answering from local evidence and the built-in knowledge base only.");

        findings = Collapse(findings);
        var result = Compose(findings, ceiling);

        lock (Cache)
        {
            Cache[cacheKey] = (DateTime.UtcNow, result);
        }
        return result;
    }

    /// <summary>
    /// The same guidance is often posted to several outlets at once - two people answering the same question, or one post copied around the
    /// community - and handing over five or six near-copies of it reads like a consensus when it is really one data point repeated. Findings
    /// that say substantially the same thing are merged into one entry, keeping whichever copy was most authoritative and recording how often it
    /// was seen. Corroboration that is real and independent is worth more than a longer list.
    /// </summary>
    private static List<ResearchFinding> Collapse(List<ResearchFinding> findings)
    {
        var kept = new List<ResearchFinding>();

        // Candidates are visited highest tier first, then newest first, so the first copy of a
        // piece of guidance to be kept is the most authoritative one and later near-copies fold
        // into it. Undated findings sort as oldest.
        foreach (var f in findings.OrderByDescending(x => x.Tier).ThenByDescending(x => x.PublishedUtc ?? DateTime.MinValue))
        {
            var tokens = Tokenise(f.Title + " " + f.Snippet);
            // A finding counts as a duplicate when its title-plus-snippet word set has a Jaccard
            // overlap of at least 0.6 with an already kept entry. For example, 6 shared words out
            // of 9 distinct words across both gives 0.67 and is merged, while 5 out of 10 gives
            // 0.5 and is kept separately. Kept entries are re-tokenised on every comparison, so
            // the cost grows quadratically with the number of findings.
            var dupe   = kept.FirstOrDefault(k => Similarity(Tokenise(k.Title + " " + k.Snippet), tokens) >= 0.6);

            if (dupe is null)
            {
                kept.Add(f);
                continue;
            }

            // This changes the kept instance in place. Corroboration is a count of how often the
            // guidance was seen, including the kept copy, which is why AppendSection reports
            // Corroboration - 1 other sources.
            dupe.Corroboration++;

            // Hosts that fail to parse come back empty and are not recorded, but they still raise
            // Corroboration, so the count can be larger than AlsoSeenOn.
            string host = HostOf(f.Url);
            if (host.Length > 0 && !dupe.AlsoSeenOn.Contains(host))
                dupe.AlsoSeenOn.Add(host);
        }

        return kept;
    }

    private static AgentToolResult Compose(List<ResearchFinding> findings, ResearchTier ceiling)
    {
        var vendor     = findings.Where(f => f.Tier == ResearchTier.Vendor).ToList();
        var repo       = findings.Where(f => f.Tier == ResearchTier.VendorAdjacent).ToList();
        // The comparison is <= rather than ==, so every tier at or below Community, and not only
        // Community itself, is shown under the unvetted community heading.
        var community  = findings.Where(f => f.Tier <= ResearchTier.Community).ToList();

        var sb = new StringBuilder();
        sb.AppendLine(
            $"**{findings.Count} result(s)** - {vendor.Count} Microsoft-documented, {repo.Count} from Microsoft repositories, {community.Count} community-reported.");
        sb.AppendLine();

        AppendSection(sb, "Microsoft-documented", vendor,
            "Vendor documentation. Treat as authoritative for how the product is supposed to behave.");

        AppendSection(sb, "From Microsoft's repositories", repo,
            "Issues and discussions in Microsoft-owned repos. Often where a known bug is acknowledged before it reaches the docs.");

        AppendSection(sb, "Community-reported", community,
            "Practitioner experience, not vendor guidance. Useful for symptoms and workarounds; verify before acting, and prefer it as a lead rather than an instruction.");

        if (community.Count > 0)
        {
            sb.AppendLine(
                "> **Commands from community sources are not vetted.** Anything below that changes configuration - Set-MpPreference, registry edits, policy changes - should be read, understood and tested before being run anywhere that matters.");
            sb.AppendLine();
        }

        // This is only shown when policy narrowed the sources past Community, since at Community
        // every source tier is already included.
        if (ceiling > ResearchTier.Community)
        {
            // Make it explicit that the picture could be wider, without this reading as an error.
            sb.AppendLine(
                $"_Source scope limited to {ceiling} and above by policy " +
                "(AiResearchTierCeiling)._");
            sb.AppendLine();
        }

        sb.AppendLine("Local measurements always win: where anything above disagrees with what was read from this machine, the machine is right.");

        // Only the first ten findings are cited, in collapse order. Anything that is not Vendor,
        // repository findings included, is labelled community-reported here.
        var citations = findings.Take(10).Select(f => new AgentCitation
        {
            Label  = Trim(f.Title, 60),
            Source = f.SourceName,
            Detail = f.Tier == ResearchTier.Vendor ? "Microsoft-documented" : "Community-reported",
            Url    = f.Url
        }).ToList();

        string headline = $"{vendor.Count} vendor, {repo.Count} MS repo, {community.Count} community";
        return AgentToolResult.Ok(sb.ToString(), headline, citations);
    }

    private static void AppendSection(StringBuilder sb, string heading, List<ResearchFinding> items, string preamble)
    {
        if (items.Count == 0) return;

        sb.AppendLine($"### {heading}");
        sb.AppendLine(preamble);
        sb.AppendLine();

        // At most six entries per section, with the most corroborated first.
        foreach (var f in items.OrderByDescending(x => x.Corroboration)
                               .ThenByDescending(x => x.PublishedUtc ?? DateTime.MinValue)
                               .Take(6))
        {
            var tags = new List<string> { f.SourceName, f.AgeDescription };
            if (f.Corroboration > 1)
                tags.Add($"also seen on {f.Corroboration - 1} other source(s)");

            sb.AppendLine($"- **{f.Title}**  _({string.Join(", ", tags)})_");

            if (!string.IsNullOrWhiteSpace(f.Snippet))
                sb.AppendLine($"  - {Trim(f.Snippet, 320)}");

            if (f.IsPotentiallyStale)
                sb.AppendLine("  - Older than three years. Defender changes fast, so check this still matches the current product before relying on it.");

            if (f.AlsoSeenOn.Count > 0)
                sb.AppendLine($"  - Corroborated on: {string.Join(", ", f.AlsoSeenOn.Take(4))}");

            sb.AppendLine($"  - {f.Url}");
        }

        sb.AppendLine();
    }

    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "this", "that", "with", "from", "have", "when", "what", "which", "your", "their", "there", "about",
        "would", "could", "should", "been", "were", "they", "then", "than", "into", "only", "microsoft", "windows", "defender", "using", "after", "before", "while", "because"
    };

    private static HashSet<string> Tokenise(string? s)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(s)) return set;

        foreach (string raw in s.Split(new[] { ' ', '\t', '\r', '\n', '.', ',', ';', ':', '(', ')', '[', ']', '"', '\'', '/', '\\', '-' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            // Words shorter than four characters are dropped together with the stop words, so very
            // short titles can tokenise to an empty set. Similarity then scores them 0, which
            // means they are never merged.
            if (raw.Length < 4 || Stop.Contains(raw)) continue;
            set.Add(raw.Trim());
        }
        return set;
    }

    private static double Similarity(HashSet<string> a, HashSet<string> b)
    {
        // Two empty sets would otherwise give 0/0. Returning 0 keeps findings without usable words
        // distinct from one another.
        if (a.Count == 0 || b.Count == 0) return 0;
        int shared = a.Count(b.Contains);
        int unionSize = a.Count + b.Count - shared;
        return unionSize == 0 ? 0 : shared / (double)unionSize;
    }

    private static string HostOf(string? url)
    {
        // A null, relative or malformed URL yields an empty host instead of an exception.
        try { return new Uri(url!).Host; } catch { return string.Empty; }
    }

    private static string Trim(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // The result can run up to max + 3 characters because of the appended ellipsis.
        return s.Length <= max ? s : s[..max].TrimEnd() + "...";
    }
}
