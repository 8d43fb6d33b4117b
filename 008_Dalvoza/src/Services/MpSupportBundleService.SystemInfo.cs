/*
 * Pulls host details, registered security products, endpoint onboarding values, network protection
 * mode and MPLog statistics out of text files in an extracted support bundle, and writes them onto
 * an MpSupportAnalysisResult. Each Parse method returns early when ExtractedRootPath is null and
 * uses FindFile to locate its input by bare file name. Read and parse errors are swallowed, so a
 * missing or unreadable file leaves the result's fields as they were. ParseWdatpInfo copies its
 * onboarding state and org ID into the main fields only when those are still blank.
 * MapEventToComponent, IsDefenderComponent and ExtractFaultingProcess are static text classifiers
 * for event log entries.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Service for analyzing Microsoft Defender Support Diagnostic (.cab) bundles.
/// Extracts and parses CAB content to provide detailed Defender state analysis.
/// </summary>
public sealed partial class MpSupportBundleService
{
    // ─── Event ID → Component mapping ───────────────────────────────

    private static string MapEventToComponent(int eventId, string provider, string message)
    {
        // Event ID based mapping first
        string component = eventId switch
        {
            // MpEngine.dll based detections
            >= 1000 and <= 1005 => "MsMpEng (Scan Engine)",
            // RTP engine
            >= 1006 and <= 1008 or 1116 or 1117 or 1118 or 1119 => "MsMpEng (Threat Detection)",
            // ASR / CFA / Network Protection
            1121 or 1122 => "ASR Engine",
            1123 or 1124 => "Controlled Folder Access",
            1125 or 1126 => "Network Protection (WdNisSvc)",
            // Exploit Guard
            >= 1131 and <= 1135 => "Exploit Guard",
            // MpSigStub / Update
            2000 or 2001 or 2002 or 2003 or 2010 or 2012 => "MpSigStub / Update",
            // MAPS
            2050 => "MAPS Cloud Service",
            3002 => "MsMpEng (RTP)",
            5000 or 5001 or 5004 or 5007 => "MsMpEng (RTP Config)",
            5008 => "MpEngine.dll",
            5010 or 5012 => "MsMpEng (Scanning Config)",
            5013 => "Tamper Protection",
            _ => ""
        };

        // No event ID matched, so fall back to the provider name. For example, event 4000 from a
        // provider containing "Firewall" becomes "Windows Firewall (MpsSvc)", while 1116 from any
        // provider stays "MsMpEng (Threat Detection)".
        if (string.IsNullOrEmpty(component))
        {
            // The cases are substring checks tried in order, so the first hit wins. A provider
            // containing both "sense" and "defender" maps to "MsSense (EDR)".
            component = provider.ToLowerInvariant() switch
            {
                var p when p.Contains("sense") || p.Contains("advanced threat") => "MsSense (EDR)",
                var p when p.Contains("firewall") => "Windows Firewall (MpsSvc)",
                var p when p.Contains("codeintegrity") || p.Contains("applocker") => "Code Integrity / AppLocker",
                var p when p.Contains("defender") || p.Contains("antimalware") => "Windows Defender",
                var p when p.Contains("diagtrack") => "DiagTrack (Telemetry)",
                var p when p.Contains("security-mitigations") => "Exploit Protection",
                _ => ""
            };
        }

        // Message-based heuristic as last resort
        if (string.IsNullOrEmpty(component))
        {
            // The message is lowercased once, so every keyword test below is case-insensitive. If
            // nothing matches, the method returns an empty string, not null.
            var msg = message.ToLowerInvariant();
            if (msg.Contains("wdfilter") || msg.Contains("minifilter"))
                component = "WdFilter (Kernel Driver)";
            else if (msg.Contains("wdboot") || msg.Contains("elam"))
                component = "WdBoot (ELAM Driver)";
            else if (msg.Contains("sense") || msg.Contains("edr"))
                component = "MsSense (EDR)";
            else if (msg.Contains("nis") || msg.Contains("network inspection"))
                component = "WdNisSvc (NIS)";
        }

        return component;
    }

    // ─── Defender event detection ───────────────────────────────────

    private static bool IsDefenderComponent(string message) =>
        message.AsSpan().IndexOf("MsMpEng", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("MsSense", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("NisSrv", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("WdNisSvc", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("MpCmdRun", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("MpSigStub", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("WdFilter", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("WdBoot", StringComparison.OrdinalIgnoreCase) >= 0 ||
        message.AsSpan().IndexOf("SecurityHealthService", StringComparison.OrdinalIgnoreCase) >= 0;

    // ─── Faulting process extraction ────────────────────────────────

    private static string ExtractFaultingProcess(string message)
    {
        // Takes the first token ending in ".exe" after "Application" or "Faulting application"
        // plus colons or spaces. "Application: C:\Tools\foo.exe" captures the whole path
        // "C:\Tools\foo.exe", because \S+ also takes backslashes.
        var match = Regex.Match(message, @"(?:Faulting application|Application)[:\s]+(\S+\.exe)",
            RegexOptions.IgnoreCase);
        if (match.Success)
            return match.Groups[1].Value;

        // Fallback when there is no labelled application. The first listed name found anywhere in
        // the message is returned with the list's casing, so MsMpEng.exe wins over MpCmdRun.exe
        // when both appear.
        var knownDefenderProcs = new[] { "MsMpEng.exe", "MsSense.exe", "NisSrv.exe", "MpCmdRun.exe" };
        foreach (var dp in knownDefenderProcs)
        {
            if (message.IndexOf(dp, StringComparison.OrdinalIgnoreCase) >= 0)
                return dp;
        }

        // A sentinel string rather than null, so callers can show the value directly.
        return "Unknown";
    }

    // ─── SystemInfo.txt parsing ─────────────────────────────────────

    private void ParseSystemInfo(MpSupportAnalysisResult result)
    {
        if (result.ExtractedRootPath == null) return;

        var systemInfoPath = FindFile(result, "SystemInfo.txt");
        if (systemInfoPath == null) return;

        try
        {
            var lines = File.ReadAllLines(systemInfoPath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Lines are trimmed before the prefix tests, so indented systeminfo-style output
                // still matches. Each key is taken from the text after its label, and a later line
                // with the same label overwrites an earlier one.
                if (trimmed.StartsWith("Host Name:", StringComparison.OrdinalIgnoreCase))
                    result.HostName = trimmed["Host Name:".Length..].Trim();
                else if (trimmed.StartsWith("OS Name:", StringComparison.OrdinalIgnoreCase))
                    result.OsName = trimmed["OS Name:".Length..].Trim();
                else if (trimmed.StartsWith("OS Version:", StringComparison.OrdinalIgnoreCase))
                    result.OsVersion = trimmed["OS Version:".Length..].Trim();
                else if (trimmed.StartsWith("Domain:", StringComparison.OrdinalIgnoreCase))
                    result.Domain = trimmed["Domain:".Length..].Trim();
                else if (trimmed.StartsWith("System Model:", StringComparison.OrdinalIgnoreCase))
                    result.SystemModel = trimmed["System Model:".Length..].Trim();
                else if (trimmed.StartsWith("System Boot Time:", StringComparison.OrdinalIgnoreCase))
                {
                    var bootStr = trimmed["System Boot Time:".Length..].Trim();
                    // This uses the current culture, so a boot time written in another locale's
                    // format may fail to parse and leave LastBootTime unchanged.
                    if (DateTime.TryParse(bootStr, out var boot))
                        result.LastBootTime = boot;
                }
                else if (trimmed.StartsWith("Total Physical Memory:", StringComparison.OrdinalIgnoreCase))
                {
                    // "16,234 MB" becomes "16234" and parses as 16234. A value using another
                    // thousands separator, such as "16.234 MB", fails TryParse and is skipped.
                    var memStr = trimmed["Total Physical Memory:".Length..].Trim().Replace(",", "").Replace(" MB", "");
                    if (int.TryParse(memStr, out var mem))
                        result.TotalPhysicalMemoryMB = mem;
                }
                else if (trimmed.StartsWith("Available Physical Memory:", StringComparison.OrdinalIgnoreCase))
                {
                    var memStr = trimmed["Available Physical Memory:".Length..].Trim().Replace(",", "").Replace(" MB", "");
                    if (int.TryParse(memStr, out var mem))
                        result.AvailablePhysicalMemoryMB = mem;
                }
                else if (trimmed.StartsWith("Hotfix(s):", StringComparison.OrdinalIgnoreCase))
                {
                    // This reads the count from the same line, for example "Hotfix(s): 5 Hotfix(s)
                    // Installed." gives 5. The individual hotfix lines that follow are not
                    // examined.
                    var hfMatch = Regex.Match(trimmed, @"(\d+)\s+Hotfix");
                    if (hfMatch.Success && int.TryParse(hfMatch.Groups[1].Value, out var count))
                        result.HotfixCount = count;
                }
            }
        }
        catch { /* non-critical */ }
    }

    // ─── WSCInfo.txt parsing ────────────────────────────────────────

    private void ParseWscInfo(MpSupportAnalysisResult result)
    {
        if (result.ExtractedRootPath == null) return;

        var wscPath = FindFile(result, "WSCInfo.txt");
        if (wscPath == null) return;

        try
        {
            var lines = File.ReadAllLines(wscPath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("displayName", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only the first bracketed value on a displayName line is used, so "displayName
                // [Windows Defender]" yields "Windows Defender".
                var match = Regex.Match(trimmed, @"\[(.+?)\]");
                if (match.Success)
                {
                    var name = match.Groups[1].Value.Trim();
                    // Duplicate names are dropped case-insensitively. This list is appended to, so
                    // entries already on the result are kept and also deduplicated against.
                    if (!string.IsNullOrWhiteSpace(name) && !result.InstalledAvProducts.Contains(name, StringComparer.OrdinalIgnoreCase))
                        result.InstalledAvProducts.Add(name);
                }
            }

            // A product counts as third-party only if its name mentions neither "Defender" nor
            // "Windows". For example, ["Windows Defender", "Acme AV"] leaves one third-party
            // product, so DualAvDetected is true.
            var thirdPartyAv = result.InstalledAvProducts
                .Where(p => !p.Contains("Defender", StringComparison.OrdinalIgnoreCase)
                         && !p.Contains("Windows", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var hasDefender = result.InstalledAvProducts.Any(p =>
                p.Contains("Defender", StringComparison.OrdinalIgnoreCase));
            result.DualAvDetected = hasDefender && thirdPartyAv.Count > 0;
        }
        catch { /* non-critical */ }
    }

    // ─── WdatpInfo.txt parsing ──────────────────────────────────────

    private void ParseWdatpInfo(MpSupportAnalysisResult result)
    {
        if (result.ExtractedRootPath == null) return;

        var wdatpPath = FindFile(result, "WdatpInfo.txt");
        if (wdatpPath == null) return;

        try
        {
            var text = File.ReadAllText(wdatpPath);
            // NUL characters are stripped before splitting, so keyword and regex matches are not
            // broken up by embedded zero characters. The split is on '\n' only, and Trim removes
            // any trailing '\r'.
            var nullClean = text.Replace("\0", "");

            var lines = nullClean.Split('\n');
            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // The else-if order matters: a line matching an earlier keyword is never tested
                // for a later one. Any digit other than "1" is reported as "Not Onboarded".
                if (trimmed.Contains("OnboardingState", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(trimmed, @":\s*(\d+)");
                    if (m.Success)
                        result.SenseOnboardingStateFromWdatp = m.Groups[1].Value == "1" ? "Onboarded" : "Not Onboarded";
                }
                else if (trimmed.Contains("OrgId", StringComparison.OrdinalIgnoreCase) &&
                         !trimmed.Contains("previous", StringComparison.OrdinalIgnoreCase))
                {
                    // Lines mentioning "previous" are skipped, so only the current org ID is used.
                    // The value must be exactly 36 hex or hyphen characters, and the first match
                    // is kept because later ones are ignored once the field is set.
                    var m = Regex.Match(trimmed, @":\s*([0-9a-fA-F\-]{36})");
                    if (m.Success && string.IsNullOrWhiteSpace(result.SenseOrgIdFromWdatp))
                        result.SenseOrgIdFromWdatp = m.Groups[1].Value;
                }
                else if (trimmed.Contains("SampleSubmission", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(trimmed, @":\s*(\d+)");
                    if (m.Success)
                    {
                        // Known codes 0–3 get readable labels, and any other number is stored as
                        // its raw digits.
                        result.SenseSampleSubmissionConsent = m.Groups[1].Value switch
                        {
                            "0" => "Never Send",
                            "1" => "Always Prompt",
                            "2" => "Send Safe Samples",
                            "3" => "Send All Samples",
                            _ => m.Groups[1].Value
                        };
                    }
                }
                else if (trimmed.Contains("LastConnectedStatusTime", StringComparison.OrdinalIgnoreCase))
                {
                    // Captures everything after the first colon, so a time value that itself
                    // contains colons is kept whole.
                    var m = Regex.Match(trimmed, @":\s*(.+)$");
                    if (m.Success)
                        result.WdatpLastConnected = m.Groups[1].Value.Trim();
                }
            }

            // These are fallbacks: the WdatpInfo values fill SenseOnboardingState and SenseOrgId
            // only when those are still blank, and never overwrite them.
            if (string.IsNullOrWhiteSpace(result.SenseOnboardingState) && !string.IsNullOrWhiteSpace(result.SenseOnboardingStateFromWdatp))
                result.SenseOnboardingState = result.SenseOnboardingStateFromWdatp;

            if (string.IsNullOrWhiteSpace(result.SenseOrgId) && !string.IsNullOrWhiteSpace(result.SenseOrgIdFromWdatp))
                result.SenseOrgId = result.SenseOrgIdFromWdatp;
        }
        catch { /* non-critical */ }
    }

    // ─── NetworkProtectionState.txt parsing ─────────────────────────

    private void ParseNetworkProtectionState(MpSupportAnalysisResult result)
    {
        if (result.ExtractedRootPath == null) return;

        var npPath = FindFile(result, "NetworkProtectionState.txt");
        if (npPath == null) return;

        try
        {
            var lines = File.ReadAllLines(npPath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("Network Protection is currently", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The whole sentence is stored, not a parsed mode value, and only the first
                // matching line counts.
                result.NetworkProtectionMode = trimmed;
                break;
            }
        }
        catch { /* non-critical */ }
    }

    // ─── MPLog deep analysis ────────────────────────────────────────

    private void ParseMpLogDeep(MpSupportAnalysisResult result, CancellationToken ct)
    {
        if (result.ExtractedRootPath == null) return;

        // Only files whose relative path starts with "MPLog" and ends in ".log" are read. They are
        // limited to the three newest by last write time, which bounds the work on large bundles.
        var mpLogFiles = result.Files
            .Where(f => f.RelativePath.StartsWith("MPLog", StringComparison.OrdinalIgnoreCase)
                     && f.RelativePath.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.Combine(result.ExtractedRootPath, f.RelativePath))
            .Where(File.Exists)
            .OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc)
            .Take(3)
            .ToList();

        var procFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var totalFailures = 0;
        var asrBlocks = new List<string>();
        var updateFailures = new List<string>();

        foreach (var logFile in mpLogFiles)
        {
            // This sits outside the per-file try, so cancellation propagates to the caller instead
            // of being swallowed with read errors.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The reader detects a byte order mark and otherwise assumes UTF-8. The 64 KB
                // buffer is there because these logs are streamed line by line.
                using var reader = new StreamReader(logFile, Encoding.UTF8, true, 65536);

                while (reader.ReadLine() is { } line)
                {
                    if (line.Length == 0) continue;
                    if (line.Contains('\0')) line = line.Replace("\0", "");

                    // A line counts toward the total even if no process name can be extracted from
                    // it. Because of the else-if chain, such a line is not also tested as an ASR
                    // block or an update failure.
                    if (line.Contains("Unsuccessful scan status", StringComparison.OrdinalIgnoreCase))
                    {
                        totalFailures++;
                        var procMatch = Regex.Match(line, @"Process:\s*(.+?)(?:,|$)");
                        if (procMatch.Success)
                        {
                            var procName = procMatch.Groups[1].Value.Trim();
                            // Reduces a full path to its file name: "Process: C:\Windows\foo.exe,
                            // ..." becomes "foo.exe". A name ending in a backslash is kept whole.
                            var lastSep = procName.LastIndexOf('\\');
                            if (lastSep >= 0 && lastSep < procName.Length - 1)
                                procName = procName[(lastSep + 1)..];

                            // The counting is case-insensitive, so "FOO.EXE" and "foo.exe" share
                            // one counter.
                            procFailures[procName] = procFailures.GetValueOrDefault(procName) + 1;
                        }
                    }
                    else if (line.Contains("ASR Notification", StringComparison.OrdinalIgnoreCase) &&
                             line.Contains("BLOCK", StringComparison.OrdinalIgnoreCase))
                    {
                        asrBlocks.Add(line.Trim());
                    }
                    else if (line.Contains("SignatureUpdate", StringComparison.OrdinalIgnoreCase) ||
                             line.Contains("Platform update", StringComparison.OrdinalIgnoreCase))
                    {
                        // An update line is kept only if it also mentions "fail" or "error". At
                        // most 20 are collected across all files, and later ones are dropped.
                        if (line.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
                            line.Contains("error", StringComparison.OrdinalIgnoreCase))
                        {
                            if (updateFailures.Count < 20)
                                updateFailures.Add(line.Trim());
                        }
                    }
                }
            }
            catch { /* non-critical */ }
        }

        result.RtpUnsuccessfulScanCount = totalFailures;
        // Keeps the ten processes with the most failures, formatted like "foo.exe (12x)". Ties
        // come out in no guaranteed order.
        result.RtpUnsuccessfulTopProcesses.AddRange(
            procFailures.OrderByDescending(kv => kv.Value).Take(10)
                .Select(kv => $"{kv.Key} ({kv.Value}x)"));
        // Up to 50 ASR lines are stored as samples, while MpLogAsrBlockCount gets the full count.
        result.MpLogAsrBlocks.AddRange(asrBlocks.Take(50));
        result.MpLogAsrBlockCount = asrBlocks.Count;
        result.MpLogUpdateFailures.AddRange(updateFailures);
    }

    // ─── Helper: find file by name ──────────────────────────────────

    private string? FindFile(MpSupportAnalysisResult result, string fileName)
    {
        if (result.ExtractedRootPath == null) return null;

        // Matches on file name alone, so the first entry with that name in any subfolder wins,
        // regardless of case.
        var entry = result.Files.FirstOrDefault(f =>
            string.Equals(Path.GetFileName(f.RelativePath), fileName, StringComparison.OrdinalIgnoreCase));
        if (entry != null)
        {
            var fullPath = Path.Combine(result.ExtractedRootPath, entry.RelativePath);
            if (File.Exists(fullPath))
                return fullPath;
        }

        // If no listed entry exists on disk, the method tries the file directly under the
        // extraction root before giving up with null.
        var direct = Path.Combine(result.ExtractedRootPath, fileName);
        return File.Exists(direct) ? direct : null;
    }
}
