using System.Text.RegularExpressions;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Reads a dispatch question for the period it asks about — "since yesterday", "last week",
/// "180 days", "8 weeks" — and turns it into a <see cref="AskedWindow"/>.
///
/// This exists because the findings reader would otherwise judge the whole estate. It saw a
/// large spike from the end of March and treated it as one event, when five weeks of
/// dispatches had been asking about "since yesterday" the entire time. The reasoning was
/// sound; the window it reasoned about was not the one anyone asked about.
///
/// A quantified period like "13 days" or "8 weeks" is a window of its own, not a synonym for
/// the last 30 days — those are the quantities the user actually typed, so they are exactly
/// the windows worth proving a claim against. The named periods remain for the wording people
/// use without a number.
///
/// Deliberately simple. An LLM could extract the period, but this catches the common cases and
/// does so in microseconds, every time, for free — and a wrong guess here would only make the
/// reader ask a slightly different question, never change what is reported.
/// </summary>
public static class AskedWindowParser
{
    /// <summary>
    /// A number — digits or a small number word — and a unit of time, in that order. A unit on
    /// its own implies one: "this week", "last month".
    /// </summary>
    private static readonly Regex Quantified = new(
        @"\b(?:last|past|previous|prior|within|over|in|during|for|the)?\s*" +
        @"(?<n>\d{1,4}|a|an|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|" +
        @"twenty|thirty|sixty|ninety|couple\s+of|few)?\s*" +
        @"(?<u>hours?|hrs?|days?|weeks?|fortnights?|months?|years?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Checked first, so "the day before yesterday" asks about two days and not one.
    /// </summary>
    private static readonly (string Phrase, TimeSpan Window, string Description)[] Named =
    {
        ("day before yesterday", TimeSpan.FromDays(2),   "the last 2 days"),
        ("since yesterday",      TimeSpan.FromDays(1),   "the last day"),
        ("yesterday",            TimeSpan.FromDays(2),   "yesterday and today"),
        ("overnight",            TimeSpan.FromHours(16), "overnight"),
        ("today",                TimeSpan.FromDays(1),   "today"),
        ("this morning",         TimeSpan.FromDays(1),   "today"),
        ("last night",           TimeSpan.FromHours(16), "last night"),
        ("this week",            TimeSpan.FromDays(7),   "this week"),
        ("last week",            TimeSpan.FromDays(7),   "the last week"),
        ("past week",            TimeSpan.FromDays(7),   "the last week"),
        ("this month",           TimeSpan.FromDays(30),  "the last 30 days"),
        ("last month",           TimeSpan.FromDays(30),  "the last 30 days"),
        ("past month",           TimeSpan.FromDays(30),  "the last 30 days"),
        ("this quarter",         TimeSpan.FromDays(90),  "the last 90 days"),
        ("last quarter",         TimeSpan.FromDays(90),  "the last 90 days"),
        ("this year",            TimeSpan.FromDays(365), "the last year"),
        ("last year",            TimeSpan.FromDays(365), "the last year"),
    };

    /// <summary>
    /// Keys must match the number-word alternatives in the regex exactly, including "couple of"
    /// with one space.
    /// </summary>
    private static readonly Dictionary<string, int> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = 1,      ["an"] = 1,    ["one"] = 1,    ["two"] = 2,    ["three"] = 3,
        ["four"] = 4,   ["five"] = 5,  ["six"] = 6,    ["seven"] = 7,  ["eight"] = 8,
        ["nine"] = 9,   ["ten"] = 10,  ["eleven"] = 11, ["twelve"] = 12, ["twenty"] = 20,
        ["thirty"] = 30, ["sixty"] = 60, ["ninety"] = 90, ["couple of"] = 2, ["few"] = 3,
    };

    /// <returns>
    /// The window the question asks about, or <c>null</c> when it names no period at all —
    /// "why is the update status red", for instance — in which case no claim is judged and
    /// the readers behave exactly as they did before this existed.
    /// </returns>
    public static AskedWindow? Parse(string? question)
    {
        // Blank or null input names no period, so no window is judged.
        if (string.IsNullOrWhiteSpace(question)) return null;
        // Named phrases are lowercase and compared ordinally, so the question is lowercased first.
        var q = question.ToLowerInvariant();

        // "day before yesterday" holds a bare "day" that would read as one day, so it is checked
        // before anything else.
        if (q.Contains(Named[0].Phrase, StringComparison.Ordinal))
            return new AskedWindow(Named[0].Window, Named[0].Description);

        // Quantified matches run next, so a phrase with a unit word, such as "last week" or "this
        // month", gets its window and label from ParseQuantified, not from the Named table.
        var quantified = ParseQuantified(q);
        if (quantified is not null) return quantified;

        // The first phrase in table order wins, so "since yesterday" must stay ahead of
        // "yesterday" to give one day rather than two.
        foreach (var (phrase, window, description) in Named)
            if (q.Contains(phrase, StringComparison.Ordinal))
                return new AskedWindow(window, description);

        return null;
    }

    private static AskedWindow? ParseQuantified(string q)
    {
        // Matches are tried left to right, and the first usable one wins. A skipped match falls
        // through to the next, so "the days when 3 hours passed" yields 3 hours.
        foreach (Match m in Quantified.Matches(q))
        {
            var unit = m.Groups["u"].Value.ToLowerInvariant();
            // Runs of whitespace inside "couple   of" are collapsed to one space so the Words
            // lookup finds the key.
            var num = Regex.Replace(m.Groups["n"].Value.Trim(), @"\s+", " ");

            int n;
            if (num.Length == 0)
            {
                // A bare plural unit — "the days when the update status is red" — names a
                // kind of day, not an amount of it, so it implies nothing.
                if (unit.EndsWith("s", StringComparison.Ordinal)) continue;
                // A singular unit with no number counts as one, so "this week" gives 7 days and
                // "the last week".
                n = 1;
            }
            else if (!int.TryParse(num, System.Globalization.CultureInfo.InvariantCulture, out n) &&
                     !Words.TryGetValue(num, out n))
            {
                continue;
            }

            // "0 days" names no window, so the next match is tried instead.
            if (n <= 0) continue;

            var (window, unitWord) = unit switch
            {
                _ when unit.StartsWith("hour", StringComparison.Ordinal) ||
                       unit.StartsWith("hr", StringComparison.Ordinal)
                    => (TimeSpan.FromHours(n), "hour"),
                _ when unit.StartsWith("day", StringComparison.Ordinal)
                    => (TimeSpan.FromDays(n), "day"),
                _ when unit.StartsWith("week", StringComparison.Ordinal)
                    => (TimeSpan.FromDays(n * 7), "week"),
                _ when unit.StartsWith("fortnight", StringComparison.Ordinal)
                    => (TimeSpan.FromDays(n * 14), "fortnight"),
                _ when unit.StartsWith("month", StringComparison.Ordinal)
                    => (TimeSpan.FromDays(n * 30), "month"),
                _ => (TimeSpan.FromDays(n * 365), "year"),
            };

            // A decade is the longest window worth asking about.
            if (window > TimeSpan.FromDays(3650)) window = TimeSpan.FromDays(3650);

            // One unit keeps the singular, as in "the last week". Otherwise the count is shown, so
            // "8 weeks" becomes 56 days labelled "the last 8 weeks".
            var unitPlural = n == 1 ? unitWord : unitWord + "s";
            var description = n == 1 ? $"the last {unitWord}" : $"the last {n} {unitPlural}";

            return new AskedWindow(window, description);
        }

        return null;
    }
}
