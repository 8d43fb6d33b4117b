using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// The assistant composing its reply WITHOUT a language model.
///
/// The job of this class is honesty about the gap. It does not pretend to reason. It
/// takes the tools that actually ran, reports what they returned, and gets out of the way.
///
/// What it can do, that a plain tool hub used to leave to the reader:
///   - lead with a direct answer when there is one
///   - open triage with a verdict
///   - say which checks ran clean, so coverage is visible
///   - keep every fact
/// </summary>
public sealed partial class LocalReasoner : IAgentReasoner
{
    // ── Gaps: what failed and what cannot run here ─────────────────

    private static string BuildGapsSection(List<AgentToolCall> failed, List<AgentToolCall> unavailable)
    {
        // Returning empty when nothing failed or was unavailable lets callers append this without
        // checking.
        if (failed.Count == 0 && unavailable.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine("**Gaps in this answer**");
        foreach (var d in failed)
            sb.AppendLine($"- {Capitalise(Friendly(d.ToolName))}: {d.Error}");
        foreach (var u in unavailable)
            sb.AppendLine($"- {Capitalise(Friendly(u.ToolName))}: {u.Result.Trim()}");
        return sb.ToString();
    }

    // ── Clean checks: say which checks passed, not just which had a problem ──

    /// <summary>
    /// The checks that ran and returned nothing to report.
    ///
    /// This is a small thing that changes how the answer reads. Without it, a person sees
    /// the checks that found something and nothing that says how much was examined - which
    /// makes a clean result look like a check that did not happen. A specialist states
    /// coverage as a matter of course; it is evidence.
    ///
    /// <paramref name="isOnlyContent"/> marks the turn where this is the whole reply, so it
    /// takes a sentence of its own ending in a full stop rather than a parenthetical italic.
    /// </summary>
    private static string BuildCleanSection(List<AgentToolCall> clean, bool isOnlyContent)
    {
        if (clean.Count == 0) return string.Empty;

        // Two calls onto one tool are one check, not two.
        var names = clean.Select(c => Friendly(c.ToolName)).Distinct().ToList();
        // The joined list is built once and used in whichever sentence is chosen below.
        var names2 = Join(names);

        var sb = new StringBuilder();

        if (isOnlyContent)
        {
            // A null result is read as empty. Identical results from repeat calls appear once.
            var findings = clean.Select(c => (c.Result ?? string.Empty).Trim())
                                .Where(r => r.Length > 0)
                                .Distinct()
                                .ToList();
            if (findings.Count > 0)
            {
                sb.AppendLine($"I checked {names2}.");
                sb.AppendLine();
                foreach (var f in findings)
                    sb.AppendLine(f);
            }
            else
            {
                // When no clean call returned text, coverage is still stated, so the reply is
                // never empty.
                sb.AppendLine($"I checked {names2} and found no issues.");
            }
        }
        else
        {
            sb.AppendLine($"_Also checked and clear: {names2}._");
        }

        return sb.ToString();
    }

    // ── A failure must not read as "nothing found" ─────────────────

    private static string DescribeFailures(AgentContext ctx)
    {
        var failed = ctx.FailedCalls.ToList();
        // An empty string here means the caller writes no failure block.
        if (failed.Count == 0) return "";

        var sb = new StringBuilder("What failed:\n");
        foreach (var c in failed)
            sb.AppendLine($"- {Friendly(c.ToolName)}: {c.Error}");
        return sb.ToString();
    }
    
    // ── Triage ─────────────────────────────────────────────────────

    private void ComposeTriage(
        AgentContext ctx, List<AgentToolCall> calls, List<AgentToolCall> clean,
        StringBuilder sb, bool condense, bool suppressLead = false)
    {
        // The analysis tool's output is the structured part - summaries already read,
        // remediation already mapped. It leads. Everything else is corroboration.
        var analysis = calls.FirstOrDefault(c =>
            c.ToolName is "run_local_analysis" or "get_device_findings");
        // The device findings carry their own opening, so no headline is put above them.
        var lead = suppressLead ? string.Empty : BuildTriageHeadline(calls);
        // The device findings open with their own summary, so the headline is dropped for them
        // even when suppressLead is false. Only run_local_analysis output gets a headline above
        // it.
        if (analysis?.ToolName == "get_device_findings") lead = string.Empty;
        if (!string.IsNullOrWhiteSpace(lead))
        {
            sb.AppendLine(lead);
            sb.AppendLine();
        }

        var rest = calls.Where(c => !ReferenceEquals(c, analysis)).ToList();
        // Compact needs both the caller's condense flag and AnswersWithVerdictOnly. Without
        // condense, the full sections are always written.
        var compact = condense && AnswersWithVerdictOnly(ctx);

        if (analysis != null)
        {
            var compactText = compact ? CompactFindings() : string.Empty;
            // If CompactFindings returns empty because it threw, had no insights, or had nothing
            // informational to report, the full analysis text is used instead. A compact reply
            // therefore never loses the analysis body.
            sb.AppendLine(compactText.Length > 0 ? compactText : Condense(analysis.Result.Trim(), 2600, condense));
            sb.AppendLine();
        }

        if (clean.Count > 0)
        {
            // This is the only content only when no call is left to carry a section. Otherwise the
            // clean list is the short italic line.
            sb.Append(BuildCleanSection(clean, isOnlyContent: calls.Count == 0));
            sb.AppendLine();
        }

        // A compact reply closes with what it is based on. Without this line the person
        // reading cannot tell that there IS more evidence behind it - the whole point of
        // Expand - so they either think the answer is everything or come back expecting
        // more than they asked for.
        if (compact && rest.Count > 0)
        {
            sb.AppendLine("### What that is based on");
            sb.AppendLine();
            foreach (var c in rest)
            {
                // A summary of "failed" is not repeated as evidence. Such a call, like one with no
                // summary, is listed simply as read.
                var what = string.IsNullOrWhiteSpace(c.Summary) || c.Summary == "failed"
                    ? "read" : c.Summary;
                sb.AppendLine($"- **{Capitalise(Friendly(c.ToolName))}** - {what}");
            }
            sb.AppendLine();
            sb.AppendLine(string.IsNullOrWhiteSpace(ctx.TargetMachine)
                ? "_All of these were read in full. Use **Expand** for the detail, or ask for a snapshot of this machine's settings and concerns._"
                : "_All of these were read in full. Use **Expand** for the detail, or ask for a snapshot of " + ctx.TargetMachine + "'s settings and concerns._");
            sb.AppendLine();
            // Returning here skips AppendToolSection for the remaining calls. In compact mode this
            // list stands in for their full output.
            return;
        }

        foreach (var c in rest)
            AppendToolSection(sb, c, 1400, condense);
    }

    /// <summary>
    /// The health engine's open findings, as a compact list - identifier, title, severity,
    /// category. The compact triage reply leads with these, because a reply that drops them
    /// leaves a person with a word count and nothing they can act on.
    ///
    /// Only open findings are named. Informational notes stay where they were - behind
    /// Expand - so a healthy machine still gets a short answer rather than its whole report.
    /// </summary>
    private string CompactFindings()
    {
        IReadOnlyList<LocalInsight> all;
        try
        {
            // Any exception from the factory or its report gives empty, so the caller falls back
            // to the condensed analysis text. A null factory or null report counts as no insights.
            all = LocalReportFactory?.Invoke()?.Insights ?? new List<LocalInsight>();
        }
        catch
        {
            return string.Empty;
        }

        if (all.Count == 0) return string.Empty;

        // Worst first holds only while InsightSeverity's declared order runs from most to least
        // severe. OrderBy sorts by that order, not by name.
        var open = all.Where(i => i.Severity != InsightSeverity.Informational)
                      .OrderBy(i => i.Severity)
                      .ToList();
        // Everything not open is informational. For example, 7 insights with 3 open leaves 4
        // informational.
        var informational = all.Count - open.Count;

        if (open.Count == 0)
        {
            return informational == 0
                ? string.Empty
                : "The local analysis engine found nothing open - " + informational + " informational "
                + "note(s) only. Use **Expand** for those.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"**{open.Count} finding(s) open**, worst first:");
        sb.AppendLine();
        foreach (var insight in open)
        {
            // The identifier and category are optional. Each gets its own separator only when
            // present, so a bare title leaves no stray marks.
            var id = string.IsNullOrWhiteSpace(insight.Id) ? "" : "  `" + insight.Id + "`";
            var cat = string.IsNullOrWhiteSpace(insight.Category) ? "" : "  · _" + insight.Category + "_";
            sb.AppendLine($"- **{insight.Title}** - {insight.Severity}{id}{cat}");
        }

        sb.AppendLine();
        sb.AppendLine(informational > 0
            ? "_Each one has a fix - name it and I will give you the steps. " +
              informational + " informational note(s) are not listed; use **Expand** for the full report._"
            : "_Each one has a fix - name it and I will give you the steps. Use **Expand** for the full report._");

        // Trailing newlines are trimmed because the caller writes this with AppendLine and a blank
        // line of its own.
        return sb.ToString().TrimEnd();
    }
    /// <summary>
    /// The opening sentence of a triage reply, derived from the same tool output the body
    /// sections carry - so it cannot be wrong in a way the body is not.
    /// Empty when nothing worth a headline was found, which leaves the body to carry it.
    /// </summary>
    private static string BuildTriageHeadline(List<AgentToolCall> calls)
    {
        var problems = new List<string>();
        var clear    = new List<string>();

        foreach (var c in calls)
        {
            var s = c.Summary ?? string.Empty;
            switch (c.ToolName)
            {
                case "run_local_analysis":
                    if (s.Contains("critical", StringComparison.OrdinalIgnoreCase))
                        problems.Add(s);
                    break;
                case "get_threats":
                    // This match is case-sensitive, unlike the others: a lower-case "active" in a
                    // threats summary is not raised as a problem.
                    if (s.Contains("ACTIVE", StringComparison.Ordinal))
                        problems.Add(s);
                    break;
                case "get_av_coexistence":
                    if (s.Contains("GAP", StringComparison.OrdinalIgnoreCase))
                        problems.Add("antivirus protection gap");
                    break;
                case "get_pending_reboot":
                    if (s.Contains("degraded", StringComparison.OrdinalIgnoreCase))
                        problems.Add("a restart is needed before protection is complete");
                    break;
                case "get_defender_status":
                    // Only the Defender check can put a machine in the clear list. Every other
                    // tool either adds a problem or adds nothing.
                    if (s.Contains("RTP Off", StringComparison.OrdinalIgnoreCase))
                        problems.Add("real-time protection is off");
                    else
                        clear.Add(s);
                    break;
            }
        }

        if (problems.Count > 0)
            return "**Needs attention.** " + Capitalise(string.Join("; ", problems.Distinct())) + ".";
        // Problems win over a clear Defender summary, so a critical finding is never paired with
        // "Nothing critical found".
        if (clear.Count > 0)
            return "**Nothing critical found** in what I could read - " + string.Join(", ", clear.Distinct()) + ".";
        return string.Empty;
    }

    // ── Knowledge ──────────────────────────────────────────────────

    private void ComposeKnowledge(
        AgentContext ctx, List<AgentToolCall> calls, StringBuilder sb, bool condense)
    {
        // When the person named a machine and this machine's own tools returned something,
        // the registered procedure is generic. It stays in the reply, but it moves below the
        // machine's own results under a header of its own.
        var kb       = calls.FirstOrDefault(c => c.ToolName == "search_knowledge_base");
        var learn    = calls.FirstOrDefault(c => c.ToolName == "fetch_ms_learn");
        var research = calls.FirstOrDefault(c => c.ToolName == "research_web");

        bool hasOtherLocalResult = calls.Any(c =>
            c.ToolName is not ("search_knowledge_base" or "fetch_ms_learn" or "research_web")
            && c.Succeeded && !string.IsNullOrWhiteSpace(c.Result));

        // The procedure counts as generic only when a machine is named and some non-reference tool
        // returned text. Otherwise the knowledge base result leads in full.
        bool deviceProcedure = !string.IsNullOrWhiteSpace(ctx.TargetMachine)
                               && hasOtherLocalResult;

        if (kb != null && !deviceProcedure)
        {
            sb.AppendLine(kb.Result.Trim());
            sb.AppendLine();
        }

        // Microsoft Learn and the web research are labelled as the independent sources they
        // are, so their material does not read as part of the registered procedure.
        if (learn != null && !LooksUnavailable(learn.Result))
        {
            sb.AppendLine("### From Microsoft Learn");
            sb.AppendLine(learn.Result.Trim());
            sb.AppendLine();
        }

        if (research != null && !LooksUnavailable(research.Result))
        {
            sb.AppendLine("### Wider research");
            sb.AppendLine(research.Result.Trim());
            sb.AppendLine();
        }

        // This set includes failed calls and calls with empty results, unlike hasOtherLocalResult,
        // so each still gets its summary line under the machine heading.
        var otherTools = calls.Where(c =>
            c.ToolName is not ("search_knowledge_base" or "fetch_ms_learn" or "research_web")).ToList();

        if (otherTools.Count > 0)
        {
            sb.AppendLine(string.IsNullOrWhiteSpace(ctx.TargetMachine) ? "### On this machine" : "### On " + ctx.TargetMachine);
            foreach (var c in otherTools)
            {
                sb.AppendLine($"**{Capitalise(Friendly(c.ToolName))}** - {c.Summary}");
                sb.AppendLine();
                sb.AppendLine(Condense(c.Result, 900, condense));
                sb.AppendLine();
            }
        }

        if (kb != null && deviceProcedure)
        {
            sb.AppendLine("### Reference");
            // Here the procedure is reference below the machine's own results, so it is condensed
            // far harder, to 260, than the 900 each machine tool gets.
            sb.AppendLine(Condense(kb.Result.Trim(), 260, condense));
            sb.AppendLine();
        }
    }

    // ── Targeted lookup ────────────────────────────────────────────

    private void ComposeTargeted(
        AgentContext ctx, List<AgentToolCall> calls, List<AgentToolCall> clean,
        StringBuilder sb, bool condense, bool suppressLead = false)
    {
        var ok = calls.ToList();

        // The one sentence that answers the question comes first, when there is one.
        var lead = suppressLead ? string.Empty : DirectAnswer(ctx, ok);

        // When no direct answer is found, the more general lead sentence is tried. suppressLead
        // blanks both.
        if (string.IsNullOrWhiteSpace(lead))
            lead = suppressLead ? string.Empty : LeadSentence(ctx, ok, clean);

        if (!string.IsNullOrWhiteSpace(lead))
        {
            sb.AppendLine(BoldLine(lead).TrimEnd());
            sb.AppendLine();
        }

        // A lookup reply names what else it looked at, and whether that looking found
        // anything - the same coverage statement a triage reply carries. A specialist
        // states it without being asked: the negative half of a finding is part of the
        // finding.
        if (clean.Count > 0)
        {
            // As in triage, the clean checks stand alone only when no other call will write a
            // section.
            sb.Append(BuildCleanSection(clean, isOnlyContent: ok.Count == 0));
            sb.AppendLine();
        }

        foreach (var c in ok)
            AppendToolSection(sb, c, 2000, condense);
    }

    /// <summary>
    /// Open a tool's section under a heading, with the tool's summary as an italic line
    /// below it, followed by the tool's output.
    ///
    /// A tool may call its section something in its own voice by opening its output with a
    /// Markdown heading. That is used verbatim in place of the general one, because the tool
    /// knows what it has found and a label chosen here cannot. The summary line is still
    /// written, so the evidence reads back as it did.
    /// </summary>
    private static void AppendToolSection(StringBuilder sb, AgentToolCall call, int max, bool condense)
    {
        var body = Condense(call.Result ?? string.Empty, max, condense);
        var note = !string.IsNullOrWhiteSpace(call.Summary) && call.Summary != "failed"
            ? "_" + call.Summary + "_"
            : string.Empty;

        var trimmed = body.TrimStart();
        if (trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            var newline    = trimmed.IndexOf('\n');
            // The first row is the heading and the rest is body. With no newline, the whole output
            // is the heading and the body is empty.
            var headingRow = (newline < 0 ? trimmed : trimmed.Substring(0, newline)).TrimEnd();
            // Leading CR and LF are stripped so the body does not start with blank rows, which
            // would double the spacing set below.
            var remainder  = newline < 0 ? string.Empty : trimmed.Substring(newline + 1).TrimStart('\r', '\n');

            // Every leading hash is removed, whatever the level, so the tool's heading is always
            // written at level three. Keeping its own level would break the duplicate check.
            AppendSectionHeading(sb, headingRow.TrimStart('#', ' '));
            if (note.Length > 0) sb.AppendLine(note);
            sb.AppendLine();
            if (remainder.Length > 0)
                sb.AppendLine(remainder);
            sb.AppendLine();
            return;
        }

        AppendSectionHeading(sb, Capitalise(Friendly(call.ToolName)));
        if (note.Length > 0) sb.AppendLine(note);
        sb.AppendLine();
        sb.AppendLine(body);
        sb.AppendLine();
    }

    /// <summary>
    /// A second tool's answer to the same lead can share its heading with the first instead
    /// of opening a section for itself. Without this check the reply carried the same
    /// heading twice, one of them with nothing under it.
    ///
    /// The heading is compared with its hashes, exactly as it would be written, against the
    /// text the reply already holds.
    /// </summary>
    private static void AppendSectionHeading(StringBuilder sb, string heading)
    {
        var marker       = "### " + heading;
        var transcript   = sb.ToString();

        // The host's own sections are opened by writing one row ending in a newline, before
        // the body - so it may have landed with a blank line after it or with the tool's
        // body straight on the next row. Either is the same heading, for what this check is
        // asking: did a tool just write this heading and then carry on?
        bool alreadyOpen =
            transcript.Contains(marker + "\r\n", StringComparison.Ordinal) ||
            transcript.Contains(marker + "\n", StringComparison.Ordinal) ||
            transcript.TrimEnd().EndsWith(marker, StringComparison.Ordinal);

        if (alreadyOpen) return;

        // One row, and written before any of the body it names. The spacing belongs around
        // the section, which the caller already sets.
        sb.Append(marker);
        // Environment.NewLine may be CRLF or LF, which is why the check above looks for both
        // endings.
        sb.Append(Environment.NewLine);
    }
}
