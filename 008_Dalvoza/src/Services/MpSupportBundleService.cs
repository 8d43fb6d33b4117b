/*
 * Loads a Microsoft Defender support CAB, analyzes its contents and records the outcome on one
 * MpSupportAnalysisResult. Acquisition can first run MpCmdRun -GetFiles on the local machine. It
 * then hashes the CAB, extracts it into a temp folder named by machine and CAB write time, and
 * indexes the extracted files. AnalyzeAsync needs the ExtractedRootPath and Files that acquisition
 * filled in, and runs a fixed chain of parse steps over them. Failures and cancellation become
 * entries in result.Issues rather than exceptions, so callers always get a result back. Detections
 * come from the tab-separated text blocks of MPOperationalEvents.txt, and quarantine items from
 * key: value lines.
 */
using Dalvoza.AI.Core;
using Dalvoza.Models;
using Dalvoza.Services;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        // --- Constants ---
        public const string DefaultCabPath = @"C:\ProgramData\Microsoft\Windows Defender\Support\MpSupportFiles.cab";
        private object logsCount;
        /// <summary>
        /// 80 * 1024 * 1024 works out to 83,886,080 bytes.
        /// </summary>
        private const int MaxLogFileSizeBytes = 80 * 1024 * 1024; // 80MB
        /// <summary>
        /// 125 * 1024 * 1024 works out to 131,072,000 bytes.
        /// </summary>
        private const int MaxEvtxParseSizeBytes = 125 * 1024 * 1024; // 125MB
        private const int MaxEvtxEventsToSample = 15000;
        private const int ProviderEventHardLimit = 5000;
        private const int MaxEventRecordsPerLog = 20000;
        private const int MaxTotalEventRecords = 80000;
        private const int MessageTrimLength = 800;
        /// <summary>
        /// 6 * 1024 * 1024 works out to 6,291,456 bytes.
        /// </summary>
        private const int LargeLogTailBytes = 6 * 1024 * 1024; // Read last 6MB of very large logs
        private const int LargeLogMaxLines = 25000;            // Hard cap
        private const int GlobalMaxLogEntries = 1_200_000;     // Total LogErrors cap
        private const int MaxLinesPerVeryLargeFile = 2_000_000; // hard stop threshold
        /// <summary>
        /// 64 * 1024 works out to 65,536 bytes, declared as long.
        /// </summary>
        private const long StreamReadBufferSize = 64 * 1024;

        /// <summary>
        /// Looks for MpCmdRun.exe under "Windows Defender" in Program Files first, then in Program
        /// Files (x86). It returns the first path that exists, or null if neither does.
        /// RunMpCmdRunAsync turns null into a "MpCmdRun missing" warning.
        /// </summary>
        public string? ResolveMpCmdRunPath()
        {
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Defender", "MpCmdRun.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        #region Acquire
        /// <summary>
        /// A null or whitespace target maps to the local default path. Any other target builds a
        /// UNC path through the c$ admin share; for example "srv01" gives
        /// \\srv01\c$\ProgramData\Microsoft\Windows Defender\Support\MpSupportFiles.cab.
        /// </summary>
        private string ResolveCabPath(string? targetMachine)
        {
            if (string.IsNullOrWhiteSpace(targetMachine))
            {
                return DefaultCabPath;
            }

            return $@"\\{targetMachine}\c$\ProgramData\Microsoft\Windows Defender\Support\MpSupportFiles.cab";
        }

        /// <summary>
        /// Always returns a result, even on failure, with problems recorded in Issues. A missing
        /// CAB ends the method early. Otherwise it records CAB metadata, extracts or reuses the
        /// extraction, indexes the files and derives a basic summary.
        /// </summary>
        public async Task<MpSupportAnalysisResult> AcquireAsync(bool runGenerator, CancellationToken ct, string? targetMachine = null, bool forceExtract = false, string? customCabPath = null)
        {
            // A non-null customCabPath wins over both the local and remote paths. targetMachine
            // still shapes the AcquireAction label and the extraction folder name.
            var cabPath = customCabPath ?? ResolveCabPath(targetMachine);

            var result = new MpSupportAnalysisResult
            {
                SourceCabPath = cabPath,
                AcquireAction = (targetMachine != null ? $"Remote:{targetMachine} " : "") + (runGenerator ? "Run MpCmdRun -GetFiles" : "Load Existing")
            };

            try
            {
                // Generation runs only when targetMachine is null. A remote request adds an Info
                // issue and goes on to look for an existing CAB at the resolved path.
                if (runGenerator)
                {
                    if (targetMachine == null)
                    {
                        await RunMpCmdRunAsync(result, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        result.Issues.Add(new()
                        {
                            Severity = MpSupportIssueSeverity.Info,
                            Title = "Remote generation skipped",
                            Detail = "MpCmdRun generation only supported locally.",
                            RecommendedAction = "Run MpCmdRun manually on remote."
                        });
                    }
                }

                // Without a CAB there is nothing to extract, index or summarize. The advice
                // depends on whether generation was just tried.
                if (!File.Exists(cabPath))
                {
                    result.Issues.Add(new()
                    {
                        Severity = MpSupportIssueSeverity.Error,
                        Title = "CAB not found",
                        Detail = cabPath,
                        RecommendedAction = runGenerator ? "Re-run MpCmdRun -GetFiles." : "Generate first, then Reload."
                    });
                    return result;
                }

                // Size, write time and the ComputeSha256Hex value are stored before extraction.
                // They therefore survive even if extraction later throws.
                var fi = new FileInfo(cabPath);
                result.CabLastWriteUtc = fi.LastWriteTimeUtc;
                result.CabSizeBytes = fi.Length;
                result.CabSha256 = ComputeSha256Hex(cabPath);

                // The format is a four-digit year, month and day, then an underscore and the
                // 24-hour UTC time. Reloading an unchanged CAB maps to the same folder, while a
                // regenerated CAB gets a new one.
                var timestamp = fi.LastWriteTimeUtc.ToString("yyyyMMdd_HHmmss");
                // The folder sits under Temp\Dalvoza\SupportBundle\<machine or
                // "Local">\<timestamp>. This keeps bundles from different hosts apart.
                var extractRoot = Path.Combine(Path.GetTempPath(), "Dalvoza", "SupportBundle", (targetMachine ?? "Local"), timestamp);
                // CreateDirectory does nothing if the folder already exists, so a reused folder
                // keeps its earlier contents.
                Directory.CreateDirectory(extractRoot);
                result.ExtractedRootPath = extractRoot;

                // Extraction runs when the folder is empty or forceExtract is set. Otherwise the
                // earlier extraction is reused and only an Info issue records that.
                if (!Directory.EnumerateFileSystemEntries(extractRoot).Any() || forceExtract)
                {
                    await ExtractCabAsync(cabPath, extractRoot, ct, result).ConfigureAwait(false);
                }
                else
                {
                    result.Issues.Add(new()
                    {
                        Severity = MpSupportIssueSeverity.Info,
                        Title = "Extraction reused",
                        Detail = "Existing extracted directory reused (timestamp unchanged).",
                        RecommendedAction = "Use forceExtract if contents incomplete."
                    });
                }

                // result.Files is checked right after indexing. An empty list adds a Warning but
                // does not stop DeriveBasicSummary.
                IndexExtractedFiles(extractRoot, result);
                if (result.Files.Count == 0)
                {
                    result.Issues.Add(new()
                    {
                        Severity = MpSupportIssueSeverity.Warning,
                        Title = "Extraction empty",
                        Detail = $"No files found under {extractRoot}.",
                        RecommendedAction = "Force re-extract or verify CAB integrity."
                    });
                }

                DeriveBasicSummary(result);
            }
            catch (OperationCanceledException)
            {
                // Any fields already set, such as hash or size, remain on the returned result next
                // to this Info issue.
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Info, Title = "Cancelled", Detail = "Acquire cancelled.", RecommendedAction = "Retry if required." });
            }
            catch (Exception ex)
            {
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Error, Title = "Acquire error", Detail = ex.Message, RecommendedAction = "Verify permissions / integrity." });
            }

            return result;
        }

        /// <summary>
        /// Maps an event record's level to one of the names Critical, Error, Warning, Info or
        /// Verbose. A numeric Level wins: 1 to 5 map in order, so 4 gives "Info". Other numbers,
        /// such as 0, fall back to the trimmed display name, or to "Unknown" when that is empty.
        /// </summary>
        private static string CanonicalizeEventLevel(EventRecord rec)
        {
            int? numericLevel = null;
            // Any exception from reading Level is swallowed. numericLevel then stays null and the
            // display-name comparisons decide.
            try
            {
                var v = rec.Level;
                numericLevel = v.HasValue ? v.Value : (int?)null;
            }
            catch { }

            var display = rec.LevelDisplayName?.Trim() ?? "";

            if (numericLevel.HasValue)
            {
                return numericLevel.Value switch
                {
                    1 => "Critical",
                    2 => "Error",
                    3 => "Warning",
                    4 => "Info",
                    5 => "Verbose",
                    _ => (display.Length == 0 ? "Unknown" : display)
                };
            }

            // Display names are compared without regard to case; for example "informational" gives
            // "Info" and "warning" gives "Warning". Names that are not recognized are returned
            // trimmed as they are.
            if (display.Equals("Information", StringComparison.OrdinalIgnoreCase) ||
                display.Equals("Informational", StringComparison.OrdinalIgnoreCase))
                return "Info";
            if (display.Equals("Error", StringComparison.OrdinalIgnoreCase)) return "Error";
            if (display.Equals("Warning", StringComparison.OrdinalIgnoreCase)) return "Warning";
            if (display.Equals("Critical", StringComparison.OrdinalIgnoreCase)) return "Critical";
            if (display.Equals("Verbose", StringComparison.OrdinalIgnoreCase)) return "Verbose";
            return display.Length == 0 ? "Unknown" : display;
        }

        /// <summary>
        /// Starts MpCmdRun.exe -GetFiles hidden, with stdout and stderr redirected. It stores start
        /// and end times, the exit code and both outputs on the result.
        /// </summary>
        private async Task RunMpCmdRunAsync(MpSupportAnalysisResult result, CancellationToken ct)
        {
            var exe = ResolveMpCmdRunPath();
            if (exe == null)
            {
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Warning, Title = "MpCmdRun missing", Detail = "Could not locate MpCmdRun.exe.", RecommendedAction = "Confirm Defender installation." });
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "-GetFiles",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // The start time is taken before Process.Start, so the recorded duration includes
            // process startup.
            result.GenerationStartUtc = DateTime.UtcNow;
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Error, Title = "Process start failed", Detail = "MpCmdRun.exe did not start.", RecommendedAction = "Check execution policy." });
                return;
            }

            // Both streams are drained at the same time before waiting for exit. If one were read
            // first, or the wait came first, a full pipe buffer on the other stream could block
            // the child process forever.
            var soTask = proc.StandardOutput.ReadToEndAsync();
            var seTask = proc.StandardError.ReadToEndAsync();

            await Task.WhenAll(soTask, seTask);
            // The cancellation token applies only here. Cancelling throws
            // OperationCanceledException, which AcquireAsync turns into a "Cancelled" issue.
            await proc.WaitForExitAsync(ct);

            result.GenerationEndUtc = DateTime.UtcNow;
            result.GenerationExitCode = proc.ExitCode;
            result.GenerationStdOut = soTask.Result;
            result.GenerationStdErr = seTask.Result;

            // A non-zero exit is only a Warning. AcquireAsync still goes on to look for the CAB,
            // which may be partial.
            if (proc.ExitCode != 0)
            {
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Warning,
                    Title = $"MpCmdRun exit code {proc.ExitCode}",
                    Detail = "Non-zero exit; bundle may be partial.",
                    RecommendedAction = "Review stdout/stderr."
                });
            }
        }
        #endregion

        #region Analyze
        /// <summary>
        /// Needs the ExtractedRootPath and Files set by AcquireAsync. It runs the parse steps in a
        /// fixed order, interleaved with "Phase" Info issues that record counts at that point, so
        /// Issues also serves as a progress log. DeriveIssuesFromParsedData runs last, after every
        /// other step has filled the result.
        /// </summary>
        public async Task AnalyzeAsync(MpSupportAnalysisResult result, CancellationToken ct)
        {
            if (result.ExtractedRootPath == null)
            {
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Error, Title = "Analysis aborted", Detail = "ExtractedRootPath is null.", RecommendedAction = "Confirm CAB extraction succeeded." });
                return;
            }

            try
            {
                ct.ThrowIfCancellationRequested();
                result.SkipCabDetections = false;
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = "Registry parse start",
                    RecommendedAction = "None"
                });
                // Each step writes into the shared result, and the next Phase issue reads the
                // counts at that moment.
                ParseRegistrySnapshots(result, ct);
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"Registry values sampled: {result.RegistrySample.Count}",
                    RecommendedAction = "None"
                });

                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = "Log parse start",
                    RecommendedAction = "None"
                });
                await ParseLogsAsync(result, ct).ConfigureAwait(false);
                int logEntriesParsed = 1;

                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"Log errors parsed: {result.LogErrors.Count}",
                    RecommendedAction = "None"
                });

                // ParseQuarantine runs before ParseQuarantineAdvanced. The advanced pass skips
                // threat and path pairs that already exist, so for duplicates the first parser's
                // record is the one kept.
                ParseQuarantine(result);
                ParseQuarantineAdvanced(result, ct);
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"Quarantine items: {result.QuarantineItems.Count}",
                    RecommendedAction = "None"
                });
                // ParseOperationalDetections adds to the QuarantineItemCount that the quarantine
                // steps above may have set, one increment per quarantined detection block.
                ParseOperationalDetections(result, ct);
                ParseMpOperationalEvents(result, ct);
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"Detections parsed: {result.Detections.Count}",
                    RecommendedAction = "None"
                });

                ParseAllEventLogEntries(result, ct);
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"AllEvents count: {result.AllEvents.Count}",
                    RecommendedAction = "None"
                });
                SummarizeEventLogs(result, ct);
                DeepParseEventLogs(result, ct);
                result.Issues.Add(new()
                {
                    Severity = MpSupportIssueSeverity.Info,
                    Title = "Phase",
                    Detail = $"Provider stats: {result.EventProviderStats.Count}",
                    RecommendedAction = "None"
                });
                AggregateProviderStats(result, ct);
                ExtractSignatureManifestTimestamps(result);
                ComputeScanGaps(result);
                DecodeCiConfigFlags(result);
                DetectWdacArtifacts(result);
                ParseComponentVersions(result);
                ParseExclusions(result);
                ParseSenseLogs(result, ct);
                DeriveConnectivityStatus(result);
                ClassifyLogErrors(result);
                BuildHealthTimeline(result);
                GroupLogErrors(result);
                DecodeEventInsights(result);
                ParseSystemInfo(result);
                ParseWscInfo(result);
                ParseWdatpInfo(result);
                ParseNetworkProtectionState(result);
                ParseMpLogDeep(result, ct);
                DeriveIssuesFromParsedData(result);

                // Runs when log parsing produced no LogErrors entries. It attaches the first 10
                // lines of the first file classified as "Logs", so the regex mismatch can be
                // inspected.
                if (logEntriesParsed != 0 && result.LogErrors.Count == 0)
                {
                    var firstLogFile = result.Files.Where(f => f.Category == "Logs").Select(f => f.RelativePath).FirstOrDefault();
                    string sample = "";
                    if (firstLogFile != null && result.ExtractedRootPath != null)
                    {
                        var fullPath = Path.Combine(result.ExtractedRootPath, firstLogFile);
                        if (File.Exists(fullPath))
                        {
                            // File.ReadLines is lazy, so Take(10) reads only the start of the
                            // file. A read failure leaves the sample empty rather than failing the
                            // analysis.
                            try { sample = string.Join(Environment.NewLine, File.ReadLines(fullPath).Take(10)); } catch { }
                        }
                    }
                    result.Issues.Add(new()
                    {
                        Severity = MpSupportIssueSeverity.Info,
                        Title = "No log errors captured",
                        Detail = $"Log files classified: {result.Files.Count(f => f.Category == "Logs")}. Sample from first:\n{sample}",
                        RecommendedAction = "Verify regex still matches expected tokens."
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // This also catches ThrowIfCancellationRequested from the sub-steps. Data parsed
                // before the cancellation stays on the result.
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Info, Title = "Analysis cancelled", Detail = "Operation timed/user cancelled.", RecommendedAction = "Retry." });
            }
            catch (Exception ex)
            {
                result.Issues.Add(new() { Severity = MpSupportIssueSeverity.Error, Title = "Analysis error", Detail = ex.Message, RecommendedAction = "Review stack / integrity." });
            }
        }
        #endregion

        #region Unified detections + quarantine extraction
        /// <summary>
        /// Builds a path key by trimming, removing every "file:_" and then every "file:" without
        /// regard to case, and lowercasing. For example " File:_C:\Temp\A.exe" becomes
        /// "c:\temp\a.exe". Removing "file:_" first keeps a stray "_" from being left behind. Null
        /// or whitespace input gives "".
        /// </summary>
        private static string NormalizePathForKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            return raw.Trim()
                      .Replace("file:_", "", StringComparison.OrdinalIgnoreCase)
                      .Replace("file:", "", StringComparison.OrdinalIgnoreCase)
                      .ToLowerInvariant();
        }

        /// <summary>
        /// Collapses Detections to one record per normalized threat name and lowercased
        /// NormalizedPath. The earliest record in each group is kept and the others are dropped.
        /// The kept record gets the merged action tokens, the highest-ranked action, a quarantine
        /// flag and the "MPOperationalEvents" source, and the list is then replaced in place.
        /// </summary>
        private void ConsolidateOperationalDetections(MpSupportAnalysisResult result)
        {
            if (result.Detections.Count == 0) return;

            var groups = result.Detections.GroupBy(d =>
                $"{NormalizeThreatName(d.ThreatName, d.Category).ToLowerInvariant()}|{(d.NormalizedPath ?? "").ToLowerInvariant()}");

            var newList = new List<MpSupportDetectionRecord>();
            foreach (var g in groups)
            {
                // Pick earliest timestamp as initial occurrence.
                var ordered = g.OrderBy(d => d.TimeUtc ?? DateTime.MaxValue).ToList();
                var initial = ordered.First();

                // Merge action history (same canonical tokens as scan history)
                var allActions = ordered.SelectMany(d => d.ActionHistory?.Split('|') ?? Array.Empty<string>())
                                        .Where(a => !string.IsNullOrWhiteSpace(a))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();

                // Ties in RankAction keep the earlier token because OrderByDescending is stable.
                // With no tokens at all, Action becomes null and IsQuarantined false.
                var bestAction = allActions.OrderByDescending(a => RankAction(a)).FirstOrDefault();
                initial.ActionHistory = string.Join("|", allActions);
                initial.Action = bestAction;
                initial.IsQuarantined = allActions.Any(a => a.IndexOf("quarantine", StringComparison.OrdinalIgnoreCase) >= 0);
                initial.ThreatName = NormalizeThreatName(initial.ThreatName, initial.Category);
                initial.SourceFile = "MPOperationalEvents";
                newList.Add(initial);
            }

            result.Detections.Clear();
            result.Detections.AddRange(newList);
        }

        /// <summary>
        /// Reads the first file whose relative path ends in MPOperationalEvents.txt as blocks
        /// separated by lines starting with "*****". A header line supplies the time and event ID,
        /// and the Name, Category, Path and Action lines that follow fill the block. CommitBlock
        /// hands each finished detection block to EnsureUnifiedDetection.
        /// </summary>
        private void ParseOperationalDetections(MpSupportAnalysisResult result, CancellationToken ct)
        {
            if (result.ExtractedRootPath == null) return;

            var opEvtx = result.Files.FirstOrDefault(f =>
                f.RelativePath.EndsWith("MPOperationalEvents.txt", StringComparison.OrdinalIgnoreCase));

            bool IsDetectionEvent(int id) => id == 1116 || id == 1117;

            if (opEvtx == null) return;
            var fullPath = Path.Combine(result.ExtractedRootPath, opEvtx.RelativePath);
            if (!File.Exists(fullPath)) return;

            // A header needs a month-first date, h:mm:ss with AM/PM, a tab, the provider name,
            // then any fields and a numeric ID followed by a tab. The greedy .* makes the ID the
            // last tab-enclosed number on the line.
            var headerRegex = new Regex(@"^(?<dt>\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}:\d{2}\s+(AM|PM))\tMicrosoft-Windows-Windows Defender\t.*\t(?<id>\d+)\t", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // Only the keys Name, Category, Path and Action are matched, with optional leading
            // whitespace. Values are trimmed afterwards.
            var kvRegex = new Regex(@"^\s*(?<name>(Name|Category|Path|Action)):\s*(?<val>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            DateTime? blockLocalTime = null;
            int? blockEventId = null;

            string? threatName = null;
            string? category = null;
            string? pathVal = null;
            string? actionVal = null;

            // Track threat/path combos where we already emitted an occurrence (without an action)
            var seenInitial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Emits a block only when it has an event ID, a parsed time, an ID of 1116 or 1117,
            // and a non-blank name and path. A block without an action is an initial occurrence,
            // and only the first one per threat and path key is emitted. Blocks with an action are
            // always passed on.
            void CommitBlock()
            {
                if (!blockEventId.HasValue || !blockLocalTime.HasValue) return;
                if (!IsDetectionEvent(blockEventId.Value)) return;
                if (string.IsNullOrWhiteSpace(threatName) || string.IsNullOrWhiteSpace(pathVal)) return;

                // Convert block timestamp (local) to UTC.
                DateTime? stamp = null;
                // TryParse with DateTimeStyles.None gives an Unspecified kind, so ToUniversalTime
                // applies the time zone of the machine running the analysis. If conversion throws,
                // the unconverted value is kept.
                try { stamp = blockLocalTime.Value.ToUniversalTime(); } catch { stamp = blockLocalTime; }

                // Example: threat "EICAR_Test_File", no category and path "file:_C:\x.txt" give
                // the key "virus:eicar_test_file|c:\x.txt".
                var comboKey = $"{NormalizeThreatName(threatName, category).ToLowerInvariant()}|{NormalizePathForKey(pathVal)}";
                bool isInitial = string.IsNullOrWhiteSpace(actionVal);
                if (isInitial && seenInitial.Contains(comboKey)) return;

                var detection = EnsureUnifiedDetection(
                    result,
                    stamp,
                    threatName,
                    category,
                    pathVal,
                    actionVal,
                    "MPOperationalEvents");

                // The key is recorded only after an initial occurrence was actually emitted.
                if (isInitial)
                    seenInitial.Add(comboKey);

                // Track quarantine counts from action tokens
                if (detection.IsQuarantined)
                {
                    // Counts once per committed block whose returned detection is flagged
                    // quarantined, starting from 0 when the count is null.
                    result.QuarantineItemCount = (result.QuarantineItemCount ?? 0) + 1;
                }
            }

            try
            {
                using var sr = new StreamReader(fullPath);
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    ct.ThrowIfCancellationRequested();
                    // A separator commits the pending block and clears every field. A second
                    // header without a separator replaces only the ID and time, and keeps the
                    // fields already gathered.
                    if (line.StartsWith("*****"))
                    {
                        CommitBlock();
                        blockLocalTime = null;
                        blockEventId = null;
                        threatName = category = pathVal = actionVal = null;
                        continue;
                    }

                    var h = headerRegex.Match(line);
                    if (h.Success)
                    {
                        // The group holds only digits, but a very long run can overflow int.Parse.
                        // The outer catch then ends the read, and blocks committed so far stay.
                        blockEventId = int.Parse(h.Groups["id"].Value);
                        // Parse local time (assume local -> later converted)
                        if (DateTime.TryParse(h.Groups["dt"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var localDt))
                        {
                            blockLocalTime = localDt; // will convert
                        }
                        continue;
                    }

                    // Key lines before the first header of a block are ignored.
                    if (blockEventId == null) continue;

                    var kv = kvRegex.Match(line);
                    if (kv.Success)
                    {
                        var key = kv.Groups["name"].Value.Trim().ToLowerInvariant();
                        var val = kv.Groups["val"].Value.Trim();
                        switch (key)
                        {
                            case "name":
                                // Within a block the first value for each key wins, and later
                                // repeats are ignored.
                                if (threatName == null) threatName = val;
                                break;
                            case "category":
                                if (category == null) category = val;
                                break;
                            case "path":
                                if (pathVal == null) pathVal = val;
                                break;
                            case "action":
                                if (actionVal == null)
                                    actionVal = val;
                                // Each block carries one action; sibling blocks are not merged here.
                                break;
                        }
                    }
                }
                // Commits the last block when the file does not end with a separator.
                CommitBlock();
            }
            catch
            {
                // swallow
            }
        }

        // Extraction for quarantine artifacts (simple key: value dumps accumulated across lines)
        private void ParseQuarantineAdvanced(MpSupportAnalysisResult result, CancellationToken ct)
        {
            // Scans quarantine text files for Threat Name, File Path and Action lines. Values are
            // gathered into one item until all three are non-blank; the item is then added unless
            // that threat and path already exist, and a fresh item is started.
            if (result.ExtractedRootPath == null) return;

            // Gather candidate quarantine text files:
            // 1. Category == "Quarantine"
            // 2. Or path contains /quarantine/ or \quarantine\
            var candidateFiles = result.Files
                .Where(f => f.Category == "Quarantine" || f.RelativePath.IndexOf("quarantine", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(f => Path.Combine(result.ExtractedRootPath!, f.RelativePath))
                .Where(File.Exists)
                .ToList();

            // Candidates are files with Category "Quarantine" or with "quarantine" anywhere in the
            // relative path, and only those that exist on disk.
            if (candidateFiles.Count == 0) return;

            // Regexes
            var kvLine = new Regex(@"^\s*(?<key>(Threat\s+Name|File\s+Path|Action|Status|SHA256|MD5|SHA1))\s*[:]\s*(?<val>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            // Strategy A: block style (already existing ParseQuarantine) - we keep that AND add advanced parse.
            // Strategy B: simple key: value lines containing "Threat Name:", "File Path:" and "Action:" - we accumulate.

            MpSupportQuarantineItem? currentQb = null;
            int added = 0;

            foreach (var file in candidateFiles)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // currentQb is not reset between files, so fields gathered at the end of one
                    // file carry into the next.
                    foreach (var line in File.ReadLines(file))
                    {
                        var m = kvLine.Match(line);
                        if (m.Success)
                        {
                            var key = m.Groups["key"].Value.Trim();
                            var val = m.Groups["val"].Value.Trim();
                            // The item is created on the first matching key. Status, SHA256, MD5
                            // and SHA1 lines match the regex but leave the item unchanged.
                            currentQb ??= new MpSupportQuarantineItem();

                            // "Threat Name" and "File Path" are picked out by their first word. A
                            // later value for the same key overwrites the earlier one.
                            if (key.StartsWith("Threat", StringComparison.OrdinalIgnoreCase))
                                currentQb.ThreatName = val;
                            else if (key.StartsWith("File", StringComparison.OrdinalIgnoreCase))
                                currentQb.FilePath = val;
                            else if (key.Equals("Action", StringComparison.OrdinalIgnoreCase))
                                currentQb.Action = val;

                            // Commit when we have threat + file + action and then reset
                            if (!string.IsNullOrWhiteSpace(currentQb.ThreatName) &&
                                !string.IsNullOrWhiteSpace(currentQb.FilePath) &&
                                !string.IsNullOrWhiteSpace(currentQb.Action))
                            {
                                // Avoid duplicates
                                if (!result.QuarantineItems.Any(q =>
                                        string.Equals(q.ThreatName, currentQb.ThreatName, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(q.FilePath, currentQb.FilePath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    result.QuarantineItems.Add(currentQb);
                                    added++;
                                }
                                currentQb = null;
                                // The break ends only the current file's line loop, and the outer
                                // loop goes on to the next file.
                                if (result.QuarantineItems.Count >= 500) break;
                            }
                        }
                    }
                }
                catch { /* ignore */ }
            }

            // Example: ParseQuarantine adds 3 items and this pass adds 2 while the count is null,
            // so the count becomes 5.
            if (added > 0 && (result.QuarantineItemCount == null || result.QuarantineItemCount < added))
            {
                result.QuarantineItemCount = result.QuarantineItems.Count;
            }
        }

        #endregion

        /// <summary>
        /// Null or blank gives "". A name already starting with a listed prefix and a colon is
        /// returned trimmed. Otherwise a category equal to a prefix, ignoring case, is prepended in
        /// the list's casing, so category "trojan" with "Foo" gives "Trojan:Foo". If that fails, a
        /// name containing EICAR gets "Virus:", and any other name is returned trimmed.
        /// </summary>
        private static string NormalizeThreatName(string? threatName, string? category)
        {
            if (string.IsNullOrWhiteSpace(threatName)) return "";
            var t = threatName.Trim();
            var prefixes = new[] { "Virus", "Trojan", "Worm", "Exploit", "Spyware", "Adware", "Ransomware", "PUA", "HackTool", "SoftwareBundler", "Behavior", "Component", "Tool", "App" };
            if (prefixes.Any(p => t.StartsWith(p + ":", StringComparison.OrdinalIgnoreCase)))
                return t;
            // If category maps, build pattern Category:Threat
            if (!string.IsNullOrWhiteSpace(category))
            {
                var cat = category.Trim();
                // The category check comes before the EICAR rule, so category "Adware" with
                // "EICAR-Test" gives "Adware:EICAR-Test".
                if (prefixes.Any(p => cat.Equals(p, StringComparison.OrdinalIgnoreCase)))
                {
                    return $"{prefixes.First(p => cat.Equals(p, StringComparison.OrdinalIgnoreCase))}:{t}";
                }
            }
            // Heuristic: if plain EICAR tag encountered(t) treat as Virus
            if (t.IndexOf("EICAR", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Example: "eicar_test" with no usable category becomes "Virus:eicar_test".
                return $"Virus:{t}";
            }
            return t;
        }

        private void AggregateProviderStats(MpSupportAnalysisResult result, CancellationToken ct)
        {
        }
    }
}
