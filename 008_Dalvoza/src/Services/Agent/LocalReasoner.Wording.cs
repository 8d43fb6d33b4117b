/*
 * Turns tool results into reply wording without a model. Correction and Polarity check a
 * question's assumed on or off state against the tool answer and prefix a correction when they
 * disagree. BoldLine, LeadSentence, Condense and Join shape the reply text. BuildFollowUps gathers
 * follow-up chips, ranks them by word overlap with the question and trims them to four. Most
 * helpers are static and share the keyword tables at the end, and ConcernsNamedIn also reads the
 * instance's snapshot and report factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// AGT-026 — deterministic reasoning, for running with no model at all.
///
/// <para>It restates what the tools found — it adds no facts and draws no conclusions
/// beyond them.</para>
/// </summary>
public sealed partial class LocalReasoner : IAgentReasoner
{
    // ------------------------------------------------------------------
    // Question correction
    //
    // A question that assumes a state ("why is X disabled?", "you said X is on") is
    // checked against the answer the tools produced. When the answer reports the
    // opposite, the reply says so before restating it.
    // ------------------------------------------------------------------
    private static string Correction(string question, string answer)
    {
        // Normalise lowercases the question and drops apostrophes, so "Why isn't it on?" becomes
        // "why isnt it on?" and matches the "why isnt" trigger below.
        var ask = Normalise(question);

        // Only questions that carry an assumption are checked. Any other question returns empty,
        // and an empty string means DirectAnswer adds no prefix.
        if (!ask.Contains("why is") && !ask.Contains("why are") && !ask.Contains("why does")
            && !ask.Contains("why did") && !ask.Contains("why isnt") && !ask.Contains("why arent")
            && !ask.Contains("you said") && !ask.Contains("you told me")
            && !ask.Contains("i was told") && !ask.Contains("colleague says")
            && !ask.Contains("colleague said") && !ask.Contains("someone said")
            && !ask.Contains("we were told") && !ask.Contains("given that")
            && !ask.Contains("since it is") && !ask.Contains("now that")) return string.Empty;

        // A null polarity means the question names no on or off state, so there is nothing to
        // contradict.
        var asked = Polarity(ask);
        if (asked == null) return string.Empty;

        var found = Polarity(Normalise(answer));

        // No correction is made when the answer states no state or agrees with the question.
        if (found == null || found == asked) return string.Empty;

        // Reached when the question assumed on and the answer says off. For example, "you said the
        // firewall is on" against "The firewall is disabled" gives true against false. This
        // wording is used even when the question quotes the assistant.
        if (found == false) return "That is not what this machine reports.";

        // Reached only when the question assumed off and the answer says on. The wording depends
        // on whether the claim was put in the assistant's mouth.
        return !ask.Contains("you said") && !ask.Contains("you told me")
            ? "It is not - the opposite is true."
            : "I did not say that, and it is not what this machine reports.";
    }

    /// <summary>
    /// Returns false if any negative phrase appears, true if only positive phrases appear, and null
    /// if neither. Negatives are checked first because " not enabled" and " not running" also
    /// contain the positive " enabled" and " running".
    /// </summary>
    private static bool? Polarity(string s)
    {
        var negative = new[]
        {
            " disabled", " is off", " was off", " turned off", " switched off", " not enabled", " not running",
            " not on", " not enforcing", " not working", " not protected", " inactive", " stopped", " missing",
            " never enabled",
        };
        var positive = new[]
        {
            " enabled", " is on", " was on", " turned on", " switched on", " enforcing", " running", " active",
            " protected", " in effect", " working",
        };

        // The padding lets a phrase at the very start of the text match its leading space. For
        // example, "disabled by policy" still contains " disabled".
        var padded = " " + s + " ";
        var saysOff = negative.Any(t => padded.Contains(t, StringComparison.Ordinal));
        var saysOn = positive.Any(t => padded.Contains(t, StringComparison.Ordinal));

        if (saysOff) return false;
        if (!saysOn) return null;
        return true;
    }

    /// <summary>
    /// Removes one leading "Yes"/"No" verdict, ignoring case, so a corrected reply does not say "It
    /// is not" and then "Yes".
    /// </summary>
    private static string StripLeadingVerdict(string text)
    {
        foreach (var verdict in new[] { "Yes - ", "Yes, ", "No - ", "No, ", "Yes. ", "No. " })
        {
            if (text.StartsWith(verdict, StringComparison.OrdinalIgnoreCase))
                return Capitalise(text.Substring(verdict.Length));
        }

        return text;
    }

    /// <summary>
    /// Existing ** markers are removed so they cannot unbalance the new bold span. The first
    /// sentence is bolded and set off by a blank line from the rest. If no sentence break
    /// qualifies, the whole line is bolded.
    /// </summary>
    private static string BoldLine(string text)
    {
        var line = Capitalise(text.Replace("**", string.Empty).Trim());
        var end = FirstSentenceEnd(line);

        if (end > 0)
            return "**" + line.Substring(0, end).TrimEnd() + "**" + Environment.NewLine + Environment.NewLine
                   + line.Substring(end).TrimStart() + Environment.NewLine;

        return "**" + line + "**" + Environment.NewLine;
    }

    /// <summary>
    /// A break is '.', '!' or '?' followed by a space and then an uppercase letter or a digit. The
    /// loop stops two characters early so text[i + 2] stays in range.
    /// </summary>
    private static int FirstSentenceEnd(string text)
    {
        for (var i = 1; i < text.Length - 2; i++)
        {
            var ch = text[i];
            var isStop = ch == '.' || ch == '!' || ch == '?';
            if (!isStop || text[i + 1] != ' ') continue;
            if (!char.IsUpper(text[i + 2]) && !char.IsDigit(text[i + 2])) continue;

            // A decimal point between two digits does not end a sentence.
            if (char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 2])) continue;

            // Only the first break is considered. If fewer than 40 characters follow it, -1 is
            // returned rather than searching further. For example, in "Firewall is on. All three
            // profiles enforce." the break is at index 14 and only 28 characters follow, so the
            // whole line is bolded.
            return text.Length - (i + 1) >= 40 ? i + 1 : -1;
        }

        return -1;
    }

    /// <summary>
    /// Uses the first call, in list order, that succeeded with a non-blank answer. When the
    /// question's assumption is contradicted, the correction leads and the answer's own Yes/No
    /// verdict is stripped. Returns empty if no call qualifies.
    /// </summary>
    private static string DirectAnswer(AgentContext ctx, System.Collections.Generic.List<AgentToolCall> calls)
    {
        foreach (var call in calls)
        {
            if (string.IsNullOrWhiteSpace(call.Answer) || !call.Succeeded) continue;
            var answer = call.Answer.Trim();
            var correction = Correction(ctx.Question, answer);
            return correction.Length > 0 ? correction + " " + StripLeadingVerdict(answer) : answer;
        }

        return string.Empty;
    }

    /// <summary>
    /// calls are the tool calls with results to report, and clean are calls that are only listed as
    /// checked. A call is flagged when IndicatesProblem finds a marker in its summary. Tool names
    /// pass through Friendly and are de-duplicated before being joined.
    /// </summary>
    private static string LeadSentence(AgentContext ctx, System.Collections.Generic.List<AgentToolCall> calls,
        System.Collections.Generic.List<AgentToolCall> clean)
    {
        if (calls.Count == 0 && clean.Count == 0) return string.Empty;

        var machine = string.IsNullOrWhiteSpace(ctx.TargetMachine) ? "this machine" : ctx.TargetMachine;

        var flagged = calls.Where(c => IndicatesProblem(c.Summary))
            .Select(c => Friendly(c.ToolName)).Distinct().ToList();
        var inspected = calls.Concat(clean)
            .Select(c => Friendly(c.ToolName)).Distinct().ToList();

        if (flagged.Count > 0)
        {
            var others = inspected.Except(flagged).ToList();
            var lead = $"There is something to look at in {Join(flagged)} on {machine}.";
            return others.Count > 0 ? lead + " I also checked " + Join(others) + "." : lead;
        }

        // Only clean calls exist here, so there is nothing to restate.
        if (calls.Count == 0) return "Nothing to report on " + machine + ".";

        var found = calls.Select(c => Friendly(c.ToolName)).Distinct().ToList();
        return $"Here is what I found in {Join(found)} on {machine}.";
    }

    /// <summary>
    /// Joins with commas and a final "and" without a serial comma: ["ASR", "firewall", "threats"]
    /// gives "ASR, firewall and threats".
    /// </summary>
    private static string Join(System.Collections.Generic.List<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };

    /// <summary>
    /// Markers are plain case-insensitive substrings, so they also match inside longer words. For
    /// example, "off" matches "offline".
    /// </summary>
    private static bool IndicatesProblem(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary)) return false;

        foreach (var marker in new[]
                 {
                     "critical", "high", "active", "gap", "disabled", "off", "failed", "exploit", "unpatched",
                     "not compliant", "degraded", "risky",
                 })
        {
            if (summary.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private static bool LooksUnavailable(string result)
    {
        if (string.IsNullOrWhiteSpace(result)) return true;

        // A result of 300 characters or fewer is searched whole. A longer one is searched only in
        // its first two non-blank trimmed lines, so a marker phrase deep inside a long report does
        // not mark it unavailable.
        var opening = result.Length <= 300
            ? result
            : string.Join('\n', result.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(2));

        return UnavailableMarkers.Any(m => opening.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With condense false, or text no longer than max, only the trimmed text is returned.
    /// Otherwise the text is cut at a line break and a note gives the count of hidden non-blank
    /// lines.
    /// </summary>
    private static string Condense(string text, int max, bool condense = true)
    {
        text = text.Trim();
        if (!condense || text.Length <= max) return text;

        // Math.Min keeps the start index inside the string, and LastIndexOf searches backwards
        // from it for the last newline at or before max.
        var cut = text.LastIndexOf('\n', Math.Min(max, text.Length - 1));
        // If that newline falls before half of max, or there is none (-1), the text is cut
        // mid-line at max. For example, with max 400 and the last newline at 150, the cut is at
        // 400.
        if (cut < max / 2) cut = max;

        // When the cut is on a newline, the remainder starts with '\n', and the empty piece before
        // it is not counted.
        var hidden = text.Substring(cut).Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
        var kept = text.Substring(0, cut).TrimEnd().Split('\n').ToList();

        // A table cut just below its header would show a header with no rows.
        if (kept.Count > 0 && IsTableSeparator(kept[kept.Count - 1]))
        {
            kept.RemoveAt(kept.Count - 1);
            hidden++;
            // The header row above a dropped separator goes too, and both count as hidden lines.
            if (kept.Count > 0 && kept[kept.Count - 1].TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                kept.RemoveAt(kept.Count - 1);
                hidden++;
            }
        }

        var shown = string.Join("\n", kept).TrimEnd();
        var noun = hidden == 1 ? "line" : "lines";
        // The note is markdown italics, and the noun is singular only for exactly one hidden line.
        return shown + $"\n\n_{hidden} more {noun} hidden - use Expand to see the full response._";
    }

    /// <summary>
    /// Matches rows such as "|---|:--:|": they start with a pipe, contain a dash, and hold nothing
    /// but pipes, dashes, colons and spaces.
    /// </summary>
    private static bool IsTableSeparator(string line)
    {
        var trimmed = line.Trim();
        return trimmed.StartsWith("|", StringComparison.Ordinal) && trimmed.Contains('-')
               && trimmed.Trim('|', '-', ':', ' ').Length == 0;
    }

    /// <summary>
    /// The questions worth asking after this one - the recommendation, rendered as chips rather than prose.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> BuildFollowUps(AgentContext ctx,
        System.Collections.Generic.List<AgentToolCall> calls, string answer, System.Collections.Generic.List<string> answered)
    {
        // Chips are added in priority order: the triage snapshot, up to two concerns, the
        // prioritisation prompt, per-tool prompts, then defaults. The final Take(4) therefore
        // keeps the earliest ones.
        var suggestions = new System.Collections.Generic.List<string>();
        answer ??= string.Empty;

        // The ?. chain lets a null context or plan skip this chip instead of throwing.
        if (ctx?.Plan?.Intent == "triage" && AnswersWithVerdictOnly(ctx))
            suggestions.Add(string.IsNullOrWhiteSpace(ctx.TargetMachine)
                ? "Give me a snapshot of this machine's settings and concerns."
                : "Give me a snapshot of " + ctx.TargetMachine + "'s settings and concerns.");

        var concerns = ConcernsNamedIn(ctx, calls, answer, answered);
        concerns = ByRelevance(concerns, ctx?.Question ?? string.Empty);

        foreach (var concern in concerns.Take(2)) suggestions.Add(concern.Chip);

        // The prioritisation chip needs at least two concerns, and it is skipped when
        // AsksForPrioritisation matches the question.
        if (concerns.Count >= 2 && !AsksForPrioritisation(ctx?.Question ?? string.Empty))
            suggestions.Add("Out of these concerns, which should I focus on first?");

        // Tool names are matched exactly. A prompt is offered only when that tool ran and its
        // first call's summary does not read as an empty result.
        var nextCandidates = new (string Tool, string Suggestion)[]
        {
            ("get_asr_rules", "Which ASR rules should be in Block mode?"),
            ("get_exclusions", "Which of these exclusions are risky?"),
            ("get_threats", "Were all detected threats remediated?"),
            ("get_av_coexistence", "Why is Defender in this running mode?"),
            ("get_app_control", "Which App Control policies are unsigned?"),
            ("get_compliance", "Which STIG controls are failing?"),
            ("get_firewall", "Are any firewall profiles disabled?"),
        };
        foreach (var candidate in nextCandidates)
        {
            var call = calls.FirstOrDefault(c => c.ToolName == candidate.Tool);
            if (call != null && FoundSomething(call)) suggestions.Add(candidate.Suggestion);
        }

        // Defaults are ranked against the answer text rather than the question. All three are
        // appended, and any excess is trimmed by Take(4).
        if (suggestions.Count < 2)
            suggestions.AddRange(ByRelevance(DefaultFollowUps().Select(d => new Concern(d, d)).ToList(), answer)
                .Select(c => c.Chip));

        // Both sides are normalised, so a chip that differs from the question only in case,
        // hyphens or apostrophes is removed.
        string asked = Normalise(ctx?.Question ?? string.Empty);

        return suggestions
            .Where(s => !string.Equals(Normalise(s), asked, StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();
    }

    private static System.Collections.Generic.List<Concern> ByRelevance(System.Collections.Generic.List<Concern> chips,
        string question)
    {
        // Keeps question words longer than two characters that are not in CommonWords. For "Which
        // exclusions are risky?" that is {"exclusions", "are", "risky"}.
        var askedWords = Normalise(question).Split(new[] { ' ', '?', '.', ',', '!', '-', ':' },
                StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !CommonWords.Contains(w)).ToHashSet(StringComparer.Ordinal);

        // With no usable words, the chips keep their incoming order.
        if (askedWords.Count == 0) return chips;

        int Score(Concern c)
        {
            var haystack = c.Subject
                .Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            // The score is the number of Subject words, split on spaces and hyphens, found in the
            // question set. The comparison is ordinal against the lowercased question words.
            // "exclusions risky" scores 2 in the example above.
            return haystack.Count(w => w.Length > 2 && askedWords.Contains(w));
        }

        // OrderByDescending is stable, so chips with equal scores keep their original order.
        return chips.OrderByDescending(Score).ToList();
    }

    private System.Collections.Generic.List<Concern> ConcernsNamedIn(AgentContext ctx,
        System.Collections.Generic.List<AgentToolCall> calls, string answer, System.Collections.Generic.List<string> answered)
    {
        bool AlreadyAnswered(string title) => answered.Any(h =>
            h.Contains(title, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(h, title, StringComparison.OrdinalIgnoreCase));

        var chips = new System.Collections.Generic.List<Concern>();
        // An empty answer can name no insight.
        if (answer.Length == 0) return chips;

        try
        {
            // A null factory passes null to CrossSourceInsights.Build rather than skipping the
            // call.
            foreach (var insight in CrossSourceInsights.Build(SnapshotFactory?.Invoke(), LocalReportFactory?.Invoke(), calls))
            {
                if (insight.Title.Length == 0 || AlreadyAnswered(insight.Title)) continue;
                if (answer.Contains(insight.Title, StringComparison.OrdinalIgnoreCase))
                    chips.Add(new Concern($"How do I fix this - {Decapitalise(FitsOnAButton(insight.Title))}?",
                        $"{insight.Title} {insight.Theme}"));
            }
        }
        catch { }

        try
        {
            var report = LocalReportFactory?.Invoke();
            var named = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Informational insights are skipped, and the rest are taken in InsightSeverity order.
            // Within each category, only the first title found in the answer gets a chip, enforced
            // by the named set.
            foreach (var i in (report?.Insights ?? new System.Collections.Generic.List<LocalInsight>())
                     .Where(p => p.Severity != InsightSeverity.Informational).OrderBy(p => p.Severity))
            {
                if (i.Category.Length == 0 || AlreadyAnswered(i.Title)) continue;
                if (answer.Contains(i.Title, StringComparison.OrdinalIgnoreCase) && named.Add(i.Category))
                    chips.Add(new Concern($"How do I fix this - {Decapitalise(FitsOnAButton(i.Title))}?",
                        $"{i.Title} {i.Category} {string.Join(" ", CategoryAliases(i.Category))}"));
            }
        }
        catch { }

        return chips;
    }

    /// <summary>
    /// Titles over 72 characters are cut before the first ", and " if it occurs after position 20.
    /// Otherwise the title is returned unchanged, however long.
    /// </summary>
    private static string FitsOnAButton(string title)
    {
        if (title.Length <= 72) return title;

        var cut = title.IndexOf(", and ", StringComparison.OrdinalIgnoreCase);
        if (cut > 20) return title[..cut];

        return title;
    }

    private static bool FoundSomething(AgentToolCall call)
    {
        var summary = (call.Summary ?? string.Empty).Trim();

        // A call with no summary is assumed to have found something.
        if (summary.Length == 0) return true;

        var ask = summary.ToLowerInvariant();
        // The summary is lowercased first, so "No threats found", "None", "0 rules" or "...not
        // collected" all count as nothing found.
        return !ask.StartsWith("no ", StringComparison.Ordinal)
               && !ask.StartsWith("none", StringComparison.Ordinal)
               && !ask.StartsWith("0 ", StringComparison.Ordinal)
               && !ask.Contains("nothing", StringComparison.Ordinal)
               && !ask.Contains("not collected", StringComparison.Ordinal);
    }

    private static System.Collections.Generic.IReadOnlyList<string> DefaultFollowUps() => new[]
    {
        "Is this machine protected right now?",
        "Show me my ASR rule coverage",
        "Are there any risky exclusions?",
    };

    /// <summary>
    /// Both the ASCII hyphen and U+2011 become spaces, and straight and curly apostrophes are
    /// removed. "real-time" becomes "real time" and "isn't" becomes "isnt", which the keyword
    /// tables depend on.
    /// </summary>
    private static string Normalise(string? s)
        => (s ?? string.Empty).ToLowerInvariant()
            .Replace('-', ' ')
            .Replace('‑', ' ')
            .Replace("'", string.Empty)
            .Replace("’", string.Empty)
            .Trim();

    public LocalReasoner() { }

    private static readonly string[] AssessmentSubjects =
    {
        "protected", "secure", "safe", "posture", "healthy", "health", "compliant", "at risk", "risky", "exposed",
        "vulnerable", "ok", "okay", "good", "fine",
    };

    private static readonly string[] AssessmentScopes =
    {
        "machine", "device", "endpoint", "workstation", "box", "computer", "system", "this", "here", "overall",
        "everything", "anything", "i", "im", "i'm", "my", "we", "our", "us",
    };

    private static readonly string[] TriagePhrases =
    {
        "what's wrong", "whats wrong", "what is wrong", "any problems", "any issues", "assess", "triage", "summarise",
        "summarize", "give me a summary", "overall posture", "how am i doing", "run an analysis", "run analysis",
        "check everything", "security score", "what should i fix", "biggest risk",
    };

    private static readonly string[] Subsystems =
    {
        "asr", "attack surface", "exclusion", "firewall", "wdac", "app control", "application control",
        "code integrity", "device control", "threat", "malware", "reboot", "restart", "signature", "scan",
        "compliance", "compliant", "stig", "baseline", "event log", "event id", "eventlog", "event", "removable",
        "usb", "peripheral", "printer", "portable device", "configuration gap", "config gap",
    };

    private static readonly string[] ConceptualIntents =
    {
        "what is", "what's", "what are", "explain", "how do i", "how to", "why does", "why is", "difference between",
        "should i", "best practice", "recommend", "mean", "means", "documentation", "docs",
    };

    /// <summary>
    /// Tool names of the triage sweep, public so other code can read the list.
    /// </summary>
    public static readonly string[] TriageSweep =
    {
        "run_local_analysis", "get_defender_status", "get_threats", "get_pending_reboot", "get_av_coexistence",
        "get_app_control", "get_firewall", "get_compliance", "get_device_control", "analyze_event_logs",
        "get_settings_history", "get_device_findings", "get_device_facts", "get_device_alerts",
        "get_device_vulnerabilities", "get_device_enforcement", "get_device_activity", "get_device_config_gaps",
        "get_device_configuration",
    };

    /// <summary>
    /// Maps each excluded tool name to the reason it is left out of TriageSweep, compared
    /// ordinally.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotSwept =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["search_knowledge_base"] = "Reference material, not machine state. It is suppressed outright for questions about this machine, because its triggers include openers like \"how do\" and it outscores the subject-specific tool.",
            ["get_platform_support"] = "Answers about platforms, not about a machine. Sweeping it would attach macOS support notes to a Windows triage.",
            ["fetch_ms_learn"] = "Network. Nothing that leaves the machine may be selected by anything but the Deep Thinking toggle, and a triage must not become a web request.",
            ["research_web"] = "Network, as above.",
            ["get_assistant_info"] = "Describes the agent, not the machine. It is routed to directly for capability questions.",
            ["get_mde_onboarding"] = "Covered by run_local_analysis, which reports onboarding state as part of its verdict. Sweeping both put the same fact in two sections. Judgement call, and the one entry here most worth re-measuring.",
            ["get_windows_basics"] = "Build, edition and uptime are context for an answer rather than an answer. They lead only when asked for, which is the same conclusion round 24 reached about get_device_facts on the other surface.",
            ["get_asr_rules"] = "Twenty-odd rules with their modes is a section in its own right, and it buried the verdict when swept. Reached by trigger, where the question is about ASR.",
            ["get_exclusions"] = "Same shape as get_asr_rules, and exclusions are a list the reader scrolls rather than a health signal. Reached by trigger.",
        };

    /// <summary>
    /// Only multi-word subsystem terms are kept, longest first, so "application control" comes
    /// before "app control".
    /// </summary>
    private static readonly string[] CompoundSubsystems = Subsystems
        .Where(s => s.Contains(' '))
        .OrderByDescending(s => s.Length)
        .ToArray();

    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "can", "her", "was", "one", "our", "out", "his",
        "has", "how", "its", "who", "did", "yes", "this", "that", "with", "have", "from", "they", "what", "when",
        "make", "like", "time", "just", "know", "take", "into", "your", "them", "then", "does", "doing", "about",
        "would", "there", "their", "which", "been", "were", "some", "could", "should", "tell", "show", "give",
        "need", "want", "help", "please", "machine", "computer",
    };

    /// <summary>
    /// Ordinal and case-sensitive, which is enough because ByRelevance only checks it against
    /// normalised lowercase words. Stopwords, by contrast, ignores case.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.Ordinal)
    {
        "that", "this", "with", "from", "have", "been", "were", "they", "them", "then", "than", "what", "when",
        "which", "there", "their", "into", "over", "some", "more", "most", "also", "only", "just", "does", "doing",
        "being", "here", "each", "both", "machine", "device", "these", "those", "your", "about",
    };

    /// <summary>
    /// LooksUnavailable checks these ignoring case, so the capital "N" in the last phrase does not
    /// matter.
    /// </summary>
    private static readonly string[] UnavailableMarkers =
    {
        "could not be reached", "could not be read", "could not be determined", "could not be queried",
        "could not be evaluated", "have not been collected", "has not been collected", "has not collected",
        "is disabled by policy", "returned no matches", "Nothing in the built-in knowledge base matched",
    };

    /// <summary>
    /// Chip is the text shown to the user, and Subject is the text ByRelevance scores against the
    /// question.
    /// </summary>
    private sealed record Concern(string Chip, string Subject);
}
