using System.Text;
using Dalvoza.AI.Core;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Searches the MDE knowledge base the desktop ships with.
/// That corpus is the agent's primary citation source and the thing a generic LLM does not have.
/// </summary>
public sealed partial class KnowledgeSearchTool : IAgentTool
{
    private readonly MdeKnowledgeBase _kb;
    private readonly AiKnowledgeRetriever _retriever;

    public KnowledgeSearchTool(MdeKnowledgeBase kb)
    {
        _kb = kb;
        _retriever = new AiKnowledgeRetriever(kb);
    }

    public string Name => "search_knowledge_base";

    public string Description =>
        "Searches the built-in Microsoft Defender / MDE knowledge base: components, ASR rules, " +
        "troubleshooting scenarios, guidance articles, KQL hunting queries, WDAC policy options and Windows event IDs.";

    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        // "what does X mean" / "explain" is answered from the knowledge base, so it routes
        // here. This tool is local-only, so a general question never trips a network gate.
        "what is", "what's", "how do", "how to", "explain", "why", "mean", "means", "documentation",
        "guidance", "recommend", "best practice", "event", "kql", "hunt", "difference between", "should i",
    };

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        var query = request.GetArgument("query") ?? request.Question;
        // Five hits at most; each one adds up to about 900 characters of body, so this count
        // bounds the prompt size.
        var hits = _retriever.Retrieve(query, 5);
        // An empty result is reported as Unavailable rather than Ok, so the caller sees no
        // citations and no top summary.
        if (hits.Count == 0)
            return Task.FromResult(AgentToolResult.Unavailable(
                "Nothing in the built-in knowledge base matched that question."));

        var md = new StringBuilder();
        var cites = new List<AgentCitation>();
        foreach (var hit in hits)
        {
            md.AppendLine($"**{hit.Title}**");
            if (!string.IsNullOrWhiteSpace(hit.Category)) md.AppendLine($"_{hit.Category}_");
            md.AppendLine();

            // The summary is the document's own opening — usually the definition. Showing
            // it first is what lets a small model answer "what does X mean" straight away.
            if (!string.IsNullOrWhiteSpace(hit.Summary))
            {
                md.AppendLine(hit.Summary!.Trim());
                md.AppendLine();
            }

            var body = (hit.Content ?? string.Empty).Trim();
            // The body is skipped when it equals the trimmed summary, so a short entry is not
            // printed twice.
            if (body.Length > 0 && !string.Equals(body, hit.Summary?.Trim(), StringComparison.Ordinal))
            {
                // Enough to answer with, without shipping a whole article into the prompt.
                md.AppendLine(body.Length > 900 ? body[..900].TrimEnd() + "…" : body);
                md.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(hit.Url))
            {
                md.AppendLine(hit.Url);
                md.AppendLine();
            }

            // One citation per hit, in retrieval order; Url stays null rather than blank so
            // consumers can test for a link.
            cites.Add(new AgentCitation
            {
                Label  = hit.Title,
                Source = string.IsNullOrWhiteSpace(hit.Category) ? "Dalvoza knowledge base" : $"Dalvoza knowledge base · {hit.Category}",
                Detail = hit.Summary,
                Url    = string.IsNullOrWhiteSpace(hit.Url) ? null : hit.Url,
            });
        }

        // Hand the model a definition, not just a directory: the first prose line of the top
        // hit, preferably one that mentions the question's distinctive terms.
        var top = hits[0];
        var terms = DistinctiveTerms(query);
        // The order matters: a term-matching line in the summary, then in the content, then any
        // prose line from either. A definition that mentions the question wins over the document's
        // first sentence.
        var lead = FirstProse(top.Summary, terms) ?? FirstProse(top.Content, terms)
                   ?? FirstProse(top.Summary, null) ?? FirstProse(top.Content, null);
        // FirstProse never returns blank text, so this check only turns a missing lead into null.
        var definition = string.IsNullOrWhiteSpace(lead) ? null : lead;

        return Task.FromResult(AgentToolResult.Ok(
            md.ToString().TrimEnd(),
            $"{hits.Count} knowledge entries",
            cites,
            answer: definition));
    }

    /// <summary>
    /// First sentence-looking line of a document: prose, long enough to be a definition, and
    /// not a bullet, table row, heading, code fence or bare link. When <paramref name="mustMention"/>
    /// is given, the line must also contain one of those terms.
    /// </summary>
    private static string? FirstProse(string? text, IReadOnlyList<string>? mustMention)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // An empty term list gives null here and lets the caller fall through to the null-terms
        // pass; null terms accept any prose line.
        if (mustMention is { Count: 0 }) return null;   // no distinctive terms to match: nothing qualifies as "about" the topic

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Under 40 characters is treated as a label or fragment, not a definition.
            if (line.Length < 40) continue;
            if (line.StartsWith('#') || line.StartsWith('-') || line.StartsWith('*') ||
                line.StartsWith('|') || line.StartsWith('`') || line.StartsWith('_') ||
                line.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;

            // Only a line *about* the thing being asked, when terms were supplied.
            if (mustMention is null || mustMention.Any(t => line.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return line.Length <= 400 ? line : line[..400].TrimEnd() + "…";
        }
        return null;
    }
}
