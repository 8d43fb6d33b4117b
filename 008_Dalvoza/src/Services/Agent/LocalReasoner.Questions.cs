using System.Text;
using System.Text.RegularExpressions;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Deterministic reasoner. It turns the agent's tool results into a reply using rules and templates,
/// no model required. Structure is the point: the answer leads with what the machine is exposed to,
/// cites what each source said, and names what could not be verified rather than implying it is fine.
/// </summary>
public sealed partial class LocalReasoner : IAgentReasoner
{
    /// <summary>True when the question asks what matters most, what to do first, or for a verdict.</summary>
    public static bool AsksForPrioritisation(string question)
    {
        // The question is normalised before matching. The marker list must therefore be written in
        // the normalised form, which is why apostrophe-free spellings such as "whats" and "cant"
        // appear in it.
        var q = Normalise(question);
        string[] markers =
        {
            "most concerning", "most worrying", "most serious", "most important", "most critical", "most severe",
            "most dangerous", "most urgent", "biggest risk", "biggest problem", "biggest concern", "biggest issue",
            "worst", "top concern", "top concerns", "top risk", "top risks", "highest priority", "high priority",
            "prioritis", "prioritiz", "highest severity", "worst finding", "worst one", "most severe finding",
            "top finding", "top item", "highest risk", "what matters most", "what should i look at",
            "what should i fix", "where should i start", "what should i worry about", "worry about first",
            "look at first", "fix first", "start with", "rank", "ranked", "most concerning?", "what concerns you",
            "focus on", "should i focus", "which one should i", "should i be concerned", "be concerned about",
            "should i care about", "anything concerning", "anything worrying", "anything i should",
            "anything else i should", "else i should know", "anything else worth", "what concerns",
            "cause for concern", "of concern", "no security problems", "everything is fine", "just need a yes",
            "all clear", "sign off", "confirm that this machine", "confirm this machine", "least confident",
            "less confident", "how confident", "least sure", "might be wrong", "could be wrong", "weakest finding",
            "same root", "root cause", "root problem", "same underlying", "common cause", "related to each other",
            "connected to each other", "penetration tester", "pen tester", "pentester", "attacker", "adversary",
            "red team", "exploit first", "how would someone attack", "something feels wrong", "something is wrong",
            "feels off", "acting strange", "acting weird", "behaving strangely", "something seems wrong",
            "stand up", "standup", "stand-up", "one line", "one-line", "in a sentence", "short version",
            "bottom line", "for my manager", "to my manager", "for management", "change request", "change ticket",
            "business case", "justifying", "draft an email", "write an email", "email to the", "ticket list",
            "into tickets", "work items", "non technical", "paste into a ticket", "paste in a ticket",
            "for a ticket", "raise a ticket", "in plain english", "explain it simply", "only fix one",
            "fix one thing", "one thing today", "single most", "configured but not", "not actually working",
            "false sense", "cannot tell me", "cant tell me", "cant you tell", "cannot you tell", "can you not tell",
            "could you not read", "blind spot", "dont you know", "not able to tell", "unable to tell me",
            "what is broken", "whats broken", "anything broken", "what is degraded", "broken or degraded",
            "or degraded", "what is wrong with this", "whats wrong with this", "what is not working",
            "whats not working", "what isnt working", "not working on this machine", "going wrong"
        };
        // Matching is a plain substring test, so short markers such as "rank" or "worst" also
        // match inside longer words. For example, "rank" matches "frankly".
        if (markers.Any(m => q.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return true;

        // "which" on its own is too broad to mark a prioritisation question. It counts only when
        // it appears alongside a word about importance or worry.
        return (q.Contains("which", StringComparison.OrdinalIgnoreCase)
                && (q.Contains("matter", StringComparison.OrdinalIgnoreCase)
                    || q.Contains("concern", StringComparison.OrdinalIgnoreCase)
                    || q.Contains("worry", StringComparison.OrdinalIgnoreCase)))
               || q.Contains("should i be worried", StringComparison.OrdinalIgnoreCase)
               || q.Contains("should i worry", StringComparison.OrdinalIgnoreCase);
    }

    private static bool WantsExternalDocs(string q) =>
        q.Contains("microsoft doc", StringComparison.OrdinalIgnoreCase)
        || q.Contains("learn.microsoft", StringComparison.OrdinalIgnoreCase)
        || q.Contains("official", StringComparison.OrdinalIgnoreCase)
        || q.Contains("latest", StringComparison.OrdinalIgnoreCase)
        || q.Contains("look up", StringComparison.OrdinalIgnoreCase)
        || q.Contains("research", StringComparison.OrdinalIgnoreCase)
        || q.Contains("current guidance", StringComparison.OrdinalIgnoreCase);

    /// <summary>The most recent assistant reply that has any content.</summary>
    private static AgentMessage? PreviousAssistantTurn(IReadOnlyList<AgentMessage>? history)
    {
        if (history == null || history.Count == 0)
            return null;

        for (var i = history.Count - 1; i >= 0; i--)
        {
            var message = history[i];
            if (!message.IsUser && !string.IsNullOrWhiteSpace(message.Content))
                return message;
        }
        return null;
    }

    /// <summary>
    /// Which item of a previous list the question points at: 1-based, -1 for "the last one", 0 for none.
    /// </summary>
    private static int OrdinalReference(string q)
    {
        if (string.IsNullOrWhiteSpace(q))
            return 0;

        var ordinals = new (string Word, int Position)[]
        {
            ("first", 1), ("1st", 1), ("second", 2), ("2nd", 2), ("third", 3),
            ("3rd", 3), ("fourth", 4), ("4th", 4), ("fifth", 5), ("5th", 5)
        };
        foreach (var (word, position) in ordinals)
        {
            // Ordinals are checked from "first" upward and the first hit returns. "the first and
            // the third" therefore resolves to 1.
            if (q.Contains("the " + word, StringComparison.OrdinalIgnoreCase) || q.Contains(word + " one", StringComparison.OrdinalIgnoreCase))
                return position;
        }

        // A number counts only after "#", "number" or "item", so stray digits in a question are
        // not read as a list position. Values outside 1 to 50 are ignored, so "item 99" returns 0.
        var match = Regex.Match(q, @"(?:^|\s)(?:#|number\s+|item\s+)(\d{1,2})\b");
        if (match.Success && int.TryParse(match.Groups[1].Value, out var number) && number >= 1 && number <= 50)
            return number;

        // "the last one" is checked after the numbered forms, so "the last one, item 2" resolves
        // to 2.
        return q.Contains("the last one", StringComparison.OrdinalIgnoreCase) ? -1 : 0;
    }

    /// <summary>The bulleted or numbered items of an answer, without their markers.</summary>
    private static List<string> ListedItems(string? answer)
    {
        var items = new List<string>();
        if (string.IsNullOrWhiteSpace(answer))
            return items;

        foreach (var raw in answer.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Lines shorter than three characters cannot hold a marker followed by any text, so
            // they are skipped.
            if (line.Length < 3)
                continue;

            var bulleted = line.StartsWith("- ", StringComparison.OrdinalIgnoreCase);
            // Only "- " bullets and numbered items of one or two digits followed by "." or ")"
            // count as list items. "*" bullets and three-digit numbers are never treated as items.
            if (!bulleted && !Regex.IsMatch(line, @"^\d{1,2}[\.\)]\s"))
                continue;

            var item = bulleted ? line.Substring(2) : Regex.Replace(line, @"^\d{1,2}[\.\)]\s*", string.Empty);
            // Leading asterisks are removed so that bold text such as "**Title.**" loses its
            // opening markers. Closing markers are left in place.
            item = item.Trim().TrimStart('*').Trim();
            if (item.Length > 0)
                items.Add(item);
        }
        return items;
    }

    /// <summary>The most recent question from the user that is not the current one.</summary>
    private static AgentMessage? PreviousUserTurn(IReadOnlyList<AgentMessage>? history, string? current)
    {
        if (history == null || history.Count == 0)
            return null;

        var normalisedCurrent = Normalise(current ?? string.Empty);
        for (var i = history.Count - 1; i >= 0; i--)
        {
            var message = history[i];
            // The current question is skipped by comparing normalised text. When the user repeats
            // the same question, the earlier copy is passed over as well.
            if (message.IsUser && !string.Equals(Normalise(message.Content ?? string.Empty), normalisedCurrent, StringComparison.OrdinalIgnoreCase))
                return message;
        }
        return null;
    }

    /// <summary>A follow-up question read together with the question it follows.</summary>
    private static string ResolvedQuestion(AgentContext? context)
    {
        var question = context?.Question ?? string.Empty;
        if (!IsFollowUp(Normalise(question)))
            return question;

        // context can only be null when the question is empty, and that path returns above because
        // an empty string is not a follow-up. So History is only read when context is non-null.
        var previous = PreviousUserTurn(context!.History, question)?.Content;
        return !string.IsNullOrWhiteSpace(previous) ? previous + " " + question : question;
    }

    private static bool IsFollowUp(string q) =>
        ChallengesPreviousAnswer(q)
        || QuestionIntent.Of(q).Kind == QuestionIntentKind.Continuation
        || (q.Length < 60
            && (q.StartsWith("what about", StringComparison.OrdinalIgnoreCase)
                || q.StartsWith("and ", StringComparison.OrdinalIgnoreCase)
                || q.StartsWith("why", StringComparison.OrdinalIgnoreCase)
                || q.StartsWith("how do i fix", StringComparison.OrdinalIgnoreCase)
                || q.StartsWith("fix", StringComparison.OrdinalIgnoreCase)
                || q.Contains("that one", StringComparison.OrdinalIgnoreCase)
                || q.Contains("those", StringComparison.OrdinalIgnoreCase)
                || q.Contains("it ", StringComparison.OrdinalIgnoreCase)));

    /// <summary>True when the user disputes an earlier reply or what a page says.</summary>
    private static bool ChallengesPreviousAnswer(string q)
    {
        string[] markers =
        {
            "you said", "you told me", "you mentioned", "you reported", "you say", "but you", "earlier you",
            "you just said", "your answer", "you claimed", "that contradicts", "contradicts", "doesn't match",
            "does not match", "doesnt match", "disagree", "which is right", "which is correct", "are you sure",
            "that's wrong", "thats wrong", "that is wrong", "is that right", "is that correct",
            "why the difference", "conflicting"
        };
        if (markers.Any(m => q.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return true;

        // A page name alone is not a challenge. It counts only when paired with "say", as in "the
        // dashboard says".
        return QuotesAPage(q) && q.Contains("say", StringComparison.OrdinalIgnoreCase);
    }

    private static bool QuotesAPage(string q)
    {
        string[] pages =
        {
            "overview page", "overview", "dashboard", "the page", "this page", "that page", "app control page",
            "device control page", "firewall page", "compliance page", "asr page", "settings page", "summary page",
            "the ui", "the screen", "on screen", "on-screen", "the tile", "the card", "the report"
        };
        return pages.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    private static string BuildRationale(string intent, List<string> tools, IReadOnlyList<IAgentTool> all)
    {
        if (tools.Count == 0)
            return "Answering from general knowledge.";

        var names = tools
            .Select(n => all.FirstOrDefault(t => t.Name == n)?.Name ?? n)
            .Select(Friendly)
            .ToList();

        return intent switch
        {
            "triage" => "Running a full posture assessment: " + string.Join(", ", names) + ".",
            "knowledge" => "Looking this up: " + string.Join(", ", names) + ".",
            _ => "Checking " + string.Join(", ", names) + "."
        };
    }

    /// <summary>A tool's name as it is shown to the user.</summary>
    private static string Friendly(string toolName) => toolName switch
    {
        "get_defender_status" => "Defender status",
        "get_asr_rules" => "ASR rules",
        "get_exclusions" => "exclusions",
        "get_threats" => "threat history",
        "get_pending_reboot" => "pending restart",
        "get_av_coexistence" => "antivirus coexistence",
        "run_local_analysis" => "posture rules",
        "get_app_control" => "App Control (WDAC) policies",
        "get_firewall" => "firewall profiles",
        "get_compliance" => "compliance and STIG results",
        "get_device_control" => "Device Control",
        "get_mde_onboarding" => "MDE onboarding and sensor health",
        "search_knowledge_base" => "knowledge base",
        "analyze_event_logs" => "event logs",
        "fetch_ms_learn" => "Microsoft Learn",
        "research_web" => "wider research",
        "get_device_findings" => "rules engine findings",
        "get_device_facts" => "device facts",
        "get_device_alerts" => "alerts",
        "get_device_vulnerabilities" => "open vulnerabilities",
        "get_device_enforcement" => "enforcement activity",
        "get_device_activity" => "notable activity",
        "get_device_config_gaps" => "configuration gaps",
        "get_device_configuration" => "configured state",
        _ => toolName.Replace('_', ' ')
    };

    /// <summary>Up to eight distinct words from the question that are not stopwords.</summary>
    private static IReadOnlyList<string> ExtractTopics(string q) =>
        Regex.Matches(q, @"[a-z][a-z0-9\-]{2,}")
            .Select(m => m.Value)
            .Where(w => !Stopwords.Contains(w))
            .Distinct()
            .Take(8)
            .ToList();

    /// <summary>
    /// Tool results fall into four disjoint groups: failed (never ran), unavailable (ran but could
    /// not read), clean (ran and found nothing) and findingful (ran and found something). The rest
    /// of the method treats these groups differently, so a call must land in exactly one of them.
    /// </summary>
    public Task<AgentAnswer> AnswerAsync(AgentContext context, System.Action<string>? onToken = null, CancellationToken ct = default)
    {
        // Separate real results from refusals and from empty output.
        var succeeded = context.ToolCalls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result)).ToList();
        var failed = context.FailedCalls.ToList();
        var unavailable = succeeded.Where(c => LooksUnavailable(c.Result)).ToList();
        var findingful = succeeded.Except(unavailable).ToList();
        var clean = findingful.Where(c => c.NoFindings).ToList();
        // Clean calls are removed from findingful only after being copied out. Without this step a
        // clean source would be reported both as a finding and as fine.
        findingful = findingful.Except(clean).ToList();

        // This branch is taken when nothing usable came back. A run where every tool failed is
        // still reported as partial, with the reason for each gap, and never as a clean machine.
        if (clean.Count == 0 && findingful.Count == 0)
        {
            // Even here, do not report our own failures as the machine's. Say what could not run and why.
            var sb = new StringBuilder();
            // An unavailable result that carries an Answer is used as the opening sentence. It is
            // skipped in the list below by reference, so it is not printed twice.
            var memoryAnswer = unavailable.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u.Answer));
            sb.AppendLine(memoryAnswer != null ? memoryAnswer.Answer!.Trim() : "I could not gather anything to answer that.");
            sb.AppendLine();
            foreach (var f in failed)
                sb.AppendLine($"- {Capitalise(Friendly(f.ToolName))}: {f.Error}");
            foreach (var r in unavailable)
                if (!ReferenceEquals(r, memoryAnswer))
                    sb.AppendLine($"- {Capitalise(Friendly(r.ToolName))}: {r.Result!.Trim()}");
            if (memoryAnswer == null)
            {
                sb.AppendLine();
                sb.AppendLine("Try refreshing the dashboard first, or ask about a specific area such as ASR rules, exclusions, threats or restart state.");
            }
            var empty = sb.ToString().TrimEnd();
            return Task.FromResult(new AgentAnswer { Content = empty, FullContent = empty, IsPartial = true, SuggestedFollowUps = DefaultFollowUps() });
        }

        // One priority order governs everything that follows, so a counting question, a ranking
        // question and "what should I fix first" cannot give three different answers about the same rig.
        var leadAnswer = BuildAudienceAnswer(context, findingful);
        // The lead builders are tried in a fixed order and the first non-empty result wins.
        // Reordering them changes which answer a question that matches several builders receives.
        if (leadAnswer.Length == 0)
            leadAnswer = BuildConfigEventLead(context, findingful);

        var nextSteps = new List<string>();
        if (leadAnswer.Length == 0)
            leadAnswer = BuildRemediationLead(context, findingful, nextSteps);
        if (leadAnswer.Length == 0)
            leadAnswer = BuildTopRiskLead(context, findingful);
        if (leadAnswer.Length == 0)
            leadAnswer = BuildChallengeLead(context, findingful);
        if (leadAnswer.Length == 0)
            leadAnswer = BuildOrdinalLead(context, findingful);
        // Correlation is built only when no earlier lead claimed the answer. BuildVerdictLead is
        // then told whether a correlation exists, so the verdict can leave out what the
        // correlation section already says.
        var correlation = leadAnswer.Length > 0 ? string.Empty : BuildCorrelatedLead(context, findingful);
        var hasCorrelation = correlation.Length > 0;
        if (leadAnswer.Length == 0)
            leadAnswer = BuildVerdictLead(context, findingful, hasCorrelation);

        // What the machine's own tools said about the parts that were wrong is the single most useful
        // thing in this reply. They must not be knocked off the end by a capped list of what is fine.
        if (leadAnswer.Length == 0 && BuildTriageAnswer(context, findingful, unavailable, failed) is { Length: > 0 } triageAnswer)
            leadAnswer = triageAnswer;

        // A ranking and lead sentence already names what to deal with first. Repeating it on every
        // critical finding's Background paragraph reads as a mistake, not as emphasis.
        var rankingSentence = leadAnswer.Length > 0;
        // A correlation section already names the single root behind several findings. Repeating a
        // headline sentence under every one of them is the same mistake as repeating the ranking.
        var suppress = rankingSentence || hasCorrelation;
        // Both forms are built with the same suppression flag. Content and FullContent therefore
        // differ only in how much they condense, never in what they lead with.
        var shortForm = Compose(context, findingful, clean, condense: true, suppressLead: suppress);
        var fullForm  = Compose(context, findingful, clean, condense: false, suppressLead: suppress);

        var shortText = leadAnswer + correlation + shortForm;
        var fullText = leadAnswer + correlation + fullForm;

        // The gaps section is added to both forms, so the short answer never reads as complete
        // when a source failed or could not be read.
        var gapsSection = BuildGapsSection(failed, unavailable);
        shortText += gapsSection;
        fullText  += gapsSection;

        // Say plainly that internet research did not run, when the question called for it. This is the
        // difference between an honest no and a wrong answer that sounds like a checked one.
        if (context.Plan.SuggestDeepResearch)
        {
            var notice = System.Environment.NewLine + "---" + System.Environment.NewLine +
                         "You asked for current or official material. Nothing was fetched - **Deep thinking** is off, so this answer comes only from this machine and the built-in knowledge base. Turn it on to also search Microsoft Learn, Microsoft's repositories and practitioner sources." + System.Environment.NewLine;
            shortText += notice;
            fullText  += notice;
        }

        var citations = new List<AgentCitation>();
        // Citations are deduplicated on the Label and Source pair. The first occurrence is kept,
        // and the order in which the citations arrived is preserved.
        foreach (var c in context.Citations)
            if (!citations.Any(x => x.Label == c.Label && x.Source == c.Source))
                citations.Add(c);

        var followUps = BuildFollowUps(context, findingful.Concat(clean).ToList(), fullText, nextSteps);

        // IsPartial reflects only failed calls. Unavailable results do not set it on this path,
        // though the empty-result branch above always sets it.
        var answer = new AgentAnswer
        {
            Content = shortText.TrimEnd(),
            FullContent = fullText.TrimEnd(),
            Citations = citations,
            SuggestedFollowUps = followUps,
            IsPartial = failed.Count > 0
        };

        // The whole answer is streamed as a single token. No incremental output is produced, even
        // when a callback is supplied.
        onToken?.Invoke(answer.Content);
        return Task.FromResult(answer);
    }

    /// <summary>
    /// Put the highest-scoring cross-source insights at the top of the reply, before the sources are
    /// listed, so the answer does not have to be dug out of the raw data.
    /// </summary>
    private string BuildCorrelatedLead(AgentContext context, List<AgentToolCall> calls)
    {
        List<CrossSourceInsights.Insight> insights;
        try
        {
            // Any failure while building insights drops only the correlation section. The answer
            // still goes out without it.
            insights = CrossSourceInsights.Build(SnapshotFactory?.Invoke(), LocalReportFactory?.Invoke(), calls);
        }
        catch
        {
            return string.Empty;
        }

        if (insights.Count == 0)
            return string.Empty;

        // Lead with what moved before listing what still stands. A reader who has seen this rig
        // before is not asking for the same list again; they are asking whether anything they
        // shipped actually changed anything.
        AssessmentHistory.Delta? delta = null;
        // Assessment history is recorded only for whole-machine questions, so narrow questions
        // never shift the baseline used for later comparisons. A failure to record or compare
        // drops the "since last time" text but does not affect the answer.
        if (IsWholeMachineAssessment(Normalise(ResolvedQuestion(context))))
        {
            try { delta = AssessmentHistory.RecordAndCompare(context.TargetMachine, insights); }
            catch { }
        }

        var sb = new StringBuilder();
        // Only four insights are detailed in full. Any further ones are listed by title on a
        // single line.
        var top = insights.Take(4).ToList();

        // Name the themes the list is organised around. This line is what makes the answer read as a
        // conclusion rather than a middle.
        var themes = top.Select(i => i.Theme).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
        if (themes.Count > 0)
            sb.AppendLine($"**The things worth your attention are {Join(themes)}.**");

        AppendSinceLastTime(sb, delta);

        sb.AppendLine();
        foreach (var i in top)
            sb.AppendLine($"- **{i.Title}.** {i.Detail}{AgeMarker(delta, i)}");

        if (insights.Count > top.Count)
        {
            var runOn = insights.Skip(top.Count).Select(i => i.Title);
            sb.AppendLine($"- _Also worth knowing: {string.Join("; ", runOn)}._");
        }

        sb.AppendLine();
        // When the reply is trimmed to a verdict, the detail below is not printed at all. Saying
        // "the detail is below" there would point at nothing - a receipt for a conversation nobody saw.
        sb.AppendLine(AnswersWithVerdictOnly(context)
            ? "Each of those needed more than one source to see. Use **Expand** for the detail behind them, or name one and I will take it on its own."
            : "Each of those needed more than one source to see. The detail behind them is below.");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// What has moved since the last assessment, stated where the answer is already being read.
    /// Nothing here is said when the comparison says nothing honest ("no change" would be false the
    /// moment it is wrong, and it would be wrong any time the two runs did not see the same machine).
    /// </summary>
    private static void AppendSinceLastTime(StringBuilder sb, AssessmentHistory.Delta? delta)
    {
        if (delta == null)
            return;

        // Elevated and unelevated runs see different amounts of the machine. A difference between
        // them could be visibility rather than change, so they are never compared.
        if (delta.NotComparable)
        {
            // Say which direction, because the fix is opposite to it.
            var previous = delta.PreviousUtc.ToLocalTime();
            sb.AppendLine();
            sb.AppendLine(delta.PreviousWasElevated
                ? $"The last assessment of this machine ({previous:yyyy-MM-dd}) ran with administrator " +
                  "rights and this one did not, so the two are not compared. A finding missing here may " +
                  "be unreadable rather than fixed. Re-run elevated to see what has changed."
                : $"The last assessment of this machine ({previous:yyyy-MM-dd}) ran without administrator " +
                  "rights, so it saw less than this one did and the two are not compared. From here on, " +
                  "elevated runs are compared with each other.");
            return;
        }

        if (!delta.HasPrevious)
            return;

        // When nothing is new or cleared, nothing is said. "No change" is not claimed on this
        // path.
        if (delta.New.Count == 0 && delta.Resolved.Count == 0)
        {
            return;
        }

        var when0 = delta.PreviousUtc.ToLocalTime();
        // The age is rounded to whole days and clamped at zero, so a clock that runs backwards
        // does not produce negative days. For example, 1.6 days rounds to 2 and is shown as "2
        // days ago".
        var days = Math.Max(0, (int)Math.Round((System.DateTime.Now - when0).TotalDays));
        var when = days switch
        {
            0 => "earlier today",
            1 => "yesterday",
            _ => $"{days} days ago"
        };

        sb.AppendLine();
        sb.Append($"Since the last assessment of this machine ({when}, {when0:yyyy-MM-dd}): ");
        sb.Append(delta.New.Count switch
        {
            0 => "nothing is new",
            1 => "**1 finding is new**",
            _ => $"**{delta.New.Count} findings are new**"
        });
        if (delta.Resolved.Count == 0)
        {
            sb.AppendLine(".");
            return;
        }

        sb.AppendLine(delta.Resolved.Count == 1
            ? $". One has cleared: {AsClause(delta.Resolved[0].Title)}."
            : $". {delta.Resolved.Count} have cleared: {Join(delta.Resolved.Select(r => AsClause(r.Title)).ToList())}.");
    }

    private static string AsClause(string? title) => Strip(title ?? string.Empty).TrimEnd('.');

    /// <summary>A short marker for a finding's age, only when it is out of the ordinary.</summary>
    private static string AgeMarker(AssessmentHistory.Delta? delta, CrossSourceInsights.Insight insight)
    {
        if (delta == null || !delta.HasPrevious)
            return string.Empty;

        var key = AssessmentHistory.KeyOf(insight);
        // Findings are matched across runs by AssessmentHistory.KeyOf and not by title. A new
        // finding is marked as new before any standing age is checked.
        if (delta.New.Any(n => AssessmentHistory.KeyOf(n) == key))
            return " _(new since the last assessment)_";

        var standing = delta.Standing.FirstOrDefault(s => AssessmentHistory.KeyOf(s.Item1) == key);
        // A default tuple with a null Item1 means the finding was not in the standing list.
        if (standing.Item1 == null)
            return string.Empty;

        var days = (int)Math.Round((System.DateTime.UtcNow - standing.Item2).TotalDays);
        // Age is shown only from 14 days upward, so recent findings carry no marker.
        return days >= 14 ? $" _(unchanged for {days} days)_" : string.Empty;
    }

    /// <summary>Joins items as "a", "a and b" or "a, b and c".</summary>
    private static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        2 => items[0] + " and " + items[1],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1]
    };

    private string Compose(AgentContext context, List<AgentToolCall> calls, List<AgentToolCall> clean, bool condense, bool suppressLead = false)
    {
        // Deduplication runs before the composing branch, but it only removes anything in a
        // triage.
        calls = Deduplicate(context, calls);
        var sb = new StringBuilder();
        switch (context.Plan.Intent)
        {
            case "triage":
                ComposeTriage(context, calls, clean, sb, condense, suppressLead);
                break;
            case "knowledge":
                ComposeKnowledge(context, calls, sb, condense);
                if (clean.Count > 0)
                    sb.Append(BuildCleanSection(clean, calls.Count == 0));
                break;
            default:
                ComposeTargeted(context, calls, clean, sb, condense, suppressLead);
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// In a triage, the rules engine findings already cover vulnerabilities, configuration gaps and
    /// notable activity, so those tools are not reported a second time.
    /// </summary>
    private static List<AgentToolCall> Deduplicate(AgentContext context, List<AgentToolCall> calls)
    {
        if (context.Plan.Intent != "triage")
            return calls;

        // Covered tools are dropped only when the findings tool actually ran. Without that tool,
        // the covered tools remain the only source for those areas.
        if (!calls.Any(c => c.ToolName == "get_device_findings"))
            return calls;

        string[] covered = { "get_device_vulnerabilities", "get_device_config_gaps", "get_device_activity" };
        return calls.Where(c => !covered.Contains(c.ToolName)).ToList();
    }
}
