using System.Text;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

public sealed partial class LocalReasoner : IAgentReasoner
{
    /// <summary>"the first one" -> open THAT exclusion and give its fix; the bare noun
    /// phrase has nothing to resolve to and must never drag in the whole assessment.</summary>
    private string BuildOrdinalLead(AgentContext? context, List<AgentToolCall> calls)
    {
        var q = Normalise(context?.Question ?? string.Empty);
        var ordinal = OrdinalReference(q);
        // Zero means the question holds no ordinal reference. An empty lead lets the other leads
        // answer instead.
        if (ordinal == 0) return string.Empty;
        var previous = PreviousAssistantTurn(context?.History);
        if (previous == null) return string.Empty;
        var items = ListedItems(previous.Content);
        if (items.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        // An ordinal of -1 stands for "the last one", so it resolves to the final listed item. Any
        // other non-zero value is a 1-based position, so "the third one" gives 3.
        var index = ordinal == -1 ? items.Count : ordinal;
        // An ordinal beyond the list, such as "the fifth" when three items were listed, gets a
        // refusal that names the real count. Without this check, the indexing below would throw.
        if (index > items.Count)
        {
            sb.AppendLine($"**I listed {items.Count} item(s) last time, so there is no number {index} for me " +
                          $"to act on.** Name the one you mean and I will pick it up.");
            sb.AppendLine();
            return sb.ToString();
        }
        // The index is 1-based here, so "first" reads items[0].
        var chosen = items[index - 1];
        var word = ordinal == -1 ? "last" : Ordinalise(index);
        sb.AppendLine($"**Taking the {word} item I listed: `{chosen}`.** If that is not the one " +
                      $"you meant, say which and I will switch to it - I am matching by position in my " +
                      $"previous answer, not by anything you confirmed.");
        sb.AppendLine();
        // The remediation steps are added only when the question asks to change something. A plain
        // "tell me about the first one" gets just the resolved item and the sources.
        if (q.Contains("fix", StringComparison.Ordinal) || q.Contains("remove", StringComparison.Ordinal) ||
            q.Contains("remediate", StringComparison.Ordinal) || q.Contains("get rid of", StringComparison.Ordinal))
        {
            // The wording depends on whether a target machine is named. With a named machine the
            // answer comes from collected telemetry, so re-asking cannot confirm a change; only a
            // re-run of the investigation can.
            var onMachine = !string.IsNullOrWhiteSpace(context?.TargetMachine);
            sb.AppendLine(onMachine
                ? $"I do not change configuration on {context!.TargetMachine} - I read collected telemetry " +
                  $"about it. So this is what to run there, not something I have done:"
                : "I do not change configuration on this machine - I read it. So this is what to run and " +
                  "where, not something I have done:");
            sb.AppendLine();
            sb.AppendLine("1. Confirm where it came from. If the source above says a policy or MDM channel, " +
                          "removing it locally will be re-applied at the next refresh and you need to change " +
                          "it at the source instead.");
            sb.AppendLine("2. For a locally-set Defender exclusion, `Remove-MpPreference` with the matching " +
                          "parameter - `-ExclusionPath`, `-ExclusionExtension`, `-ExclusionProcess`, " +
                          "`-AttackSurfaceReductionOnlyExclusions` or `-ControlledFolderAccessAllowedApplications` - " +
                          "passing the exact value above.");
            sb.AppendLine(onMachine
                ? "3. Re-run the investigation afterwards to confirm it went. Asking me again without " +
                  "re-running would only re-read the snapshot I already have, which still holds the old " +
                  "value - and a tamper-protected or policy-backed setting can silently refuse the change, so " +
                  "confirming it is not optional."
                : "3. Re-ask me afterwards. I will re-read the machine and tell you whether it actually went, " +
                  "which matters because a tamper-protected or policy-backed value can silently refuse the change.");
            sb.AppendLine();
        }
        // Only calls that succeeded and returned text count as re-read. Distinct keeps a tool that
        // was called twice from being listed twice.
        var said = calls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result))
                        .Select(c => Friendly(c.ToolName))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
        if (said.Count > 0)
        {
            sb.AppendLine($"Re-read for this: {string.Join(", ", said)}.");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Words are spelled out only up to five. Later positions get a plain "th" suffix, so 11
    /// becomes "11th" and 22 becomes "22th".
    /// </summary>
    private static string Ordinalise(int n) => n switch { 1 => "first", 2 => "second", 3 => "third", 4 => "fourth", 5 => "fifth", _ => n + "th" };
    /// <summary>"How do I fix it?" - a remediation question carries no subject of its own, so it is resolved
    /// against what came before rather than searched for as words. "it" -> the previous exchange; "the critical
    /// one" -> the critical finding.</summary>
    private string BuildRemediationLead(AgentContext? context, List<AgentToolCall> calls, List<string> answered)
    {
        var asked = ResolvedQuestion(context);
        if (!AsksHowToFix(asked)) return string.Empty;
        // What the user actually typed, as opposed to what it resolved to. They differ whenever the turn
        // carried its own subject - "what are the top 5 risks and how do I fix them" has an executive
        // summary in it, and an unscoped resolution then picks that up as the finding.
        // When the ask carried its own subject we must NOT also reuse the resolved question's items: it was
        // a different question, and printing it as though it answered "how do I fix them" reads as the
        // product failing.
        var original = context?.Question ?? string.Empty;
        // asksFresh is true when the typed question is only pointers and scaffolding. Only then
        // may the resolved question choose the finding, so a turn with its own subject never picks
        // up the previous turn's items.
        var asksFresh = !CarriesOwnSubject(original);

        // Answer it - but from the PREVIOUS answer, not by searching the engine again, when the previous
        // turn already wrote the passage the user is pointing at.
        var quoted = QuotedFromPreviousAnswer(context, original);
        // A passage quoted from the previous answer takes priority over the engine's findings. It
        // is also recorded in answered, so a follow-up confidence question is scoped to it.
        if (quoted.Length > 0)
        {
            answered.Add(quoted);
            return RenderQuoted(quoted);
        }

        var actionableAll = LocalReportFactory?.Invoke()?.Insights;
        // With no report factory, or a report with no insights, no lead is written.
        if (actionableAll == null || actionableAll.Count == 0) return string.Empty;
        // Informational insights are never offered as fixes. Sorting by Severity puts the worst
        // first only if the enum declares the worse bands with lower values.
        var actionable = actionableAll.Where(i => i.Severity != InsightSeverity.Informational)
                                      .OrderBy(i => i.Severity).ToList();
        if (actionable.Count == 0) return string.Empty;

        // Carry on from the original question, which is the form that names a target - "how do I fix the
        // attack surface reduction one", "the critical", "high severity ones". When it named nothing and
        // carried no subject of its own, fall back to the resolved question.
        var chosen = SelectForRemediation(original, actionable, out var named);
        // The fallback runs only when the typed question named nothing and carried no subject of
        // its own. A question with its own subject keeps the first actionable item rather than
        // borrowing the resolved one.
        if (!named && asksFresh) chosen = SelectForRemediation(asked, actionable, out _);
        // This check guards against a band or alias lookup that returns nothing.
        if (chosen.Count == 0) return string.Empty;

        // Remembered for the confidence turn, so "how sure are you of that?" can scope its answer to what was
        // just discussed rather than sweeping the whole assessment again.
        answered.AddRange(chosen.Select(i => i.Title));

        var sb = new StringBuilder();
        sb.AppendLine(chosen.Count == 1
            ? $"**To fix {Decapitalise(chosen[0].Title)}:**"
            : $"**Here are the {chosen.Count} fixes, worst first.**");
        sb.AppendLine();
        foreach (var insight in chosen)
        {
            // A header line per finding is needed only when several are listed. A single finding
            // is already named in the opening line.
            if (chosen.Count > 1)
            {
                sb.AppendLine($"**{insight.Title}**  `{insight.Id}`  · _{insight.Category}_ - {insight.Severity}");
                sb.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(insight.Recommendation)) sb.AppendLine($"- {insight.Recommendation}");
            if (!string.IsNullOrWhiteSpace(insight.PowerShell))
            {
                sb.AppendLine();
                sb.AppendLine("```powershell");
                sb.AppendLine(insight.PowerShell);
                sb.AppendLine("```");
            }
            if (!string.IsNullOrWhiteSpace(insight.Evidence))  sb.AppendLine($"- Because: {insight.Evidence}");
            if (!string.IsNullOrWhiteSpace(insight.Impact))    sb.AppendLine($"- Why it matters: {insight.Impact}");
            if (!string.IsNullOrWhiteSpace(insight.LearnMoreUrl)) sb.AppendLine($"- Reference: {insight.LearnMoreUrl}");
            sb.AppendLine();
        }
        sb.AppendLine("I read this machine, I do not change it - so the above is what to run, not something " +
                      "I have done. If the setting is delivered by policy or MDM it will be re-applied at the " +
                      "next refresh and has to be changed at the source instead; re-ask me afterwards and I " +
                      "will re-read and tell you whether it actually took.");
        sb.AppendLine();
        // remaining counts every actionable finding that was not shown. For example, 7 actionable
        // with 2 chosen gives "5 other finding(s)".
        var remaining = actionable.Count - chosen.Count;
        if (remaining > 0)
        {
            sb.AppendLine($"_{remaining} other finding(s) are open below this one. Name one and " +
                          "I will give you its fix the same way._");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>Whether the user supplied their OWN subject in this turn - a rule, an id, a setting, or a
    /// named attack. "How do I fix those it found" carries none: those, it, that and the "how do I fix"
    /// scaffolding are pointers, and pointers resolve against what came before.</summary>
    private static bool CarriesOwnSubject(string question)
    {
        // The demand phrase is scaffolding, not a subject.
        var q = Normalise(question);
        // An empty question has no subject, so a pure pointer question resolves against the
        // previous turn.
        if (q.Length == 0) return false;
        foreach (var phrase in new[] {
            "how do i fix", "how do we fix", "how to fix", "how would i fix", "how can i fix",
            "how do i remediate", "how to remediate", "how do i resolve", "how to resolve",
            "how do i address", "how to address", "what do i do about", "what do i need to do",
            "steps to fix", "what is the fix", "whats the fix", "give me the fix", "show me how to fix",
            "how do i correct", "how do i turn on", "how do i enable", "how do i harden", "what would i do about",
            "steps to remediate", "how do i sort", "walk me through fixing",
        }) q = q.Replace(phrase, " ", StringComparison.Ordinal);

        // Every word left after the scaffolding is stripped is compared with this list. A single
        // word outside it, such as "firewall" or an id, counts as the user's own subject.
        var pointing = new[] { "it", "that", "this", "those", "these", "them", "the", "one", "ones", "first",
                               "a", "an", "and", "or", "for", "to", "of", "on", "in", "me", "my", "i",
                               "we", "please", "above", "there", "here", "then", "so", "do" };
        // The apostrophe and hyphen are separators, so contractions and hyphenated words are
        // broken into pieces before they are compared.
        return q.Split(new[] { ' ', '?', '.', ',', '!', '\'', '"', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(w => !pointing.Contains(w, StringComparer.Ordinal));
    }

    /// <summary>The passage the user is pointing at, when there is one - found in the previous answer, not
    /// re-derived. Empty when the previous turn said nothing, or nothing that overlaps.</summary>
    private static string QuotedFromPreviousAnswer(AgentContext? context, string question)
        => QuotedFromPreviousAnswer(context?.History, question);

    private static string QuotedFromPreviousAnswer(IReadOnlyList<AgentMessage>? history, string question)
    {
        var previous = PreviousAssistantTurn(history)?.Content;
        if (string.IsNullOrWhiteSpace(previous)) return string.Empty;

        // Only words longer than three characters that are not in CommonWords are kept. Duplicates
        // are removed so a repeated word cannot add to the score twice.
        var words = Normalise(question).Split(new[] { ' ', '?', '.', ',', '!', '-', ':' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Where(w => w.Length > 3 && !CommonWords.Contains(w))
                                        .Distinct(StringComparer.Ordinal).ToList();
        // Fewer than three distinctive words cannot identify one passage over another.
        if (words.Count < 3) return string.Empty;

        var bestText = string.Empty;
        var bestScore = 0;
        // Line endings are normalised first so blank-line and bullet boundaries split the same way
        // whatever the source used. Each paragraph or bullet then becomes one candidate block.
        foreach (var block in previous.Replace("\r\n", "\n").Split(new[] { "\n\n", "\n- ", "\n* " }, StringSplitOptions.RemoveEmptyEntries))
        {
            var text = block.Trim();
            // A leading bullet marker is removed so the quote reads as prose and its first word
            // can still match.
            if (text.Length > 2 && (text[0] == '-' || text[0] == '*' || text[0] == '•') && text[1] == ' ') text = text.Substring(2).Trim();
            // A passage worth quoting is a sentence or more - short fragments would "match" almost anything.
            if (text.Length < 120 || text.StartsWith("#", StringComparison.Ordinal) || text.StartsWith("|", StringComparison.Ordinal)) continue;
            var lower = Normalise(text);
            // The score is the number of distinct question words found as substrings in the block.
            // A tie keeps the earlier block, because only a strictly higher score replaces it.
            var score = words.Count(w => lower.Contains(w, StringComparison.Ordinal));
            if (score > bestScore) { bestScore = score; bestText = text; }
        }
        // At least three words in common, or it is not a match - it is two words happening to co-occur.
        return bestScore >= 3 ? bestText : string.Empty;
    }

    /// <summary>Present a passage the previous turn already wrote, clearly attributed, with any applicable
    /// fix alongside it.</summary>
    private static string RenderQuoted(string passage)
    {
        var sb = new StringBuilder();
        sb.AppendLine(passage);
        sb.AppendLine();
        // A passage drawn from more than one source has no single finding to carry its fix, so look it up.
        var guidance = CrossSourceInsights.GuidanceFor(passage);
        if (guidance != null)
        {
            sb.AppendLine($"**Do this:** {guidance.Fix}");
            sb.AppendLine();
        }
        sb.AppendLine("_That is the one you asked about, quoted from my previous answer rather than re-derived - " +
                      "it needed more than one source to see, so no single section below states it. I read " +
                      "this machine, I do not change it: the above is what to run, not something I have done._");
        sb.AppendLine();
        return sb.ToString();
    }
    private static List<LocalInsight> SelectForRemediation(string question, List<LocalInsight> actionable, out bool named)
    {
        // Normalise before matching, so exact phrases compare against the same form.
        var q = Normalise(question);
        // named stays true on every path except the final fallback. The caller reads false as "the
        // question pointed at nothing specific".
        named = true;
        // Aliases for terms that NAME a subject: "edr" and "sensor" for the EDR finding, "wdac" and "code
        // integrity" for app control, "asr" for attack surface, "usb" for device control. Their absence left
        // "what did you find about the edr sensor?" matching nothing.
        var named_ = actionable.Where(i => i.Category.Length > 0 && (q.Contains(i.Category.ToLowerInvariant(), StringComparison.Ordinal)
                                     || CategoryAliases(i.Category).Any(a => q.Contains(a, StringComparison.Ordinal)))).ToList();
        if (named_.Count > 0) return named_;

        // By id - "KB2960386", "KAI.038" - before the generic terms below claim the question.
        var byId = actionable.Where(i => i.Id.Length > 0 && q.Contains(i.Id.ToLowerInvariant(), StringComparison.Ordinal)).ToList();
        if (byId.Count > 0) return byId;

        // By severity word, so a question that names a band gets that band.
        // Natural names only. The three-character abbreviations (crit, med) are gone: "med" is also a prefix
        // of "medication", so a question about a patient's medication read as a request to fix the Medium
        // findings.
        var bands = new (string[] Words, InsightSeverity Band)[]
        {
            (new[] { "critical" }, InsightSeverity.Critical),
            (new[] { "high", "highest", "worst", "most severe", "top" }, InsightSeverity.High),
            (new[] { "medium" }, InsightSeverity.Medium),
            (new[] { "low" }, InsightSeverity.Low),
        };
        // The first band whose words appear wins. A question with both "critical" and "high" is
        // treated as critical, because that band is checked first.
        foreach (var (words, band) in bands)
        {
            // Matching is by substring, so "highest" also contains "high", and the band words can
            // match inside longer words.
            if (!words.Any(w => q.Contains(w, StringComparison.Ordinal))) continue;
            var atBand = actionable.Where(i => i.Severity == band).ToList();
            // A band the user named must never come back EMPTY - empty renders as "nothing found", which on
            // a machine with critical findings is a lie.
            return atBand.Count > 0 ? atBand : actionable.Take(1).ToList();
        }
        // "all of them" / "everything" / "these" / "those" - the whole list.
        if (q.Contains("all of", StringComparison.Ordinal) || q.Contains("everything", StringComparison.Ordinal)
            || q.Contains("each of", StringComparison.Ordinal) || q.Contains("them all", StringComparison.Ordinal)
            || q.Contains("worth my attention", StringComparison.Ordinal)
            || q.Contains("worth your attention", StringComparison.Ordinal)
            || q.Contains("these", StringComparison.Ordinal) || q.Contains("those", StringComparison.Ordinal)) return actionable;
        // Nothing specific was named, so the worst finding is returned on its own, and named=false
        // tells the caller it may retry with the resolved question.
        named = false;
        return actionable.Take(1).ToList();
    }

    /// <summary>Every term that may refer to a category, as the user would actually say it. A lookup rather than
    /// a default, so a new category added to the engine gets its own natural names instead of inheriting a
    /// fallback.</summary>
    private static string[] CategoryAliases(string category) => category.ToLowerInvariant() switch
    {
        "attack surface" => new[] { "asr", "attack surface reduction" },
        "antivirus"      => new[] { "av", "defender av", "scan", "signature" },
        "app control"    => new[] { "wdac", "application control", "code integrity", "smart app control" },
        "device control" => new[] { "usb", "removable", "peripheral" },
        "edr sensor"     => new[] { "edr", "sense", "sensor", "onboarding" },
        "firewall"       => new[] { "inbound" },
        "configuration change" => new[] { "settings history", "changed", "config change" },
        _ => Array.Empty<string>(),
    };

    private static bool AsksHowToFix(string question)
    {
        var q = Normalise(question);
        string[] markers = { "how do i fix", "how do we fix", "how to fix", "how would i fix", "how can i fix",
                             "how do i remediate", "how to remediate", "how do i resolve", "how to resolve",
                             "how do i address", "how to address", "how do i correct", "how do i turn on",
                             "how do i enable", "how do i harden", "what do i do about", "what do i need to do",
                             "what would i do about", "steps to fix", "steps to remediate", "how do i sort",
                             "walk me through fixing", "show me how to fix", "give me the fix",
                             "what is the fix", "what's the fix" };
        // The match is a substring match against the normalised question, so a marker anywhere in
        // a longer sentence counts.
        return markers.Any(m => q.Contains(m, StringComparison.Ordinal));
    }

    private string BuildTopRiskLead(AgentContext? context, List<AgentToolCall> calls)
    {
        if (!AsksForPrioritisation(ResolvedQuestion(context))) return string.Empty;
        if (calls == null || calls.Count == 0) return string.Empty;
        // Preferably from the engine's own findings: each is ALREADY rendered in the report below with its
        // evidence and the exact command, so this is a ranking of what follows rather than a second opinion.
        var ranked = TopRiskFromLocalReport();
        if (ranked.Length > 0) return ranked;

        // Rank by SEVERITY, not by risk score: the score orders findings within a severity, so its "top"
        // finding can sit below a less severe one. Order: Critical, High, Medium.
        (string Label, string Word)[] ranking = { ("Critical", "Critical"), ("High", "High"), ("Medium", "Medium") };
        var bestSection = string.Empty;
        var bestRank = int.MaxValue;
        var bestRow = string.Empty;
        var sourceSection = string.Empty;
        var found = 0;

        foreach (var call in calls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result)))
        {
            foreach (var raw in call.Result!.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                // A "### " heading updates the current section, so each table row is credited to
                // the heading above it.
                if (line.StartsWith("### ", StringComparison.Ordinal)) { bestSection = line[4..].Trim(); continue; }
                if (!line.StartsWith("|", StringComparison.Ordinal)) continue;

                // The outer pipes are trimmed before splitting so the first cell is the severity
                // column rather than an empty string.
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToList();
                if (cells.Count < 2) continue;
                // The ranking order matters. The first label found in the severity cell decides
                // the band, and a lower index means more severe.
                var cell = ranking.Select((r, i) => (r, i))
                                  .FirstOrDefault(x => cells[0].Contains(x.r.Label, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on a value tuple yields a default whose Label is null, which
                // marks a row with no recognised severity.
                if (cell.r.Label == null) continue;

                // Every row with a recognised severity is counted, whether or not it becomes the
                // best, so the "others" count covers all ranked rows.
                found++;
                // Only a strictly more severe row replaces the best, so among equal severities the
                // first one read wins.
                if (cell.i < bestRank)
                {
                    bestRank = cell.i;
                    // The first two non-empty cells after the severity.
                    var detail = cells.Skip(1).Where(c => c.Length > 0).Take(2).ToList();
                    if (detail.Count == 0) continue;
                    bestRow = string.Join(" - ", detail);
                    sourceSection = bestSection;
                }
            }
        }

        // No lead is written when no row had both a severity and detail.
        if (bestRow.Length == 0) return string.Empty;

        var sb = new StringBuilder();
        var severityWord = ranking[bestRank].Word;
        // found includes the chosen row itself. Math.Max keeps the count from going negative.
        var others = Math.Max(0, found - 1);
        sb.AppendLine($"**Start with this: {bestRow}.** It is the highest-severity item in the " +
                      $"assessment ({severityWord}" + (sourceSection.Length > 0 ? ", from " + sourceSection.ToLowerInvariant() : "") + ").");
        sb.AppendLine();
        if (others > 0)
        {
            sb.AppendLine($"There are {others} other ranked finding(s) below this one. They are " +
                          $"in the detail that follows, worst first - I have put this one at the top rather than " +
                          $"made the rest disappear.");
            sb.AppendLine();
        }
        sb.AppendLine("_Ranked by the severity the assessment assigned, not by a judgement of my own. If " +
                      "something here matters more in your environment than its severity suggests, tell me and " +
                      "I will work from that instead._");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>"What are the top risks?" - answer it from the ENGINE'S OWN ranked findings, not from the
    /// telemetry tables. Every Critical and High below is already in the report, with its evidence and the
    /// exact command - so this says nothing the detail does not, it just puts the most severe one at the front
    /// and names the next few in order.
    ///
    /// Empty when there is nothing to rank.</summary>
    private string TopRiskFromLocalReport()
    {
        List<LocalInsight> ranked;
        try
        {
            ranked = (LocalReportFactory?.Invoke()?.Insights ?? new List<LocalInsight>())
                   .Where(i => i.Severity != InsightSeverity.Informational)
                   .OrderBy(i => i.Severity).ToList();
        }
        catch { return string.Empty; } // a report that cannot be produced simply means no local fallback

        if (ranked.Count == 0) return string.Empty;

        var top = ranked[0];
        var sb = new StringBuilder();
        sb.AppendLine($"**Start with this: {Decapitalise(top.Title)}.** It is the " +
                      $"highest-severity item open on this machine ({top.Severity}" +
                      (top.Category.Length > 0 ? ", " + top.Category.ToLowerInvariant() : "") + ").");
        sb.AppendLine();
        // The command is printed only with a recommendation, so a PowerShell block never appears
        // without the advice it belongs to.
        if (!string.IsNullOrWhiteSpace(top.Recommendation))
        {
            sb.AppendLine($"- {top.Recommendation}");
            if (!string.IsNullOrWhiteSpace(top.PowerShell))
            {
                sb.AppendLine();
                sb.AppendLine("```powershell");
                sb.AppendLine(top.PowerShell);
                sb.AppendLine("```");
            }
            sb.AppendLine();
        }
        if (ranked.Count > 1)
        {
            // Up to three more findings are named after the top one. With ten ranked findings,
            // three are named and "6 more below" is added.
            var rest = ranked.Skip(1).Take(3)
                             .Select(i => $"{Decapitalise(i.Title)} ({i.Severity})");
            sb.AppendLine("Then, in order: " + string.Join("; ", rest) + "." +
                          (ranked.Count > 4 ? $" {ranked.Count - 4} more below." : ""));
            sb.AppendLine();
        }
        sb.AppendLine("_Ranked by the severity the assessment assigned, not by a judgement of my own. If " +
                      "something here matters more in your environment than its severity suggests, tell me " +
                      "and I will work from that instead._");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>"I disagree with that" / "are you sure?" - answered by RE-READING the machine it refers to, not
    /// by restating the previous turn.</summary>
    private string BuildChallengeLead(AgentContext? context, List<AgentToolCall> calls)
    {
        var q = Normalise(context?.Question ?? string.Empty);
        if (!ChallengesPreviousAnswer(q)) return string.Empty;
        // A challenge with no earlier turn has nothing to argue with.
        if (PreviousUserTurn(context?.History, q) == null) return string.Empty;

        var sources = calls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result))
                           .Select(c => Friendly(c.ToolName)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no source returned anything, no lead is written, because a claim of having re-read
        // the machine would have nothing behind it.
        if (sources.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        var onMachine = !string.IsNullOrWhiteSpace(context?.TargetMachine);
        // The wording depends on whether a target machine is named. Data captured for a named
        // machine can be stale, while a local read is fresh, and the text says which one applies.
        if (onMachine)
        {
            sb.AppendLine($"**I did not repeat that from memory - I re-read the collected telemetry for " +
                          $"{context!.TargetMachine}, across {sources.Count} source(s).** Be aware that this is " +
                          $"the Advanced Hunting data captured when the investigation ran, not a live query " +
                          $"against the device just now, so a genuine change since then would not show here. " +
                          $"Re-run the investigation if you need the current state.");
        }
        else
        {
            sb.AppendLine($"**I did not repeat that from memory - I re-read the machine just now, across " +
                          $"{sources.Count} source(s).** I hold nothing between questions, so this is a fresh " +
                          $"measurement rather than the same answer restated. Where a source had nothing to " +
                          $"give, it says so below rather than going quiet.");
        }
        sb.AppendLine();
        sb.AppendLine($"Re-read for this: {string.Join(", ", sources)}.");
        sb.AppendLine();
        // Saying where the two can still differ lets the user test it; saying only "it can differ" reads as a hedge.
        sb.AppendLine("If this still disagrees with what you are seeing, the disagreement is worth more than " +
                      "either answer - and it is usually one of three things:");
        sb.AppendLine();
        sb.AppendLine(onMachine
            ? "- **Age.** This snapshot has a timestamp and the device has kept running since. A console " +
              "showing something different may simply be showing it later."
            : "- **A portal or console showing a different point in time.** The Defender portal reports what a " +
              "device last sent, which can be hours old. I report what the device says about itself right now.");
        sb.AppendLine("- **Configured versus effective.** A policy can be assigned and not winning. I read what " +
                      "is in force on the machine, which is the value that actually decides behaviour.");
        sb.AppendLine("- **Something I could not read at all.** Where that happened I say so rather than " +
                      "reporting a clean result, so check the sections below for a source that declined.");
        sb.AppendLine();
        sb.AppendLine("Ask *\"which of your findings are you least confident about?\"* and I will name the " +
                      "specific claims that are inferred rather than read directly.");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>The change-event and settings-history calls read different things, so a user asking "were those
    /// changed?" got one answer and "were those config changes meant to happen?" got the other. The events say
    /// a setting MOVED; only the snapshot history says what it moved TO, what it moved FROM, and whether it
    /// moved straight back. This builds that second fact out of the calls already made, and leads with the
    /// verdict rather than the raw count.</summary>
    private string BuildConfigEventLead(AgentContext? context, List<AgentToolCall> calls)
    {
        var q = Normalise(ResolvedQuestion(context));
        // Both conditions must hold. A bare mention of config changes, or a general "is this a
        // problem", does not trigger this lead.
        if (!MentionsConfigChangeEvent(q) || !AsksIfVolumeIsAProblem(q)) return string.Empty;
        var signals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Signals from all calls are merged, and a later call overwrites an earlier one that used
        // the same key.
        foreach (var c in calls) foreach (var kv in c.Signals) signals[kv.Key] = kv.Value;

        // Only when the settings history was read - without it there is nothing to reconcile.
        if (!calls.Any(c => c.ToolName == "get_settings_history") && !signals.Keys.Any(k => k.StartsWith("hist:", StringComparison.OrdinalIgnoreCase))) return string.Empty;

        // A missing signal reads as zero, so an absent key falls through to the milder verdicts
        // below.
        double Sig(string key) => signals.TryGetValue(key, out var v) ? v : 0;
        var events    = Sig("evt:Defender AV:5007");
        var changes   = Sig("hist:changes");
        var weakened  = Sig("hist:weakened");
        var conflicts = Sig("hist:conflictsPolicyFight");
        var days      = Sig("hist:days");
        // days is formatted with no decimals, so 30 gives "the last 30 days". A zero or missing
        // value falls back to vaguer wording.
        var window    = days > 0 ? $"the last {days:0} days" : "the period I can see";

        var sb = new StringBuilder();
        // The verdicts are ordered by precedence. A policy conflict outranks weakening, weakening
        // outranks plain changes, and only zero across all three gives "No".
        if (conflicts > 0)
        {
            sb.Append($"**Yes - this one is worth chasing. {conflicts:0} setting(s) are being written repeatedly " +
                      $"by more than one source, which is the signature of two policies fighting over the same value.** ");
        }
        else if (weakened > 0)
        {
            sb.Append($"**Probably - {weakened:0} of the settings that changed in {window} " +
                      $"made this machine weaker, not stronger.** ");
        }
        else if (changes > 0)
        {
            sb.Append($"**Mostly no. {changes:0} setting(s) actually changed in {window}, and " +
                      $"none of them weakened the machine.** ");
        }
        else
        {
            sb.Append("**No. Nothing has actually changed in the settings I track, so these are Defender " +
                      "rewriting its own preferences rather than anything editing your configuration.** ");
        }

        if (events > 0) sb.Append($"For scale: {events:0} of these events fired in the log I read. ");
        sb.Append("The count alone cannot answer this, because 5007 fires whenever Defender writes a " +
                  "preference - including during routine signature updates - so a quiet, healthy machine " +
                  "produces them all day. The event records that *a* setting changed; it does not record " +
                  "which one, what it changed from, or whether it changed straight back. The snapshot " +
                  "history does, and that is the part worth reading. ");
        // The rewrite hint is added only when settings changed and no conflict was already
        // reported.
        if (conflicts == 0 && changes > 0)
        {
            sb.Append("Worth checking whether any setting below appears more than once - a value that " +
                      "keeps being rewritten is a conflict even when each individual write looks legitimate. ");
        }
        // Each sentence is appended with a trailing space, so the trim removes the last one before
        // the single newline is added.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }
}
