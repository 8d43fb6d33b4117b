using System.Text.RegularExpressions;

namespace Dalvoza.Services.Agent.Tools;

public sealed partial class KnowledgeSearchTool
{
    /// <summary>Question words and fillers that say nothing about what is being asked.</summary>
    private static readonly HashSet<string> QuestionWords = new(StringComparer.Ordinal)
    {
        "what", "whats", "what's", "does", "mean", "means", "meaning", "explain", "how", "why", "when", "which",
        "where", "who", "the", "and", "for", "are", "is", "this", "that", "with", "should", "would", "could", "can",
        "difference", "between", "about", "tell", "me", "please", "documentation", "guidance", "recommend",
        "best", "practice", "do", "did", "you", "your", "my", "our", "there", "their", "have", "has", "been",
    };

    /// <summary>
    /// The words of a question that name its subject: three letters or more and not question
    /// wording. "What does tamper protection mean?" gives "tamper", "protection".
    /// </summary>
    private static IReadOnlyList<string> DistinctiveTerms(string? question) =>
        Regex.Matches((question ?? string.Empty).ToLowerInvariant(), @"[a-z0-9][a-z0-9'\-]{2,}")
            .Select(m => m.Value)
            .Where(w => !QuestionWords.Contains(w))
            .Distinct()
            .ToList();
}
