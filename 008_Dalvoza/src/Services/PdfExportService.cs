using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalvoza.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Dalvoza.Services
{
    /// <summary>
    /// The printable report: the same <see cref="Snapshot"/> and <see cref="ExportSections"/> as
    /// <see cref="HtmlExportService"/>, written as an A4 PDF with PDFsharp. Sections are headings
    /// followed by key/value lines or table rows; long tables are capped like the HTML report.
    /// </summary>
    public sealed class PdfExportService
    {
        private const int MaxRowsPerSection = 150;
        private const double Margin = 40;
        private const double LineHeight = 13;

        static PdfExportService()
        {
            // Windows fonts on Windows; elsewhere (and for any family Windows lacks) the fonts that
            // ship inside PDFsharp, so a report never fails for want of a font.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        /// <summary>Build the whole PDF in memory. Used by tests that inspect the bytes.</summary>
        internal byte[] BuildPdf(Snapshot s, ExportSections include)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            var writer = new PageWriter(HtmlExportService.ReportTitle(s));

            writer.Title(writer.DocumentTitle);
            writer.Line("Generated " + s.GeneratedUtc.ToString("u", CultureInfo.InvariantCulture) + (s.IsRemote ? "  ·  Remote" : ""));
            writer.Gap();

            if (s.AiSummary != null && s.AiSummary.HasContent)
            {
                writer.Heading(s.AiSummary.Title);
                if (!string.IsNullOrWhiteSpace(s.AiSummary.Warning)) writer.Line(s.AiSummary.Warning);
                foreach (var p in s.AiSummary.Perspectives.Where(p => p.HasContent))
                {
                    if (s.AiSummary.Perspectives.Count > 1) writer.Line(p.ShortName, bold: true);
                    if (!string.IsNullOrWhiteSpace(p.Headline)) writer.Line(p.Headline);
                    foreach (var c in p.Concerns)
                        writer.Line((c.IsAside ? "" : "• ") + c.Title + (string.IsNullOrWhiteSpace(c.Detail) ? "" : " - " + c.Detail));
                }
                if (!string.IsNullOrWhiteSpace(s.AiSummary.Limits)) writer.Line(s.AiSummary.Limits);
            }

            if (include.HasFlag(ExportSections.Dashboard))
                writer.Section("Dashboard", new[]
                {
                    ("Real-Time", s.Defender.RealTimeProtection),
                    ("Cloud", s.Defender.CloudProtection),
                    ("Tamper", s.TamperProtectionDisplay),
                    ("AV Signature", s.Defender.AntivirusSignatureAge),
                    ("Platform", s.PlatformStatusText),
                    ("Engine", s.EngineStatusText),
                    ("WFP Filters", s.WfpFilterCount?.ToString("N0", CultureInfo.InvariantCulture) ?? "Unavailable")
                });
            if (include.HasFlag(ExportSections.SystemInfo))
                writer.Section("System Info", HtmlExportService.SystemInfoItems(s));
            if (include.HasFlag(ExportSections.Storage))
            {
                writer.Heading("Storage and Encryption");
                if (s.Storage == null) writer.Line("Storage and encryption were not collected for this report.");
                else
                {
                    writer.Line(s.Storage.Summary, bold: true);
                    if (s.Storage.HasError) writer.Line(s.Storage.Error!);
                    writer.Table(new[] { "Volume", "Label", "Capacity", "BitLocker" },
                        s.Storage.Volumes.Select(v => new[] { v.Letter, v.Label, v.CapacityDisplay, v.EncryptionDisplay }));
                }
            }
            if (include.HasFlag(ExportSections.DefenderStatus))
                writer.Section("Defender Status", new[]
                {
                    ("Product Version", s.Defender.AMProductVersion),
                    ("Engine Version", s.Defender.AMEngineVersion),
                    ("Running Mode", s.Defender.AMRunningMode),
                    ("Real-Time Protection", s.Defender.RealTimeProtection),
                    ("Cloud Protection", s.Defender.CloudProtection),
                    ("Sample Submission", s.Defender.SampleSubmission),
                    ("IOAV Protection", s.Defender.IoavProtection),
                    ("On-Access Protection", s.Defender.OnAccessProtection),
                    ("Smart App Control", s.Defender.SmartAppControl),
                    ("Tamper Protection", s.TamperProtectionDisplay),
                    ("AV Signature Age", s.Defender.AntivirusSignatureAge),
                    ("AS Signature Age", s.Defender.AntispywareSignatureAge),
                    ("Quick Scan Age (days)", s.Defender.QuickScanAgeDays?.ToString(CultureInfo.InvariantCulture)),
                    ("Full Scan Age (days)", s.Defender.FullScanAgeDays?.ToString(CultureInfo.InvariantCulture)),
                    ("Latest Versions Fetch", s.LatestFetchState + (string.IsNullOrEmpty(s.LatestFetchError) ? "" : " - " + s.LatestFetchError))
                });
            if (include.HasFlag(ExportSections.DeviceGuard))
                writer.Section("Device Guard / VBS", new[]
                {
                    ("Code Integrity Policy", s.DeviceGuardStatus.CodeIntegrityPolicyDisplay),
                    ("VBS Status", s.DeviceGuardStatus.VbsStatusDisplay),
                    ("Security Services Configured", s.DeviceGuardStatus.SecurityServicesConfiguredDisplay),
                    ("Security Services Running", s.DeviceGuardStatus.SecurityServicesRunningDisplay)
                });
            if (include.HasFlag(ExportSections.AppControlStatus))
                writer.Section("App Control Status", HtmlExportService.AppControlStatusItems(s));
            if (include.HasFlag(ExportSections.IntuneEnrollment))
                writer.Section("Intune / Entra Enrollment", HtmlExportService.IntuneItems(s));
            if (include.HasFlag(ExportSections.FirewallProfiles))
            {
                writer.Heading("Firewall Profiles");
                writer.Lines(string.IsNullOrWhiteSpace(s.FirewallProfilesMultiline) ? "No firewall profile data." : s.FirewallProfilesMultiline);
                if (!string.IsNullOrWhiteSpace(s.FirewallLoggingStatus)) writer.Line(s.FirewallLoggingStatus);
            }
            if (include.HasFlag(ExportSections.DeviceControlPolicy))
                writer.Section("Device Control Policy Summary", HtmlExportService.DeviceControlPolicyItems(s));
            if (include.HasFlag(ExportSections.WfpFilters))
            {
                writer.Heading("WFP Filters");
                writer.Line(s.WfpFilterCount.HasValue
                    ? "Total Filters: " + s.WfpFilterCount.Value.ToString("N0", CultureInfo.InvariantCulture)
                    : s.WfpDiagnostics ?? "No WFP data");
                if (!string.IsNullOrWhiteSpace(s.WfpRemoteStatusNote)) writer.Line("Remote Note: " + s.WfpRemoteStatusNote);
                if (s.WfpRuleCounts is { Count: > 0 })
                    writer.Table(new[] { "Rule Name", "Count" },
                        s.WfpRuleCounts.Take(20).Select(rc => new[] { rc.Name, rc.Count.ToString("N0", CultureInfo.InvariantCulture) }));
            }
            if (include.HasFlag(ExportSections.CollectionNotes))
            {
                writer.Heading("Collection Notes");
                writer.Line(s.IsRemote
                    ? "Remote collection may omit certain detailed WFP and live Defender runtime attributes due to protocol limitations."
                    : "Local collection - full detail expected.");
            }
            if (include.HasFlag(ExportSections.FirewallEvents))
            {
                writer.Heading($"Firewall Drops ({s.FirewallEvents?.Count ?? 0})");
                writer.Table(new[] { "Time", "Action", "Protocol", "Src", "Dst", "DPort" },
                    (s.FirewallEvents ?? new List<FirewallLogEntry>()).Take(MaxRowsPerSection).Select(e => new[]
                    {
                        e.Timestamp.ToString("u", CultureInfo.InvariantCulture), e.Action ?? "", e.Protocol ?? "",
                        e.SourceIp ?? "", e.DestinationIp ?? "", e.DestinationPort?.ToString(CultureInfo.InvariantCulture) ?? ""
                    }));
            }
            if (include.HasFlag(ExportSections.DeviceControlEvents))
            {
                writer.Heading($"Device Control Events ({s.DeviceControlEvents?.Count ?? 0})");
                writer.Table(new[] { "Time", "InstancePathId", "Denied", "Granted" },
                    (s.DeviceControlEvents ?? new List<DeviceControlEvent>()).Take(MaxRowsPerSection).Select(e => new[]
                    {
                        e.Timestamp.ToString("u", CultureInfo.InvariantCulture), e.InstancePathId ?? "", e.DeniedAccess ?? "", e.GrantedAccess ?? ""
                    }));
            }
            if (include.HasFlag(ExportSections.AppControlEvents))
            {
                writer.Heading($"App Control Events ({s.AppControlEvents?.Count ?? 0})");
                writer.Table(new[] { "Time", "Level", "ID", "Message" },
                    (s.AppControlEvents ?? new List<AppControlEvent>()).Take(MaxRowsPerSection).Select(e => new[]
                    {
                        e.Time.ToString("u", CultureInfo.InvariantCulture), e.Level ?? "", e.Id.ToString(CultureInfo.InvariantCulture), e.Message ?? ""
                    }));
            }
            if (include.HasFlag(ExportSections.DefenderPolicies))
            {
                writer.Heading($"Policies ({s.Policies?.Count ?? 0})");
                writer.Table(new[] { "Name", "Interpreted", "Severity" },
                    (s.Policies ?? new List<PolicySetting>()).Take(MaxRowsPerSection).Select(p => new[]
                    {
                        string.IsNullOrEmpty(p.DisplayName) ? (p.Name ?? "") : p.DisplayName, p.InterpretedValue ?? "", p.Severity ?? ""
                    }));
            }
            if (include.HasFlag(ExportSections.DefenderLogs))
            {
                writer.Heading($"Defender Logs ({s.Logs?.Count ?? 0})");
                writer.Table(new[] { "Time", "Level", "Message" },
                    (s.Logs ?? new List<LogEntry>()).Take(MaxRowsPerSection).Select(l => new[]
                    {
                        l.Time.ToString("u", CultureInfo.InvariantCulture), l.Level ?? "", l.Message ?? ""
                    }));
            }
            if (include.HasFlag(ExportSections.WdacPolicies))
            {
                writer.Heading($"WDAC Policies ({s.WdacPolicies?.Count ?? 0})");
                writer.Table(new[] { "Policy", "Status", "Signed", "File rules", "Signers" },
                    (s.WdacPolicies ?? new List<WdacPolicyConversionResult>()).Select(p => new[]
                    {
                        p.PolicyId, p.Status ?? "", p.IsSigned ? "Yes" : "No",
                        p.FileRuleCount.ToString(CultureInfo.InvariantCulture), p.SignerCount.ToString(CultureInfo.InvariantCulture)
                    }));
            }
            if (include.HasFlag(ExportSections.AdvancedHunting) && s.AdvancedHunting is { } a)
                writer.Section("Advanced Hunting - App Control results", new[]
                {
                    ("Environment", a.EnvironmentDisplay),
                    ("Total events", a.TotalEvents.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Would still block", a.WouldStillBlockCount.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Allowed", a.AllowedCount.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Denied", a.DeniedCount.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Unique devices", a.UniqueDevices.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Unique publishers", a.UniquePublishers.ToString("N0", CultureInfo.InvariantCulture))
                });
            if (include.HasFlag(ExportSections.FleetImpact) && s.FleetImpact is { } f)
                writer.Section("Fleet Impact - deployment forecast", new[]
                {
                    ("Headline", f.Headline),
                    ("Readiness", f.DeploymentReadiness),
                    ("Unique binaries", f.UniqueBinaries.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Devices affected", f.DevicesAffected.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Would-block binaries", f.WouldBlockBinaryCount.ToString("N0", CultureInfo.InvariantCulture)),
                    ("Would-block binary %", f.WouldBlockBinaryPercent.ToString("N1", CultureInfo.InvariantCulture) + "%"),
                    ("Would-block devices", f.WouldBlockDeviceCount.ToString("N0", CultureInfo.InvariantCulture))
                });
            if (include.HasFlag(ExportSections.ImpactScanner) && s.ImpactScanner is { } r)
                writer.Section("Impact Scanner - last scan", HtmlExportService.ImpactScannerItems(r));

            return writer.Finish();
        }

        /// <summary>Write the PDF to disk. All pages are built before any I/O.</summary>
        internal async Task WritePdfAsync(string filePath, Snapshot snapshot, ExportSections include)
        {
            var bytes = BuildPdf(snapshot, include);
            await File.WriteAllBytesAsync(filePath, bytes).ConfigureAwait(false);
        }

        /// <summary>Lays text out top to bottom, starting a new A4 page when one is full.</summary>
        private sealed class PageWriter
        {
            private readonly PdfDocument _doc = new();
            private readonly XFont _body = new("Segoe UI", 9);
            private readonly XFont _bold = new("Segoe UI", 9, XFontStyleEx.Bold);
            private readonly XFont _heading = new("Segoe UI", 12, XFontStyleEx.Bold);
            private readonly XFont _title = new("Segoe UI", 16, XFontStyleEx.Bold);
            private XGraphics? _g;
            private PdfPage? _page;
            private double _y;

            public string DocumentTitle { get; }

            public PageWriter(string title)
            {
                DocumentTitle = title;
                _doc.Info.Title = title;
                NewPage();
            }

            private void NewPage()
            {
                _g?.Dispose();
                _page = _doc.AddPage();
                _page.Size = PdfSharp.PageSize.A4;
                _g = XGraphics.FromPdfPage(_page);
                _y = Margin;
            }

            private double Width => _page!.Width.Point - 2 * Margin;

            private void Draw(string text, XFont font, double height)
            {
                if (_y + height > _page!.Height.Point - Margin) NewPage();
                _g!.DrawString(Fit(text, font), font, XBrushes.Black, new XRect(Margin, _y, Width, height), XStringFormats.TopLeft);
                _y += height;
            }

            /// <summary>Cuts a line that is wider than the page and marks the cut with an ellipsis.</summary>
            private string Fit(string text, XFont font)
            {
                if (_g!.MeasureString(text, font).Width <= Width) return text;
                var lo = 0;
                var hi = text.Length;
                while (lo < hi)
                {
                    var mid = (lo + hi + 1) / 2;
                    if (_g.MeasureString(text[..mid] + "…", font).Width <= Width) lo = mid; else hi = mid - 1;
                }
                return text[..lo] + "…";
            }

            public void Title(string text) => Draw(text, _title, 22);
            public void Heading(string text) { Gap(); Draw(text, _heading, 17); }
            public void Gap() => _y += LineHeight / 2;
            public void Line(string? text, bool bold = false) => Draw(text ?? "", bold ? _bold : _body, LineHeight);
            public void Lines(string text) { foreach (var l in text.Replace("\r", "").Split('\n')) Line(l); }

            public void Section(string heading, IEnumerable<(string Key, string? Value)> items)
            {
                Heading(heading);
                foreach (var (key, value) in items) Line(key + ": " + (value ?? ""));
            }

            public void Table(string[] headers, IEnumerable<string[]> rows)
            {
                var any = false;
                foreach (var cells in rows)
                {
                    if (!any) Line(string.Join("  |  ", headers), bold: true);
                    any = true;
                    Line(string.Join("  |  ", cells.Select(c => (c ?? "").Replace('\n', ' ').Replace("\r", ""))));
                }
                if (!any) Line("None.");
            }

            public byte[] Finish()
            {
                _g?.Dispose();
                using var ms = new MemoryStream();
                _doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Everything one report shows, captured from the main view model at export time so the
        /// renderers never read live UI state. SnapshotRedactor copies it field by field.
        /// </summary>
        public sealed class Snapshot
        {
            public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
            public DefenderStatus Defender { get; set; } = new();
            /// <summary>The latest released platform/engine versions the version check compared against.</summary>
            public object? LatestVersions { get; set; }
            public string PlatformStatusText { get; set; } = "";
            public string EngineStatusText { get; set; } = "";
            public bool PlatformUpToDate { get; set; }
            public bool EngineUpToDate { get; set; }
            public LatestFetchState LatestFetchState { get; set; }
            public string? LatestFetchError { get; set; }
            public List<FirewallLogEntry>? FirewallEvents { get; set; }
            public List<DeviceControlEvent>? DeviceControlEvents { get; set; }
            public List<PolicySetting>? Policies { get; set; }
            public List<LogEntry>? Logs { get; set; }
            public List<AppControlEvent>? AppControlEvents { get; set; }
            public AppControlStatus AppControlStatus { get; set; } = new();
            public DeviceGuardInfo DeviceGuardStatus { get; set; } = new();
            public SystemInfo? SystemInfo { get; set; }
            public DateTime? IntuneLastSyncUtc { get; set; }
            public string? IntuneEnrollmentStatus { get; set; }
            public string? IntuneEnrollmentUpn { get; set; }
            public string? IntuneEnrollmentState { get; set; }
            public string? FirewallLoggingStatus { get; set; }
            public string? FirewallProfilesMultiline { get; set; }
            public string? DeviceControlPolicyStatus { get; set; }
            public int DeviceControlPolicyGroupsCount { get; set; }
            public int DeviceControlPolicyRulesCount { get; set; }
            public int? WfpFilterCount { get; set; }
            public IReadOnlyList<WfpRuleNameCount>? WfpRuleCounts { get; set; }
            public string? WfpModeDiagnostics { get; set; }
            public string? WfpRemoteStatusNote { get; set; }
            public bool IsRemote { get; set; }
            public string? TargetMachine { get; set; }
            public string? RemoteCapabilityStatus { get; set; }
            public string? WfpDiagnostics { get; set; }
            public string TamperProtectionDisplay { get; set; } = "Unknown";
            public IReadOnlyList<WdacPolicyConversionResult>? WdacPolicies { get; set; }
            public AdvancedHuntingReportSummary? AdvancedHunting { get; set; }
            public FleetImpactReportSummary? FleetImpact { get; set; }
            public ImpactScannerReportSummary? ImpactScanner { get; set; }
            public ExportSections Includes { get; set; } = ExportSections.All;
            public AiExecutiveSummary? AiSummary { get; set; }
            public StorageHealth? Storage { get; set; }
        }

        /// <summary>Win32_DeviceGuard as the report shows it, already turned into display text.</summary>
        public sealed class DeviceGuardInfo
        {
            public string CodeIntegrityPolicyDisplay { get; set; } = "Unknown";
            public int? UsermodeCodeIntegrityPolicyEnforcementStatus { get; set; }
            public string VbsStatusDisplay { get; set; } = "Unknown";
            public string SecurityServicesConfiguredDisplay { get; set; } = "";
            public string SecurityServicesRunningDisplay { get; set; } = "";
            public string AvailableSecurityPropertiesDisplay { get; set; } = "";
            public string RequiredSecurityPropertiesDisplay { get; set; } = "";
            public string? InstanceIdentifier { get; set; }
            public string? Version { get; set; }
        }

        /// <summary>The Advanced Hunting page's last result set, summarised for a report.</summary>
        public sealed class AdvancedHuntingReportSummary
        {
            public string? EnvironmentDisplay { get; set; }
            public int TotalEvents { get; set; }
            public int WouldStillBlockCount { get; set; }
            public int AllowedCount { get; set; }
            public int DeniedCount { get; set; }
            public int UniqueDevices { get; set; }
            public int UniquePublishers { get; set; }
            public bool HasCompared { get; set; }
            /// <summary>Evaluation rows, read by property name (Disposition, FileName, Publisher, FolderPath).</summary>
            public IReadOnlyList<object>? SampleEvaluations { get; set; }
        }

        /// <summary>The Fleet Impact forecast, summarised for a report.</summary>
        public sealed class FleetImpactReportSummary
        {
            public string? Headline { get; set; }
            public string? DeploymentReadiness { get; set; }
            public int UniqueBinaries { get; set; }
            public int DevicesAffected { get; set; }
            public int WouldBlockBinaryCount { get; set; }
            public double WouldBlockBinaryPercent { get; set; }
            public int WouldBlockDeviceCount { get; set; }
            public IReadOnlyList<string>? TopBlockedVendors { get; set; }
        }

        /// <summary>The Impact Scanner's last scan, summarised for a report.</summary>
        public sealed class ImpactScannerReportSummary
        {
            public string? ScopeDisplay { get; set; }
            public int TotalFiles { get; set; }
            public int SignedFiles { get; set; }
            public int UnsignedFiles { get; set; }
            public int PredictedAllowed { get; set; }
            public int PredictedBlocked { get; set; }
            public int PredictedAudited { get; set; }
            public int PolicyCount { get; set; }
            /// <summary>Blocked file rows, read by property name (FileName, Publisher, FullPath).</summary>
            public IReadOnlyList<object>? SampleBlockedFiles { get; set; }
        }
    }
}
