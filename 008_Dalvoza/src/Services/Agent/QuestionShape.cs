using System.Text.RegularExpressions;

namespace Dalvoza.Services.Agent;

/// <summary>
/// What a question looks like, read once so every tool asks it the same way: the phrases it
/// mentions, the rule GUIDs it quotes, its grammatical form, and whether it wants a verdict.
/// </summary>
public sealed class QuestionShape
{
    private static readonly Regex GuidPattern = new(
        @"\{?[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}\}?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Openers of a question answered with yes or no.</summary>
    private static readonly string[] YesNoOpeners =
    {
        "is", "isn't", "are", "aren't", "am", "was", "wasn't", "were", "do", "does", "doesn't", "did", "didn't",
        "can", "can't", "could", "should", "shouldn't", "will", "won't", "would", "has", "hasn't", "have",
        "haven't", "had", "may", "must",
    };

    /// <summary>Phrases that ask for the bottom line rather than the inventory.</summary>
    private static readonly string[] VerdictPhrases =
    {
        "verdict", "bottom line", "short answer", "in short", "overall", "am i ok", "are we ok", "am i safe",
        "yes or no",
    };

    private readonly string _text;

    private QuestionShape(string text, IReadOnlyList<string> guids, QuestionForm form)
    {
        _text = text;
        Guids = guids;
        Form = form;
    }

    /// <summary>Rule or policy GUIDs quoted in the question, without braces and lower-cased.</summary>
    public IReadOnlyList<string> Guids { get; }

    public QuestionForm Form { get; }

    /// <summary>
    /// True for a yes/no question and for one that asks for the bottom line: either way the answer
    /// leads with the verdict.
    /// </summary>
    public bool WantsVerdict => Form == QuestionForm.YesNo || Mentions(VerdictPhrases);

    public static QuestionShape Of(string? question)
    {
        // Lower-cased with typographic apostrophes folded, so "doesn’t" and "doesn't" read alike.
        string text = (question ?? string.Empty).Trim().ToLowerInvariant().Replace('’', '\'');
        var guids = GuidPattern.Matches(text)
            .Select(m => m.Value.Trim('{', '}'))
            .Distinct()
            .ToList();
        return new QuestionShape(text, guids, FormOf(text));
    }

    /// <summary>
    /// True when any phrase occurs as whole words: no letter or digit directly before or after it,
    /// so "on" does not fire inside "one" and "ci" not inside "policies".
    /// </summary>
    public bool Mentions(params string[] phrases)
    {
        foreach (var phrase in phrases)
        {
            if (string.IsNullOrWhiteSpace(phrase)) continue;
            string p = phrase.ToLowerInvariant();
            int start = 0;
            while ((start = _text.IndexOf(p, start, StringComparison.Ordinal)) >= 0)
            {
                int end = start + p.Length;
                bool before = start == 0 || !char.IsLetterOrDigit(_text[start - 1]);
                bool after = end >= _text.Length || !char.IsLetterOrDigit(_text[end]);
                if (before && after) return true;
                start++;
            }
        }
        return false;
    }

    private static QuestionForm FormOf(string text)
    {
        if (text.StartsWith("how many", StringComparison.Ordinal) || text.StartsWith("how much", StringComparison.Ordinal))
            return QuestionForm.HowMany;
        if (text.StartsWith("how do", StringComparison.Ordinal) || text.StartsWith("how to", StringComparison.Ordinal)
            || text.StartsWith("how can", StringComparison.Ordinal) || text.StartsWith("how should", StringComparison.Ordinal))
            return QuestionForm.HowTo;
        if (text.StartsWith("why", StringComparison.Ordinal)) return QuestionForm.Why;
        if (text.StartsWith("when", StringComparison.Ordinal) || text.StartsWith("since when", StringComparison.Ordinal)
            || text.StartsWith("how long ago", StringComparison.Ordinal))
            return QuestionForm.When;
        if (text.StartsWith("which", StringComparison.Ordinal)) return QuestionForm.Which;

        string first = text.Split(' ', 2)[0].TrimEnd(',', '?', '.');
        return YesNoOpeners.Contains(first) ? QuestionForm.YesNo : QuestionForm.Open;
    }
}
