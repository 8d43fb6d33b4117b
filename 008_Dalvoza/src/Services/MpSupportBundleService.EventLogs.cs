/*
 * Fills one MpSupportAnalysisResult from files extracted from a Defender support bundle. It reads
 * versions, scan times and signature time from a text dump of Operational events and from
 * signature log files, collects records from EVTX logs, counts those records per provider, gathers
 * quarantine items and works out days since the last scans. Each method that reads files picks
 * them from result.Files by Category or path text, joins them to result.ExtractedRootPath, and
 * returns early when that root is null. Version fields are filled only while empty, so whichever
 * parser runs first supplies them. DeepParseEventLogs sees only what ParseAllEventLogEntries put
 * in AllEvents, and ComputeScanGaps sees only scan times set before it runs.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        // === 1. Defender Operational 解析（掃描歷史、簽章版本） ===
        private void ParseMpOperationalEvents(MpSupportAnalysisResult result, CancellationToken ct)
        {
            // The bare catch also absorbs the OperationCanceledException from
            // ThrowIfCancellationRequested and any read or parse failure. Because result is only
            // written after the file is fully read, a failure or cancellation here leaves result
            // unchanged.
            try
            {
                // 通常已在 all logs 解壓後找到此檔。路徑依解壓結構組成。
                var opDefender = result.Files.FirstOrDefault(f => f.RelativePath.EndsWith("MPOperationalEvents.txt", StringComparison.OrdinalIgnoreCase));
                // Only the first file whose relative path ends with that name is used; with no
                // such file or no extraction root nothing is changed.
                if (opDefender == null || result.ExtractedRootPath == null) return;

                string fullPath = Path.Combine(result.ExtractedRootPath, opDefender.RelativePath);
                if (!File.Exists(fullPath)) return;

                // 掃描事件 1151（含 platform/engine/sig timestamps）
                // 簡化解析：找出 Event ID 行與後續上下文內含 "Platform Version" 等字樣。
                // 這裡直接掃描 *最新* 1151 行段落。
                DateTime? latest1151 = null;
                // latest holds the event 1151 record with the greatest header time seen so far,
                // and latest1151 holds its time, so the newest record wins whatever order the
                // records appear in.
                ScanReport? latest = null;

                // A header is a tab-separated line: a month/day/year time with AM or PM, the
                // provider name, then fields. The greedy .* makes id the last all-digit field
                // followed by a tab. The time is parsed with the invariant culture, so the month
                // comes first.
                var headerRegex = new Regex(@"^(?<dt>\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}:\d{2}\s+(AM|PM))\tMicrosoft-Windows-Windows Defender\t.*\t(?<id>\d+)\t", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                // The name runs up to the first colon and the value is the rest, so a line like
                // 'Last full scan end time: <stamp>' keeps the colons of the time inside the
                // value.
                var keyValRegex = new Regex(@"^\s*(?<name>[^:]+):\s*(?<val>.+)$", RegexOptions.Compiled);
                // Scan and signature times are taken only if the value contains an ISO UTC stamp
                // ending in Z; any other value leaves the field null.
                var isoRegex = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z", RegexOptions.Compiled);

                using (var sr = new StreamReader(fullPath))
                {
                    string line;
                    // capturing and current are set together by a header and cleared together by a
                    // separator, so lines before the first header, or between a separator and the
                    // next header, are ignored.
                    bool capturing = false;
                    ScanReport? current = null;

                    while ((line = sr.ReadLine()) != null)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Blank lines are skipped without ending a record; only a line starting
                        // with five asterisks ends one.
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // 一筆 payload 分隔
                        if (line.StartsWith("*****"))
                        {
                            // A separator closes the record. Only 1151 records whose header time
                            // parsed compete, and a strictly later time replaces the kept one.
                            // Example: headers at 9:00 AM and then 8:00 AM leave the 9:00 record,
                            // and a tie keeps the earlier one.
                            if (current != null && current.EventId == 1151)
                            {
                                if (current.HeaderLocalTime is DateTime t && (latest1151 == null || (t > latest1151)))
                                {
                                    latest1151 = current.HeaderLocalTime;
                                    latest = current;
                                }
                            }
                            capturing = false;
                            current = null;
                            continue;
                        }

                        var m = headerRegex.Match(line);
                        // A new header starts a fresh record even without a separator, and the
                        // unfinished previous record is replaced without being compared.
                        if (m.Success)
                        {
                            capturing = true;
                            current = new ScanReport
                            {
                                EventId = int.Parse(m.Groups["id"].Value),
                                HeaderLocalTime = DateTime.TryParse(m.Groups["dt"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lt) ? lt : (DateTime?)null
                            };
                            continue;
                        }

                        if (capturing && current != null)
                        {
                            // key-value
                            var kv = keyValRegex.Match(line);
                            if (kv.Success)
                            {
                                var k = kv.Groups["name"].Value.Trim();
                                var v = kv.Groups["val"].Value.Trim();

                                // Keys match case-insensitively after trimming. The four version
                                // keys keep the first value seen in a record, while each time or
                                // age key takes the last value that parses.
                                switch (k.ToLowerInvariant())
                                {
                                    case "platform version": if (current.PlatformVersion == null) current.PlatformVersion = v; break;
                                    case "engine version": if (current.EngineVersion == null) current.EngineVersion = v; break;
                                    case "antivirus security intelligence version": if (current.AVVersion == null) current.AVVersion = v; break;
                                    case "antispyware security intelligence version": if (current.ASVersion == null) current.ASVersion = v; break;
                                    case "last quick scan start time":
                                        {
                                            // AdjustToUniversal keeps the Z-suffixed stamp as a
                                            // UTC DateTime, so no local offset is applied.
                                            if (isoRegex.IsMatch(v) && DateTime.TryParse(v, null, DateTimeStyles.AdjustToUniversal, out var z)) current.QuickScanStartUtc = z;
                                            break;
                                        }
                                    case "last quick scan end time":
                                        {
                                            if (isoRegex.IsMatch(v) && DateTime.TryParse(v, null, DateTimeStyles.AdjustToUniversal, out var z)) current.QuickScanEndUtc = z;
                                            break;
                                        }
                                    case "last full scan start time":
                                        {
                                            if (isoRegex.IsMatch(v) && DateTime.TryParse(v, null, DateTimeStyles.AdjustToUniversal, out var z)) current.FullScanStartUtc = z;
                                            break;
                                        }
                                    case "last full scan end time":
                                        {
                                            if (isoRegex.IsMatch(v) && DateTime.TryParse(v, null, DateTimeStyles.AdjustToUniversal, out var z)) current.FullScanEndUtc = z;
                                            break;
                                        }
                                    case "antivirus security intelligence creation time":
                                        {
                                            if (isoRegex.IsMatch(v) && DateTime.TryParse(v, null, DateTimeStyles.AdjustToUniversal, out var z)) current.SignatureCreationUtc = z;
                                            break;
                                        }
                                    case "last quick scan age":
                                        // Age values must be plain integers; anything else leaves
                                        // the field unset.
                                        if (int.TryParse(v, out var qa)) current.QuickScanAgeValue = qa;
                                        break;
                                    case "last full scan age":
                                        if (int.TryParse(v, out var fa)) current.FullScanAgeValue = fa;
                                        break;
                                }
                            }
                        }
                    }

                    // 處理最後一筆若未觸發分隔
                    if (current != null && current.EventId == 1151)
                    {
                        // This is the same comparison as at a separator, needed because the file
                        // may end without a trailing separator, which would otherwise drop its
                        // last 1151 record.
                        if (current.HeaderLocalTime is DateTime t && (latest1151 == null || (t > latest1151)))
                        {
                            latest1151 = current.HeaderLocalTime;
                            latest = current;
                        }
                    }
                }

                // Without any 1151 record whose header time parsed, nothing is filled.
                if (latest == null) return;

                // 回填到 result
                if (string.IsNullOrWhiteSpace(result.PlatformVersion) && !string.IsNullOrWhiteSpace(latest.PlatformVersion))
                    result.PlatformVersion = latest.PlatformVersion;

                // Like the platform check above, this check and the two below copy a version only
                // when result has none yet and the record has a non-blank one, so values set
                // earlier by other parsers are kept.
                if (string.IsNullOrWhiteSpace(result.EngineVersion) && !string.IsNullOrWhiteSpace(latest.EngineVersion))
                    result.EngineVersion = latest.EngineVersion;

                if (string.IsNullOrWhiteSpace(result.AvSignatureVersion) && !string.IsNullOrWhiteSpace(latest.AVVersion))
                    result.AvSignatureVersion = latest.AVVersion;

                if (string.IsNullOrWhiteSpace(result.AsSignatureVersion) && !string.IsNullOrWhiteSpace(latest.ASVersion))
                    result.AsSignatureVersion = latest.ASVersion;

                // Scan times, unlike versions, overwrite result whenever the record has them. The
                // start time, not the end time, becomes the last scan time.
                if (latest.QuickScanStartUtc != null)
                    result.LastQuickScanUtc = latest.QuickScanStartUtc; // 以掃描時間取代
                if (latest.FullScanStartUtc != null)
                    result.LastFullScanUtc = latest.FullScanStartUtc;

                // The signature time only ever moves later: a creation time later than the stored
                // one replaces it and sets the age in hours from now. Example: a creation time 30
                // hours before now gives 30.0.
                if (latest.SignatureCreationUtc != null && (result.SignatureTimestampUtc == null || latest.SignatureCreationUtc > result.SignatureTimestampUtc))
                {
                    result.SignatureTimestampUtc = latest.SignatureCreationUtc;
                    result.SignatureAgeHours = (DateTime.UtcNow - latest.SignatureCreationUtc!.Value).TotalHours;
                }
            }
            catch
            {
            }
        }

        // === 2. EVTX 證據掃描 ===
        // 逐一讀取 EventLogs 類別的 EVTX 檔，將事件寫入 AllEvents。
        private void ParseAllEventLogEntries(MpSupportAnalysisResult result, CancellationToken ct)
        {
            // Reads every existing file in the EventLogs category with EventLogReader, subject to
            // a size limit per file, a record cap per log and a cap across all logs.
            if (result.ExtractedRootPath == null) return;

            var evtxFiles = result.Files
                .Where(f => f.Category == "EventLogs")
                .Select(f => Path.Combine(result.ExtractedRootPath, f.RelativePath))
                .Where(File.Exists)
                .ToList();

            // totalParsed spans all files, so MaxTotalEventRecords limits the whole run, while
            // parsed restarts at zero for each file.
            int totalParsed = 0;

            foreach (var evtxPath in evtxFiles)
            {
                ct.ThrowIfCancellationRequested();
                var fi = new FileInfo(evtxPath);
                // Oversized files are reported as Info and skipped. Integer division makes the
                // size whole megabytes before formatting, so a 314,572,800-byte file shows as
                // 300.0MB.
                if (fi.Length > MaxEvtxParseSizeBytes)
                {
                    result.Issues.Add(new MpSupportIssue
                    {
                        Severity = MpSupportIssueSeverity.Info,
                        Title = "Event log skipped (size)",
                        Detail = $"{fi.Name} size={(fi.Length / 1024 / 1024):0.0}MB > limit {MaxEvtxParseSizeBytes / 1024 / 1024}MB",
                        RecommendedAction = "Raise MaxEvtxParseSizeBytes if needed."
                    });
                    continue;
                }

                try
                {
                    using var reader = new EventLogReader(evtxPath, PathType.FilePath);
                    int parsed = 0;
                    EventRecord? rec;

                    // Both caps are checked before each read. Once the total cap is reached, later
                    // files are still opened but yield no records, and each still gets an 'Event
                    // log parsed' issue with events=0.
                    while (totalParsed < MaxTotalEventRecords &&
                           parsed < MaxEventRecordsPerLog &&
                           (rec = reader.ReadEvent()) != null)
                    {
                        ct.ThrowIfCancellationRequested();

                        // The time is converted to UTC when present, and a missing provider
                        // becomes empty text. Message is never null because SafeReadMessage and
                        // TrimMessageSafe both return empty text for missing input;
                        // DeepParseEventLogs relies on this when it searches messages.
                        var entry = new MpSupportEventRecord
                        {
                            SourceFile = fi.Name,
                            TimeCreatedUtc = rec.TimeCreated?.ToUniversalTime(),
                            EventId = rec.Id,
                            Provider = rec.ProviderName ?? "",
                            Level = CanonicalizeEventLevel(rec),
                            Message = TrimMessageSafe(SafeReadMessage(rec), MessageTrimLength)
                        };

                        result.AllEvents.Add(entry);

                        parsed++;
                        totalParsed++;

                        // Each record is disposed once its fields are copied, because the entry
                        // keeps only strings and values.
                        rec.Dispose();
                    }

                    result.Issues.Add(new MpSupportIssue
                    {
                        Severity = MpSupportIssueSeverity.Info,
                        Title = "Event log parsed",
                        Detail = $"{fi.Name}: events={parsed}",
                        RecommendedAction = "None"
                    });
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened or read becomes a Warning carrying the
                    // exception message. Records added from it before the failure stay in
                    // AllEvents, and the loop moves on to the next file.
                    result.Issues.Add(new MpSupportIssue
                    {
                        Severity = MpSupportIssueSeverity.Warning,
                        Title = "Event log load failed",
                        Detail = fi.Name + ": " + ex.Message,
                        RecommendedAction = "Inspect file integrity."
                    });
                }
            }

            // This looks at the whole AllEvents list, so the Error appears only when event log
            // files were found but not one record was collected, for example when all were skipped
            // for size or all failed to load.
            if (evtxFiles.Count > 0 && result.AllEvents.Count == 0)
            {
                result.Issues.Add(new MpSupportIssue
                {
                    Severity = MpSupportIssueSeverity.Error,
                    Title = "No event entries parsed",
                    Detail = $"EVTX files detected: {evtxFiles.Count} but AllEvents=0.",
                    RecommendedAction = "Check size limits, security permissions, or Canonicalize patch."
                });
            }

        }

        /// <summary>
        /// Null or empty input gives empty text. Longer text is cut to max characters plus '...',
        /// so the result can be max + 3 long; with max 5, 'abcdefgh' becomes 'abcde...'.
        /// </summary>
        private static string TrimMessageSafe(string msg, int max)
        {
            if (string.IsNullOrEmpty(msg)) return "";
            if (msg.Length > max) return msg.Substring(0, max) + "...";
            return msg;
        }

        // === 3. ProviderStats / Deep summarization from AllEvents ===
        private void DeepParseEventLogs(MpSupportAnalysisResult result, CancellationToken ct)
        {
            // Builds one stats entry per distinct provider name in AllEvents; nothing happens when
            // no records were collected.
            if (result.AllEvents.Count == 0) return;

            // Grouping uses default string equality, so providers differing only in case form
            // separate entries. Blank providers are left out.
            var providerGroups = result.AllEvents
                .Where(e => !string.IsNullOrWhiteSpace(e.Provider))
                .GroupBy(e => e.Provider);

            foreach (var g in providerGroups)
            {
                ct.ThrowIfCancellationRequested();

                string pn = g.Key;
                int total = g.Count();

                int threat = 0, tamper = 0, error = 0, audit = 0, block = 0, cgAudit = 0, cgBlock = 0, tamperSec = 0;

                // Only the first matching branch runs, so each provider fills at most one family
                // of counters and the rest stay zero. Name checks are case-insensitive substrings,
                // except Security, which must equal the name ignoring case.
                if (pn.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase))
                {
                    // A threat needs both an ID from 1000 to 1100 inclusive and 'Threat' in the
                    // message. Tamper counts any message containing 'Tamper', and error counts
                    // levels containing 'Error'.
                    threat = g.Count(e => e.EventId is >= 1000 and <= 1100 && e.Message.IndexOf("Threat", StringComparison.OrdinalIgnoreCase) >= 0);
                    tamper = g.Count(e => e.Message.IndexOf("Tamper", StringComparison.OrdinalIgnoreCase) >= 0);
                    error = g.Count(e => e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase));
                }
                else if (pn.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase))
                {
                    audit = g.Count(e => e.Message.IndexOf("audit", StringComparison.OrdinalIgnoreCase) >= 0);
                    // A message with both 'block' and 'denied' counts once here, while one with
                    // both 'audit' and 'block' counts in both counters.
                    block = g.Count(e => e.Message.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0 || e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else if (pn.Contains("DeviceGuard", StringComparison.OrdinalIgnoreCase))
                {
                    cgAudit = g.Count(e => e.Message.IndexOf("audit", StringComparison.OrdinalIgnoreCase) >= 0);
                    cgBlock = g.Count(e => e.Message.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0 || e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else if (pn.Equals("Security", StringComparison.OrdinalIgnoreCase))
                {
                    tamperSec = g.Count(e => e.Message.IndexOf("Tamper", StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Records without an ID are skipped. IDs are ranked by how often they occur, cut
                // to ten and written as 'id:count'; IDs 5, 5, 7 give '5:2' and '7:1'. Ties keep
                // the order in which GroupBy first met them, because OrderByDescending is stable.
                var topIds = g.Where(e => e.EventId.HasValue)
                              .GroupBy(e => e.EventId!.Value)
                              .OrderByDescending(x => x.Count())
                              .Take(10)
                              .Select(kv => $"{kv.Key}:{kv.Count()}")
                              .ToList();

                // FileName holds the provider name. TotalEventsSampled counts only the records
                // kept under the caps of ParseAllEventLogEntries.
                result.EventProviderStats.Add(new MpSupportProviderStats
                {
                    FileName = pn,
                    TotalEventsSampled = total,
                    DefenderThreatEvents = threat,
                    DefenderTamperEvents = tamper,
                    DefenderErrorEvents = error,
                    CodeIntegrityAuditEvents = audit,
                    CodeIntegrityBlockEvents = block,
                    DeviceGuardAuditEvents = cgAudit,
                    DeviceGuardBlockEvents = cgBlock,
                    SecurityTamperEvents = tamperSec,
                    TopEventIds = topIds
                });
            }
        }

        /// <summary>
        /// Returns the formatted description, or empty text when formatting returns null or throws,
        /// so one unreadable record never stops the read loop.
        /// </summary>
        private static string SafeReadMessage(EventRecord rec)
        {
            try
            {
                return rec.FormatDescription() ?? "";
            }
            catch
            {
                return "";
            }
        }

        // === 4. 簽章時間戳 (mpsigstub / mpcmdrun Log) ===
        // 若 Logs 目錄含 mpcmdrun 或 mpsigstub 檔案，掃描 “Signature created” “Signature Timestamp”格式。
        private void ExtractSignatureManifestTimestamps(MpSupportAnalysisResult result)
        {
            // Takes a signature time from Logs files whose path mentions mpcmdrun, mpsigstub or
            // signature, then fills missing versions from mpsigstub files. Finally it overwrites
            // result.SignatureTimestampUtc if any time was found.
            if (result.ExtractedRootPath == null) return;

            var candidates = result.Files
                .Where(f => f.Category == "Logs" && (f.RelativePath.IndexOf("mpcmdrun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                      f.RelativePath.IndexOf("mpsigstub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                      f.RelativePath.IndexOf("signature", StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(f => Path.Combine(result.ExtractedRootPath, f.RelativePath))
                .Where(File.Exists)
                .ToList();

            // Matches 'Signature Created', 'Signature Timestamp' or 'File time', then ':' or '=',
            // then a year-first time with '-' or '/' separators.
            var sigTimestampRegex = new Regex(@"(Signature\s+(Created|Timestamp)|File\s+time)\s*[:=]\s*(?<dt>\d{4}[-/]\d{2}[-/]\d{2}\s+\d{2}:\d{2}:\d{2})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            // earliestSig keeps the latest time found, because each candidate replaces it only
            // when greater.
            DateTime? earliestSig = null;
            foreach (var path in candidates)
            {
                // A file that cannot be read is skipped, and times taken from its earlier lines
                // are kept.
                try
                {
                    foreach (var line in File.ReadLines(path))
                    {
                        var m = sigTimestampRegex.Match(line);
                        // TryParse without a culture uses the current culture and gives an
                        // unspecified Kind, so ToUniversalTime treats the value as this machine's
                        // local time.
                        if (m.Success && DateTime.TryParse(m.Groups["dt"].Value, out var dt))
                        {
                            var utc = dt.ToUniversalTime();
                            if (earliestSig == null || utc > earliestSig) earliestSig = utc;
                        }
                    }
                }
                catch { }
            }

            // 再掃描 mpsigstub Start/End block 與版本資訊
            foreach (var mpsigPath in candidates.Where(p => Path.GetFileName(p).IndexOf("mpsigstub", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Only candidates whose file name contains mpsigstub are scanned again. End lines
                // must be exactly 'End time:', spaces, a time and a trailing Z. The last such line
                // wins, and because it is already UTC it is marked Utc without conversion.
                try
                {
                    DateTime? startUtc = null;
                    DateTime? endUtc = null;
                    foreach (var line in File.ReadLines(mpsigPath))
                    {
                        if (startUtc is null)
                        {
                            var m = Regex.Match(line, @"^Start time:\s+(?<dt>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})Z$", RegexOptions.IgnoreCase);
                            if (m.Success && DateTime.TryParse(m.Groups["dt"].Value, out var s))
                                startUtc = DateTime.SpecifyKind(s, DateTimeKind.Utc);
                        }
                        var m2 = Regex.Match(line, @"^End time:\s+(?<dt>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})Z$", RegexOptions.IgnoreCase);
                        if (m2.Success && DateTime.TryParse(m2.Groups["dt"].Value, out var e))
                            endUtc = DateTime.SpecifyKind(e, DateTimeKind.Utc);

                        // Versions are filled only while empty, so the first matching line in the
                        // first such file wins, and values set earlier by other parsers stay. A
                        // matching line holds a label, a hex field, then a four-part dotted
                        // version.
                        if (string.IsNullOrWhiteSpace(result.PlatformVersion))
                        {
                            var mp = Regex.Match(line, @"^\s*Platform:\s+[0-9a-f]+\s+(?<ver>\d+\.\d+\.\d+\.\d+)\b", RegexOptions.IgnoreCase);
                            if (mp.Success) result.PlatformVersion = mp.Groups["ver"].Value.Trim();
                        }
                        if (string.IsNullOrWhiteSpace(result.EngineVersion))
                        {
                            var mp = Regex.Match(line, @"^\s*Engine:\s+[0-9a-f]+\s+(?<ver>\d+\.\d+\.\d+\.\d+)\b", RegexOptions.IgnoreCase);
                            if (mp.Success) result.EngineVersion = mp.Groups["ver"].Value.Trim();
                        }
                        if (string.IsNullOrWhiteSpace(result.AvSignatureVersion))
                        {
                            var mp = Regex.Match(line, @"AV base VDM:\s+[0-9a-f]+\s+(?<ver>\d+\.\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
                            if (mp.Success) result.AvSignatureVersion = mp.Groups["ver"].Value.Trim();
                        }
                        if (string.IsNullOrWhiteSpace(result.AsSignatureVersion))
                        {
                            var mp = Regex.Match(line, @"AS base VDM:\s+[0-9a-f]+\s+(?<ver>\d+\.\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
                            if (mp.Success) result.AsSignatureVersion = mp.Groups["ver"].Value.Trim();
                        }
                    }

                    // The end time enters the same comparison and replaces the stored time only if
                    // it is later.
                    if (endUtc != null && (earliestSig == null || endUtc > earliestSig)) earliestSig = endUtc;
                }
                catch { }
            }

            // Unlike ParseMpOperationalEvents, this replaces the stored signature time even when
            // the new time is earlier, so the order in which the two methods run decides the final
            // value. The age is hours from now.
            if (earliestSig != null)
            {
                result.SignatureTimestampUtc = earliestSig;
                result.SignatureAgeHours = (DateTime.UtcNow - earliestSig.Value).TotalHours;
            }
        }

        // === 5. Quarantine 統計 ===
        private void ParseQuarantine(MpSupportAnalysisResult result)
        {
            // Reads, whole file at a time, every file in the Quarantine category or with
            // 'quarantine' anywhere in its path.
            if (result.ExtractedRootPath == null) return;

            var quarantineFiles = result.Files
                .Where(f => f.Category == "Quarantine" || f.RelativePath.IndexOf("quarantine", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(f => Path.Combine(result.ExtractedRootPath, f.RelativePath))
                .Where(File.Exists)
                .ToList();

            // lines counts keyword lines whether or not they parse into an item.
            int lines = 0;
            foreach (var qf in quarantineFiles)
            {
                try
                {
                    foreach (var line in File.ReadAllLines(qf))
                    {
                        // Any one of the three keywords, in any case, marks a line as a candidate.
                        if (line.IndexOf("Threat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("Malware", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("PUA", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            lines++;
                            var item = TryParseQuarantineLine(line);
                            if (item != null) result.QuarantineItems.Add(item);
                            // Once 500 items are held, the rest of the current file is not read.
                            if (result.QuarantineItems.Count >= 500) break;
                        }
                    }
                }
                catch { }
            }

            // If keyword lines were found but none parsed, the count is the number of keyword
            // lines; otherwise it is the number of parsed items, so three keyword lines with one
            // parsed give 1. With nothing found the count is left as it was.
            if (result.QuarantineItems.Count == 0 && lines > 0)
            {
                result.QuarantineItemCount = lines;
                return;
            }
            if (result.QuarantineItems.Count > 0)
                result.QuarantineItemCount = result.QuarantineItems.Count;
        }

        private MpSupportQuarantineItem? TryParseQuarantineLine(string line)
        {
            // Labels may be followed by a colon or a space. Example: 'Threat: Foo Path: C:\x.exe
            // Action: Removed' gives name Foo, path C:\x.exe and action Removed. Name and path
            // cannot hold commas or pipes, and the action is letters only.
            var m = new Regex(@"Threat[: ]\s*(?<name>[^|,\r\n]+)\s+Path[: ]\s*(?<path>[^|,\r\n]+)\s+Action[: ]\s*(?<act>[A-Za-z]+)", RegexOptions.IgnoreCase).Match(line);
            if (!m.Success) return null;

            return new MpSupportQuarantineItem
            {
                ThreatName = m.Groups["name"].Value.Trim(),
                FilePath = m.Groups["path"].Value.Trim(),
                Action = m.Groups["act"].Value.Trim()
            };
        }

        // === 6. Scan Gap ===
        private void ComputeScanGaps(MpSupportAnalysisResult result)
        {
            // Gaps are fractional days from now, so a scan 36 hours ago gives 1.5. A missing scan
            // time leaves its gap unset, so this must run after the parsers that set the scan
            // times.
            var now = DateTime.UtcNow;
            if (result.LastQuickScanUtc != null)
                result.LastQuickScanUtcGapDays = (now - result.LastQuickScanUtc.Value).TotalDays;
            if (result.LastFullScanUtc != null)
                result.LastFullScanUtcGapDays = (now - result.LastFullScanUtc.Value).TotalDays;
        }
    }
}
