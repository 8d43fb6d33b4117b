/*
 * Turns the rules engine's report for one device into an agent tool result with a markdown body,
 * NVD citations, a summary of the sections covered and a short direct answer. ExecuteAsync reads
 * the report through the provider delegate and narrows its four lists (vulnerabilities,
 * enforcement, configuration gaps, activity) to the topics found in the question. If narrowing
 * would leave nothing, it uses the whole report instead. Each non-empty list is then rendered as a
 * table with a row cap. BuildAnswer works from the same narrowed lists, so the answer sentence and
 * the tables describe the same findings. Cell escapes and shortens every free-text value placed in
 * a table cell.
 */
using System.Text;
using Dalvoza.Models.Agent;
using Dalvoza.ViewModels;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// The rules engine's verdict for this device - the deterministic code's opinion,
/// without the model. The verdict and its basis both come from rules code.
/// </summary>
public sealed class DeviceFindingsTool : IAgentTool
{
    /// <summary>
    /// Called on every ExecuteAsync, so each call sees whatever report the delegate returns at that
    /// moment. A null result means no report exists yet.
    /// </summary>
    private readonly Func<DeviceReport?> _provider;

    public DeviceFindingsTool(Func<DeviceReport?> provider) => _provider = provider;

    public string Name => "get_device_findings";

    public string Description =>
        "The rules engine's triage verdict for the device under investigation, with its " +
        "prioritised findings and the remediation attached to each one.";

    /// <summary>
    /// The phrasings that mean what this tool exists to answer, including questions
    /// about what to fix, what to check first and whether the host is compromised.
    /// </summary>
    public IReadOnlyList<string> Triggers { get; } =
    [
        "verdict", "finding", "findings", "risk", "risks", "posture", "triage", "assess",
        "summary", "summarise", "summarize", "healthy", "wrong", "problem", "problems",
        "issue", "issues", "fix", "remediate", "remediation", "priority", "prioritise",
        "prioritize", "worst", "first", "urgent", "recommend", "action", "actions",
        "what should i do", "next steps", "check next", "should i check", "check first",
        "where do i start", "what next", "look at first", "worth a look", "start with",
        "compromised", "compromise", "breached", "breach", "infected", "infect",
    ];

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        var report = _provider();
        if (report is null)
        {
            // Nothing is rendered without a report. The caller gets a reason instead of an empty
            // table.
            return Task.FromResult(AgentToolResult.Unavailable(
                "The rules engine has not produced a report for this device yet. Run the investigation first."));
        }

        // When the question names a subject, the findings are narrowed to it. A question
        // that names none gets the whole report, and an unrecognised word counts as none.
        var topics = AgentTopics.Detect(request.Question);
        // With no detected topics, every section counts as wanted. With topics {"activity"}, for
        // example, vulnerabilities are dropped and activity is kept whole.
        bool want(string topic) => topics.Count == 0 || topics.Contains(topic);

        var vulns = want("vulnerabilities") ? report.Vulnerabilities.ToList() : [];
        // Enforcement and gaps are filtered item by item rather than section by section.
        // Enforcement matches on its component, and a gap is kept if either its friendly name or
        // its category matches.
        var enforcement = report.Enforcement
            .Where(e => AgentTopics.Matches(e.Component, topics)).ToList();
        var gaps = topics.Count == 0
            ? report.ConfigGaps.ToList()
            : report.ConfigGaps
                .Where(g => AgentTopics.Matches(g.FriendlyName, topics) || AgentTopics.Matches(g.Category, topics))
                .ToList();
        var activity = want("activity") ? report.Activity.ToList() : [];

        // Only true when a topic was detected and at least one list lost items. For example, 3
        // vulnerabilities and 2 gaps with topics {"vulnerabilities"} and no matching gap gives 0 <
        // 2 gaps, so narrowed is true. This flag drives the "focused" note further down.
        var narrowed = topics.Count > 0 && (vulns.Count < report.Vulnerabilities.Count
            || enforcement.Count < report.Enforcement.Count
            || gaps.Count < report.ConfigGaps.Count
            || activity.Count < report.Activity.Count);

        // Asked about something the report has no section for, while the report does
        // hold findings - show all of it, so an empty result is not read as no findings
        // at all.
        if (topics.Count > 0 && vulns.Count == 0 && enforcement.Count == 0 && gaps.Count == 0
            && activity.Count == 0 && report.HasAnyDetails)
        {
            // The fallback restores every list and clears narrowed, so no "focused" note is added
            // to what is now the full report.
            vulns = report.Vulnerabilities.ToList();
            enforcement = report.Enforcement.ToList();
            gaps = report.ConfigGaps.ToList();
            activity = report.Activity.ToList();
            narrowed = false;
        }

        var sb = new StringBuilder();
        var citations = new List<AgentCitation>();

        // The verdict leads the result, in bold.
        sb.AppendLine($"**Verdict: {report.Verdict}**");
        sb.AppendLine();

        var sections = new List<string>();

        if (vulns.Count > 0)
        {
            // Exploitable CVEs come first, then higher CVSS. At most 15 rows are shown: with 20
            // CVEs, 15 rows appear and the note below reports 5 not shown.
            var shown = vulns.OrderByDescending(v => v.ExploitAvailable)
                .ThenByDescending(v => v.CvssScore).Take(15).ToList();
            // The section count uses the whole narrowed list, not just the rows shown.
            sections.Add(Plural(vulns.Count, "vulnerability", "vulnerabilities"));
            sb.AppendLine("### Unpatched vulnerabilities");
            sb.AppendLine();
            sb.AppendLine("| Priority | CVE | CVSS | Software | Exploit |");
            sb.AppendLine("| --- | --- | --- | --- | --- |");
            foreach (var v in shown)
            {
                var software = $"{v.SoftwareVendor} {v.SoftwareName} {v.SoftwareVersion}".Trim();
                sb.AppendLine($"| {v.PriorityLabel} | {v.Cve} | {v.CvssDisplay} | {Cell(software)} | {(v.ExploitAvailable ? "In the wild" : "None known")} |");
                // Citations are added only for rows actually shown and stop at 12, so up to 3 of
                // the 15 rows have no citation.
                if (citations.Count < 12)
                {
                    citations.Add(new AgentCitation
                    {
                        Label = v.Cve,
                        Source = "NVD",
                        Url = v.CveUrl,
                        Detail = $"CVSS {v.CvssDisplay} · {v.SoftwareName}",
                    });
                }
            }
            if (vulns.Count > shown.Count)
            {
                // The leading newline puts a blank line between the table and the note, so the
                // note is not read as a table row.
                sb.AppendLine($"\n_{vulns.Count - shown.Count} lower-priority CVEs not shown._");
            }
            sb.AppendLine();
        }

        if (enforcement.Count > 0)
        {
            sections.Add(Plural(enforcement.Count, "enforcement finding", "enforcement findings"));
            sb.AppendLine("### Enforcement activity");
            sb.AppendLine();
            sb.AppendLine("| Priority | Component | Rule | Verdict | Times | Example |");
            sb.AppendLine("| --- | --- | --- | --- | --- | --- |");
            // Enforcement rows keep the report's order and stop at 15. Unlike vulnerabilities,
            // this section has no "not shown" note.
            foreach (var e in enforcement.Take(15))
            {
                sb.AppendLine($"| {e.PriorityLabel} | {Cell(e.Component)} | {Cell(e.FriendlyName)} | {Cell(e.Verdict)} | {e.Count} | {Cell(e.Sample, 70)} |");
            }
            sb.AppendLine();
        }

        if (gaps.Count > 0)
        {
            sections.Add(Plural(gaps.Count, "configuration gap", "configuration gaps"));
            sb.AppendLine("### Configuration gaps");
            sb.AppendLine();
            sb.AppendLine("| Priority | Gap | Category | Why it matters |");
            sb.AppendLine("| --- | --- | --- | --- |");
            // Gaps allow up to 20 rows, and the impact text is cut at 120 characters rather than
            // the default 60.
            foreach (var g in gaps.Take(20))
            {
                sb.AppendLine($"| {g.PriorityLabel} | {Cell(g.FriendlyName)} | {Cell(g.Category)} | {Cell(g.Impact, 120)} |");
            }
            sb.AppendLine();
        }

        if (activity.Count > 0)
        {
            sections.Add(Plural(activity.Count, "activity finding", "activity findings"));
            sb.AppendLine("### Notable activity");
            sb.AppendLine();
            sb.AppendLine("| Kind | What happened | Detail | Times |");
            sb.AppendLine("| --- | --- | --- | --- |");
            foreach (var a in activity.Take(15))
            {
                sb.AppendLine($"| {Cell(a.Kind)} | {Cell(a.Summary)} | {Cell(a.Detail, 90)} | {a.Count} |");
            }
            sb.AppendLine();
        }

        if (narrowed)
        {
            // Each list is a subset of its report list, so every difference is zero or more. With
            // 4 vulnerabilities reduced to 0 and 3 gaps reduced to 1, hidden is 4 + 2 = 6.
            var hidden = report.Vulnerabilities.Count - vulns.Count
                       + (report.Enforcement.Count - enforcement.Count)
                       + (report.ConfigGaps.Count - gaps.Count)
                       + (report.Activity.Count - activity.Count);
            if (hidden > 0)
            {
                sb.AppendLine("_Focused on your question. The full assessment has " + hidden +
                              " more finding(s) on other subjects - ask for an overall assessment to see them._");
                sb.AppendLine();
            }
        }

        // A partial report is still a report, but the reader has to know what it did
        // not check.
        if (report.HasErrors && !string.IsNullOrWhiteSpace(report.ErrorSummary))
        {
            sb.AppendLine("### Not checked");
            sb.AppendLine("These sections failed to run, so nothing above rules them out:");
            sb.AppendLine(report.ErrorSummary);
            sb.AppendLine();
        }

        // With no details and no errors, the result is returned early as Empty. When checks
        // failed, the code falls through to Ok so the "Not checked" section is delivered as a
        // normal result.
        if (!report.HasAnyDetails)
        {
            sb.AppendLine("The rules engine found no prioritised findings for this device in the investigation window.");
            if (!report.HasErrors)
            {
                return Task.FromResult(AgentToolResult.Empty("no findings", sb.ToString().TrimEnd()));
            }
        }

        // Lists the sections in rendering order, for example "2 vulnerabilities, 1 configuration
        // gap".
        var coveredSection = sections.Count > 0 ? string.Join(", ", sections) : "no findings";
        return Task.FromResult(AgentToolResult.Ok(
            sb.ToString().TrimEnd(),
            coveredSection, citations,
            signals: null,
            answer: BuildAnswer(report, vulns, enforcement, gaps, activity)));
    }

    /// <summary>
    /// A direct answer in the question's own terms: the verdict, what it rests on and
    /// the highest-priority item.
    ///
    /// With nothing to report, a clean report gets a plain "nothing to raise" sentence,
    /// and a report with failed checks gets null rather than a statement it cannot back.
    /// </summary>
    private static string? BuildAnswer(DeviceReport report,
        IReadOnlyList<CveDetail> vulns, IReadOnlyList<EnforcementDetail> enforcement,
        IReadOnlyList<ConfigGapDetail> gaps, IReadOnlyList<ActivityDetail> activity)
    {
        // Counts the narrowed lists, not the report's, so the answer matches the tables that were
        // rendered.
        var total = vulns.Count + enforcement.Count + gaps.Count + activity.Count;
        if (total == 0)
        {
            // When checks failed and nothing was found, a "nothing to raise" sentence could be
            // wrong, so no answer is given.
            return report.HasErrors
                ? null
                : $"The rules engine found nothing to raise on {DeviceLabel(report)}.";
        }

        var parts = new List<string>();
        if (vulns.Count > 0) parts.Add(Plural(vulns.Count, "unpatched vulnerability", "unpatched vulnerabilities"));
        if (enforcement.Count > 0) parts.Add(Plural(enforcement.Count, "enforcement finding", "enforcement findings"));
        if (gaps.Count > 0) parts.Add(Plural(gaps.Count, "configuration gap", "configuration gaps"));
        if (activity.Count > 0) parts.Add(Plural(activity.Count, "activity finding", "activity findings"));

        var sb = new StringBuilder();
        // Parts are joined in a fixed order: vulnerabilities, enforcement, gaps, then activity.
        sb.Append($"The rules engine puts {DeviceLabel(report)} at {report.Verdict}, on {Join(parts)}.");

        // The highest-priority item is taken from the first enforcement finding, then the
        // first configuration gap, then the first vulnerability.
        var worst = enforcement.FirstOrDefault()?.FriendlyName
            ?? gaps.FirstOrDefault()?.FriendlyName
            ?? vulns.FirstOrDefault()?.Cve;
        if (!string.IsNullOrWhiteSpace(worst))
        {
            sb.Append($" The highest-priority item is {worst}.");
        }

        if (report.HasErrors)
        {
            // Appended after the verdict so that a partial result is never read as a full
            // all-clear.
            sb.Append(" Some checks did not run, so this is not a clean bill of health - see what was not checked below.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// A blank device name falls back to the generic "this device".
    /// </summary>
    private static string DeviceLabel(DeviceReport report) =>
        string.IsNullOrWhiteSpace(report.DeviceName) ? "this device" : report.DeviceName;

    /// <summary>
    /// One item is returned as is, two give "a and b", three give "a, b and c". BuildAnswer only
    /// calls this once total is above zero, so the list always has at least one entry.
    /// </summary>
    private static string Join(List<string> items) => items.Count == 1
        ? items[0]
        : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];

    /// <summary>
    /// For example, 1 gives "1 vulnerability" and 0 gives "0 vulnerabilities".
    /// </summary>
    private static string Plural(int count, string one, string many) =>
        $"{count} {(count == 1 ? one : many)}";

    private static string Cell(string? value, int max = 60)
    {
        // Null or whitespace values become an empty cell, so the table keeps its shape.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // Line breaks become spaces so a row stays on one markdown line, and pipes are escaped so
        // they do not split the cell.
        var text = value.Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();
        // Text longer than max is cut to max characters and followed by an ellipsis. A
        // 75-character sample with max 70 keeps its first 70 characters.
        return text.Length <= max ? text : text[..max] + "…";
    }
}
