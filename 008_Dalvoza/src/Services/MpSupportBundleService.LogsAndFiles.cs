/*
 * Analyses an extracted Windows Defender support bundle and writes every finding into one shared
 * MpSupportAnalysisResult. ExtractCabAsync unpacks a CAB with expand.exe, and IndexExtractedFiles
 * lists and categorises the extracted files into result.Files. ParseLogsAsync,
 * ParseRegistrySnapshots, SummarizeEventLogs and DeriveBasicSummary then read result.Files
 * together with result.ExtractedRootPath, so both must be filled before these run. They append
 * issues, captured log lines, registry samples and event-log summaries, and fill version and
 * scan-date fields that are still empty. Some findings go through AddIssue, which keeps one issue
 * per title; others are added directly so that repeated titles are kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace Dalvoza.Services;

public sealed partial class MpSupportBundleService
{
    /// <summary>
    /// Returns the first Windows path in the message that ends in a 1–10 character extension, or
    /// null. A path is either a drive path or a path that starts with a double backslash. The path
    /// stops at whitespace, quotes or the characters &lt; &gt; | * ?. Example: "Threat in
    /// C:\Temp\a.exe blocked" yields "C:\Temp\a.exe".
    /// </summary>
    private static string? ExtractFilePathFromMessage(string message)
    {
        if (string.IsNullOrEmpty(message)) return null;

        // Windows absolute path (no quotes): C:\... / \\server\share\...
        // or UNC/device path \\?\...\file.ext
        var re = new Regex(@"([A-Za-z]:\\[^\s""<>|*?]+\.\w{1,10}|\\\\[^\s""<>|*?]+\.\w{1,10})", RegexOptions.IgnoreCase);
        var m = re.Match(message);
        if (!m.Success) return null;

        return m.Value;
    }

    private static void AddIssue(MpSupportAnalysisResult r,
                                 MpSupportIssueSeverity sev,
                                 string title,
                                 string detail,
                                 string action,
                                 string component = "",
                                 string policySource = "")
    {
        // Titles are compared exactly and case-sensitively, and the first issue with a given title
        // wins. A later call with the same title but a different detail is silently dropped.
        if (r.Issues.Any(i => i.Title == title))
            return;
        r.Issues.Add(new MpSupportIssue
        {
            Severity = sev,
            Title = title,
            Detail = detail,
            RecommendedAction = action,
            Component = component,
            PolicySource = policySource
        });
    }

    // --- Expanded ParseLogsAsync (VERY permissive) ---
    private async Task ParseLogsAsync(MpSupportAnalysisResult result, CancellationToken ct)
    {
        // Picks candidate text logs, then streams each one line by line. Along the way it records
        // Defender version strings and scan dates, counts error and warning lines, and captures
        // unique matching lines up to a global cap. It adds one "Log scan" issue per file it
        // finishes. Without an extraction root there is nothing to resolve paths against, so it
        // returns without adding anything.
        if (result.ExtractedRootPath is null)
            return;

        string root = result.ExtractedRootPath;
        // Paths are rebuilt from the root plus each indexed relative path. Entries whose file no
        // longer exists on disk are dropped here.
        var allPaths = result.Files.Select(f => Path.Combine(root, f.RelativePath)).Where(File.Exists).ToList();

        // These queries are lazy. Each file's name test and the .txt content probe below run only
        // when the candidate list is materialised further down.
        var primaryLogs = allPaths.Where(p =>
        {
            var fname = Path.GetFileName(p);
            return fname.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                   ExtraHighValueLogs.Contains(fname, StringComparer.OrdinalIgnoreCase);
        });
        var fallbackLogs = allPaths.Where(p => p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).Where(p =>
        {
            try
            {
                int count = 0;
                foreach (var line in File.ReadLines(p))
                {
                    if (++count > 200) break;
                    var hasIssue = line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                                || line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0
                                || line.IndexOf("warn", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (hasIssue) return true;
                }
            }
            catch { }
            return false;
        });

        // Distinct removes a path that qualifies both ways, such as a .txt file listed in
        // ExtraHighValueLogs that also contains a warning word. Without it, that file would be
        // scanned twice.
        var candidates = primaryLogs.Concat(fallbackLogs)
            .Where(p =>
            {
                var fname = Path.GetFileName(p);
                // Skip MPDeviceControl snapshots
                if (fname.StartsWith("MPDeviceControl", StringComparison.OrdinalIgnoreCase))
                    return false;
                // Skip metadata exports that are not real logs
                if (SkipForErrorAnalysis.Contains(fname, StringComparer.OrdinalIgnoreCase))
                    return false;
                return true;
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Expanded token sets (line-anchored where appropriate)
        var errorRegex = new Regex(@"
(?ix)
(^|\b)(error|fail(?:ed|ure)?|exception|critical|fatal|corrupt|cannot|panic|abort|crash)\b
|^\s*\[(error|critical|fatal)\]
|^\s*(ERROR|FATAL|CRITICAL)\b
|^\s*(Error|Critical|Fatal)\s*[:=]
", RegexOptions.Compiled);

        // Suppress matches where the error is a success/zero value (JSON fields, status codes, etc.)
        var successExclusion = new Regex(@"
(?ix)
  ""error""\s*:\s*""""       # JSON fields with empty error values like {""error"":""""}
| Error:0[,0]*\s*$           # Status code lines e.g. Error:0,0,0 meaning no error
| Error\s+1:\s+Incorrect     # fsutil/system info files
| hr=0x0[,}\s]               # HRESULT success inside error-like context
| error=0[,\s}]              # Numeric zero errors
| \berror(s)?\s*=\s*0\b      # e.g. errors=0
| Error\s+count\s*[:=]\s*0   # Summary lines with zero error count
| No\s+error                 # Explicit 'No error' statements
", RegexOptions.Compiled);
        // All three token patterns use (?ix), so pattern whitespace is ignored and even the
        // upper-case alternatives match any case. The trailing \b means plurals such as "warnings"
        // or "errors" do not count as tokens, while "Warning:" and "failed" do.
        var warnRegex = new Regex(@"
(?ix)
(^|\b)(warn(?:ing)?|timeout|retry|obsolete|stale|delay(?:ed)?|degrad(?:ed|ation))\b
|^\s*\[(warn|warning)\]
|^\s*(WARN|WARNING)\b
|^\s*(Warn|Warning)\s*[:=]
", RegexOptions.Compiled);

        // Defender versions
        var sigVerRegex = new Regex(@"Signature\s+Version\s*[:=]\s*(?<ver>[0-9A-Za-z\.]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // Each version pattern captures the run of letters, digits and dots after "X Version:" or
        // "X =". For example, "Engine Version: 1.1.24090.11" gives "1.1.24090.11".
        var engVerRegex = new Regex(@"Engine\s+Version\s*[:=]\s*(?<ver>[0-9A-Za-z\.]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        var platVerRegex = new Regex(@"Platform\s+Version\s*[:=]\s*(?<ver>[0-9A-Za-z\.]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // Matches "Quick" or "Full", then "Scan", then "Started" or "Finished", then the first
        // following date, written either as yyyy-mm-dd or as m/d/yyyy. No time of day is captured,
        // so each parsed value is midnight of that date.
        var scanDateRegex = new Regex(@"(?<type>Quick|Full)\s+Scan.*?(Started|Finished).*?(?<date>\d{4}[-/]\d{2}[-/]\d{2}|\d{1,2}/\d{1,2}/\d{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Both values span all files. The capture cap is global, while dedup keys carry the file
        // name, so equal text in two files is kept twice.
        int captured = 0;
        var seenLogKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in candidates)
        {
            ct.ThrowIfCancellationRequested();
            var fi = new FileInfo(file);

            var fileName = fi.Name;

            IEnumerable<string> lines;
            bool truncated = false;

            try
            {
                // File.ReadLines opens the file here but reads lazily. Only failures while opening
                // are caught. An I/O error raised later, during the foreach over lines, is not
                // handled in this method.
                lines = File.ReadLines(file);
            }
            catch (Exception ex)
            {
                // The failure is recorded both as a warning issue and as an Error-level LogErrors
                // entry. That entry alone keeps the final "No errors/warnings parsed" notice from
                // appearing.
                var rawErr = $"Failed to read log file: {ex.Message}";
                result.Issues.Add(new MpSupportIssue
                {
                    Severity = MpSupportIssueSeverity.Warning,
                    Title = "Log read failure",
                    Detail = $"{fileName}: {ex.Message}",
                    RecommendedAction = "Verify CAB extraction integrity."
                });
                result.LogErrors.Add(new MpSupportLogError
                {
                    Raw = rawErr,
                    SourceFile = fileName,
                    Level = "Error"
                });
                continue;
            }

            // These counters include every qualifying line in the file. That covers repeated text
            // and lines read after the global capture cap is hit, so they can exceed what is
            // captured.
            long errorTokenCount = 0, warningTokenCount = 0;
            long processedLines = 0;

            foreach (var line in lines)
            {
                ct.ThrowIfCancellationRequested();
                // The counter is increased before the limit test. A truncated file therefore
                // reports one more line than MaxLinesPerVeryLargeFile; with a limit of 1000, the
                // detail says "scanned 1001 lines". Blank lines also count toward the limit.
                processedLines++;
                if (processedLines > MaxLinesPerVeryLargeFile)
                {
                    truncated = true;
                    break;
                }
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Version hunting (stop after found)
                if (result.AvSignatureVersion is null)
                {
                    // Each version is taken from the first matching line in candidate order across
                    // all files. Once a field is non-null, including when it was set earlier, it
                    // is no longer searched.
                    var m = sigVerRegex.Match(line);
                    if (m.Success) result.AvSignatureVersion = m.Groups["ver"].Value;
                }
                if (result.EngineVersion is null)
                {
                    var m = engVerRegex.Match(line);
                    if (m.Success) result.EngineVersion = m.Groups["ver"].Value;
                }
                if (result.PlatformVersion is null)
                {
                    var m = platVerRegex.Match(line);
                    if (m.Success) result.PlatformVersion = m.Groups["ver"].Value;
                }

                // Scan timestamps
                var sm = scanDateRegex.Match(line);
                // DateTime.TryParse uses the current culture, so "03/04/2024" may read as March or
                // April. An unspecified time is treated as local when converted to UTC. Only the
                // latest date per scan type is kept.
                if (sm.Success && DateTime.TryParse(sm.Groups["date"].Value, out var scanDt))
                {
                    var scanUtc = scanDt.ToUniversalTime();
                    if (sm.Groups["type"].Value.Equals("Quick", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!result.LastQuickScanUtc.HasValue || scanUtc > result.LastQuickScanUtc.Value)
                            result.LastQuickScanUtc = scanUtc;
                    }
                    else
                    {
                        if (!result.LastFullScanUtc.HasValue || scanUtc > result.LastFullScanUtc.Value)
                            result.LastFullScanUtc = scanUtc;
                    }
                }

                // Error / warning
                var isError = errorRegex.IsMatch(line);
                // Error takes precedence: a line that contains both "failed" and "timeout" counts
                // only as an error.
                var isWarning = !isError && warnRegex.IsMatch(line);
                if (!isError && !isWarning) continue;

                // Suppress false positives: skip matches where the error is a success/zero value
                if (successExclusion.IsMatch(line))
                    continue;

                // Success-style lines were already skipped above, so they are neither counted nor
                // captured. For example, "Error count: 0" matches the error pattern but is
                // excluded by the "Error count" rule.
                if (isError) errorTokenCount++; else warningTokenCount++;

                // After the cap is reached, the rest of the current file is still counted but not
                // captured. The file loop then stops after this file's summary, so later files get
                // no "Log scan" issue.
                if (captured >= GlobalMaxLogEntries) continue;
                // Storing and keying on trimmed text makes lines that differ only in surrounding
                // whitespace count as duplicates.
                var trimmed = line.Trim();

                // Deduplicate identical lines within the same file to prevent massive error inflation
                var key = $"{fileName}|{trimmed}";
                // The key is file and text, so identical text on different lines of one
                // file is captured only once.
                if (seenLogKeys.Contains(key)) continue;
                seenLogKeys.Add(key);

                result.LogErrors.Add(new MpSupportLogError
                {
                    Raw = trimmed,
                    SourceFile = fileName,
                    Level = isError ? "Error" : "Warning"
                });
                captured++;
            }

            // Example detail: "MPLog.log: scanned 5000 lines; errors=12; warnings=3", with "
            // (truncated at N lines)" appended when the line limit was hit.
            var detailLine = $"{fileName}: scanned {processedLines} lines; errors={errorTokenCount}; warnings={warningTokenCount}";
            if (truncated) detailLine += $" (truncated at {MaxLinesPerVeryLargeFile} lines)";

            // This is added with Issues.Add rather than AddIssue. Every file's entry shares the
            // title "Log scan", and AddIssue would keep only the first.
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Info,
                Title = "Log scan",
                Detail = detailLine,
                RecommendedAction = truncated ? "File is very large; review manually if needed." : "None"
            });

            if (captured >= GlobalMaxLogEntries)
            {
                // The title check keeps a single cap warning even when the result already holds
                // one.
                if (!result.Issues.Any(i => i.Title == "Log error cap reached"))
                {
                    result.Issues.Add(new MpSupportIssue
                    {
                        Severity = MpSupportIssueSeverity.Warning,
                        Title = "Log error cap reached",
                        Detail = $"Capture capped at {GlobalMaxLogEntries}. Some later errors omitted.",
                        RecommendedAction = "Raise cap or narrow filters."
                    });
                }
                break;
            }
        }

        // Nothing captured from any candidate log
        if (result.LogErrors.Count == 0)
        {
            // The check looks at result.LogErrors as a whole, so earlier entries, including
            // read-failure entries, suppress this notice. It also fires when there were no
            // candidate files at all.
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Info,
                Title = "No errors/warnings parsed",
                Detail = "All candidate logs scanned but no tokens matched.",
                RecommendedAction = "Broaden regex patterns."
            });
        }
    }

    // Tail reader (reads from maxBytes before the end of the file)
    private static IEnumerable<string> ReadTailLines(string path, int maxBytes, int maxLines)
    {
        // Seeks to max(0, length − maxBytes) and reads forward up to maxLines lines. For example,
        // a 10 MB file with maxBytes of 1 MB starts at the 9 MB mark. The first line is usually
        // partial because the seek can land mid-line or mid-character. If maxLines is smaller than
        // the number of lines in that window, the earliest lines of the window are returned.
        var fi = new FileInfo(path);
        long seekPos = Math.Max(0, fi.Length - maxBytes);
        // The list is only pre-sized, capped at 8000 entries. A negative maxLines makes this
        // constructor throw.
        var lines = new List<string>(Math.Min(8_000, maxLines));
        // FileShare.ReadWrite allows opening a file that another process still has open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fs.Seek(seekPos, SeekOrigin.Begin);
        using var sr = new StreamReader(fs, Encoding.UTF8, true, 8192);

        while (!sr.EndOfStream && lines.Count < maxLines)
        {
            var l = sr.ReadLine();
            if (l is null) break;
            lines.Add(l);
        }
        // Lines are gathered into a list before returning, so the stream is closed when the method
        // exits, not when the caller enumerates.
        return lines;
    }

    // ---------------------------------------------
    // Registry Snapshot Parsing (MPRegistry.txt) - broadened sampling
    // ---------------------------------------------
    private void ParseRegistrySnapshots(MpSupportAnalysisResult result, CancellationToken ct)
    {
        // Reads the first indexed file whose path ends in MPRegistry.txt. It recognises four line
        // shapes and records each value under the current context. Without a root, or when the
        // file is absent, it adds nothing and raises no issue.
        if (result.ExtractedRootPath is null)
            return;

        var reg = result.Files.FirstOrDefault(f => f.RelativePath.EndsWith("MPRegistry.txt", StringComparison.OrdinalIgnoreCase));
        if (reg is null) return;

        var regPath = Path.Combine(result.ExtractedRootPath, reg.RelativePath);
        if (!File.Exists(regPath)) return;

        // Sampling cap
        const int maxSamples = 3000;
        int added = 0;
        int scanned = 0;

        // These carry context forward. A [..] header sets currentQuotedKey, and a location line
        // sets currentLocation. Each stays in force for every following value line until replaced.
        string? currentQuotedKey = null;
        string? currentLocation = null;

        // Example: Current configuration options for location "effective policy" sets the location
        // to "effective policy".
        var locRegex = new Regex(@"^Current\s+configuration\s+options\s+for\s+location\s+""(?<loc>[^""]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // The name is matched lazily, so it ends at the first whitespace before "[REG_". For
        // example, "ScanAvgCPULoadFactor [REG_DWORD] : 50 (0X32)" gives the name
        // ScanAvgCPULoadFactor and the value "50 (0X32)".
        var typedValueRegex = new Regex(@"^\s*(?<name>.+?)\s+\[(?<type>REG_[A-Z0-9]+)\]\s*:\s*(?<val>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        var inlineQuotedRegex = new Regex(@"^""(?<qname>[^""]+)""\s*=\s*""(?<qval>.*)""$", RegexOptions.Compiled);

        // Simple regex export
        var simpleFlattenRegex = new Regex(@"^(?<root>HKEY_LOCAL_MACHINE|HKLM\\[^\s]+)\s+(?<name>[A-Za-z0-9_]+)=(?<val>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Dedup set to avoid flooding from identical location blocks
        var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Steps, in order: cap check, empty-marker normalisation, trim and 400-character
        // truncation, then key+name dedup, high-value test and append. The dedup entry is recorded
        // before the high-value test, so a low-value pair rejected late still blocks any later
        // value with the same key+name.
        void AddSample(string key, string name, string value)
        {
            // The cap is checked first, so once 3000 samples exist every further call returns at
            // once.
            if (added >= maxSamples) return;

            // Normalize common empty markers into empty string (avoid "(null)" / "<NO VALUE>" noise)
            if (string.Equals(value, "(null)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "<NO VALUE>", StringComparison.OrdinalIgnoreCase))
                value = "";

            // Truncate enormous config blobs so a few fat registry values don't consume the cap
            value = (value ?? "").Trim();
            // Example: a 1000-character value is stored as its first 400 characters followed by "
            // ... (truncated)".
            if (value.Length > 400)
                value = value.Substring(0, 400) + " ... (truncated)";

            // Skip exact duplicates (same key + name) to avoid high-volume identical-location flood (e.g. "(0)" repeats)
            var dedupKey = key + "|" + name;
            // The first value seen for a key+name pair wins, and later values for the same pair
            // are discarded.
            if (dedup.Contains(dedupKey)) return;
            dedup.Add(dedupKey);

            // Prioritize high-value keys: Windows Defender policy, ASR, exclusions, tampering indicators
            bool highValue = key.IndexOf("Windows Defender", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             key.IndexOf("PolicyManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             key.IndexOf("MpEngine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             key.IndexOf("Exclusions", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Disable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Tamper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Audit", StringComparison.OrdinalIgnoreCase) >= 0;

            // Once we cross ~85% utilization, only add high-value; drop generic noise
            if (!highValue && added > maxSamples * 0.85d)
                return;

            result.RegistrySample.Add(new MpSupportRegistryValue
            {
                KeyPath = key,
                Name = name,
                Value = value
            });
            added++;
        }

        try
        {
            foreach (var line in File.ReadLines(regPath, Encoding.UTF8))
            {
                ct.ThrowIfCancellationRequested();
                // The line cap is MaxEventRecordsPerLog, and blank lines count toward it as well.
                scanned++;
                // Only scan enough to find representative settings
                if (scanned > MaxEventRecordsPerLog) break;

                var l = line.TrimEnd();
                if (l.Length == 0) continue;

                // Existing location line
                var locMatch = locRegex.Match(l);
                // A location line changes only currentLocation. If a bracket header is already
                // active, later values still go under that header's key.
                if (locMatch.Success)
                {
                    currentLocation = locMatch.Groups["loc"].Value.Trim();
                    continue;
                }

                // New logical block: [PolicyManager] or [PolicyManager\Current\Device]
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    var inner = l[1..^1].Trim(); // strip leading [ and trailing ]
                    // A short header such as "[0]" or "[]" maps to the current location, or to
                    // "(root)" if there is none. "[PolicyManager]" becomes the key
                    // "PolicyManager".
                    if (inner.Length <= 2 && !inner.Contains('\\'))
                    {
                        // Short header without backslash – treat as root/default location
                        currentQuotedKey = currentLocation ?? "(root)";
                    }
                    else
                    {
                        currentQuotedKey = inner;
                    }
                    continue;
                }

                // Inline quoted assignment
                if (currentQuotedKey is not null)
                {
                    // "Name"="value" lines are tried only after some bracket header has been seen.
                    // Before that, they fall through to the typed and flattened patterns.
                    var qm = inlineQuotedRegex.Match(l.Trim());
                    if (qm.Success)
                    {
                        AddSample(currentQuotedKey, qm.Groups["qname"].Value.Trim(), qm.Groups["qval"].Value);
                        continue;
                    }
                }

                // Typed REG line: Name [REG_TYPE] : value
                var typed = typedValueRegex.Match(l.Trim());
                if (typed.Success)
                {
                    var name = typed.Groups["name"].Value.Trim();
                    var raw = typed.Groups["val"].Value.Trim();
                    // Remove inline hex dwords like (0X1F4)
                    var stripped = raw;
                    // Only the first " (0X" suffix is cut. For example, "50 (0X32)" becomes "50",
                    // while a value that starts with "(0X" has index 0 and is kept as it is.
                    int parenHex = raw.IndexOf(" (0X", StringComparison.OrdinalIgnoreCase);
                    if (parenHex > 0) stripped = raw.Substring(0, parenHex).Trim();
                    // Key precedence: the bracket header, then "Location:" plus the location, then
                    // "(root)".
                    AddSample(currentQuotedKey ?? (currentLocation != null ? "Location:" + currentLocation : "(root)"),
                              name, stripped);
                    continue;
                }

                // Simple REGEDIT style flatten lines (if export used regedit-like listing)
                var simple = simpleFlattenRegex.Match(l.Trim());
                if (simple.Success)
                {
                    // Example: "HKLM\SOFTWARE\Policies\X DisableFoo=1" gives root
                    // "HKLM\SOFTWARE\Policies\X", name DisableFoo and value 1. The names of such
                    // lines are limited to letters, digits and underscores.
                    var root = simple.Groups["root"].Value;
                    var name = simple.Groups["name"].Value.Trim();
                    var val = simple.Groups["val"].Value.Trim();
                    AddSample(root, name, val);
                    continue;
                }
            }

            // This summary is reached only when the loop ends normally. Math.Min is needed because
            // scanned can be one past the cap when the loop breaks. A cancellation raised inside
            // the loop is also caught below and reported as a parse failure instead of
            // propagating.
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Info,
                Title = "Registry Snapshot Parsed",
                Detail = $"MPRegistry.txt entries captured: {added} (scanned {Math.Min(scanned, MaxEventRecordsPerLog)} lines; cap {maxSamples})",
                RecommendedAction = "Raise maxSamples/maxLines if broader coverage required."
            });
        }
        catch (Exception ex)
        {
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Warning,
                Title = "Registry parse failed",
                Detail = $"MPRegistry.txt error: {ex.Message}",
                RecommendedAction = "Verify file format or adjust parser."
            });
        }
    }

    // ---------------------------------------------
    // EVTX (lower volume sample)
    // ---------------------------------------------
    private void SummarizeEventLogs(MpSupportAnalysisResult result, CancellationToken ct)
    {
        // ExtractedRootPath must already be set. If it is null, any EventLogs entry makes
        // Path.Combine throw.
        var root = result.ExtractedRootPath!;
        // The "EventLogs" category comes from IndexExtractedFiles, which assigns it to .evtx
        // paths.
        var evtxFiles = result.Files.Where(f => f.Category == "EventLogs")
            .Select(f => Path.Combine(root, f.RelativePath)).Where(File.Exists).ToList();

        foreach (var file in evtxFiles)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var fi = new FileInfo(file);
                var summary = new MpSupportEventLogSummary
                {
                    FileName = fi.Name,
                    SizeKB = fi.Length / 1024,
                    LastWriteUtc = fi.LastWriteTimeUtc
                };

                // lighter sample for very large logs
                if (fi.Length <= 128000L * 1024) // <=125MB
                {
                    try
                    {
                        using var reader = new EventLogReader(file, PathType.FilePath);
                        int total = 0, errors = 0, warnings = 0;
                        EventRecord? rec;
                        // Only the first 2500 records are sampled. Level 2 is Error and level 3 is
                        // Warning in Windows event levels, so Critical (level 1) is counted in
                        // neither.
                        while ((rec = reader.ReadEvent()) is not null && total < 2500)
                        {
                            total++;
                            if (rec.Level == 2) errors++;
                            else if (rec.Level == 3) warnings++;
                            rec.Dispose();
                        }
                        summary.SampleTotal = total;
                        summary.SampleErrors = errors;
                        summary.SampleWarnings = warnings;
                    }
                    catch
                    {
                        // If the sample fails, a null SampleTotal marks it as unavailable, while
                        // the size and time summary is still kept.
                        summary.SampleTotal = null;
                    }
                }
                // A failure outside the sampling drops this file's summary entirely and adds no
                // issue.
                result.EventLogs.Add(summary);
            }
            catch
            {
                // ignore individual log failure
            }
        }

        // This notice depends only on finding no existing .evtx files. If files exist but every
        // one of them fails, no issue is added.
        if (evtxFiles.Count == 0)
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Info,
                Title = "No event logs",
                Detail = "No .evtx files found.",
                RecommendedAction = "Confirm support bundle configuration."
            });
    }

    private async Task ExtractCabAsync(string cabPath, string dest, CancellationToken ct, MpSupportAnalysisResult result)
    {
        // Uses expand.exe from the Windows System32 folder. Without it, an Error issue is added
        // and nothing is extracted.
        var expand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "expand.exe");
        if (!File.Exists(expand))
        {
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Error,
                Title = "expand.exe missing",
                Detail = "Cannot extract CAB.",
                RecommendedAction = "Restore system component."
            });
            return;
        }

        // ArgumentList passes each argument separately, so paths containing spaces reach
        // expand.exe intact. "-F:*" selects every file in the CAB.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = expand,
            ArgumentList = { cabPath, "-F:*", dest },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var proc = System.Diagnostics.Process.Start(psi);
        if (proc is null) return;

        // Both pipes are drained at the same time, before waiting for exit, so a full output
        // buffer cannot block the child process.
        var soTask = proc.StandardOutput.ReadToEndAsync();
        var seTask = proc.StandardError.ReadToEndAsync();
        await Task.WhenAll(soTask, seTask);
        // Only this wait observes the token. Cancelling throws OperationCanceledException here,
        // before any output or exit code is stored.
        await proc.WaitForExitAsync(ct);

        // Output and exit code are stored whatever the outcome, and a non-zero code adds a warning
        // issue. This method does not set ExtractedRootPath.
        result.ExtractionStdOut = soTask.Result;
        result.ExtractionStdErr = seTask.Result;
        result.ExtractionExitCode = proc.ExitCode;

        if (proc.ExitCode != 0)
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Warning,
                Title = "Extraction non-zero exit",
                Detail = $"expand.exe code {proc.ExitCode}",
                RecommendedAction = "Verify CAB integrity."
            });
    }

    private void IndexExtractedFiles(string root, MpSupportAnalysisResult result)
    {
        // Categories are decided on the lower-cased relative path, including directory names. For
        // example, "Logs\settings.reg" and "policy\catalog.reg" both become Logs, because "log"
        // appears before the .reg test is reached.
        string Classify(string rel)
        {
            var lower = rel.ToLowerInvariant();
            // Order matters: .evtx files are EventLogs first, then any path containing "log" is
            // Logs.
            if (lower.EndsWith(".evtx")) return "EventLogs";
            if (lower.Contains("log")) return "Logs";
            if (lower.EndsWith(".reg")) return "Registry";
            if (lower.Contains("policy") || lower.Contains("config")) return "Config";
            if (lower.Contains("quarantine") || lower.Contains("qfile")) return "Quarantine";
            return "Misc";
        }

        // Walks every file under the root recursively and appends one entry per file with its
        // size. A file is flagged IsLarge when it exceeds 2 MiB (2,097,152 bytes).
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, f);
            var fi = new FileInfo(f);
            result.Files.Add(new MpSupportFileEntry
            {
                RelativePath = rel,
                SizeBytes = fi.Length,
                Category = Classify(rel),
                IsLarge = fi.Length > 2L * 1024 * 1024
            });
        }
    }

    private void DeriveBasicSummary(MpSupportAnalysisResult result)
    {
        // Fills version fields in three stages. First TryParsePlatformFromFileVersions runs. Then
        // version resources of bundle files whose paths contain MsMpEng or MpCmdRun are read.
        // Last, for the default CAB only, the live platform folder is checked. Each stage fills
        // only fields that are still blank.
        if (result.ExtractedRootPath is null) return;

        // Try to extract PE FileVersion first
        TryParsePlatformFromFileVersions(result);

        if (string.IsNullOrWhiteSpace(result.PlatformVersion) ||
            string.IsNullOrWhiteSpace(result.EngineVersion))
        {
            foreach (var cand in result.Files.Select(f => f.RelativePath)
                                             .Where(p => p.IndexOf("MsMpEng", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                         p.IndexOf("MpCmdRun", StringComparison.OrdinalIgnoreCase) >= 0)
                                             .ToArray())
            {
                var full = Path.Combine(result.ExtractedRootPath!, cand);
                if (!File.Exists(full)) continue;
                try
                {
                    var fvi = FileVersionInfo.GetVersionInfo(full);
                    if (string.IsNullOrWhiteSpace(result.PlatformVersion))
                        result.PlatformVersion = fvi.ProductVersion ?? fvi.FileVersion;
                    if (string.IsNullOrWhiteSpace(result.EngineVersion))
                        result.EngineVersion = fvi.FileVersion;

                    // The loop stops at the first candidate after which both fields are non-blank.
                    if (!string.IsNullOrWhiteSpace(result.PlatformVersion) &&
                        !string.IsNullOrWhiteSpace(result.EngineVersion)) break;
                }
                catch { }
            }
        }

        // Last-resort discovery: scan the live Windows Defender platform folder.
        // This is useful when the support bundle does not contain any binaries or log
        // lines that display the platform version.
        if (string.IsNullOrWhiteSpace(result.PlatformVersion)
            && string.Equals(result.SourceCabPath, DefaultCabPath, StringComparison.OrdinalIgnoreCase))
        {
            // This reads the machine running the analysis, so it is asked only for this
            // machine's own bundle.
            var discovered = TryDiscoverPlatformVersionFromLiveSystem();
            if (!string.IsNullOrWhiteSpace(discovered))
            {
                result.PlatformVersion = discovered;
                // When only the platform folder is found, the engine field gets the same string as
                // the platform.
                if (string.IsNullOrWhiteSpace(result.EngineVersion))
                    result.EngineVersion = discovered;
            }
        }

        if (string.IsNullOrWhiteSpace(result.PlatformVersion))
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Info,
                Title = "Platform version not inferred",
                Detail = "MsMpEng version not parsed.",
                RecommendedAction = "Ensure engine files exported."
            });
    }

    private string? TryDiscoverPlatformVersionFromLiveSystem()
    {
        try
        {
            // Looks in the ProgramData path Microsoft\Windows Defender\Platform on the machine
            // running the analysis. It returns null when that folder is absent or when any
            // exception occurs.
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var platformRoot = Path.Combine(programData, @"Microsoft\Windows Defender\Platform");
            if (!Directory.Exists(platformRoot)) return null;

            var dirs = Directory.GetDirectories(platformRoot)
                                .Select(Path.GetFileName)
                                .Where(n => !string.IsNullOrWhiteSpace(n))
                                .ToList();

            // Defender platform subfolders are usually versioned like "4.18.25085.0-0"
            // Strip the suffix after the last dash for semantic comparison.
            Version? best = null;
            string? bestVersion = null;
            foreach (var n in dirs)
            {
                // Remove trailing "-0" or similar suffix
                var normalized = System.Text.RegularExpressions.Regex.Replace(n!, @"-\d+$", "");
                if (Version.TryParse(normalized, out var v))
                {
                    if (best is null || v > best)
                    {
                        best = v;
                        bestVersion = normalized;
                    }
                }
            }

            return bestVersion;
        }
        catch { return null; }
    }
}
