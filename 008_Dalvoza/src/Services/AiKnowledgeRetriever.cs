using System.Text;
using System.Text.RegularExpressions;
using Dalvoza.Services;

namespace Dalvoza.AI.Core;

/// <summary>
/// Retrieval over the built-in knowledge base for grounding the AI: the entries that best match a
/// question or a block of context, and the same entries written as a system-prompt block.
/// </summary>
public sealed class AiKnowledgeRetriever
{
    /// <summary>How many entries a grounding block carries; each adds up to about 600 characters.</summary>
    private const int GroundingEntries = 4;

    /// <summary>Context is cut to this many distinct terms, so a whole snapshot JSON does not become the query.</summary>
    private const int MaxQueryTerms = 24;

    private static readonly Regex Word = new(@"[a-z][a-z0-9\-]{2,}", RegexOptions.CultureInvariant);

    /// <summary>Words that occur in almost any question or snapshot and say nothing about the topic.</summary>
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "can", "was", "has", "how", "its", "who", "did",
        "this", "that", "with", "have", "from", "they", "what", "when", "does", "doing", "about", "would",
        "there", "their", "which", "been", "were", "some", "could", "should", "tell", "show", "give", "need",
        "want", "help", "please", "mean", "means", "explain", "why", "machine", "computer", "device", "true",
        "false", "null", "none", "unknown", "yes", "value", "name", "state", "status", "enabled", "disabled",
    };

    private readonly MdeKnowledgeBase _kb;

    public AiKnowledgeRetriever() : this(new MdeKnowledgeBase()) { }

    public AiKnowledgeRetriever(MdeKnowledgeBase kb)
    {
        _kb = kb;
    }

    /// <summary>
    /// The best <paramref name="max"/> knowledge base entries for the text, best first. The
    /// text's filler words are dropped before scoring so they cannot out-vote the topic.
    /// </summary>
    public IReadOnlyList<KnowledgeBaseArticle> Retrieve(string? query, int max)
    {
        if (string.IsNullOrWhiteSpace(query) || max <= 0) return Array.Empty<KnowledgeBaseArticle>();

        var terms = Word.Matches(query.ToLowerInvariant())
            .Select(m => m.Value.Trim('-'))
            .Where(t => t.Length >= 3 && !Noise.Contains(t))
            .Distinct()
            .Take(MaxQueryTerms)
            .ToList();
        // A GUID (an ASR rule ID pasted from an event) is kept whole, since the search matches it
        // as one term.
        terms.AddRange(Regex.Matches(query, @"[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")
            .Select(m => m.Value.ToLowerInvariant()));
        if (terms.Count == 0) return Array.Empty<KnowledgeBaseArticle>();

        return _kb.Search(string.Join(' ', terms)).Take(max).ToList();
    }

    /// <summary>
    /// A system-prompt block of the entries matching the context, with their sources, or "" when
    /// nothing matched.
    /// </summary>
    public string BuildGroundingBlock(string? context)
    {
        var hits = Retrieve(context, GroundingEntries);
        if (hits.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("REFERENCE_KNOWLEDGE (Dalvoza knowledge base; cite the source URL when you rely on an entry):");
        foreach (var hit in hits)
        {
            sb.AppendLine();
            sb.AppendLine(string.IsNullOrWhiteSpace(hit.Category) ? $"### {hit.Title}" : $"### {hit.Title} ({hit.Category})");
            if (!string.IsNullOrWhiteSpace(hit.Summary)) sb.AppendLine(hit.Summary.Trim());
            var body = (hit.Content ?? string.Empty).Trim();
            if (body.Length > 0)
                sb.AppendLine(body.Length > 600 ? body[..600].TrimEnd() + "…" : body);
            if (!string.IsNullOrWhiteSpace(hit.Url)) sb.AppendLine("Source: " + hit.Url);
        }
        return sb.ToString().TrimEnd();
    }
}
