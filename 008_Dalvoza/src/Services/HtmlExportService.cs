/*
 * Turns one collected snapshot into a single, self-contained HTML document, with the styles and
 * scripts inlined as string literals. BuildHtml drives everything. It works out the title and an
 * overall verdict, writes the head, header, toolbar and contents list, then calls one renderer per
 * selected section in a fixed order, and ends with the script block. The class holds no state:
 * each renderer appends to the one StringBuilder it is handed. The section ids that RenderNav
 * links to must match the ids the renderers write, and the two flag checks must stay in step so
 * that no link points at a section that was not rendered. Snapshot text goes through HtmlEncode
 * before it enters the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    /// <summary>
    /// Single-file, dark-mode capable HTML export. Self-contained - no CDN,
    /// no external images, every <style> and <script> inlined so the file
    /// can be opened from a USB drive or emailed without leaking telemetry
    /// via the network.
    ///
    /// Parallels <see cref="PdfExportService"/> in shape (the same Snapshot
    /// and ExportSections for section selection).
    /// </summary>
    public sealed class HtmlExportService
    {
        // ── Constants ──────────────────────────────────────────────────
        // Cap on rows we render per table so a multi-megabyte event log
        // doesn't blow up the browser. The full count stays in the section
        // header.
        private const int MaxRowsPerSection = 150;
        /// <summary>
        /// Character cap on the XML shown for each WDAC policy. The length is counted in UTF-16
        /// chars, not lines or bytes, and RenderWdacPolicies uses it both as the cut point and as
        /// the place where it starts counting the remaining line breaks.
        /// </summary>
        private const int MaxPolicyXmlChars = 4000;

        // ── Public API ─────────────────────────────────────────────────

        /// <summary>
        /// Build complete HTML for a Snapshot. The string is the full document
        /// (doctype + head + body); caller is responsible for writing it to a
        /// file. Used by tests that want to inspect the markup directly.
        /// </summary>
        internal string BuildHtml(PdfExportService.Snapshot s, ExportSections include)
        {
            // Only the snapshot reference itself is checked. The verdict and dashboard read
            // s.Defender with no null check, and other renderers read their own members the same
            // way, so callers must fill in the members that the selected sections use.
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Starts with room for 65,536 chars so that a typical report needs few buffer growths;
            // larger reports simply grow the builder.
            var sb = new StringBuilder(64 * 1024);

            // Computed once because the same string goes into both the browser tab title and the
            // visible header.
            var title = ReportTitle(s);

            // The verdict must exist before the header is written, because the header prints it
            // near the top of the page.
            var verdict = ClassifyVerdict(s);

            // The doctype keeps browsers in standards mode, which the grid, flex and sticky rules
            // in the stylesheet rely on.
            sb.Append("<!DOCTYPE html>\n<html lang=\"en\"><head>\n");
            sb.Append("<meta charset=\"utf-8\">\n");
            // Without the viewport meta tag, phones render the page at desktop width and shrink
            // it, which makes the tile grids unreadable.
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // The title is encoded because it can contain a machine name taken straight from the
            // snapshot.
            sb.Append("<title>").Append(HtmlEncode(title)).Append("</title>\n");
            // The whole stylesheet is inlined in the head, so the file needs no network access to
            // render with its colours and layout.
            sb.Append(BaseStyles());
            sb.Append("</head><body>\n");

            // The header, toolbar and contents list sit outside main. filterReport only hides
            // `main > section` elements, so these stay visible while a search is active.
            RenderHeader(sb, title, s, verdict);
            // The toolbar buttons call functions defined in BaseScripts. The handler names here
            // and the function names there must match.
            RenderToolbar(sb);
            // RenderNav gets the same include flags and snapshot as the body, so its links line up
            // with the sections that are actually written below.
            RenderNav(sb, s, include);

            // This wrapper is needed: the search script selects `main > section`, so each section
            // must be a direct child of main to be filterable.
            sb.Append("<main>\n");
            // The AI executive summary leads the report when one was generated,
            // ahead of Dashboard; everything after it is the evidence it was
            // written from.
            if (s.AiSummary != null && s.AiSummary.HasContent)
                RenderAiSummary(sb, s, s.AiSummary);
            // The order of these calls sets the on-page order. RenderNav lists its links in the
            // same order, so reorder both together or the contents list will no longer follow the
            // page.
            if (include.HasFlag(ExportSections.Dashboard))      RenderDashboard(sb, s, verdict);
            if (include.HasFlag(ExportSections.SystemInfo))     RenderSystemInfo(sb, s);
            if (include.HasFlag(ExportSections.Storage))        RenderStorage(sb, s);
            if (include.HasFlag(ExportSections.DefenderStatus)) RenderDefenderStatus(sb, s);
            if (include.HasFlag(ExportSections.DeviceGuard))    RenderDeviceGuard(sb, s);
            if (include.HasFlag(ExportSections.AppControlStatus)) RenderAppControlStatus(sb, s);
            if (include.HasFlag(ExportSections.IntuneEnrollment)) RenderIntune(sb, s);
            if (include.HasFlag(ExportSections.FirewallProfiles)) RenderFirewallProfiles(sb, s);
            if (include.HasFlag(ExportSections.DeviceControlPolicy)) RenderDeviceControlPolicy(sb, s);
            if (include.HasFlag(ExportSections.WfpFilters))     RenderWfpFilters(sb, s);
            if (include.HasFlag(ExportSections.CollectionNotes)) RenderCollectionNotes(sb, s);
            if (include.HasFlag(ExportSections.FirewallEvents)) RenderFirewallEvents(sb, s);
            if (include.HasFlag(ExportSections.DeviceControlEvents)) RenderDeviceControlEvents(sb, s);
            if (include.HasFlag(ExportSections.AppControlEvents)) RenderAppControlEvents(sb, s);
            if (include.HasFlag(ExportSections.DefenderPolicies)) RenderPolicies(sb, s);
            if (include.HasFlag(ExportSections.DefenderLogs))   RenderDefenderLogs(sb, s);
            if (include.HasFlag(ExportSections.WdacPolicies))   RenderWdacPolicies(sb, s);
            // The last three sections need a summary object as well as their flag. RenderNav tests
            // the identical condition, so a selected but absent summary produces neither a link
            // nor an empty section.
            if (include.HasFlag(ExportSections.AdvancedHunting) && s.AdvancedHunting != null)
                RenderAdvancedHunting(sb, s.AdvancedHunting);
            if (include.HasFlag(ExportSections.FleetImpact) && s.FleetImpact != null)
                RenderFleetImpact(sb, s.FleetImpact);
            if (include.HasFlag(ExportSections.ImpactScanner) && s.ImpactScanner != null)
                RenderImpactScanner(sb, s.ImpactScanner);

            // Closing main before the scripts keeps the script block outside the searchable
            // sections.
            sb.Append("</main>\n");
            // The script goes at the end of body so that, when its sorting setup runs during
            // parsing, every table.sortable above it already exists in the DOM.
            sb.Append(BaseScripts());
            sb.Append("</body></html>\n");
            // The result is the complete document as one string. Nothing is written to disk here.
            return sb.ToString();
        }

        /// <summary>
        /// Write the rendered HTML to disk (UTF-8, no BOM). Awaitable so the
        /// caller can keep the UI thread free.
        /// </summary>
        internal async Task WriteHtmlAsync(string filePath, PdfExportService.Snapshot snapshot, ExportSections include)
        {
            // The markup is built synchronously and only the file write is awaited. A large
            // snapshot therefore still costs CPU on the calling thread before the first await.
            // File.WriteAllTextAsync replaces an existing file at filePath.
            var html = BuildHtml(snapshot, include);
            // System.Text.UTF8Encoding(false) emits no BOM - some tools choke on it.
            await File.WriteAllTextAsync(filePath, html, new UTF8Encoding(false)).ConfigureAwait(false);
        }

        // ── Header / verdict ───────────────────────────────────────────

        /// <summary>
        /// Title precedence: the explicit target machine first, then the collected machine
        /// name, then the bare product name. Whitespace-only values count as missing. The PDF
        /// report carries the same title.
        /// </summary>
        internal static string ReportTitle(PdfExportService.Snapshot s) => string.IsNullOrWhiteSpace(s.TargetMachine)
            ? (string.IsNullOrWhiteSpace(s.SystemInfo?.MachineName) ? "Dalvoza Report" : "Dalvoza Report - " + s.SystemInfo!.MachineName)
            : "Dalvoza Report - " + s.TargetMachine;

        /// <summary>
        /// The member names matter beyond C#: RenderHeader lower-cases them into the CSS classes
        /// verdict-healthy, verdict-review and verdict-degraded. Renaming a member loses its header
        /// colour unless the stylesheet changes with it.
        /// </summary>
        private enum VerdictKind { Healthy, Review, Degraded }

        /// <summary>
        /// Writes the coloured banner: the title, the generation time, an optional Remote pill and
        /// the verdict line.
        /// </summary>
        private static void RenderHeader(StringBuilder sb, string title, PdfExportService.Snapshot s, VerdictKind v)
        {
            sb.Append("<header class=\"report-header\">\n");
            sb.Append("<div class=\"report-title\">").Append(HtmlEncode(title)).Append("</div>\n");
            // The "u" pattern gives the invariant universal sortable form, yyyy-MM-dd HH:mm:ssZ,
            // so the stamp reads the same whatever the exporting machine's culture.
            sb.Append("<div class=\"report-sub\">Generated ")
              .Append(HtmlEncode(s.GeneratedUtc.ToString("u", CultureInfo.InvariantCulture)));
            // The pill appears only for remote collections. Local reports carry no marker.
            if (s.IsRemote)
                sb.Append("  ·  <span class=\"pill pill-info\">Remote</span>");
            sb.Append("</div>\n");

            // For example, VerdictKind.Review becomes class "verdict verdict-review", which picks
            // the orange background from the stylesheet.
            sb.Append("<div class=\"verdict verdict-").Append(v.ToString().ToLowerInvariant()).Append("\">");
            sb.Append("Overall verdict: <strong>").Append(VerdictText(v)).Append("</strong>");
            sb.Append("</div>\n");
            sb.Append("</header>\n");
        }

        // ── Toolbar (search + expand/collapse + print) ─────────────────

        private static void RenderToolbar(StringBuilder sb)
        {
            // The toolbar is sticky at the top of the viewport. The contents bar is offset by 45px
            // in CSS to sit just below it.
            sb.Append("<div class=\"toolbar\">\n");
            // oninput fires on every keystroke, so the report is re-filtered as the user types.
            // Clearing the box shows every section again.
            sb.Append("<input type=\"search\" id=\"searchBox\" placeholder=\"Search this report (Ctrl+F also works)\" oninput=\"filterReport(this.value)\">\n");
            // expandAll toggles every details element on the page, including the collapsed
            // per-policy blocks in the WDAC section.
            sb.Append("<button type=\"button\" onclick=\"expandAll(true)\">Expand all</button>\n");
            sb.Append("<button type=\"button\" onclick=\"expandAll(false)\">Collapse all</button>\n");
            // Printing hides the toolbar and contents bar through the print media rule in the
            // stylesheet.
            sb.Append("<button type=\"button\" onclick=\"window.print()\">Print</button>\n");
            sb.Append("</div>\n");
        }

        // ── TOC nav ────────────────────────────────────────────────────

        private static void RenderNav(StringBuilder sb, PdfExportService.Snapshot s, ExportSections include)
        {
            // The contents bar is sticky below the toolbar. Each link targets a section id, and
            // the cards' scroll-margin-top keeps the target from landing under the sticky bars.
            sb.Append("<nav class=\"toc\"><strong>Contents</strong><ul>\n");
            // The id is appended raw because every caller passes a literal; only the label, which
            // can come from the snapshot, is encoded.
            void Link(string id, string label) => sb.Append("<li><a href=\"#").Append(id).Append("\">").Append(HtmlEncode(label)).Append("</a></li>\n");
            // The AI summary link is not tied to an include flag, which mirrors BuildHtml: the
            // summary appears whenever it has content. Its label is the summary's own title rather
            // than a fixed name.
            if (s.AiSummary != null && s.AiSummary.HasContent) Link("ai-summary", s.AiSummary.Title);
            if (include.HasFlag(ExportSections.Dashboard))      Link("dashboard", "Dashboard");
            if (include.HasFlag(ExportSections.SystemInfo))     Link("system-info", "System Info");
            if (include.HasFlag(ExportSections.Storage))        Link("storage", "Storage and Encryption");
            if (include.HasFlag(ExportSections.DefenderStatus)) Link("defender", "Defender Status");
            if (include.HasFlag(ExportSections.DeviceGuard))    Link("device-guard", "Device Guard / VBS");
            if (include.HasFlag(ExportSections.AppControlStatus)) Link("app-control", "App Control Status");
            if (include.HasFlag(ExportSections.IntuneEnrollment)) Link("intune", "Intune / Entra Enrollment");
            if (include.HasFlag(ExportSections.FirewallProfiles)) Link("firewall-profiles", "Firewall Profiles");
            if (include.HasFlag(ExportSections.DeviceControlPolicy)) Link("dc-policy", "Device Control Policy");
            if (include.HasFlag(ExportSections.WfpFilters))     Link("wfp", "WFP Filters");
            if (include.HasFlag(ExportSections.CollectionNotes)) Link("notes", "Collection Notes");
            if (include.HasFlag(ExportSections.FirewallEvents)) Link("fw-events", "Firewall Drops");
            if (include.HasFlag(ExportSections.DeviceControlEvents)) Link("dc-events", "Device Control Events");
            if (include.HasFlag(ExportSections.AppControlEvents)) Link("ac-events", "App Control Events");
            if (include.HasFlag(ExportSections.DefenderPolicies)) Link("policies", "Policies");
            if (include.HasFlag(ExportSections.DefenderLogs))   Link("logs", "Defender Logs");
            if (include.HasFlag(ExportSections.WdacPolicies))   Link("wdac", "WDAC Policies");
            if (include.HasFlag(ExportSections.AdvancedHunting) && s.AdvancedHunting != null) Link("ah", "Advanced Hunting");
            if (include.HasFlag(ExportSections.FleetImpact) && s.FleetImpact != null) Link("fleet", "Fleet Impact");
            if (include.HasFlag(ExportSections.ImpactScanner) && s.ImpactScanner != null) Link("scanner", "Impact Scanner");
            sb.Append("</ul></nav>\n");
        }

        // ── Section renderers ──────────────────────────────────────────

        private static void RenderAiSummary(StringBuilder sb, PdfExportService.Snapshot s, AiExecutiveSummary ai)
        {
            // Uses the "card open" layout with no details element. This card cannot be folded and
            // the expand and collapse buttons do not affect it.
            sb.Append("<section id=\"ai-summary\" class=\"card open ai-summary\"><h2>")
              .Append(HtmlEncode(ai.Title)).Append("</h2>\n");

            // The warning, when present, is shown above all perspectives, not repeated inside each
            // one.
            if (!string.IsNullOrWhiteSpace(ai.Warning))
                sb.Append("<p class=\"ai-warning\">").Append(HtmlEncode(ai.Warning)).Append("</p>\n");

            // Counted over all perspectives, including ones skipped below for having no content.
            // With two perspectives where one is empty, the remaining one still gets its name
            // heading.
            bool several = ai.Perspectives.Count > 1;
            foreach (var p in ai.Perspectives)
            {
                // Empty perspectives produce no markup at all, not even their heading.
                if (!p.HasContent) continue;

                // Each perspective gets its own answer; its short name is the divider
                // between them. With a single perspective the name is withheld.
                if (several)
                    sb.Append("<h3 class=\"ai-focus\">").Append(HtmlEncode(p.ShortName)).Append("</h3>\n");

                if (!string.IsNullOrWhiteSpace(p.Headline))
                    sb.Append("<p class=\"ai-headline\">").Append(HtmlEncode(p.Headline)).Append("</p>\n");
                if (!string.IsNullOrWhiteSpace(p.Themes))
                    sb.Append("<p class=\"ai-themes\">").Append(HtmlEncode(p.Themes)).Append("</p>\n");

                // Title and detail are rendered together as one list entry.
                var concigned = p.Concerns.Where(c => !c.IsAside).ToList();
                // The concerns block is written when at least one non-aside concern exists or a
                // shared-findings note is present. With only a note, the heading and note appear
                // without a list.
                if (concigned.Count > 0 || !string.IsNullOrWhiteSpace(p.SharedFindingsNote))
                {
                    // The heading text comes from the perspective, so different perspectives can
                    // label their concern lists differently.
                    sb.Append("<h3>").Append(HtmlEncode(p.ConcernsHeading)).Append("</h3>\n");
                    if (!string.IsNullOrWhiteSpace(p.SharedFindingsNote))
                        sb.Append("<p class=\"ai-aside\">").Append(HtmlEncode(p.SharedFindingsNote)).Append("</p>\n");
                    if (concigned.Count > 0)
                    {
                        sb.Append("<ol class=\"ai-concerns\">\n");
                        foreach (var c in concigned)
                        {
                            // Each concern becomes one ordered-list entry, so the browser numbers
                            // them 1, 2, 3 in the order the perspective holds them.
                            sb.Append("<li><span class=\"ai-concern-title\">")
                              .Append(HtmlEncode(c.Title)).Append("</span>");
                            // A concern without detail still gets its title line. Only the detail
                            // div is left out.
                            if (!string.IsNullOrWhiteSpace(c.Detail))
                                sb.Append("<div class=\"ai-concern-detail\">")
                                  .Append(HtmlEncode(c.Detail)).Append("</div>");
                            sb.Append("</li>\n");
                        }
                        sb.Append("</ol>\n");
                    }
                }

                // Asides are written after the numbered list as italic paragraphs. Only their
                // Title is used, so any Detail they carry is not shown.
                foreach (var aside in p.Concerns.Where(c => c.IsAside))
                    sb.Append("<p class=\"ai-aside\">").Append(HtmlEncode(aside.Title)).Append("</p>\n");
            }

            // One list of limits for the whole summary, not one per perspective.
            if (!string.IsNullOrWhiteSpace(ai.Limits))
            {
                // Written once, after all perspectives, so limits shared by several perspectives
                // are not repeated.
                sb.Append("<h3>What this does not cover</h3>\n<div class=\"ai-limits\">\n");
                // Splitting on '\n' alone leaves any '\r' at line ends, and Trim removes it. Blank
                // lines are dropped, so "A\r\n\r\nB" becomes two paragraphs, A and B.
                foreach (var line in ai.Limits.Split('\n'))
                    if (!string.IsNullOrWhiteSpace(line))
                        sb.Append("<p>").Append(HtmlEncode(line.Trim())).Append("</p>\n");
                sb.Append("</div>\n");
            }

            // The engine name and question are encoded and placed inside a fixed sentence. A null
            // for either renders as an empty gap, not as the word null.
            sb.Append("<p class=\"ai-provenance\">Written by <strong>")
              .Append(HtmlEncode(ai.Engine)).Append("</strong> in answer to ")
              .Append(HtmlEncode(ai.Question)).Append(", from the same telemetry as the sections below. It is an interpretation of that ")
              .Append("evidence; the evidence itself is the rest of this report.</p>\n");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Shows four coloured pillars and five plain tiles. The pillars use the same inputs as
        /// ClassifyVerdict, so a red pillar here always means a Degraded verdict in the header.
        /// </summary>
        private static void RenderDashboard(StringBuilder sb, PdfExportService.Snapshot s, VerdictKind v)
        {
            sb.Append("<section id=\"dashboard\" class=\"card open\"><h2>Dashboard</h2>\n");

            // Pillars row - state-driven colors so the reader's eye lands on
            // problems instead of having to scan every tile.
            sb.Append("<div class=\"pillars\">\n");
            // The raw Defender strings go to PillarClass, which chooses the colour by keyword
            // matching on the text.
            AddPillar(sb, "Real-Time", s.Defender.RealTimeProtection);
            AddPillar(sb, "Cloud",     s.Defender.CloudProtection);
            // Maps the nullable flag: false gives "Off", true gives "On" and null gives "Unknown".
            // ClassifyVerdict repeats this exact mapping, and the two must stay identical so the
            // pillar colour and the verdict agree.
            AddPillar(sb, "Tamper",    s.Defender.IsTamperProtected == false ? "Off" : (s.Defender.IsTamperProtected == true ? "On" : "Unknown"));
            // Only the first profile line with a colon decides this pillar. Other profiles in the
            // multi-line text do not affect it.
            AddPillar(sb, "Firewall",  FirstFirewallProfileState(s.FirewallProfilesMultiline));
            sb.Append("</div>\n");

            // Tiles, unlike pillars, get no state colour and show their values as given.
            sb.Append("<div class=\"tiles\">\n");
            AddTile(sb, "AV Signature",  s.Defender.AntivirusSignatureAge);
            AddTile(sb, "AS Signature",  s.Defender.AntispywareSignatureAge);
            AddTile(sb, "Platform",      s.PlatformStatusText);
            AddTile(sb, "Engine",        s.EngineStatusText);
            // For example, 12345 is shown as "12,345" with invariant grouping. A null count shows
            // "Unavailable" rather than zero.
            AddTile(sb, "WFP Filters",   s.WfpFilterCount?.ToString("N0", CultureInfo.InvariantCulture) ?? "Unavailable");
            sb.Append("</div>\n");

            // A static key for the pillar colours. It does not change with the data.
            sb.Append("<div class=\"legend\">● <span class=\"ok\">OK</span>  ● <span class=\"warn\">Warn</span>  ● <span class=\"bad\">Action needed</span></div>\n");
            sb.Append("</section>\n");
        }

        private static void AddPillar(StringBuilder sb, string label, string state)
        {
            // The class name goes into the markup unencoded, which is possible because PillarClass
            // only ever returns one of four fixed literals.
            var (cls, display) = PillarClass(state);
            sb.Append("<div class=\"pillar ").Append(cls).Append("\">");
            sb.Append("<div class=\"pillar-label\">").Append(HtmlEncode(label)).Append("</div>");
            sb.Append("<div class=\"pillar-state\">").Append(HtmlEncode(display)).Append("</div>");
            sb.Append("</div>\n");
        }

        /// <summary>
        /// A null value becomes an empty tile value instead of throwing or printing "null".
        /// </summary>
        private static void AddTile(StringBuilder sb, string label, string value)
        {
            sb.Append("<div class=\"tile\">");
            sb.Append("<div class=\"tile-label\">").Append(HtmlEncode(label)).Append("</div>");
            sb.Append("<div class=\"tile-value\">").Append(HtmlEncode(value ?? "")).Append("</div>");
            sb.Append("</div>\n");
        }

        /// <summary>
        /// A one-line wrapper, so the same row list can feed this grid and any other caller of
        /// SystemInfoItems.
        /// </summary>
        private static void RenderSystemInfo(StringBuilder sb, PdfExportService.Snapshot s)
            => KeyValueSection(sb, "system-info", "System Info", SystemInfoItems(s));

        /// <summary>The System Info rows; the PDF report shows the same.</summary>
        internal static (string Key, string? Value)[] SystemInfoItems(PdfExportService.Snapshot s) => new[]
        {
            ("Machine Name", s.SystemInfo?.MachineName ?? ""),
            ("Current User", s.SystemInfo?.CurrentUser ?? ""),
            ("IP Address", s.SystemInfo?.IPAddress ?? ""),
            ("Join Type", s.SystemInfo?.JoinType ?? ""),
            ("Is Remote", s.IsRemote ? "Yes" : "No"),
            ("Target Machine", s.TargetMachine ?? ""),
            ("Remote Capability Status", s.RemoteCapabilityStatus ?? "")
        };

        // ── Storage and encryption ────────────────────────────────────

        /// <summary>
        /// One table: disk capacity and BitLocker state per volume, coloured
        /// by severity. When BitLocker state could not be read, the report says
        /// so rather than showing the volumes as unencrypted.
        /// </summary>
        private static void RenderStorage(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // The storage card is a plain card without a details element, so it cannot be
            // collapsed, unlike the sections built with OpenSection.
            sb.Append("<section id=\"storage\" class=\"card\"><h2>Storage and Encryption</h2>\n");

            var storage = s.Storage;
            // Each early exit closes the section itself, because the closing tag at the end of the
            // method is never reached.
            if (storage == null)
            {
                sb.Append("<p class=\"muted\">Storage and encryption were not collected for this report.</p>\n</section>\n");
                return;
            }

            // The summary line takes its colour from the overall severity through SeverityClass,
            // which returns only fixed class names.
            sb.Append("<p class=\"sev-").Append(SeverityClass(storage.Severity))
              .Append("\"><strong>").Append(HtmlEncode(storage.Summary)).Append("</strong></p>\n");

            // A collection error is shown in addition to the summary; it does not stop the volume
            // table from rendering.
            if (storage.HasError)
                sb.Append("<p class=\"sev-warn\">").Append(HtmlEncode(storage.Error)).Append("</p>\n");

            // Unreadable encryption state is flagged above the table, so readers treat the
            // BitLocker column as unknown and not as unencrypted.
            if (!storage.EncryptionRead)
                sb.Append("<p class=\"sev-warn\">BitLocker state could not be read &mdash; that query needs ")
                  .Append("elevation. The encryption column below is unknown rather than negative.</p>\n");

            // The empty case gets its own message and exit so that no header-only table is
            // written.
            if (storage.Volumes.Count == 0)
            {
                sb.Append("<p class=\"muted\">No volumes were returned.</p>\n</section>\n");
                return;
            }

            sb.Append("<table><thead><tr><th>Volume</th><th>Label</th><th>Capacity</th><th>BitLocker</th></tr></thead><tbody>\n");
            var row = 0;
            foreach (var v in storage.Volumes)
            {
                // row is incremented after the test, so the second, fourth and later even-numbered
                // rows get the alt stripe.
                sb.Append(row++ % 2 == 1 ? "<tr class=\"alt\">" : "<tr>");
                sb.Append("<td><strong>").Append(HtmlEncode(v.Letter)).Append("</strong>");
                // System volumes get a small muted marker under the drive letter in the same cell.
                if (v.IsSystemVolume) sb.Append("<div class=\"muted\">system</div>");
                sb.Append("</td>");
                // A volume without a label shows an em dash, not an empty cell.
                sb.Append("<td>").Append(HtmlEncode(v.HasLabel ? v.Label : "—")).Append("</td>");
                // Capacity and encryption cells are coloured separately, so a nearly full but
                // encrypted volume shows one red cell and one green cell.
                sb.Append("<td class=\"sev-").Append(SeverityClass(v.CapacitySeverity)).Append("\">")
                  .Append(HtmlEncode(v.CapacityDisplay)).Append("</td>");
                sb.Append("<td class=\"sev-").Append(SeverityClass(v.EncryptionSeverity)).Append("\">")
                  .Append(HtmlEncode(v.EncryptionDisplay)).Append("</td>");
                sb.Append("</tr>\n");
            }
            sb.Append("</tbody></table>\n</section>\n");
        }

        /// <summary>
        /// Map a storage severity to the shared CSS colour class.
        /// </summary>
        private static string SeverityClass(StorageSeverity severity) => severity switch
        {
            StorageSeverity.Critical => "bad",
            StorageSeverity.Warning => "warn",
            // Same orange as Warning.
            StorageSeverity.Unknown => "warn",
            StorageSeverity.Ok => "ok",
            _ => "muted"
        };

        /// <summary>
        /// The rows are written in array order, so this list sets the on-page order of Defender
        /// fields.
        /// </summary>
        private static void RenderDefenderStatus(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // Nullable scan ages fall back to an empty value. The fetch row joins the enum name
            // and any error with " - ".
            KeyValueSection(sb, "defender", "Defender Status", new[]
            {
                ("Product Version", s.Defender.AMProductVersion),
                ("Engine Version", s.Defender.AMEngineVersion),
                ("Running Mode", s.Defender.AMRunningMode),
                ("Real-Time Protection", s.Defender.RealTimeProtection),
                ("Cloud Protection", s.Defender.CloudProtection),
                ("Sample Submission", s.Defender.SampleSubmission),
                ("IOAV Protection", s.Defender.IoavProtection),
                ("On-Access Protection", s.Defender.OnAccessProtection),
                ("Smart App Control", s.Defender.SmartAppControl ?? ""),
                ("Tamper Protection", s.TamperProtectionDisplay),
                ("AV Signature Age", s.Defender.AntivirusSignatureAge),
                ("AS Signature Age", s.Defender.AntispywareSignatureAge),
                ("Quick Scan Age (days)", s.Defender.QuickScanAgeDays?.ToString(CultureInfo.InvariantCulture) ?? ""),
                ("Full Scan Age (days)", s.Defender.FullScanAgeDays?.ToString(CultureInfo.InvariantCulture) ?? ""),
                ("Platform Status", s.PlatformStatusText),
                ("Engine Status", s.EngineStatusText),
                ("Latest Versions Fetch", s.LatestFetchState.ToString() + (string.IsNullOrEmpty(s.LatestFetchError) ? "" : " - " + s.LatestFetchError))
            });
        }

        /// <summary>
        /// The rows are built inline here, unlike the sections that expose an internal items
        /// method.
        /// </summary>
        private static void RenderDeviceGuard(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // The user-mode enforcement status is nullable and is shown as its invariant number,
            // or as "Unknown" when absent.
            KeyValueSection(sb, "device-guard", "Device Guard / VBS", new[]
            {
                ("Code Integrity Policy", s.DeviceGuardStatus.CodeIntegrityPolicyDisplay),
                ("Usermode CI Policy",  s.DeviceGuardStatus.UsermodeCodeIntegrityPolicyEnforcementStatus?.ToString(CultureInfo.InvariantCulture) ?? "Unknown"),
                ("VBS Status", s.DeviceGuardStatus.VbsStatusDisplay),
                ("Security Services Configured", s.DeviceGuardStatus.SecurityServicesConfiguredDisplay),
                ("Security Services Running", s.DeviceGuardStatus.SecurityServicesRunningDisplay),
                ("Available Properties", s.DeviceGuardStatus.AvailableSecurityPropertiesDisplay),
                ("Required Properties", s.DeviceGuardStatus.RequiredSecurityPropertiesDisplay),
                ("Instance Identifier", s.DeviceGuardStatus.InstanceIdentifier ?? ""),
                ("Version", s.DeviceGuardStatus.Version ?? "")
            });
        }

        /// <summary>
        /// A one-line wrapper around AppControlStatusItems so the row list can be built without
        /// rendering.
        /// </summary>
        private static void RenderAppControlStatus(StringBuilder sb, PdfExportService.Snapshot s)
            => KeyValueSection(sb, "app-control", "App Control Status", AppControlStatusItems(s));

        /// <summary>The App Control Status rows; the PDF report shows the same.</summary>
        internal static (string Key, string? Value)[] AppControlStatusItems(PdfExportService.Snapshot s) => new[]
        {
            ("Kernel Mode CI", s.AppControlStatus.KernelModeCodeIntegrity),
            ("User Mode CI", s.AppControlStatus.UserModeCodeIntegrity),
            ("Smart App Control", s.AppControlStatus.SmartAppControl ?? ""),
            ("Device Guard Mode", s.AppControlStatus.DeviceGuardMode?.ToString() ?? "")
        };

        /// <summary>
        /// A one-line wrapper around IntuneItems. A missing last-sync time shows "Unknown".
        /// </summary>
        private static void RenderIntune(StringBuilder sb, PdfExportService.Snapshot s)
            => KeyValueSection(sb, "intune", "Intune / Entra Enrollment", IntuneItems(s));

        /// <summary>The Intune / Entra enrollment rows; the PDF report shows the same.</summary>
        internal static (string Key, string? Value)[] IntuneItems(PdfExportService.Snapshot s) => new[]
        {
            ("Last Sync UTC", s.IntuneLastSyncUtc?.ToString("u", CultureInfo.InvariantCulture) ?? "Unknown"),
            ("Enrollment Type", s.IntuneEnrollmentStatus ?? ""),
            ("Enrollment State", s.IntuneEnrollmentState ?? ""),
            ("UPN", s.IntuneEnrollmentUpn ?? "")
        };

        /// <summary>
        /// The profile text goes in a pre element so its line breaks and spacing survive, since it
        /// is already formatted as lines.
        /// </summary>
        private static void RenderFirewallProfiles(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "firewall-profiles", "Firewall Profiles");
            // Whitespace-only text counts as missing and gets the placeholder sentence.
            if (!string.IsNullOrWhiteSpace(s.FirewallProfilesMultiline))
                sb.Append("<pre>").Append(HtmlEncode(s.FirewallProfilesMultiline)).Append("</pre>\n");
            else
                sb.Append("<p>No firewall profile data.</p>\n");

            // The logging status is optional and appears in the advisory style below the profiles.
            if (!string.IsNullOrWhiteSpace(s.FirewallLoggingStatus))
                sb.Append("<p class=\"advisory\">").Append(HtmlEncode(s.FirewallLoggingStatus)).Append("</p>\n");
            CloseSection(sb);
        }

        /// <summary>
        /// A one-line wrapper around DeviceControlPolicyItems. The section title here is longer
        /// than the contents-bar label.
        /// </summary>
        private static void RenderDeviceControlPolicy(StringBuilder sb, PdfExportService.Snapshot s)
            => KeyValueSection(sb, "dc-policy", "Device Control Policy Summary", DeviceControlPolicyItems(s));

        /// <summary>The Device Control policy summary rows; the PDF report shows the same.</summary>
        internal static (string Key, string? Value)[] DeviceControlPolicyItems(PdfExportService.Snapshot s) => new[]
        {
            ("Status",  s.DeviceControlPolicyStatus ?? ""),
            ("Groups",  s.DeviceControlPolicyGroupsCount.ToString("N0", CultureInfo.InvariantCulture)),
            ("Rules",   s.DeviceControlPolicyRulesCount.ToString("N0", CultureInfo.InvariantCulture))
        };

        /// <summary>
        /// The filter count decides between the full view, with count, notes and top rules, and the
        /// fallback of the diagnostics text alone.
        /// </summary>
        private static void RenderWfpFilters(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "wfp", "WFP Filters");
            if (s.WfpFilterCount.HasValue)
            {
                int count = s.WfpFilterCount.Value;
                // Thresholds are inclusive: 9,999 is ok, 10,000 to 49,999 is warn with a "(Large)"
                // suffix, and 50,000 or more is bad with "(HIGH)". The suffix tests on the
                // following lines repeat these bounds and must move with them.
                string sevClass = count >= 50000 ? "bad" : count >= 10000 ? "warn" : "ok";
                sb.Append("<p class=\"kv\"><strong>Total Filters:</strong> <span class=\"").Append(sevClass).Append("\">")
                  .Append(count.ToString("N0", CultureInfo.InvariantCulture));
                if (count >= 50000) sb.Append(" (HIGH)");
                else if (count >= 10000) sb.Append(" (Large)");
                sb.Append("</span></p>\n");

                if (!string.IsNullOrWhiteSpace(s.WfpRemoteStatusNote))
                    sb.Append("<p class=\"muted\">Remote Note: ").Append(HtmlEncode(s.WfpRemoteStatusNote)).Append("</p>\n");
                if (!string.IsNullOrWhiteSpace(s.WfpModeDiagnostics))
                    sb.Append("<p class=\"muted\">Mode Diagnostics: ").Append(HtmlEncode(s.WfpModeDiagnostics)).Append("</p>\n");

                // Only the first 20 entries are shown, in the order the list already has. No
                // sorting happens here, although the table can be sorted in the browser.
                if (s.WfpRuleCounts != null && s.WfpRuleCounts.Count > 0)
                {
                    sb.Append("<h3>Top Rule Names</h3>\n");
                    RenderTable(sb,
                        new[] { "Rule Name", "Count" },
                        s.WfpRuleCounts.Take(20).Select(rc => new[] { rc.Name ?? "", rc.Count.ToString("N0", CultureInfo.InvariantCulture) }));
                }
            }
            else
            {
                // Without a count, the diagnostics string explains why. A null diagnostics value
                // gives "No WFP data".
                sb.Append("<p class=\"muted\">").Append(HtmlEncode(s.WfpDiagnostics ?? "No WFP data")).Append("</p>\n");
                // The remote note is shown in both branches, so remote limits are explained
                // whether or not a count exists.
                if (!string.IsNullOrWhiteSpace(s.WfpRemoteStatusNote))
                    sb.Append("<p class=\"muted\">Remote Note: ").Append(HtmlEncode(s.WfpRemoteStatusNote)).Append("</p>\n");
            }
            CloseSection(sb);
        }

        /// <summary>
        /// The note is chosen only by IsRemote; it does not look at what was actually collected.
        /// </summary>
        private static void RenderCollectionNotes(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "notes", "Collection Notes");
            sb.Append("<p>").Append(HtmlEncode(s.IsRemote
                ? "Remote collection may omit certain detailed WFP and live Defender runtime attributes due to protocol limitations."
                : "Local collection - full detail expected.")).Append("</p>\n");
            CloseSection(sb);
        }

        private static void RenderFirewallEvents(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // The title shows the full event count, while the table stops at MaxRowsPerSection.
            // With 400 events the heading reads "(400)" and 150 rows are shown.
            OpenSection(sb, "fw-events", $"Firewall Drops ({s.FirewallEvents?.Count ?? 0})");
            if (s.FirewallEvents == null || s.FirewallEvents.Count == 0)
            {
                sb.Append("<p class=\"muted\">No events.</p>\n");
            }
            else
            {
                // The first 150 events are taken in list order, not sorted by time.
                RenderTable(sb,
                    new[] { "Time", "Action", "Protocol", "Src", "Dst", "SPort", "DPort", "Info" },
                    s.FirewallEvents.Take(MaxRowsPerSection).Select(e => new[]
                    {
                        e.Timestamp.ToString("u", CultureInfo.InvariantCulture),
                        e.Action ?? "",
                        e.Protocol ?? "",
                        e.SourceIp ?? "",
                        e.DestinationIp ?? "",
                        e.SourcePort?.ToString(CultureInfo.InvariantCulture) ?? "",
                        e.DestinationPort?.ToString(CultureInfo.InvariantCulture) ?? "",
                        e.Info ?? ""
                    }));
            }
            CloseSection(sb);
        }

        private static void RenderDeviceControlEvents(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // Same layout as the firewall events, but the empty case returns early, so
            // CloseSection is called on both paths.
            OpenSection(sb, "dc-events", $"Device Control Events ({s.DeviceControlEvents?.Count ?? 0})");
            if (s.DeviceControlEvents == null || s.DeviceControlEvents.Count == 0)
            {
                sb.Append("<p class=\"muted\">No events.</p>\n");
                CloseSection(sb);
                return;
            }

            RenderTable(sb,
                new[] { "Time", "InstancePathId", "VID", "PID", "Denied", "Granted" },
                s.DeviceControlEvents.Take(MaxRowsPerSection).Select(e => new[]
                {
                    e.Timestamp.ToString("u", CultureInfo.InvariantCulture),
                    e.InstancePathId ?? "",
                    e.VID ?? "",
                    e.PID ?? "",
                    e.DeniedAccess ?? "",
                    e.GrantedAccess ?? ""
                }));
            CloseSection(sb);
        }

        private static void RenderAppControlEvents(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "ac-events", $"App Control Events ({s.AppControlEvents?.Count ?? 0})");
            if (s.AppControlEvents == null || s.AppControlEvents.Count == 0)
            {
                sb.Append("<p class=\"muted\">No events.</p>\n");
            }
            else
            {
                // Messages are cut to 500 chars so one long event message does not stretch the
                // table.
                RenderTable(sb,
                    new[] { "Time", "Level", "ID", "Channel", "Message" },
                    s.AppControlEvents.Take(MaxRowsPerSection).Select(e => new[]
                    {
                        e.Time.ToString("u", CultureInfo.InvariantCulture),
                        e.Level ?? "",
                        e.Id.ToString(CultureInfo.InvariantCulture),
                        e.Channel ?? "",
                        Shorten(e.Message ?? "", 500)
                    }));
            }
            CloseSection(sb);
        }

        private static void RenderPolicies(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "policies", $"Policies ({s.Policies?.Count ?? 0})");
            if (s.Policies == null || s.Policies.Count == 0)
            {
                sb.Append("<p class=\"muted\">No policies.</p>\n");
            }
            else
            {
                // The display name is preferred when it is non-empty; otherwise Name is used. Raw
                // values can be any object, so they go through SafeToString and are cut to 200
                // chars.
                RenderTable(sb,
                    new[] { "Name", "Interpreted", "Raw", "Severity" },
                    s.Policies.Take(MaxRowsPerSection).Select(p => new[]
                    {
                        string.IsNullOrEmpty(p.DisplayName) ? (p.Name ?? "") : p.DisplayName,
                        p.InterpretedValue ?? "",
                        Shorten(SafeToString(p.RawValue), 200),
                        p.Severity ?? ""
                    }));
            }
            CloseSection(sb);
        }

        private static void RenderDefenderLogs(StringBuilder sb, PdfExportService.Snapshot s)
        {
            OpenSection(sb, "logs", $"Defender Logs ({s.Logs?.Count ?? 0})");
            if (s.Logs == null || s.Logs.Count == 0)
            {
                sb.Append("<p class=\"muted\">No logs.</p>\n");
            }
            else
            {
                // The same 150-row cap and 500-char message cut as the App Control events.
                RenderTable(sb,
                    new[] { "Time", "Level", "Message" },
                    s.Logs.Take(MaxRowsPerSection).Select(l => new[]
                    {
                        l.Time.ToString("u", CultureInfo.InvariantCulture),
                        l.Level ?? "",
                        Shorten(l.Message ?? "", 500)
                    }));
            }
            CloseSection(sb);
        }

        private static void RenderWdacPolicies(StringBuilder sb, PdfExportService.Snapshot s)
        {
            // A null list and an empty list both count as 0 and take the early-return path.
            int policyCount = s.WdacPolicies?.Count ?? 0;
            OpenSection(sb, "wdac", $"WDAC Policies ({policyCount})");
            if (policyCount == 0)
            {
                sb.Append("<p class=\"muted\">No WDAC policies captured.</p>\n");
                CloseSection(sb);
                return;
            }

            // The list is known to be non-null here because policyCount is above zero. The totals
            // cover all policies, not just the rendered ones.
            int totalSigned = s.WdacPolicies!.Count(p => p.IsSigned);
            int totalRules = s.WdacPolicies!.Sum(p => p.FileRuleCount);
            int totalSigners = s.WdacPolicies!.Sum(p => p.SignerCount);

            // The suffix is chosen by count: 1 gives "1 policy" and 2 gives "2 policies".
            sb.Append("<p class=\"muted\">Summary: ").Append(policyCount).Append(" polic")
              .Append(policyCount != 1 ? "ies" : "y").Append(" · ")
              .Append(totalSigned).Append(" signed · ")
              .Append(totalRules.ToString("N0", CultureInfo.InvariantCulture)).Append(" file rule(s) · ")
              .Append(totalSigners.ToString("N0", CultureInfo.InvariantCulture)).Append(" signer(s)</p>\n");

            for (int i = 0; i < s.WdacPolicies!.Count; i++)
            {
                var p = s.WdacPolicies[i];
                // Policies without an id are labelled by 1-based position, so the third unnamed
                // one reads "Policy 3".
                string label = !string.IsNullOrWhiteSpace(p.PolicyId)
                    ? p.PolicyId
                    : $"Policy {i + 1}";

                // The details element has no open attribute, so each policy starts folded with
                // only its summary line visible until clicked or expanded.
                sb.Append("<details class=\"policy\"><summary>").Append(HtmlEncode(label))
                  .Append("  <span class=\"muted\">- ").Append(HtmlEncode(p.Status ?? ""));
                // The signed pill sits inside the muted span, so it appears within the grey status
                // line.
                if (p.IsSigned) sb.Append(" · <span class=\"pill pill-info\">signed</span>");
                sb.Append(" · rules ").Append(p.FileRuleCount).Append(" · signers ").Append(p.SignerCount);
                sb.Append("</span></summary>\n");

                sb.Append("<p class=\"muted\">Path: ").Append(HtmlEncode(p.CipPath ?? "")).Append("</p>\n");

                // Long policy XML is cut at MaxPolicyXmlChars with a note on how
                // many lines were left out.
                var xml = p.Xml ?? "";
                // XML at or under the cap is shown whole. Only longer XML is cut.
                if (xml.Length > MaxPolicyXmlChars)
                {
                    var head = xml.Substring(0, MaxPolicyXmlChars);
                    // Counts the line breaks in the part that is cut off. For 10,000 chars with
                    // 250 newlines after position 4000, the note reads "~250 more line(s)". The
                    // tilde is there because the cut can fall in the middle of a line.
                    int remainingLines = xml.Substring(MaxPolicyXmlChars).Count(ch => ch == '\n');
                    sb.Append("<pre class=\"policy-xml\">").Append(HtmlEncode(head)).Append("</pre>\n");
                    sb.Append("<p class=\"muted\">… and ~").Append(remainingLines).Append(" more line(s). Attach the source .cip / .xml file for the full policy.</p>\n");
                }
                else
                {
                    // Short XML is encoded in full, so tags show as text instead of being parsed
                    // as markup.
                    sb.Append("<pre class=\"policy-xml\">").Append(HtmlEncode(xml)).Append("</pre>\n");
                }
                sb.Append("</details>\n");
            }
            CloseSection(sb);
        }

        // ── Advanced Hunting / Fleet Impact / Impact Scanner ─────────

        private static void RenderAdvancedHunting(StringBuilder sb, PdfExportService.AdvancedHuntingReportSummary a)
        {
            // Built by hand rather than with KeyValueSection, because a sample table has to go
            // after the grid inside the same section.
            OpenSection(sb, "ah", "Advanced Hunting - App Control results");
            sb.Append("<div class=\"kv-grid\">\n");
            AddKv(sb, "Environment", a.EnvironmentDisplay ?? "");
            AddKv(sb, "Total events", a.TotalEvents.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Would still block", a.WouldStillBlockCount.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Allowed", a.AllowedCount.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Denied", a.DeniedCount.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Unique devices", a.UniqueDevices.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Unique publishers", a.UniquePublishers.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Has compared", a.HasCompared ? "Yes" : "No");
            sb.Append("</div>\n");

            if (a.SampleEvaluations != null && a.SampleEvaluations.Count > 0)
            {
                sb.Append("<h3>Sample events (").Append(a.SampleEvaluations.Count).Append(")</h3>\n");
                // The sample items are read by property name through GetProp, so their type is not
                // fixed. A missing property renders as an empty cell.
                RenderTable(sb,
                    new[] { "Disposition", "File", "Publisher", "Path" },
                    a.SampleEvaluations.Select(e => new[]
                    {
                        SafeToString(GetProp(e, "Disposition")),
                        SafeToString(GetProp(e, "FileName")),
                        SafeToString(GetProp(e, "Publisher")),
                        Shorten(SafeToString(GetProp(e, "FolderPath") ?? GetProp(e, "Path")), 200)
                    }));
            }
            CloseSection(sb);
        }

        private static void RenderFleetImpact(StringBuilder sb, PdfExportService.FleetImpactReportSummary f)
        {
            // Headline and readiness text are each optional and appear above the figures only when
            // present.
            OpenSection(sb, "fleet", "Fleet Impact - deployment forecast");
            if (!string.IsNullOrWhiteSpace(f.Headline))
                sb.Append("<p><strong>").Append(HtmlEncode(f.Headline)).Append("</strong></p>\n");
            if (!string.IsNullOrWhiteSpace(f.DeploymentReadiness))
                sb.Append("<p class=\"muted\">").Append(HtmlEncode(f.DeploymentReadiness)).Append("</p>\n");
            sb.Append("<div class=\"kv-grid\">\n");
            AddKv(sb, "Unique binaries", f.UniqueBinaries.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Devices affected", f.DevicesAffected.ToString("N0", CultureInfo.InvariantCulture));
            AddKv(sb, "Would-block binaries", f.WouldBlockBinaryCount.ToString("N0", CultureInfo.InvariantCulture));
            // The value is printed as stored with "%" appended, using one decimal: 12.345 becomes
            // "12.3%". A fraction such as 0.5 would therefore print as "0.5%".
            AddKv(sb, "Would-block binary %", f.WouldBlockBinaryPercent.ToString("N1", CultureInfo.InvariantCulture) + "%");
            AddKv(sb, "Would-block devices", f.WouldBlockDeviceCount.ToString("N0", CultureInfo.InvariantCulture));
            sb.Append("</div>\n");

            // Vendors are listed in the order given, and null entries become empty list items.
            if (f.TopBlockedVendors != null && f.TopBlockedVendors.Count > 0)
            {
                sb.Append("<h3>Top blocked vendors</h3>\n<ul>\n");
                foreach (var v in f.TopBlockedVendors)
                    sb.Append("<li>").Append(HtmlEncode(v ?? "")).Append("</li>\n");
                sb.Append("</ul>\n");
            }
            CloseSection(sb);
        }

        private static void RenderImpactScanner(StringBuilder sb, PdfExportService.ImpactScannerReportSummary r)
        {
            // The grid rows come from ImpactScannerItems, so any other caller of that method gets
            // the same figures in the same order.
            OpenSection(sb, "scanner", "Impact Scanner - last scan");
            sb.Append("<div class=\"kv-grid\">\n");
            foreach (var (key, value) in ImpactScannerItems(r))
                AddKv(sb, key, value);
            sb.Append("</div>\n");

            if (r.SampleBlockedFiles != null && r.SampleBlockedFiles.Count > 0)
            {
                sb.Append("<h3>Sample blocked files (").Append(r.SampleBlockedFiles.Count).Append(")</h3>\n");
                RenderTable(sb,
                    new[] { "File", "Publisher", "Path" },
                    r.SampleBlockedFiles.Select(e => new[]
                    {
                        SafeToString(GetProp(e, "FileName") ?? GetProp(e, "Name")),
                        SafeToString(GetProp(e, "Publisher") ?? GetProp(e, "Signer")),
                        Shorten(SafeToString(GetProp(e, "FullPath") ?? GetProp(e, "Path")), 200)
                    }));
            }
            CloseSection(sb);
        }

        /// <summary>The Impact Scanner figures; the PDF report shows the same.</summary>
        internal static (string Key, string? Value)[] ImpactScannerItems(PdfExportService.ImpactScannerReportSummary r) => new[]
        {
            ("Scope", r.ScopeDisplay ?? ""),
            ("Total files", r.TotalFiles.ToString("N0", CultureInfo.InvariantCulture)),
            ("Signed", r.SignedFiles.ToString("N0", CultureInfo.InvariantCulture)),
            ("Unsigned", r.UnsignedFiles.ToString("N0", CultureInfo.InvariantCulture)),
            ("Predicted allowed", r.PredictedAllowed.ToString("N0", CultureInfo.InvariantCulture)),
            ("Predicted blocked", r.PredictedBlocked.ToString("N0", CultureInfo.InvariantCulture)),
            ("Predicted audited", r.PredictedAudited.ToString("N0", CultureInfo.InvariantCulture)),
            ("Policies used", r.PolicyCount.ToString("N0", CultureInfo.InvariantCulture))
        };

        // ── HTML building blocks ───────────────────────────────────────

        private static void OpenSection(StringBuilder sb, string id, string title)
        {
            // Opens both a section and a details element marked open, so these sections start
            // expanded. The h2 sits inside summary, so clicking the title folds the section. Each
            // call must be paired with CloseSection, which closes both elements.
            sb.Append("<section id=\"").Append(id).Append("\" class=\"card\">")
              .Append("<details open><summary><h2>").Append(HtmlEncode(title)).Append("</h2></summary>\n");
        }

        /// <summary>
        /// Closes details before section, the reverse of the order OpenSection opened them.
        /// </summary>
        private static void CloseSection(StringBuilder sb) => sb.Append("</details></section>\n");

        /// <summary>
        /// Two-column key/value grid built from (key, value) tuples.
        /// </summary>
        private static void KeyValueSection(StringBuilder sb, string id, string title, IReadOnlyList<(string Key, string? Value)> items)
        {
            // Wraps the tuples in a collapsible section and a responsive grid, one AddKv row per
            // tuple in list order.
            OpenSection(sb, id, title);
            sb.Append("<div class=\"kv-grid\">\n");
            foreach (var (key, value) in items)
                AddKv(sb, key, value);
            sb.Append("</div>\n");
            CloseSection(sb);
        }

        /// <summary>
        /// Keys and values are both encoded. A null value shows as empty so the row layout stays
        /// intact.
        /// </summary>
        private static void AddKv(StringBuilder sb, string key, string? value)
        {
            sb.Append("<div class=\"kv\"><span class=\"k\">").Append(HtmlEncode(key)).Append("</span>")
              .Append("<span class=\"v\">").Append(HtmlEncode(value ?? "")).Append("</span></div>\n");
        }

        /// <summary>
        /// Render a sortable data table. Clicking a header toggles asc/desc
        /// via inline JS. Rows shorter than <c>headers.Length</c> are padded
        /// with empty cells.
        /// </summary>
        private static void RenderTable(StringBuilder sb, string[] headers, IEnumerable<string[]> rows)
        {
            // The sortable class is what the script uses to attach click-to-sort handlers. Headers
            // also get a sort arrow from the stylesheet.
            sb.Append("<table class=\"sortable\"><thead><tr>");
            foreach (var h in headers)
                sb.Append("<th>").Append(HtmlEncode(h)).Append("</th>");
            sb.Append("</tr></thead><tbody>\n");
            int row = 0;
            // rows is a lazy Select in every caller, so the projection runs here, once per row, as
            // the table is written.
            foreach (var cells in rows)
            {
                // Initial striping marks odd-indexed rows. The script re-applies the same rule
                // after each sort.
                sb.Append("<tr").Append(row++ % 2 == 1 ? " class=\"alt\"" : "").Append(">");
                // The loop runs over the headers, so a short row is padded with empty cells and
                // any cells beyond the header count are dropped.
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = i < cells.Length ? cells[i] : "";
                    sb.Append("<td>").Append(HtmlEncode(cell ?? "")).Append("</td>");
                }
                sb.Append("</tr>\n");
            }
            sb.Append("</tbody></table>\n");
        }

        // ── Helpers ────────────────────────────────────────────────────

        private static VerdictKind ClassifyVerdict(PdfExportService.Snapshot s)
        {
            // Counts warn and bad states across the same four inputs the dashboard pillars use,
            // plus the two update flags.
            int warnCount = 0, badCount = 0;
            void Bump(string? state)
            {
                // Only the class matters here. A state mapped to unknown raises neither count.
                var (cls, _) = PillarClass(state);
                if (cls == "bad") badCount++;
                else if (cls == "warn") warnCount++;
            }
            Bump(s.Defender.RealTimeProtection);
            Bump(s.Defender.CloudProtection);
            // This mapping must stay the same as the Tamper pillar in RenderDashboard.
            Bump(s.Defender.IsTamperProtected == false ? "Off" : (s.Defender.IsTamperProtected == true ? "On" : "Unknown"));
            Bump(FirstFirewallProfileState(s.FirewallProfilesMultiline));
            // An out-of-date platform or engine can raise Review but never Degraded, since these
            // flags only add to warnCount.
            if (!s.PlatformUpToDate) warnCount++;
            if (!s.EngineUpToDate) warnCount++;

            // Any bad state outranks any number of warnings. For example, real-time "On" with
            // cloud "Off" gives Degraded, and all pillars ok with an outdated engine gives Review.
            return badCount > 0 ? VerdictKind.Degraded
                 : warnCount > 0 ? VerdictKind.Review
                 : VerdictKind.Healthy;
        }

        /// <summary>
        /// The upper-case labels appear in bold inside the header banner.
        /// </summary>
        private static string VerdictText(VerdictKind v) => v switch
        {
            VerdictKind.Healthy => "HEALTHY",
            VerdictKind.Review => "REVIEW",
            VerdictKind.Degraded => "DEGRADED",
            _ => "UNKNOWN"
        };

        /// <summary>
        /// Map a free-text state label to a (CSS class, display label) pair.
        /// </summary>
        internal static (string CssClass, string Label) PillarClass(string? state)
        {
            // Trimming first means " Unknown " and "unknown" both land in the unknown case with
            // the canonical label.
            var s = (state ?? "").Trim();
            if (string.IsNullOrEmpty(s) || s.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return ("unknown", "Unknown");

            // For example, "Real-time: On" splits into real, time and on, so it is ok.
            // "Monitoring" contains "on" only as part of a word, so it is not ok by that test and
            // falls through to later groups.
            var lower = s.ToLowerInvariant();
            // Keyword groups are tried in order: ok, then warn, then bad, and the first match
            // wins. A label that holds words from two groups therefore takes the earlier group's
            // class. Matching is on substrings of the lower-cased text, except that "on" must be
            // a whole word and "disconnected" does not count as "connected", so "Enabled (audit)"
            // is ok, not warn.
            if (lower.Split(new[] { ' ', '(', ')', ',', ':', '-', '/', '\t' }, StringSplitOptions.RemoveEmptyEntries).Contains("on") || lower.Contains("enabled") || lower.Contains("running") || lower.Contains("healthy") || (lower.Contains("connected") && !lower.Contains("disconnected")))
                return ("ok", s);
            // Reached only when no ok keyword matched. "Audit mode" and "Partially configured"
            // both give warn.
            if (lower.Contains("audit") || lower.Contains("degraded") || lower.Contains("partial"))
                return ("warn", s);
            // "Off", "Disabled", "Stopped" and "Failed to start" give bad, unless an ok or warn
            // keyword appeared earlier in the text.
            if (lower.Contains("off") || lower.Contains("disabled") || lower.Contains("stopped") || lower.Contains("error") || lower.Contains("failed"))
                return ("bad", s);
            // Text that matches no group keeps its wording but gets the neutral colour. "Passive"
            // and "Disconnected" both land here.
            return ("unknown", s);
        }

        /// <summary>
        /// Pull the first firewall profile's top state token out of the
        /// multi-line summary used elsewhere. Returns "Unknown" when the
        /// blob is empty.
        /// </summary>
        private static string FirstFirewallProfileState(string? multiline)
        {
            // Null or empty text gives "Unknown" right away, which the pillar and verdict treat as
            // neutral.
            if (string.IsNullOrEmpty(multiline)) return "Unknown";
            // Takes the first line that contains a colon. With no such line the empty string falls
            // through to "Unknown".
            var firstLine = multiline.Split('\n').FirstOrDefault(l => l.Contains(':')) ?? "";
            // The checks are case-insensitive substring tests, and "On" is tried before "Off", so
            // a line that contains both yields "On".
            if (firstLine.Contains("On", StringComparison.OrdinalIgnoreCase)) return "On";
            if (firstLine.Contains("Off", StringComparison.OrdinalIgnoreCase)) return "Off";
            return "Unknown";
        }

        private static string Shorten(string? s, int max)
        {
            // Length is counted in UTF-16 chars. Null becomes "", and text at or under max is
            // returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            // The result is max + 1 chars long: with max 200, a 300-char value becomes its first
            // 200 chars plus one ellipsis.
            return s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Looks up a public instance property by name at runtime. A null object or a missing
        /// property gives null, which lets callers chain a fallback name with ??.
        /// </summary>
        private static object? GetProp(object? obj, string name)
        {
            if (obj == null) return null;
            // A property that exists but holds null also returns null, so the ?? fallback in
            // callers covers that case as well.
            return obj.GetType().GetProperty(name)?.GetValue(obj, null);
        }

        /// <summary>
        /// Arm order matters: DateTime is itself IFormattable, so its arm must come first to get
        /// the "u" format. Other formattable values use the invariant culture, so 1.5 prints as
        /// "1.5" on any locale.
        /// </summary>
        private static string SafeToString(object? o) => o switch
        {
            null => "",
            DateTime d => d.ToString("u", CultureInfo.InvariantCulture),
            IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString() ?? ""
        };

        /// <summary>
        /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt;, &amp;, and quotes, so
        /// snapshot text shows as text inside elements and attributes. Null becomes an empty
        /// string.
        /// </summary>
        private static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? "");

        // ── Inline CSS + JS ────────────────────────────────────────────

        private static string BaseStyles() => @"<style>
:root {
  --bg: #f6f7fb;
  --card-bg: #ffffff;
  --text: #202124;
  --muted: #5f6368;
  --border: #dadce0;
  --accent: #0066cc;
  --ok: #0f7c1f;
  --warn: #b56900;
  --bad: #b0161c;
  --unknown: #6c757d;
  --header-grad-start: #0f4d92;
  --header-grad-end: #2b6cb0;
  --pillar-ok:      #e6f4ea;
  --pillar-warn:    #fef7e0;
  --pillar-bad:     #fce8e6;
  --pillar-unknown: #eceff1;
}
@media (prefers-color-scheme: dark) {
  :root {
    --bg: #16181d;
    --card-bg: #23262d;
    --text: #eceff4;
    --muted: #98a1af;
    --border: #363a44;
    --accent: #6ab0ff;
    --ok: #4bb26a;
    --warn: #e6a23c;
    --bad: #ff6b6b;
    --unknown: #98a1af;
    --pillar-ok:      #1b3d24;
    --pillar-warn:    #3d3419;
    --pillar-bad:     #3d1c1c;
    --pillar-unknown: #2c3038;
  }
}
* { box-sizing: border-box; }
html, body { margin: 0; padding: 0; background: var(--bg); color: var(--text); font-family: 'Segoe UI', system-ui, sans-serif; font-size: 14px; }
.report-header { padding: 24px 32px; background: linear-gradient(135deg, var(--header-grad-start), var(--header-grad-end)); color: #fff; }
.report-title { font-size: 22px; font-weight: 600; }
.report-sub   { opacity: 0.9; margin-top: 4px; font-size: 13px; }
.verdict { margin-top: 12px; padding: 8px 12px; border-radius: 6px; display: inline-block; background: rgba(255,255,255,0.15); }
.verdict-healthy  { background: #0f7c1f; }
.verdict-review   { background: #b56900; }
.verdict-degraded { background: #b0161c; }
.toolbar { position: sticky; top: 0; z-index: 10; background: var(--card-bg); border-bottom: 1px solid var(--border); padding: 8px 16px; display: flex; gap: 8px; align-items: center; }
.toolbar input[type=search] { flex: 1; max-width: 480px; padding: 6px 10px; border: 1px solid var(--border); border-radius: 4px; background: var(--bg); color: var(--text); }
.toolbar button { padding: 6px 12px; border: 1px solid var(--border); border-radius: 4px; background: var(--card-bg); color: var(--text); cursor: pointer; }
.toolbar button:hover { background: var(--bg); }
.toc { position: sticky; top: 45px; background: var(--card-bg); border-bottom: 1px solid var(--border); padding: 8px 16px; font-size: 12px; z-index: 9; }
.toc ul { list-style: none; padding: 0; margin: 4px 0 0 0; display: flex; flex-wrap: wrap; gap: 4px 12px; }
.toc a { color: var(--accent); text-decoration: none; }
.toc a:hover { text-decoration: underline; }
main { padding: 16px; max-width: 1400px; margin: 0 auto; }
.card { background: var(--card-bg); border: 1px solid var(--border); border-radius: 8px; margin-bottom: 12px; padding: 12px 16px; scroll-margin-top: 110px; }
.card details > summary { list-style: none; cursor: pointer; }
.card details > summary::-webkit-details-marker { display: none; }
.card details > summary h2 { display: inline-block; margin: 0; font-size: 16px; font-weight: 600; padding: 4px 0; }
.card details > summary::before { content: '▸'; display: inline-block; margin-right: 6px; transition: transform 0.15s; color: var(--muted); }
.card details[open] > summary::before { transform: rotate(90deg); }
.card.open h2 { margin: 0 0 8px 0; font-size: 16px; }
.pillars { display: grid; grid-template-columns: repeat(auto-fill, minmax(180px, 1fr)); gap: 8px; margin-bottom: 12px; }
.pillar { padding: 8px 12px; border-radius: 6px; border: 1px solid var(--border); }
.pillar-label { font-size: 11px; color: var(--muted); text-transform: uppercase; letter-spacing: 0.05em; }
.pillar-state { font-weight: 600; margin-top: 2px; }
.pillar.ok      { background: var(--pillar-ok); }
.pillar.warn    { background: var(--pillar-warn); }
.pillar.bad     { background: var(--pillar-bad); }
.pillar.unknown { background: var(--pillar-unknown); }
.tiles { display: grid; grid-template-columns: repeat(auto-fill, minmax(150px, 1fr)); gap: 8px; margin-bottom: 8px; }
.tile { padding: 8px 12px; border-radius: 6px; border: 1px solid var(--border); background: var(--bg); }
.tile-label { font-size: 11px; color: var(--muted); text-transform: uppercase; }
.tile-value { font-weight: 600; margin-top: 2px; }
.legend { font-size: 11px; color: var(--muted); margin-top: 8px; }
.legend .ok   { color: var(--ok); font-weight: 600; }
.legend .warn { color: var(--warn); font-weight: 600; }
.legend .bad  { color: var(--bad); font-weight: 600; }
.kv-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(240px, 1fr)); gap: 6px 16px; }
.kv { display: flex; justify-content: space-between; padding: 4px 0; border-bottom: 1px solid var(--border); font-size: 13px; }
.kv .k { color: var(--muted); }
.kv .v { font-weight: 500; text-align: right; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; margin-left: 8px; }
.muted { color: var(--muted); font-size: 12px; }
.ok    { color: var(--ok); }
.warn  { color: var(--warn); }
.bad   { color: var(--bad); }
.advisory { color: var(--warn); font-size: 12px; margin: 6px 0 0 0; }
.sev-ok   { color: var(--ok); }
.sev-warn { color: var(--warn); }
.sev-bad  { color: var(--bad); }
.sev-muted { color: var(--muted); }
.pill { display: inline-block; padding: 1px 6px; border-radius: 10px; font-size: 10px; }
.pill-info { background: var(--pillar-unknown); color: var(--text); border: 1px solid var(--border); }
pre { background: var(--bg); border: 1px solid var(--border); border-radius: 4px; padding: 8px; overflow: auto; font-size: 11px; font-family: 'Cascadia Code', 'Consolas', monospace; line-height: 1.35; }
pre.policy-xml { max-height: 400px; }
.policy { margin: 8px 0; border: 1px solid var(--border); border-radius: 6px; padding: 6px 10px; background: var(--bg); }
.policy > summary { cursor: pointer; font-weight: 500; }
table { width: 100%; border-collapse: collapse; margin-top: 6px; font-size: 12px; }
th, td { padding: 4px 8px; border-bottom: 1px solid var(--border); text-align: left; vertical-align: top; }
th { background: var(--bg); font-weight: 600; cursor: pointer; user-select: none; position: sticky; top: 110px; z-index: 5; }
th::after { content: ' ⇅'; color: var(--muted); font-size: 10px; }
tr.alt td { background: rgba(0,0,0,0.02); }
.ai-summary h3 { font-size: 13px; margin: 18px 0 6px 0; color: var(--muted); text-transform: uppercase; letter-spacing: .04em; }
.ai-headline { font-size: 15px; line-height: 1.5; margin: 4px 0 0 0; padding: 12px 14px; border-left: 4px solid var(--accent, #2f6fd0); background: var(--bg); border-radius: 0 6px 6px 0; }
.ai-themes { font-weight: 600; margin: 12px 0 0 0; }
.ai-warning { margin: 0 0 10px 0; padding: 8px 12px; border-left: 3px solid var(--warn); background: var(--bg); font-size: 12px; }
.ai-concerns { margin: 0; padding-left: 22px; }
.ai-concerns > li { margin-bottom: 12px; }
.ai-concern-title { font-weight: 600; }
.ai-concern-detail { margin-top: 3px; font-size: 13px; line-height: 1.5; color: var(--muted); }
.ai-aside { font-size: 12px; font-style: italic; color: var(--muted); margin: 10px 0 0 0; }
.ai-limits p { font-size: 12px; line-height: 1.5; color: var(--muted); margin: 0 0 5px 0; }
.ai-provenance { margin-top: 18px; padding-top: 8px; border-top: 1px solid var(--border); font-size: 11px; color: var(--muted); }
.ai-summary h3.ai-focus { font-size: 15px; text-transform: none; letter-spacing: 0; font-weight: 700; color: var(--fg, inherit); margin-top: 26px; padding-top: 14px; border-top: 1px solid var(--border); }
.ai-summary h3.ai-focus:first-of-type { margin-top: 6px; padding-top: 0; border-top: none; }
@media (prefers-color-scheme: dark) { tr.alt td { background: rgba(255,255,255,0.02); } }
@media print { .toolbar, .toc { display: none; } .card details { open: true; } }
</style>";

        /// <summary>
        /// The script block sets up three behaviours. Header clicks sort a table: commas are
        /// stripped so N0 numbers like "12,345" compare numerically, anything else compares with
        /// localeCompare, each column's direction starts ascending and flips per click, and rows
        /// are re-appended and re-striped. filterReport hides any direct section of main whose text
        /// lacks the query. expandAll opens or closes every details element.
        /// </summary>
        private static string BaseScripts() => @"<script>
(function () {
  // Sortable tables - click header toggles ascending/descending.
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
        rows.forEach(function (r, i) { r.classList.toggle('alt', i % 2 === 1); tbody.appendChild(r); });
      });
    });
  });
})();

function filterReport(q) {
  q = (q || '').trim().toLowerCase();
  document.querySelectorAll('main > section').forEach(function (sec) {
    if (!q) { sec.style.display = ''; return; }
    var text = sec.innerText.toLowerCase();
    sec.style.display = text.indexOf(q) >= 0 ? '' : 'none';
  });
}

function expandAll(open) {
  document.querySelectorAll('details').forEach(function (d) { d.open = !!open; });
}
</script>";
    }
}
