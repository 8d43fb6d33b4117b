using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvoza.Services;

/// <summary>
/// Reports what Microsoft Defender is spending time on, by file, by file extension, and by
/// process. This is how we find the cause of "our EDR is slow" without guessing and without
/// applying broad exclusions: Defender's own instrumentation names the specific items it is
/// costing time over, with measured durations.
///
/// The data has to be captured while the slowness is actually happening, so this service
/// first runs New-MpPerformanceRecording and only then asks for the report from the trace
/// file it produced.
/// </summary>
public static class DefenderPerformanceReportService
{
    /// <summary>
    /// A single item consuming more than this share of total scan time is flagged for tuning.
    /// </summary>
    const double MaterialShareThreshold = 0.10;

    /// <summary>
    /// Items averaging over a second per scan are slow enough to be user-visible, and are
    /// flagged even when they are not the single largest cost by ticks.
    /// </summary>
    static readonly TimeSpan SlowScanThreshold = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Records for the given number of seconds (clamped to 5..900), then analyses the capture.
    ///
    /// Recording observes real scan traffic rather than asking Defender for its averages, so
    /// a window that is too short produces a trace that answers the wrong question.
    /// </summary>
    public static async Task<DefenderPerformanceReport> RecordAndAnalyzeAsync(
        int seconds = 60,
        int top = 20,
        CancellationToken ct = default)
    {
        // Clamped rather than rejected, so out-of-range input still produces a recording. Example:
        // 2 becomes 5 and 3600 becomes 900.
        if (seconds < 5) seconds = 5;
        if (seconds > 900) seconds = 900;

        // A per-run temp file, not a fixed well-known path: a stale file from a crashed run
        // must not leak into the next analysis.
        var etl = Path.Combine(
            Path.GetTempPath(),
            $"Dalvoza-MpPerf-{DateTime.Now:yyyyMMdd-HHmmss}.etl");

        try
        {
            // The recording command blocks for the whole window, so it needs a timeout that
            // is longer than the window itself - otherwise a normal 60-second recording would
            // be reported as a failure.
            var rec = await DefenderPowerShell.RunRawAsync(
                $"New-MpPerformanceRecording -RecordTo '{Escape(etl)}' -Seconds {seconds} " +
                $"-ErrorAction Stop | Out-Null; 'OK'",
                timeout: TimeSpan.FromSeconds(seconds + 90),
                ct: ct).ConfigureAwait(false);

            // Every recorder failure is flagged RecorderNotRunning, whatever the cause.
            if (!rec.ok)
            {
                return new DefenderPerformanceReport
                {
                    Error = DescribeRecorderFailure(rec.output),
                    RecorderNotRunning = true
                };
            }

            // Analysis runs inside the try, so the trace file is deleted only after the report has
            // been built from it.
            return await AnalyzeRecordingAsync(etl, top, ct).ConfigureAwait(false);
        }
        finally
        {
            // A recording is a capture of sensitive activity (every file the machine touched
            // during the window); there is no reason to leave it behind.
            try { if (File.Exists(etl)) File.Delete(etl); } catch { }
        }
    }

    /// <summary>
    /// Turns a recording file into a report. Separated from RecordAndAnalyzeAsync so a
    /// previously captured recording can be re-analysed with different parameters without
    /// re-recording.
    /// </summary>
    public static async Task<DefenderPerformanceReport> AnalyzeRecordingAsync(
        string etlPath,
        int top = 20,
        CancellationToken ct = default)
    {
        // A blank path and a missing file produce the same error. The path is echoed back so the
        // user can see which one was tried.
        if (string.IsNullOrWhiteSpace(etlPath) || !File.Exists(etlPath))
        {
            return new DefenderPerformanceReport { Error = "Recording file not found: " + etlPath };
        }

        // Get-MpPerformanceReport's output objects differ between item kinds. Rather than
        // guess PSObject member paths in C#, the projection happens in PowerShell where the
        // property access is native, and C# receives a flat list per item: what it is, how
        // long it cost, how many times it was scanned, and its owning process if any.
        var raw = await DefenderPowerShell.RunJsonAsync<List<RawCost>>(
            $@"
$p = '{Escape(etlPath)}';
function Emit($rows, $group) {{
  foreach ($r in $rows) {{
    $props = $r.PSObject.Properties;
    $name = ''
    if ($props['Path'])            {{ $name = [string]$r.Path }}
    elseif ($props['Extension'])   {{ $name = [string]$r.Extension }}
    elseif ($props['ProcessName']) {{ $name = [string]$r.ProcessName }}
    else                           {{ $name = [string]$r }}

    $ms = 0.0
    if ($props['TotalDuration'])   {{ $ms = [double]$r.TotalDuration.TotalMilliseconds }}
    elseif ($props['Duration'])    {{ $ms = [double]$r.Duration.TotalMilliseconds }}

    $cnt = 1
    if ($props['Count'])           {{ $cnt = [long]$r.Count }}

    $owner = $null
    if ($props['ProcessPath'])     {{ $owner = [string]$r.ProcessPath }}
    elseif ($props['ProcessName']) {{ $owner = [string]$r.ProcessName }}

    [pscustomobject]@{{
      Group = $group
      Name  = $name
      Ms    = $ms
      Count = $cnt
      Owner = $owner
    }}
  }}
}}
$rep = Get-MpPerformanceReport -Path $p -TopFiles {top} -TopExtensions {top} -TopProcesses {top} -TopScans {top} -ErrorAction Stop;
Emit $rep.TopFiles      'File';
Emit $rep.TopExtensions 'Extension';
Emit $rep.TopProcesses  'Process';
Emit $rep.TopScans      'Scan';",
            timeout: TimeSpan.FromSeconds(120),
            ct: ct).ConfigureAwait(false);

        if (!raw.ok)
        {
            // The PowerShell error text is preferred. The fixed message applies only when none
            // came back.
            return new DefenderPerformanceReport { Error = raw.error ?? "Get-MpPerformanceReport failed." };
        }

        // A null JSON result is treated as no rows. All lists end up empty and total is zero.
        var all = raw.value ?? new List<RawCost>();
        var files      = Project(all, "File");
        var extensions = Project(all, "Extension");
        var processes  = Project(all, "Process");
        var scans      = Project(all, "Scan");

        // When the report has scan rows, the total is the sum of their durations, and scan counts
        // at 170 follow the same rule. Otherwise file rows are used. Example: scans of 3s and 1s
        // give 4s, whatever the file rows sum to. Both sums cover only the top rows returned, so
        // shares are relative to that subset.
        var total = scans.Count > 0
            ? TimeSpan.FromTicks(scans.Sum(s => s.Duration.Ticks))
            : TimeSpan.FromTicks(files.Sum(s => s.Duration.Ticks));

        return new DefenderPerformanceReport
        {
            TopFiles = files,
            TopExtensions = extensions,
            TopProcesses = processes,
            TopScans = scans,
            TotalScanTime = total,
            TotalScanCount = scans.Count > 0 ? scans.Sum(s => s.ScanCount) : files.Sum(s => s.ScanCount),
            Recommendations = BuildRecommendations(files, extensions, processes, scans, total)
        };
    }

    static List<DefenderScanCost> Project(List<RawCost> rows, string group)
    {
        // Rows are sorted by duration, largest first. Everything below relies on that:
        // FirstOrDefault picks the costliest item, and Take(5) and Take(3) keep the costliest
        // matches. Negative milliseconds or counts are clamped to zero, and rows with blank names
        // are dropped.
        return rows
            .Where(r => string.Equals(r.Group, group, StringComparison.OrdinalIgnoreCase))
            .Where(r => !string.IsNullOrWhiteSpace(r.Name))
            .Select(r => new DefenderScanCost
            {
                Name = r.Name.Trim(),
                Duration = TimeSpan.FromMilliseconds(Math.Max(0, r.Ms)),
                ScanCount = Math.Max(0, r.Count),
                Path = string.IsNullOrWhiteSpace(r.Owner) ? null : r.Owner
            })
            .OrderByDescending(c => c.Duration)
            .ToList();
    }

    static IReadOnlyList<DefenderPerformanceRecommendation> BuildRecommendations(
        IReadOnlyList<DefenderScanCost> files,
        IReadOnlyList<DefenderScanCost> extensions,
        IReadOnlyList<DefenderScanCost> processes,
        IReadOnlyList<DefenderScanCost> scans,
        TimeSpan total)
    {
        var list = new List<DefenderPerformanceRecommendation>();
        // With no measured time there is nothing to rank against, so the list stays empty and even
        // the fallback "no single item" entry below is not added.
        if (total <= TimeSpan.Zero) return list;

        // Safe to divide because the guard above ensures total.Ticks is positive. Example: a 2s
        // item in a 10s total gives 0.20, which meets the 0.10 threshold.
        double Share(TimeSpan t) => (double)t.Ticks / total.Ticks;

        // A build agent or database writer that churns the filesystem gets scanned on every
        // write, and no amount of file/extension exclusion addresses it.
        var topProc = processes.FirstOrDefault();
        // Only the single costliest process is considered. A second process just under it is never
        // reported, even if it is also above the threshold.
        if (topProc != null && Share(topProc.Duration) >= MaterialShareThreshold)
        {
            // This is a substring match, so any name containing one of the listed fragments (for
            // example anything with "git" or "java" in it) counts as a developer tool.
            var isDevTool = IsDeveloperTool(topProc.Name);
            list.Add(new DefenderPerformanceRecommendation
            {
                Title = $"{topProc.Name} accounts for {Share(topProc.Duration):P0} of scan time",
                Evidence = $"{topProc.DurationDisplay} across {topProc.ScanCount:N0} scan(s).",
                Rationale = isDevTool
                    ? "Build and package-manager tooling generates very high file churn. " +
                      "Every intermediate object file is a new write, and each one is scanned."
                    : "One process dominating scan time usually means it is writing or reading " +
                      "a large number of files, not that scanning is inherently slow.",
                Action = isDevTool
                    ? "Scope an exclusion to the specific build output directory - not the whole " +
                      "source tree, and not the process itself. A process exclusion here would " +
                      "leave the tool free to write anything, anywhere, unscanned."
                    : "Identify what this process is doing with the filesystem before excluding " +
                      "anything. Unexpected high-churn behaviour from an unfamiliar process is " +
                      "itself worth investigating.",
                ReducesProtection = true
            });
        }

        var topExt = extensions.FirstOrDefault();
        if (topExt != null && Share(topExt.Duration) >= MaterialShareThreshold)
        {
            // For executable types the advice is not to exclude, so ReducesProtection is false
            // only in that branch.
            var isExe = IsExecutableExtension(topExt.Name);
            list.Add(new DefenderPerformanceRecommendation
            {
                Title = $"Files of type {topExt.Name} account for {Share(topExt.Duration):P0} of scan time",
                Evidence = $"{topExt.DurationDisplay} across {topExt.ScanCount:N0} scan(s).",
                Rationale = isExe
                    ? "This is an executable file type. It is scanned heavily precisely because " +
                      "it is the file type that carries risk."
                    : "Non-executable types with high scan cost are usually large data files " +
                      "being rewritten repeatedly - databases, logs, virtual disks, or build " +
                      "artefacts.",
                Action = isExe
                    ? "Do not exclude this extension. Address the process generating the churn " +
                      "instead."
                    : "If a specific application owns these files, exclude that application's " +
                      "data directory by path rather than excluding the extension machine-wide.",
                ReducesProtection = !isExe
            });
        }

        // Items that cost seconds per scan are the ones a user actually *notices*. Absolute
        // duration misses this; average per scan is what reveals it.
        var slowEach = scans.Where(s => s.AveragePerScan >= SlowScanThreshold).Take(5).ToList();
        // Only scans, not files or processes, are checked per scan. At most five are listed, and
        // they are the ones with the largest total duration among those at or above one second
        // average.
        if (slowEach.Count > 0)
        {
            list.Add(new DefenderPerformanceRecommendation
            {
                Title = $"{slowEach.Count} item(s) take over a second per scan",
                Evidence = string.Join("; ", slowEach.Select(s =>
                    $"{Shorten(s.Name)} ({s.AveragePerScan.TotalSeconds:F1}s avg)")),
                Rationale = "Per-scan durations this long are usually large archives or virtual " +
                            "disk files. Unlike high-churn items, these block the operation that " +
                            "triggered them, so users experience them directly as an application " +
                            "hang.",
                Action = "Check whether archive scanning is required for these paths. " +
                         "Set-MpPreference -DisableArchiveScanning affects the whole machine, so " +
                         "prefer a targeted path exclusion for the specific directory.",
                ReducesProtection = true
            });
        }

        // A leading double backslash marks a UNC path, which is what identifies a network share
        // here. Mapped drive letters do not match.
        var network = files.Where(f =>
            f.Name.StartsWith(@"\\", StringComparison.Ordinal)).ToList();
        if (network.Count > 0)
        {
            list.Add(new DefenderPerformanceRecommendation
            {
                Title = $"{network.Count} of the most expensive file(s) are on network shares",
                Evidence = string.Join("; ", network.Take(3).Select(f => Shorten(f.Name))),
                Rationale = "Scanning over SMB adds network round-trips to every read, so the " +
                            "same file costs far more than it would locally. Redirected folders " +
                            "and roaming profiles are the usual source.",
                Action = "Confirm whether DisableScanningNetworkFiles is appropriate for this " +
                         "estate - it is the Defender default for good reason, and re-enabling " +
                         "scanning of network files is a common cause of estate-wide slowness.",
                ReducesProtection = true
            });
        }

        // This runs only when none of the rules above fired and total is positive.
        if (list.Count == 0)
        {
            list.Add(new DefenderPerformanceRecommendation
            {
                Title = "No single item dominates scan time",
                Evidence = $"Total measured scan time " +
                    $"{(total.TotalSeconds >= 1 ? $"{total.TotalSeconds:F1}s" : $"{total.TotalMilliseconds:F0}ms")} " +
                    $"spread across {scans.Count:N0} scan group(s).",
                Rationale = "Scan cost is distributed rather than concentrated, so there is no " +
                            "exclusion that would meaningfully improve performance.",
                Action = "If the machine is still slow, the cause is likely elsewhere. Re-record " +
                         "during the period the slowness actually occurs - a recording taken " +
                         "while the machine is idle will not capture it.",
                ReducesProtection = false
            });
        }

        return list;
    }

    static bool IsDeveloperTool(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        return n.Contains("msbuild") || n.Contains("devenv") || n.Contains("node") ||
               n.Contains("npm") || n.Contains("yarn") || n.Contains("git") ||
               n.Contains("cl.exe") || n.Contains("link.exe") || n.Contains("gradle") ||
               n.Contains("java") || n.Contains("python") || n.Contains("dotnet") ||
               n.Contains("cargo") || n.Contains("rustc") || n.Contains("docker");
    }

    static bool IsExecutableExtension(string ext)
    {
        // Leading asterisks and dots are stripped, so "*.EXE", ".exe" and "exe" all compare as
        // "exe".
        var n = (ext ?? "").TrimStart('*', '.').ToLowerInvariant();
        return n is "exe" or "dll" or "sys" or "vbs" or "ps1" or "bat" or "cmd" or "scr" or
                    "com" or "hta" or "msi" or "ocx" or "js";
    }

    static string Shorten(string s, int max = 60)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
        var keep = max - 1;
        // The tail is kept because the file name and its nearest folders are at the end of a path.
        // Example: a 100-character path with max 60 becomes the ellipsis plus the last 59
        // characters, 60 in all.
        return "…" + s.Substring(s.Length - keep);
    }

    // PowerShell treats the typographic single quotes like ' inside single-quoted strings,
    // so each of them has to be doubled as well.
    static string Escape(string path) => path
        .Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018")
        .Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A")
        .Replace("\u201B", "\u201B\u201B");

    static string DescribeRecorderFailure(string raw)
    {
        // The three realistic causes: the platform is too old for the cmdlet to exist, the
        // process is not elevated, or the recording timed out.
        var r = raw ?? "";
        // Checks run in order and the first match wins, so output mentioning both a missing
        // command and access denied is reported as a missing command.
        if (r.Contains("not recognized", StringComparison.OrdinalIgnoreCase) ||
            r.Contains("CommandNotFound", StringComparison.OrdinalIgnoreCase))
        {
            return "New-MpPerformanceRecording is not available. It requires Defender platform " +
                   "4.18.2108.7 or later - check the platform version on the Antivirus page.";
        }
        if (r.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
            r.Contains("Administrator", StringComparison.OrdinalIgnoreCase) ||
            r.Contains("elevated", StringComparison.OrdinalIgnoreCase))
        {
            return "Performance recording requires an elevated session - the recorder creates " +
                   "an ETW session, which standard users cannot do. Restart Dalvoza as administrator.";
        }
        if (r.Contains("Timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "The recording did not complete in time. Try a shorter recording window.";
        }
        // If nothing recognisable matches, the raw output is passed through trimmed so the user
        // still sees the underlying message.
        return "Performance recording failed: " +
               (r.Trim().Length > 0 ? r.Trim() : "no detail returned.");
    }

    /// <summary>
    /// Renders a report as Markdown.
    /// </summary>
    public static string ToMarkdown(DefenderPerformanceReport report)
    {
        // A null report is a caller error rather than something to render.
        if (report == null) throw new ArgumentNullException(nameof(report));
        var sb = new StringBuilder();
        sb.AppendLine("### Defender scan performance");
        sb.AppendLine();

        // A failed report renders only its heading and error, with no tables or tuning.
        if (!report.Succeeded)
        {
            sb.AppendLine(report.Error);
            return sb.ToString();
        }

        sb.AppendLine($"Total measured scan time **{report.TotalScanTimeDisplay}** across " +
                      $"{report.TotalScanCount:N0} scan(s).");
        sb.AppendLine();

        // Scans are not tabled. They feed the total and the slow-per-scan rule only.
        AppendTable(sb, "Most expensive processes", report.TopProcesses);
        AppendTable(sb, "Most expensive file types", report.TopExtensions);
        AppendTable(sb, "Most expensive files", report.TopFiles);

        if (report.Recommendations.Count > 0)
        {
            sb.AppendLine("#### Tuning");
            sb.AppendLine();
            foreach (var r in report.Recommendations)
            {
                sb.AppendLine($"**{r.Title}**");
                sb.AppendLine();
                sb.AppendLine($"- Measured: {r.Evidence}");
                sb.AppendLine($"- Why: {r.Rationale}");
                sb.AppendLine($"- Do this: {r.Action}");
                // The warning is attached per recommendation, from the flag set when the
                // recommendation was built.
                if (r.ReducesProtection)
                {
                    sb.AppendLine("- ⚠ This change reduces antivirus coverage. Scope it as " +
                                  "narrowly as possible and record why it was accepted.");
                }
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    static void AppendTable(StringBuilder sb, string heading, IReadOnlyList<DefenderScanCost> rows)
    {
        if (rows.Count == 0) return;
        sb.AppendLine($"#### {heading}");
        sb.AppendLine();
        sb.AppendLine("| Item | Total | Scans | Avg/scan |");
        sb.AppendLine("| --- | ---: | ---: | ---: |");
        // At most ten rows per table, even when more were requested through top.
        foreach (var r in rows.Take(10))
        {
            // Pipes in names are escaped, because a literal pipe would split the Markdown table
            // cell.
            sb.AppendLine($"| {r.Name.Replace("|", "\\|")} | {r.DurationDisplay} | " +
                          $"{r.ScanCount:N0} | {r.AveragePerScan.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// One row of raw projected data, before it is grouped into a ranked list.
    /// </summary>
    sealed class RawCost
    {
        /// <summary>
        /// These property names must match the keys of the pscustomobject emitted by the PowerShell
        /// projection, or JSON binding leaves them at their defaults.
        /// </summary>
        public string? Group { get; set; }
        public string? Name { get; set; }
        public double Ms { get; set; }
        public long Count { get; set; }
        public string? Owner { get; set; }
    }
}
