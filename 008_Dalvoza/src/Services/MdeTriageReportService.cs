/*
 * Turns the state held by a MainViewModel into a Markdown triage report and, when asked, into a
 * standalone HTML page. BuildMarkdown reads the view model section by section and also calls the
 * health-snapshot and live-exclusion services itself. Both export methods start from that
 * Markdown. The HTML path then runs it through a small line-based translator and wraps the result
 * in a page with inline CSS, JavaScript, a verdict banner and a table of contents. The translator
 * recognises only the line shapes BuildMarkdown emits: headings, list items, pipe tables, rules
 * and plain paragraphs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Building the Markdown (and optionally HTML) triage report from the current
/// view-model state.
/// </summary>
public static class MdeTriageReportService
{
    /// <summary>
    /// Outcome of an export. Path is filled on failure as well as on success, so callers can name
    /// the file they tried to write. Error carries only the exception message.
    /// </summary>
    public sealed record ExportResult(bool Success, string? Path, string? Error);

    /// <summary>
    /// Builds the Markdown and writes it to filePath as UTF-8, replacing any existing file. It
    /// never throws; any failure becomes a failed ExportResult.
    /// </summary>
    public static async Task<ExportResult> ExportMarkdownAsync(
        MainViewModel vm, string filePath, CancellationToken ct)
    {
        // The catch below is a plain Exception catch, so cancellation through ct also ends up as a
        // failed result holding the cancellation message, not as a thrown exception.
        try
        {
            var md = BuildMarkdown(vm);
            // ConfigureAwait(false) means the code after the write does not need the caller's
            // synchronization context; only the immutable result is built there.
            await File.WriteAllTextAsync(filePath, md, Encoding.UTF8, ct).ConfigureAwait(false);
            return new ExportResult(true, filePath, null);
        }
        catch (Exception ex)
        {
            return new ExportResult(false, filePath, ex.Message);
        }
    }

    /// <summary>
    /// Same flow as ExportMarkdownAsync, with two extra steps. The Markdown is converted to an HTML
    /// body, and the headings collected during that conversion become the page's table of contents.
    /// </summary>
    public static async Task<ExportResult> ExportHtmlAsync(
        MainViewModel vm, string filePath, CancellationToken ct)
    {
        try
        {
            var md = BuildMarkdown(vm);
            // The out list is filled in the same pass that writes each section element, so each
            // table-of-contents id matches an element id in bodyHtml.
            var bodyHtml = MarkdownToHtml(md, out var tocEntries);
            // WrapHtml adds the head, the header with the verdict, the toolbar, the contents nav
            // and the scripts around the body.
            var html = WrapHtml(bodyHtml, vm, tocEntries);
            await File.WriteAllTextAsync(filePath, html, Encoding.UTF8, ct).ConfigureAwait(false);
            return new ExportResult(true, filePath, null);
        }
        catch (Exception ex)
        {
            return new ExportResult(false, filePath, ex.Message);
        }
    }

    // -- Markdown builder ------------------------------------------------

    public static string BuildMarkdown(MainViewModel vm)
    {
        // Sections are written in a fixed order: header, System, Defender Status, Health Snapshot,
        // Firewall Profiles, Exclusions, WDAC, Compliance and Support findings, followed by a
        // footer. Every interpolated text value passes through EscMd, so a pipe or line break
        // inside data cannot break a table row.
        var sb = new StringBuilder();
        // Read once, so the header timestamp ("yyyy-MM-dd HH:mm:ss zzz", local time with offset)
        // and the round-trip "O" footer timestamp show the same instant.
        var now = DateTime.Now;

        sb.AppendLine("# MDE Triage Report");
        sb.AppendLine();
        sb.AppendLine($"- **Generated:** {now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"- **Toolkit:** {vm.AppVersionDisplay}");
        sb.AppendLine($"- **Run mode:** {vm.RunModeDisplay}");
        sb.AppendLine($"- **Target:** {vm.EffectiveTargetMachine} ({(vm.IsRemote ? "remote" : "local")})");
        sb.AppendLine($"- **Last refreshed:** {vm.LastRefreshedDisplay}");
        sb.AppendLine();

        // -- System -------------------------------------------------------
        sb.AppendLine("## System");
        sb.AppendLine();
        sb.AppendLine("| Property | Value |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Machine | {EscMd(vm.CurrentSystem.MachineName)} |");
        sb.AppendLine($"| Current user | {EscMd(vm.CurrentSystem.CurrentUser)} |");
        sb.AppendLine($"| IP address | {EscMd(vm.CurrentSystem.IPAddress)} |");
        sb.AppendLine($"| Join type | {EscMd(vm.CurrentSystem.JoinType)} |");
        sb.AppendLine($"| Intune enrollment | {EscMd(vm.IntuneEnrollmentDisplay)} |");
        sb.AppendLine();

        // -- Defender status ---------------------------------------------
        var d = vm.DefenderStatus;
        sb.AppendLine("## Defender Status");
        sb.AppendLine();
        sb.AppendLine("| Setting | Value |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Real-Time Protection | {EscMd(d.RealTimeProtection)} |");
        sb.AppendLine($"| Running Mode | {EscMd(d.AMRunningMode)} |");
        sb.AppendLine($"| Tamper Protection | {EscMd(d.TamperProtectionDisplay)} |");
        sb.AppendLine($"| Cloud-Delivered Protection | {EscMd(d.CloudProtection)} |");
        sb.AppendLine($"| Sample Submission | {EscMd(d.SampleSubmission)} |");
        sb.AppendLine($"| IOAV | {EscMd(d.IoavProtection)} |");
        sb.AppendLine($"| On-Access | {EscMd(d.OnAccessProtection)} |");
        sb.AppendLine($"| Smart App Control | {EscMd(d.SmartAppControl)} |");
        sb.AppendLine($"| Device Control | {EscMd(d.DeviceControlState)} ({EscMd(d.DeviceControlDefaultEnforcementDisplay)}) |");
        sb.AppendLine($"| Platform version | {EscMd(d.AMProductVersion)} ({(vm.PlatformUpToDate ? "up to date" : "behind")}) |");
        sb.AppendLine($"| Engine version | {EscMd(d.AMEngineVersion)} ({(vm.EngineUpToDate ? "up to date" : "behind")}) |");
        sb.AppendLine($"| AV signature age | {EscMd(d.AntivirusSignatureAge)} |");
        sb.AppendLine($"| ASW signature age | {EscMd(d.AntispywareSignatureAge)} |");
        // A null age prints "Unknown" in place of a number of days.
        sb.AppendLine($"| Last Quick Scan | {d.QuickScanAgeDays?.ToString() ?? "Unknown"} d ago |");
        sb.AppendLine($"| Last Full Scan | {d.FullScanAgeDays?.ToString() ?? "Unknown"} d ago |");
        sb.AppendLine();

        // -- Health snapshot ---------------------------------------------
        try
        {
            // The snapshot is built here, inside the try, so an exception from the health service
            // drops this section and the report continues with the sections after it.
            var snap = MdeHealthSnapshotService.Build(vm);
            sb.AppendLine("## Health Snapshot");
            sb.AppendLine();
            // HealthPercent is formatted with no decimals, so 87.6 prints as "88%".
            sb.AppendLine($"**{snap.OverallGrade}** - score {snap.HealthPercent:0}%  " +
                          $"({snap.CriticalCount} critical, {snap.WarnCount} warning, " +
                          $"{snap.GoodCount} good, {snap.UnknownCount} unknown)");
            sb.AppendLine();
            sb.AppendLine("| Severity | Pillar | Verdict | Detail |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var r in snap.Results)
            {
                sb.AppendLine($"| {SevBadge(r.Severity)} | {EscMd(r.Pillar)} | {EscMd(r.Verdict)} | {EscMd(r.Detail)} |");
            }
            // Only results with a non-blank Recommendation are listed. When none have one, the
            // Recommendations heading is left out entirely.
            var withRecs = snap.Results.Where(x => !string.IsNullOrWhiteSpace(x.Recommendation)).ToList();
            if (withRecs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Recommendations");
                foreach (var r in withRecs)
                    sb.AppendLine($"- **{EscMd(r.Pillar)}** - {EscMd(r.Recommendation!)}");
            }
            sb.AppendLine();
        }
        catch { /* never break the report on a snapshot bug */ }

        // -- Firewall profiles -------------------------------------------
        sb.AppendLine("## Firewall Profiles");
        sb.AppendLine();
        // A null collection and an empty collection both produce the same placeholder sentence, so
        // the section heading is always present.
        if (vm.FirewallProfileStatusesDisplay is null || vm.FirewallProfileStatusesDisplay.Count == 0)
        {
            sb.AppendLine("_No firewall profile data captured._");
        }
        else
        {
            sb.AppendLine("| Profile | Enabled | Inbound | Outbound |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var p in vm.FirewallProfileStatusesDisplay)
            {
                sb.AppendLine($"| {EscMd(p.Profile)} | {(p.Enabled ? "On" : "Off")} | {EscMd(p.InboundPolicy)} | {EscMd(p.OutboundPolicy)} |");
            }
        }
        sb.AppendLine();

        // -- Defender exclusions (live enumeration) ----------------------
        try
        {
            // Passing null asks for the local machine. TargetMachine is passed only in remote
            // mode, so a stale target name is ignored when running locally.
            var excl = MdeLiveExclusionsService.Query(vm.IsRemote ? vm.TargetMachine : null);
            sb.AppendLine("## Defender Exclusions (live)");
            sb.AppendLine();
            // A reported Error replaces the counts and the table with a single italic line. An
            // exception thrown by the query is handled by the catch further down, which writes its
            // own heading and message.
            if (excl.Error is not null)
            {
                sb.AppendLine($"_Could not enumerate exclusions: {EscMd(excl.Error)}_");
            }
            else
            {
                // The summary line is written even when Total is 0, so an empty result still
                // states "Total: **0**".
                sb.AppendLine($"Total: **{excl.Total}** - High: {excl.HighRiskCount}, Medium: {excl.MediumRiskCount}, Low: {excl.LowRiskCount}.");
                sb.AppendLine();
                if (excl.Total > 0)
                {
                    sb.AppendLine("| Risk | Type | Value | Why |");
                    sb.AppendLine("|---|---|---|---|");
                    // Rows sort by RiskOrder descending, then by Type and then by Value. For
                    // example, a High path, a Medium process and an unrecognised level come out in
                    // that order, with the unrecognised level last at rank 0.
                    foreach (var e in excl.Exclusions.OrderByDescending(e => RiskOrder(e.RiskLevel)).ThenBy(e => e.Type).ThenBy(e => e.Value))
                    {
                        sb.AppendLine($"| {EscMd(e.RiskLevel)} | {EscMd(e.Type)} | `{EscMd(e.Value)}` | {EscMd(MdeLiveExclusionsService.ExplainRisk(e))} |");
                    }
                }
            }
            sb.AppendLine();
        }
        catch (Exception ex)
        {
            // The heading is written here as well because the exception may come from Query,
            // before the normal heading has been appended.
            sb.AppendLine("## Defender Exclusions (live)");
            sb.AppendLine();
            sb.AppendLine($"_Exclusion query failed: {EscMd(ex.Message)}_");
            sb.AppendLine();
        }

        // -- WDAC --------------------------------------------------------
        sb.AppendLine("## Application Control (WDAC)");
        sb.AppendLine();
        if (vm.WdacPolicies is null || vm.WdacPolicies.Count == 0)
        {
            sb.AppendLine("_No active WDAC .cip policies were found._");
        }
        else
        {
            // The count line gives the full number of policies, while the table below lists at
            // most the first 50.
            sb.AppendLine($"{vm.WdacPolicies.Count} active policy/policies:");
            sb.AppendLine();
            sb.AppendLine("| Policy ID | Signed | File rules | Signer rules |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var p in vm.WdacPolicies.Take(50))
            {
                sb.AppendLine($"| `{EscMd(p.PolicyId)}` | {(p.IsSigned ? "Yes" : "No")} | {p.FileRuleCount} | {p.SignerCount} |");
            }
        }
        sb.AppendLine();

        // -- Compliance --------------------------------------------------
        sb.AppendLine("## Compliance");
        sb.AppendLine();
        // A null or empty list means no baseline is loaded, so no percentage is shown.
        if (vm.ComplianceItems is null || vm.ComplianceItems.Count == 0)
        {
            sb.AppendLine("_No compliance baseline loaded._");
        }
        else
        {
            // Shows the view model's percentage next to a pass/total tally counted here. For
            // example, 45 compliant out of 50 prints "(45/50)".
            sb.AppendLine($"Overall: **{vm.CompliancePercentage:0}% compliant** ({vm.ComplianceItems.Count(c => c.Compliant)}/{vm.ComplianceItems.Count}).");
            sb.AppendLine();
            // Only non-compliant items get table rows, capped at 100. When everything passes, just
            // the Overall line appears.
            var failing = vm.ComplianceItems.Where(c => !c.Compliant).ToList();
            if (failing.Count > 0)
            {
                sb.AppendLine("### Failing settings");
                sb.AppendLine();
                sb.AppendLine("| Setting | Required | Current |");
                sb.AppendLine("|---|---|---|");
                foreach (var c in failing.Take(100))
                {
                    sb.AppendLine($"| {EscMd(c.Name)} | {EscMd(c.RequiredDisplay)} | {EscMd(c.CurrentDisplay)} |");
                }
            }
        }
        sb.AppendLine();

        // -- Support findings --------------------------------------------
        var sup = vm.CurrentMpSupport;
        // The whole section is left out when no support bundle is loaded. There is no placeholder
        // here, unlike the sections above.
        if (sup is not null)
        {
            sb.AppendLine("## Support Bundle Findings");
            sb.AppendLine();
            // A missing cab path shows as "(unknown)".
            sb.AppendLine($"- Source: `{EscMd(sup.SourceCabPath ?? "(unknown)")}`");
            sb.AppendLine($"- Issues: {vm.MpSupportIssuesCriticalCount} critical / {vm.MpSupportIssuesErrorCount} error / {vm.MpSupportIssuesWarningCount} warning");
            sb.AppendLine($"- Detections parsed: {vm.MpSupportDetections.Count}");
            sb.AppendLine($"- Log errors loaded: {vm.MpSupportLogErrors.Count}");
            sb.AppendLine();
            // Ranks Critical, then Error, then Warning, then any other severity, and keeps the top
            // 20. OrderBy is a stable sort, so issues of equal severity keep their source order.
            var issues = vm.MpSupportIssues
                .OrderBy(i => i.Severity switch
                {
                    MpSupportIssueSeverity.Critical => 0,
                    MpSupportIssueSeverity.Error    => 1,
                    MpSupportIssueSeverity.Warning  => 2,
                    _ => 3
                })
                .Take(20)
                .ToList();
            if (issues.Count > 0)
            {
                sb.AppendLine("| Severity | Component | Title | Recommended action |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var i in issues)
                {
                    sb.AppendLine($"| {i.Severity} | {EscMd(i.Component)} | {EscMd(i.Title)} | {EscMd(i.RecommendedAction)} |");
                }
            }
            sb.AppendLine();
        }

        // -- Footer ------------------------------------------------------
        sb.AppendLine("---");
        // The footer rule and this line end up inside the last section card in the HTML, because
        // the translator closes sections only at the next top-level or second-level heading or at
        // the end of input.
        sb.AppendLine($"_Report generated by Dalvoza on {now:O}._");

        return sb.ToString();
    }

    /// <summary>
    /// Null or empty input gives "". Pipes are backslash-escaped so they are not read as column
    /// breaks. CR and LF become spaces so a value stays on one Markdown line; for example,
    /// "a|b\r\nc" becomes "a\|b  c".
    /// </summary>
    private static string EscMd(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Matching ignores case, so "HIGH" and "High" both rank 3. Null and unrecognised levels rank 0
    /// and sort last under the descending order used for exclusions.
    /// </summary>
    private static int RiskOrder(string? risk) => risk?.ToLowerInvariant() switch
    {
        "high"   => 3,
        "medium" => 2,
        "low"    => 1,
        _        => 0
    };

    /// <summary>
    /// Maps a health severity to a coloured-circle label for the snapshot table. Any severity
    /// without its own case, including Unknown, becomes the white-circle "Unknown" label.
    /// </summary>
    private static string SevBadge(HealthSeverity sev) => sev switch
    {
        HealthSeverity.Critical => "🔴 Critical",
        HealthSeverity.Warning  => "🟡 Warning",
        HealthSeverity.Good     => "🟢 OK",
        _                       => "⚪ Unknown"
    };

    // -- MD-to-HTML mini translator --------------------------------------
    // ## sections come out as <details> blocks for click-to-collapse; the
    // h2 headings are collected into a table of contents.
    private static string MarkdownToHtml(string md) =>
        MarkdownToHtml(md, out _);

    /// <summary>
    /// Processes one line at a time. Three flags track an open list, table or section, and every
    /// branch closes whichever blocks cannot continue before it writes its own output. Each
    /// second-level heading opens a section card that stays open through lower-level headings,
    /// lists and tables until the next top-level or second-level heading or the end of input.
    /// </summary>
    private static string MarkdownToHtml(string md, out System.Collections.Generic.List<(string Id, string Label)> tocEntries)
    {
        tocEntries = new();
        var sb = new System.Text.StringBuilder();
        // CRLF is normalised first so Split('\n') leaves no stray carriage returns; TrimEnd below
        // also removes trailing whitespace.
        var lines = md.Replace("\r\n", "\n").Split('\n');
        var inTable = false;
        var inUl = false;
        var inSection = false;

        // Each local helper writes its closing tag only when its flag is set and then clears the
        // flag, so calling it twice in a row is harmless.
        void CloseList()    { if (inUl)    { sb.AppendLine("</ul>");              inUl = false; } }
        void CloseTable()   { if (inTable) { sb.AppendLine("</tbody></table>");   inTable = false; } }
        void CloseSection() { if (inSection){ sb.AppendLine("</details></section>"); inSection = false; } }

        // Numbering starts at 1 for each call, so ids run section-1, section-2 and so on in
        // heading order. Because the Health Snapshot section can be missing, the same heading may
        // receive a different number in different reports.
        int sectionCounter = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            // "## X" does not match here, because its second character is '#' and not a space, so
            // the order of these heading checks does not cause second-level headings to be read as
            // top-level ones.
            if (line.StartsWith("# "))
            {
                CloseList(); CloseTable(); CloseSection();
                sb.Append("<h1>").Append(InlineMd(line[2..])).AppendLine("</h1>");
            }
            else if (line.StartsWith("## "))
            {
                CloseList(); CloseTable(); CloseSection();
                sectionCounter++;
                var label = line[3..];
                var id = "section-" + sectionCounter;
                // The raw label is stored; WrapHtml HTML-encodes it for the contents list, while
                // the heading itself gets full inline formatting through InlineMd.
                tocEntries.Add((id, label));
                // Sections open expanded, and the summary holds the h2 so clicking the heading
                // collapses the card.
                sb.Append("<section id=\"").Append(id).Append("\" class=\"card\"><details open><summary><h2>")
                  .Append(InlineMd(label))
                  .AppendLine("</h2></summary>");
                inSection = true;
            }
            else if (line.StartsWith("### "))
            {
                // A third-level heading does not close the section, so subsections such as
                // Recommendations stay inside their parent card.
                CloseList(); CloseTable();
                sb.Append("<h3>").Append(InlineMd(line[4..])).AppendLine("</h3>");
            }
            else if (line == "---")
            {
                CloseList(); CloseTable();
                sb.AppendLine("<hr/>");
            }
            else if (line.StartsWith("- "))
            {
                CloseTable();
                // Consecutive "- " lines share one ul. A blank or non-list line closes it.
                if (!inUl) { sb.AppendLine("<ul>"); inUl = true; }
                sb.Append("<li>").Append(InlineMd(line[2..])).AppendLine("</li>");
            }
            else if (line.StartsWith("|") && line.EndsWith("|"))
            {
                // For example, "| a | b |" splits to ["a","b"], and "|---|---|" splits to
                // ["---","---"], which the next line marks as a divider.
                var cells = SplitMdRow(line);
                // A cell counts toward a divider only if it is non-empty and made up of just
                // dashes and colons, so a row with an empty cell is never treated as a divider.
                var isDivider = cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':'));
                // The first pipe row of a table always becomes the header, whether or not it looks
                // like a divider. The divider test matters only for later rows, where the Markdown
                // separator row is dropped.
                if (!inTable)
                {
                    CloseList();
                    sb.AppendLine("<table class=\"sortable\"><thead><tr>");
                    foreach (var c in cells) sb.Append("<th>").Append(InlineMd(c)).Append("</th>");
                    sb.AppendLine("</tr></thead><tbody>");
                    inTable = true;
                }
                else if (!isDivider)
                {
                    sb.Append("<tr>");
                    foreach (var c in cells) sb.Append("<td>").Append(InlineMd(c)).Append("</td>");
                    sb.AppendLine("</tr>");
                }
            }
            else if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line ends lists and tables but not the section, so the blank lines
                // between blocks keep them inside the same card.
                CloseList(); CloseTable();
            }
            else
            {
                CloseTable(); CloseList();
                sb.Append("<p>").Append(InlineMd(line)).AppendLine("</p>");
            }
        }
        // Anything still open at the end of input is closed, so the body is well-formed HTML even
        // when the Markdown ends inside a table or list.
        CloseList(); CloseTable(); CloseSection();
        return sb.ToString();
    }

    /// <summary>
    /// Trim('|') removes the outer pipes before splitting, so there are no empty cells at either
    /// end. Each cell is then trimmed of surrounding spaces.
    /// </summary>
    private static string[] SplitMdRow(string line)
    {
        return line.Trim('|')
                   .Split('|')
                   .Select(c => c.Trim())
                   .ToArray();
    }

    private static string InlineMd(string s)
    {
        // Encoding happens before the tag replacements, so angle brackets in the data cannot form
        // markup, while the code, strong and em tags added afterwards stay intact.
        s = HtmlEncode(s);
        // Backtick spans become code. The pattern needs at least one character between the
        // backticks, so "``" is left alone.
        s = System.Text.RegularExpressions.Regex.Replace(s, "`([^`]+)`", "<code>$1</code>");
        // Runs before the single-asterisk rule. The lazy match pairs each "**" with the nearest
        // following one, so "**a** and **b**" produces two strong elements.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        // The lookarounds stop a lone asterisk from matching when it sits next to another
        // asterisk, so any double asterisks left over from the previous step are not turned into
        // em.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<!\*)\*(?!\*)([^*]+)\*(?!\*)", "<em>$1</em>");
        // Turns the "\|" escape added by EscMd back into a plain pipe for list items, paragraphs
        // and headings.
        s = s.Replace("\\|", "|");
        return s;
    }

    /// <summary>
    /// Replaces "&amp;" first, so the entities produced by the next two replacements are not
    /// encoded a second time.
    /// </summary>
    private static string HtmlEncode(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Builds the full page around the translated body. The order is head with styles, header with
    /// host name and verdict, sticky toolbar, optional contents nav, main, and scripts last so they
    /// run after the tables and sections exist.
    /// </summary>
    private static string WrapHtml(string body, MainViewModel vm, System.Collections.Generic.List<(string Id, string Label)> toc)
    {
        // A blank TargetMachine falls back to "MDE Triage" for both the title element and the
        // header.
        var titleHost = HtmlEncode(string.IsNullOrWhiteSpace(vm.TargetMachine) ? "MDE Triage" : vm.TargetMachine);
        // The css part becomes the suffix of a verdict-* class; TriageStyles defines healthy,
        // review, degraded and unknown.
        var (verdictCss, verdictWord, verdictSub) = ClassifyTriageVerdict(vm);

        // The builder starts with a 32 KB capacity because the inline styles and scripts alone
        // take several kilobytes.
        var sb = new System.Text.StringBuilder(32 * 1024);
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\"><head>\n");
        sb.Append("<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>MDE Triage Report - ").Append(titleHost).Append("</title>\n");
        sb.Append(TriageStyles());
        sb.Append("</head><body>\n");

        sb.Append("<header class=\"report-header\">\n");
        sb.Append("<div class=\"report-title\">MDE Triage Report - ").Append(titleHost).Append("</div>\n");
        // The "u" format gives a sortable universal-style timestamp such as "2000-01-01
        // 12:00:00Z".
        sb.Append("<div class=\"report-sub\">Generated ").Append(HtmlEncode(DateTime.Now.ToString("u")));
        if (vm.IsRemote)
            sb.Append("  ·  <span class=\"pill pill-info\">Remote</span>");
        sb.Append("</div>\n");

        sb.Append("<div class=\"verdict verdict-").Append(verdictCss).Append("\">");
        sb.Append("Overall verdict: <strong>").Append(HtmlEncode(verdictWord)).Append("</strong>");
        if (!string.IsNullOrEmpty(verdictSub))
            sb.Append("  <span class=\"verdict-sub\">- ").Append(HtmlEncode(verdictSub)).Append("</span>");
        sb.Append("</div>\n");
        sb.Append("</header>\n");

        // Sticky toolbar + ToC
        sb.Append("<div class=\"toolbar\">\n");
        sb.Append("<input type=\"search\" id=\"searchBox\" placeholder=\"Search this report (Ctrl+F also works)\" oninput=\"filterReport(this.value)\">\n");
        sb.Append("<button type=\"button\" onclick=\"expandAll(true)\">Expand all</button>\n");
        sb.Append("<button type=\"button\" onclick=\"expandAll(false)\">Collapse all</button>\n");
        sb.Append("<button type=\"button\" onclick=\"window.print()\">Print</button>\n");
        sb.Append("</div>\n");

        // The nav is left out when no second-level headings were found.
        if (toc is not null && toc.Count > 0)
        {
            sb.Append("<nav class=\"toc\"><strong>Contents</strong><ul>\n");
            foreach (var (id, label) in toc)
                sb.Append("<li><a href=\"#").Append(id).Append("\">").Append(HtmlEncode(label)).Append("</a></li>\n");
            sb.Append("</ul></nav>\n");
        }

        sb.Append("<main>\n");
        // The body is inserted as it is: MarkdownToHtml has already encoded every piece of text it
        // emitted.
        sb.Append(body);
        sb.Append("</main>\n");
        sb.Append(TriageScripts());
        sb.Append("</body></html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Counts "bad" and "warn" signals and maps the result. Any bad signal gives DEGRADED;
    /// otherwise any warning gives REVIEW; otherwise HEALTHY. For example, real-time protection
    /// "Off" alone gives DEGRADED, while only an outdated engine gives REVIEW.
    /// </summary>
    private static (string css, string word, string sub) ClassifyTriageVerdict(MainViewModel vm)
    {
        // Tally Defender / firewall / version issues, then map the total.
        int bad = 0, warn = 0;

        // Only "bad" and "warn" are counted; "ok" and "unknown" results from CssStateFor add
        // nothing.
        void Bump(string css) { if (css == "bad") bad++; else if (css == "warn") warn++; }

        var d = vm.DefenderStatus;
        // With no Defender status, none of the three protection checks contribute, and the verdict
        // rests on firewall logging and version status alone.
        if (d is not null)
        {
            Bump(CssStateFor(d.RealTimeProtection));
            Bump(CssStateFor(d.CloudProtection));
            // The nullable flag is turned into a word so CssStateFor can classify it: true gives
            // "On" (ok), false gives "Off" (bad), and null gives "Unknown", which is not counted.
            var tamper = d.IsTamperProtected == true ? "On" : d.IsTamperProtected == false ? "Off" : "Unknown";
            Bump(CssStateFor(tamper));
        }

        // Any non-blank firewall logging message counts as one warning, whatever its text says.
        if (!string.IsNullOrWhiteSpace(vm.FirewallLoggingStatusMessage))
            warn++;
        if (!vm.PlatformUpToDate) warn++;
        if (!vm.EngineUpToDate) warn++;

        // Bad signals win over any number of warnings.
        if (bad > 0) return ("degraded", "DEGRADED", "action needed");
        if (warn > 0) return ("review", "REVIEW", "review recommended");
        return ("healthy", "HEALTHY", "no action needed");
    }

    /// <summary>
    /// Returns the inline stylesheet. CSS variables give a light palette and swap it under
    /// prefers-color-scheme: dark. The sticky offsets are stacked: toolbar at 0, contents at 45px,
    /// table headers at 110px. The card scroll margin also uses 110px so that contents links land
    /// below the sticky bars. Print media hides the toolbar and contents.
    /// </summary>
    private static string TriageStyles()
    {
        return @"<style>
:root {
  --bg: #f6f7fb;
  --card-bg: #ffffff;
  --text: #202124;
  --muted: #5f6368;
  --border: #dadce0;
  --accent: #0066cc;
  --header-grad-start: #0f4d92;
  --header-grad-end: #2b6cb0;
}
@media (prefers-color-scheme: dark) {
  :root {
    --bg: #16181d;
    --card-bg: #23262d;
    --text: #eceff4;
    --muted: #98a1af;
    --border: #363a44;
    --accent: #6ab0ff;
  }
}
* { box-sizing: border-box; }
html, body { margin: 0; padding: 0; background: var(--bg); color: var(--text); font-family: 'Segoe UI', system-ui, sans-serif; font-size: 14px; }
.report-header { padding: 24px 32px; background: linear-gradient(135deg, var(--header-grad-start), var(--header-grad-end)); color: #fff; }
.report-title { font-size: 22px; font-weight: 600; }
.report-sub   { opacity: 0.9; margin-top: 4px; font-size: 13px; }
.verdict { margin-top: 12px; padding: 8px 12px; border-radius: 6px; display: inline-block; background: rgba(255,255,255,0.15); }
.verdict-sub { opacity: 0.85; font-size: 12px; }
.verdict-healthy  { background: #0f7c1f; }
.verdict-review   { background: #b56900; }
.verdict-degraded { background: #b0161c; }
.verdict-unknown  { background: #6c757d; }
.toolbar { position: sticky; top: 0; z-index: 10; background: var(--card-bg); border-bottom: 1px solid var(--border); padding: 8px 16px; display: flex; gap: 8px; align-items: center; }
.toolbar input[type=search] { flex: 1; max-width: 480px; padding: 6px 10px; border: 1px solid var(--border); border-radius: 4px; background: var(--bg); color: var(--text); }
.toolbar button { padding: 6px 12px; border: 1px solid var(--border); border-radius: 4px; background: var(--card-bg); color: var(--text); cursor: pointer; }
.toolbar button:hover { background: var(--bg); }
.toc { position: sticky; top: 45px; background: var(--card-bg); border-bottom: 1px solid var(--border); padding: 8px 16px; font-size: 12px; z-index: 9; }
.toc ul { list-style: none; padding: 0; margin: 4px 0 0 0; display: flex; flex-wrap: wrap; gap: 4px 12px; }
.toc a { color: var(--accent); text-decoration: none; }
.toc a:hover { text-decoration: underline; }
main { padding: 16px; max-width: 1400px; margin: 0 auto; }
h1 { margin: 0 0 12px 0; font-size: 18px; color: var(--accent); border-bottom: 2px solid var(--border); padding-bottom: 6px; }
h3 { font-size: 13px; margin: 12px 0 4px 0; color: var(--muted); text-transform: uppercase; letter-spacing: 0.04em; }
.card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 8px; margin-bottom: 12px; padding: 12px 16px; scroll-margin-top: 110px; }
.card details > summary { list-style: none; cursor: pointer; }
.card details > summary::-webkit-details-marker { display: none; }
.card details > summary h2 { display: inline-block; margin: 0; font-size: 16px; font-weight: 600; padding: 4px 0; color: var(--text); }
.card details > summary::before { content: '▸'; display: inline-block; margin-right: 6px; transition: transform 0.15s; color: var(--muted); }
.card details[open] > summary::before { transform: rotate(90deg); }
p { margin: 6px 0; }
ul { margin: 6px 0; padding-left: 20px; }
hr { border: none; border-top: 1px solid var(--border); margin: 20px 0; }
.pill { display: inline-block; padding: 1px 8px; border-radius: 10px; font-size: 10px; }
.pill-info { background: rgba(255,255,255,0.2); color: #fff; border: 1px solid rgba(255,255,255,0.3); }
code { font-family: 'Cascadia Code', 'Consolas', monospace; background: var(--bg); padding: 1px 5px; border-radius: 3px; font-size: 12px; }
table { width: 100%; border-collapse: collapse; margin-top: 6px; font-size: 12px; }
th, td { padding: 4px 8px; border-bottom: 1px solid var(--border); text-align: left; vertical-align: top; }
th { background: var(--bg); font-weight: 600; cursor: pointer; user-select: none; position: sticky; top: 110px; z-index: 5; }
th::after { content: ' ⇅'; color: var(--muted); font-size: 10px; }
tbody tr:nth-child(even) td { background: rgba(0,0,0,0.02); }
@media (prefers-color-scheme: dark) { tbody tr:nth-child(even) td { background: rgba(255,255,255,0.02); } }
@media print { .toolbar, .toc { display: none; } .card details { open: true; } }
</style>";
    }

    /// <summary>
    /// Returns the page script, which has three parts. Every sortable table gets click-to-sort
    /// headers. filterReport shows or hides whole section cards by case-insensitive text match.
    /// expandAll opens or closes every details element.
    /// </summary>
    private static string TriageScripts()
    {
        // On a header click, each column compares numerically when both cells parse as numbers
        // after commas are removed, and otherwise uses localeCompare. The click then flips that
        // column's own direction, so the first click sorts ascending and the next descending.
        // Re-appending the sorted rows moves them in place. Only main > section elements are
        // filtered, so the h1 and the footer rule stay visible.
        return @"<script>
(function () {
  document.querySelectorAll('table.sortable').forEach(function (table) {
    var headers = table.querySelectorAll('thead th');
    headers.forEach(function (th, idx) {
      var dir = 1;
      th.addEventListener('click', function () {
        var tbody = table.tBodies[0];
        var rows = Array.prototype.slice.call(tbody.rows);
        rows.sort(function (a, b) {
          var ta = (a.cells[idx] && a.cells[idx].innerText.trim()) || '';
          var tb = (b.cells[idx] && b.cells[idx].innerText.trim()) || '';
          var na = parseFloat(ta.replace(/,/g, '')), nb = parseFloat(tb.replace(/,/g, ''));
          if (!isNaN(na) && !isNaN(nb)) return (na - nb) * dir;
          return ta.localeCompare(tb) * dir;
        });
        dir = -dir;
        rows.forEach(function (r) { tbody.appendChild(r); });
      });
    });
  });
})();

function filterReport(q) {
  q = (q || '').trim().toLowerCase();
  document.querySelectorAll('main > section').forEach(function (sec) {
    if (!q) { sec.style.display = ''; return; }
    sec.style.display = sec.innerText.toLowerCase().indexOf(q) >= 0 ? '' : 'none';
  });
}

function expandAll(open) {
  document.querySelectorAll('details').forEach(function (d) { d.open = !!open; });
}
</script>";
    }

    /// <summary>Maps state words into a coloured-card CSS class
    /// (ok / warn / bad / unknown).</summary>
    internal static string CssStateFor(string? state)
    {
        // Null becomes "", and the value is trimmed and lowercased, so " On " and "ON" are matched
        // the same way as "on".
        var s = (state ?? "").Trim().ToLowerInvariant();
        // Empty or blank input and the word "unknown" return before any fragment checks run.
        if (string.IsNullOrEmpty(s) || s == "unknown") return "unknown";
        // Checks run in order and the first match wins. "on" and "connected" are matched as whole
        // words, so "None", "Not configured", "Monitoring" and "Disconnected" do not return "ok".
        // The "bad" branch is reached only by words that contain none of
        // the earlier fragments, for example "Disabled" fails "enabled" only because it is
        // lowercased whole.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"\bon\b") || s.Contains("enabled") || s.Contains("running") || s.Contains("healthy") || System.Text.RegularExpressions.Regex.IsMatch(s, @"\bconnected\b")) return "ok";
        // Reached only when no ok fragment matched, so "Audit" or "Partially degraded" give warn.
        if (s.Contains("audit") || s.Contains("degraded") || s.Contains("partial")) return "warn";
        // "Off", "Stopped", "Error" or "Failed" give bad. Because the ok and warn checks run
        // first, "Running with errors" still gives ok.
        if (s.Contains("off") || s.Contains("disabled") || s.Contains("stopped") || s.Contains("error") || s.Contains("failed")) return "bad";
        // Any remaining word, such as "Passive", falls through to unknown and adds nothing to the
        // verdict tally.
        return "unknown";
    }
}
