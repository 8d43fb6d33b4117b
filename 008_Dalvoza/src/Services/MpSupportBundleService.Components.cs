/*
 * Extended-analysis steps run over a Defender support bundle result that is already parsed. Each
 * private method reads collections held on the shared MpSupportAnalysisResult (Files,
 * RegistrySample, LogErrors, AllEvents, SenseErrors) and appends derived items: decoded flags,
 * component versions, exclusions, connectivity rows, health events and grouped errors. Call order
 * matters because some steps read what others write. ClassifyLogErrors sets Category and
 * Timestamp, which BuildHealthTimeline and GroupLogErrors read, and ParseSenseLogs fills
 * SenseErrors and SenseOnboardingState, which DeriveConnectivityStatus reads. Steps that read
 * files need ExtractedRootPath and swallow exceptions, keeping whatever they had added before the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dalvoza.Services;

/// <summary>
/// Ingests a Microsoft Defender Support Bundle (MpSupportBundle.zip from
/// MpCmdRun -GetFiles) and extracts operational intelligence.
/// </summary>
public sealed partial class MpSupportBundleService
{
    #region Extended Intelligence

    /// <summary>Decode CiConfigFlags bitmask into human-readable flag names.</summary>
    private void DecodeCiConfigFlags(MpSupportAnalysisResult result)
    {
        // A null or blank value leaves CiConfigFlagsDecoded untouched, and so does text that
        // parses as neither decimal nor hex.
        if (string.IsNullOrWhiteSpace(result.CiConfigFlags)) return;

        // CiConfigFlags may be stored as a decimal or a hex number; digits alone read as decimal
        if (!int.TryParse(result.CiConfigFlags, out var flags)
            && !int.TryParse(result.CiConfigFlags, System.Globalization.NumberStyles.HexNumber, null, out flags)) return;

        var decoded = new List<string>();
        // The local function captures flags and decoded and tests each bit on its own. For
        // example, "10" parses as decimal 10 = 0x2 | 0x8 and yields User Mode CI and Policy
        // Disabled. Bits above 0x80 produce no name.
        void Map(int bit, string text) { if ((flags & bit) != 0) decoded.Add(text); }
        Map(0x00000001, "Audit Mode");
        Map(0x00000002, "User Mode CI");
        Map(0x00000004, "Boot Audit");
        Map(0x00000008, "Policy Disabled");
        Map(0x00000010, "Unsigned Driver Block");
        Map(0x00000020, "Test Signing Allowed");
        Map(0x00000040, "Flighting Policy");
        Map(0x00000080, "Secure Boot Variation");
        result.CiConfigFlagsDecoded.AddRange(decoded);
    }

    /// <summary>Detect WDAC policy artifacts (*.cip, SiPolicy.p7b) referenced in bundle.</summary>
    private void DetectWdacArtifacts(MpSupportAnalysisResult result)
    {
        // Only the bundle's file listing is checked and no file is opened. A .cip file anywhere in
        // the tree matches, but SiPolicy.p7b matches only when its relative path is exactly that
        // name.
        var patterns = result.Files;
        if (patterns.Any(f => f.RelativePath.EndsWith(".cip", StringComparison.OrdinalIgnoreCase)
            || f.RelativePath.Equals("SiPolicy.p7b", StringComparison.OrdinalIgnoreCase)))
        {
            result.WdacArtifactsFound = true;
        }
    }

    /// <summary>Parse FileVersions.txt from the bundle to extract component versions.</summary>
    private void ParseComponentVersions(MpSupportAnalysisResult result)
    {
        // Both an extraction root and a listed FileVersions.txt are required; if either is missing
        // the step ends with no versions added.
        if (result.ExtractedRootPath == null) return;

        // The first match wins, so only one version file is read even when several folders hold
        // one.
        var versionFile = result.Files.FirstOrDefault(f =>
            f.RelativePath.EndsWith("FileVersions.txt", StringComparison.OrdinalIgnoreCase));

        // Rules run in order on the lower-cased name and the first hit decides. For example,
        // wdnisdrv.sys contains "nis" and is classed as Network Inspection before the Driver rule
        // is reached.
        string ClassifyComponent(string name)
        {
            var lower = name.ToLowerInvariant();
            if (lower.Contains("mssense") || lower.Contains("sense")) return "EDR / Sense";
            if (lower.Contains("msmpeng") || lower.Contains("mpcmdrun") || lower.Contains("mpengine")
                || lower.Contains("mprtp") || lower.Contains("mpam") || lower.Contains("mpasbase")
                || lower.Contains("mpsvc")) return "Antivirus Engine";
            if (lower.Contains("nis") || lower.Contains("nidri")) return "Network Inspection";
            if (lower.Contains("mpuxagent") || lower.Contains("mpsigstub") || lower.Contains("mpupdate")) return "Update";
            if (lower.Contains("wdfilter") || lower.Contains("wdboot") || lower.Contains("wdnisdrv")) return "Driver";
            if (lower.Contains("devicecontrol") || lower.Contains("mpdc")) return "Device Control";
            if (lower.Contains("configsecuritypolicy") || lower.Contains("mpclient")) return "Platform";
            return "Other";
        }

        if (versionFile == null) return;

        // The path is rebuilt from the extraction root, and a listed file that is missing on disk
        // ends the step quietly.
        var fullPath = Path.Combine(result.ExtractedRootPath, versionFile.RelativePath);
        if (!File.Exists(fullPath)) return;

        // FileVersions.txt typically looks like:
        // mpengine.dll                    1.1.23020.3     28/02/2023 10:57 PM    <path>
        // WdFilter.sys                    1.0.0.0         ...
        try
        {
            // The name is letters, digits, underscore, hyphen or dots ending in a 2–5 character
            // extension, and the version starts with digit, dot, digit. With no colon, at least
            // two whitespace characters must separate them. For example, "mpengine.dll
            // 1.1.23020.3" gives mpengine.dll and 1.1.23020.3.
            var rx = new Regex(@"^\s*(?<name>[A-Za-z0-9_\-\.]+\.\w{2,5})\s+:?\s+(?<ver>[0-9]+\.[0-9][0-9\.\-]*)",
                RegexOptions.Multiline);

            // ReadLines streams the file. An exception, even one raised partway through, stops
            // parsing but keeps the versions already added.
            foreach (var line in File.ReadLines(fullPath))
            {
                var m = rx.Match(line);
                if (!m.Success) continue;

                var name = m.Groups["name"].Value;
                var ver = m.Groups["ver"].Value.Trim().TrimEnd('-', '.');

                if (ver.Length < 3) continue; // sanity check

                var category = ClassifyComponent(name);

                result.ComponentVersions.Add(new MpSupportComponentVersion
                {
                    FileName = name,
                    Version = ver,
                    Category = category
                });
            }
        }
        catch { }
    }

    /// <summary>Parse exclusion-related registry values from environment/registry data.</summary>
    private void ParseExclusions(MpSupportAnalysisResult result)
    {
        // Exclusions are in registry under:
        // HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths
        // HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\Extensions
        // HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\Processes
        // HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\TemporaryPaths
        // HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\IpAddresses
        // Also under Policies\ Exclusions

        foreach (var reg in result.RegistrySample)
        {
            // Only the sampled registry values are examined. KeyPath substrings pick the type, and
            // the value's Name, not its data, is recorded as the excluded item.
            string? exclType = null;

            if (reg.KeyPath.Contains("Exclusions\\Paths", StringComparison.OrdinalIgnoreCase))
                exclType = "Path";
            else if (reg.KeyPath.Contains("Exclusions\\Extensions", StringComparison.OrdinalIgnoreCase))
                exclType = "Extension";
            else if (reg.KeyPath.Contains("Exclusions\\Processes", StringComparison.OrdinalIgnoreCase))
                exclType = "Process";
            else if (reg.KeyPath.Contains("Exclusions\\TemporaryPaths", StringComparison.OrdinalIgnoreCase))
                exclType = "Temp Path";
            else if (reg.KeyPath.Contains("Exclusions\\IpAddresses", StringComparison.OrdinalIgnoreCase))
                exclType = "IP Address";

            // Keys outside the five exclusion subkeys add nothing.
            if (exclType == null) continue;

            // A \Policies\ segment is tested first and gives GPO, then \PolicyManager\ gives MDM,
            // and anything else is Local.
            var source = reg.KeyPath.Contains("\\Policies\\", StringComparison.OrdinalIgnoreCase) ? "GPO"
                : reg.KeyPath.Contains("\\PolicyManager\\", StringComparison.OrdinalIgnoreCase) ? "MDM"
                : "Local";

            result.Exclusions.Add(new MpSupportExclusion
            {
                Type = exclType,
                Value = reg.Name,
                Source = source,
                RiskLevel = ClassifyExclusionRisk(exclType, reg.Name)
            });
        }
    }

    /// <summary>
    /// The value is lower-cased, uses forward slashes and loses any trailing slash before matching,
    /// so "C:\Users\" becomes "c:/users". Temp Path and IP Address types fall through to Low.
    /// </summary>
    private static string ClassifyExclusionRisk(string type, string value)
    {
        var v = value.Replace("\\", "/").TrimEnd('/').ToLowerInvariant();

        if (type == "Process")
        {
            return "Medium"; // Process exclusions reduce protection but are often needed
        }

        if (type == "Path")
        {
            // A bare drive such as "C:\" normalizes to "c:" (three characters or fewer) and is
            // rated High as a whole-drive exclusion.
            if (v.Length <= 3) return "High";
            var highRiskPaths = new[] { "/users", "/temp", "/tmp", "/windows/temp", "/appdata", "/programdata", "/downloads" };
            // A risky segment matches at the end of the path or when followed by a slash. So
            // "c:/users/bob" is High, while "d:/tmpdata" matches neither form and stays Medium.
            foreach (var r in highRiskPaths)
                if (v.EndsWith(r) || v.Contains(r + "/")) return "High";
            return "Medium";
        }

        if (type == "Extension")
        {
            var risky = new[] { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".scr" };
            // The value is matched by suffix against dotted extensions, so ".ps1" is High and
            // ".log" is Low.
            if (risky.Any(e => v.EndsWith(e, StringComparison.OrdinalIgnoreCase))) return "High";
            return "Low";
        }

        return "Low";
    }

    /// <summary>Parse MsSense logs for onboarding state, OrgId, and connectivity errors.</summary>
    private void ParseSenseLogs(MpSupportAnalysisResult result, CancellationToken ct)
    {
        // Without an extraction root no log can be opened, so SenseOrgId and the onboarding state
        // stay as they were.
        if (result.ExtractedRootPath == null) return;

        // Files are picked by path substring, so every file under a folder whose name contains
        // MsSense is included. Listed files that are absent on disk are dropped.
        var senseFiles = result.Files.Where(f =>
            f.RelativePath.IndexOf("MsSense", StringComparison.OrdinalIgnoreCase) >= 0
            || f.RelativePath.IndexOf("SenseIR", StringComparison.OrdinalIgnoreCase) >= 0
            || f.RelativePath.IndexOf("SenseCM", StringComparison.OrdinalIgnoreCase) >= 0
            || f.RelativePath.IndexOf("SenseSampleUpload", StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(f => Path.Combine(result.ExtractedRootPath, f.RelativePath))
            .Where(File.Exists)
            .ToList();

        // With no Sense files the method returns before it sets SenseOnboardingState or adds any
        // issue.
        if (senseFiles.Count == 0) return;

        // OrgId must be followed by '=', ':' or whitespace and then exactly 36 hex-or-hyphen
        // characters, the length of a hyphenated GUID.
        var orgIdRx = new Regex(@"OrgId[=:\s]+(?<id>[0-9a-fA-F\-]{36})", RegexOptions.IgnoreCase);
        var onboardRx = new Regex(@"(onboarded|successfully\s+registered|sense\s+service\s+started)", RegexOptions.IgnoreCase);
        // Keywords match anywhere in the line regardless of case, so informational text containing
        // "cannot" or "failed" is also collected.
        var errRx = new Regex(@"(error|fail(ed|ure)?|cannot|unable|timeout|refused|unauthorized)", RegexOptions.IgnoreCase);
        var notOnboardedRx = new Regex(@"(not\s+onboarded|onboarding\s+state.*not|no\s+valid.*onboarding)", RegexOptions.IgnoreCase);

        bool isOnboarded = false;
        bool isNotOnboarded = false;

        foreach (var file in senseFiles)
        {
            // Cancellation is checked only between files, so a long file is read up to its line
            // cap before the token is seen again.
            ct.ThrowIfCancellationRequested();
            // A read failure on one file is swallowed and the next file is still scanned. Flags
            // and errors found before the failure are kept.
            try
            {
                int lineCount = 0;
                foreach (var line in File.ReadLines(file))
                {
                    // The counter restarts for each file, and lines after the 50,000th are not
                    // examined.
                    if (++lineCount > 50000) break; // cap per file

                    // OrgId extraction
                    if (result.SenseOrgId == null)
                    {
                        // The first OrgId found across all files is kept, and later lines are not
                        // matched once it is set.
                        var m = orgIdRx.Match(line);
                        if (m.Success) result.SenseOrgId = m.Groups["id"].Value;
                    }

                    if (onboardRx.IsMatch(line)) isOnboarded = true;
                    if (notOnboardedRx.IsMatch(line)) isNotOnboarded = true;

                    // At most 50 error lines are stored across all files, each prefixed with its
                    // file name.
                    if (errRx.IsMatch(line) && result.SenseErrors.Count < 50)
                        result.SenseErrors.Add($"[{Path.GetFileName(file)}] {line.Trim()}");
                }
            }
            catch { }
        }

        // "Not Onboarded" wins over "Onboarded" if both patterns showed up in any file. The
        // onboarding pattern needs "onboarded", so text such as "onboarding failed" does not
        // set the positive flag.
        result.SenseOnboardingState = isNotOnboarded ? "Not Onboarded"
            : isOnboarded ? "Onboarded"
            : senseFiles.Count > 0 ? "Unknown (logs present)"
            : "No Sense Logs";

        // Add issues
        if (isNotOnboarded)
        {
            AddIssue(result, MpSupportIssueSeverity.Error,
                "EDR Not Onboarded",
                "MsSense logs indicate the device is not onboarded to MDE. EDR capabilities are inactive.",
                action: "Run the onboarding script from the MDE portal > Settings > Endpoints > Onboarding. " +
                        "Verify connectivity to *.securitycenter.windows.com.",
                component: "EDR / Sense");
        }

        // Because SenseErrors is capped at 50, the count shown in this message never exceeds 50,
        // however many lines matched.
        if (result.SenseErrors.Count > 10)
        {
            AddIssue(result, MpSupportIssueSeverity.Warning,
                "EDR Service Errors",
                $"{result.SenseErrors.Count} errors in MsSense logs. The EDR sensor may be experiencing connectivity or permission issues.",
                action: "Review Sense logs for patterns. Common causes: proxy blocking, certificate issues, clock skew.",
                component: "EDR / Sense");
        }

        if (senseFiles.Count == 0)
        {
            AddIssue(result, MpSupportIssueSeverity.Info,
                "No EDR Logs in Bundle",
                "No MsSense log files found in the support bundle. EDR may not be installed or logs weren't collected.",
                action: "Verify MDE onboarding. Re-generate the bundle with 'MpCmdRun -GetFiles'.",
                component: "EDR / Sense");
        }
    }

    /// <summary>Derive connectivity endpoint status from log patterns.</summary>
    private void DeriveConnectivityStatus(MpSupportAnalysisResult result)
    {
        // Aggregate all log text for connectivity pattern checks
        var allText = result.LogErrors.Select(e => e.Raw ?? "").ToList();

        // Failure outranks success. If any error text contains a fail pattern the row is Error,
        // else any success pattern gives OK, else Unknown. Only LogErrors text is searched, so a
        // line mentioning "cloud" matches both MAPS lists and makes that row Error.
        void CheckEndpoint(string endpoint, string service, string[] successPatterns, string[] failPatterns)
        {
            bool found = allText.Any(t => successPatterns.Any(p => t.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0));
            bool failed = allText.Any(t => failPatterns.Any(p => t.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0));
            var status = failed ? "Error" : found ? "OK" : "Unknown";
            var detail = failed ? "Errors detected in logs" : found ? "Communication successful" : "No log entries found for this endpoint";
            result.ConnectivityResults.Add(new MpSupportConnectivityResult
            {
                Endpoint = endpoint, Service = service, Status = status, Detail = detail
            });
        }

        // MAPS / Cloud
        CheckEndpoint("*.wdcp.microsoft.com", "MAPS / Cloud Protection",
            new[] { "cloud", "MAPS", "SpyNet", "sample submitted" },
            new[] { "MAPS", "cloud", "SpyNet" });

        // Update / Signatures
        var updateUrl = allText.Any(t => t.IndexOf("windowsupdate", StringComparison.OrdinalIgnoreCase) >= 0 &&
            (t.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0));
        // This row can only be Error or Unknown: a line needs "windowsupdate" together with
        // "error" or "fail".
        result.ConnectivityResults.Add(new MpSupportConnectivityResult
        {
            Endpoint = "*.update.microsoft.com", Service = "Windows Update / Signatures",
            Status = updateUrl ? "Error" : "Unknown",
            Detail = updateUrl ? "Update-related errors found in logs" : "No update errors detected"
        });

        // EDR portal
        var edrConnectivity = result.SenseErrors.Count > 0;
        // An Onboarded state from ParseSenseLogs takes precedence, so an onboarded device reads OK
        // even when Sense errors exist. Otherwise any stored Sense error makes the row Error.
        result.ConnectivityResults.Add(new MpSupportConnectivityResult
        {
            Endpoint = "*.securitycenter.windows.com", Service = "MDE / EDR Portal",
            Status = result.SenseOnboardingState == "Onboarded" ? "OK" : (edrConnectivity ? "Error" : "Unknown"),
            Detail = result.SenseOnboardingState == "Onboarded" ? "EDR onboarded successfully"
                   : edrConnectivity ? $"{result.SenseErrors.Count} errors in Sense logs" : "No Sense data available"
        });

        // NRI / SmartScreen
        var nriErrors = allText.Any(t => t.IndexOf("NRI", StringComparison.OrdinalIgnoreCase) >= 0 &&
            t.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0);
        // "NRI" is matched as a case-insensitive substring, and like the update row this can only
        // be Error or Unknown.
        result.ConnectivityResults.Add(new MpSupportConnectivityResult
        {
            Endpoint = "*.smartscreen.microsoft.com", Service = "SmartScreen / NRI",
            Status = nriErrors ? "Error" : "Unknown",
            Detail = nriErrors ? "Network inspection errors in logs" : "No NRI errors detected"
        });
    }

    /// <summary>Classify log errors by category and extract timestamps and error codes.</summary>
    private void ClassifyLogErrors(MpSupportAnalysisResult result)
    {
        // Text keywords run in a fixed order and the first hit wins, so "update connection
        // timeout" is Update / Signatures, not Connectivity. The source file name is consulted
        // only when no text keyword matches.
        string ClassifyErrorCategory(string raw, string source)
        {
            var lc = raw.ToLowerInvariant();
            var lf = source.ToLowerInvariant();

            if (lc.Contains("update") || lc.Contains("signature") || lc.Contains("definition")
                || lc.Contains("vdm") || lc.Contains("wuaueng")) return "Update / Signatures";
            if (lc.Contains("connect") || lc.Contains("network") || lc.Contains("proxy")
                || lc.Contains("timeout") || lc.Contains("dns") || lc.Contains("ssl")
                || lc.Contains("certificate") || lc.Contains("http")) return "Connectivity";
            if (lc.Contains("scan") || lc.Contains("enumerate")) return "Scanning";
            if (lc.Contains("service") || lc.Contains("start") || lc.Contains("stop")
                || lc.Contains("crash") || lc.Contains("unexpected") || lc.Contains("terminate")) return "Service Health";
            if (lc.Contains("driver") || lc.Contains("wdfilter") || lc.Contains("wdboot")
                || lc.Contains("elam") || lc.Contains("minifilter")) return "Driver";
            if (lc.Contains("exclusion") || lc.Contains("exempt")) return "Exclusions";
            if (lc.Contains("tamper") || lc.Contains("protection")) return "Tamper Protection";
            if (lc.Contains("quarantine") || lc.Contains("remediat") || lc.Contains("clean")) return "Remediation";
            if (lc.Contains("policy") || lc.Contains("config") || lc.Contains("gpo") || lc.Contains("mdm") || lc.Contains("intune")) return "Policy / Config";
            if (lc.Contains("performance") || lc.Contains("cpu") || lc.Contains("memory") || lc.Contains("resource")
                || lc.Contains("throttl")) return "Performance";
            if (lc.Contains("sense") || lc.Contains("edr") || lc.Contains("onboard")) return "EDR / Sense";
            if (lf.Contains("mpcmdrun")) return "MpCmdRun";
            if (lf.Contains("mpsigstub")) return "Signature Stub";
            return "General";
        }

        // Each entry is updated in place. A null Raw is treated as empty, which assigns no
        // Timestamp or ErrorCode and leaves the category to the source-file rules or General.
        foreach (var err in result.LogErrors)
        {
            var raw = err.Raw ?? "";

            // Timestamp extraction
            var tsM = Regex.Match(raw, @"(\d{4}[-/]\d{2}[-/]\d{2}[T ]\d{2}:\d{2}:\d{2})");
            // Only the first yyyy-MM-dd HH:mm:ss style match is used, with '/' or 'T' separators
            // allowed. DateTime.TryParse uses the current culture and gives an unspecified Kind,
            // not UTC.
            if (tsM.Success && DateTime.TryParse(tsM.Groups[1].Value, out var ts))
                err.Timestamp = ts;

            // Error code extraction
            var codeM = Regex.Match(raw, @"(0x[0-9A-Fa-f]{8}|\bhr\s*=\s*0x[0-9A-Fa-f]+)", RegexOptions.IgnoreCase);
            // The leftmost match is kept with its prefix: either 0x plus exactly eight hex digits,
            // or an "hr = 0x..." form of any length. So "hr=0x80" is stored as "hr=0x80".
            if (codeM.Success)
                err.ErrorCode = codeM.Value;

            // Category classification
            err.Category = ClassifyErrorCategory(raw, err.SourceFile);
        }
    }

    /// <summary>Build a health timeline from Defender events, update log errors and scan timestamps.</summary>
    private void BuildHealthTimeline(MpSupportAnalysisResult result)
    {
        // From Defender event log entries
        foreach (var evt in result.AllEvents)
        {
            // Only providers whose name contains "Windows Defender" are considered, and in the
            // else-if chain the first matching rule sets both type and severity.
            string? type = null;
            string severity = "Info";
            var msg = evt.Message ?? "";

            if (evt.Provider.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase))
            {
                // Either the event ID or the message text can select a rule. Order matters: an
                // event 2000 whose message mentions a crash still counts as UpdateSuccess because
                // that rule is checked first.
                if (evt.EventId == 2000 || Regex.IsMatch(msg, "signature.*updated", RegexOptions.IgnoreCase)
                    || msg.IndexOf("definition update", StringComparison.OrdinalIgnoreCase) >= 0)
                    type = "UpdateSuccess";
                else if (evt.EventId == 2001 || (msg.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 && msg.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0))
                { type = "UpdateFail"; severity = "Warning"; }
                else if (evt.EventId == 5001 || Regex.IsMatch(msg, "real-time protection.*enabled", RegexOptions.IgnoreCase))
                    type = "ServiceStart";
                else if (evt.EventId == 5010 || evt.EventId == 5012)
                    type = "ConfigChange";
                else if (evt.EventId == 5004 || (msg.IndexOf("real-time protection", StringComparison.OrdinalIgnoreCase) >= 0 && msg.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0))
                { type = "ServiceStop"; severity = "Warning"; }
                else if (evt.EventId == 3002)
                { type = "RTPError"; severity = "Error"; }
                else if (msg.IndexOf("crash", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("unexpected termination", StringComparison.OrdinalIgnoreCase) >= 0)
                { type = "Crash"; severity = "Critical"; }
                else if (evt.EventId == 1001 || evt.EventId == 1002)
                    type = "ScanComplete";
            }

            // Events that match no rule are left out of the timeline.
            if (type != null)
            {
                result.HealthTimeline.Add(new MpSupportHealthEvent
                {
                    Timestamp = evt.TimeCreatedUtc,
                    EventType = type,
                    Detail = msg,
                    Source = evt.Provider,
                    Severity = severity,
                });
            }
        }

        // From update-related log errors
        foreach (var err in result.LogErrors.Where(e => e.Category == "Update / Signatures"))
        {
            // Every Update / Signatures log error is added. Level Error maps to UpdateFail with
            // severity Error, and any other level maps to UpdateInfo with severity Info. Its
            // Timestamp is null when ClassifyLogErrors found none.
            result.HealthTimeline.Add(new MpSupportHealthEvent
            {
                Timestamp = err.Timestamp,
                EventType = err.Level == "Error" ? "UpdateFail" : "UpdateInfo",
                Detail = err.Raw,
                Source = err.SourceFile,
                Severity = err.Level == "Error" ? "Error" : "Info",
            });
        }

        // From bundle metadata scan timestamps
        if (result.LastQuickScanUtc != null)
        {
            // Scan times come from result fields filled elsewhere, and these entries leave
            // Severity unset.
            result.HealthTimeline.Add(new MpSupportHealthEvent
            {
                Timestamp = result.LastQuickScanUtc,
                EventType = "ScanComplete",
                Detail = "Last Quick Scan completed",
                Source = "Registry/Logs"
            });
        }
        if (result.LastFullScanUtc != null)
        {
            result.HealthTimeline.Add(new MpSupportHealthEvent
            {
                Timestamp = result.LastFullScanUtc,
                EventType = "ScanComplete",
                Detail = "Last Full Scan completed",
                Source = "Registry/Logs"
            });
        }

        // The arguments are swapped so entries sort newest first. Nullable.Compare orders null
        // below any value, so undated entries end up last.
        result.HealthTimeline.Sort((a, b) => Nullable.Compare(b.Timestamp, a.Timestamp));
        // After sorting, only the first 500 entries are kept, so undated and oldest entries are
        // the ones dropped.
        if (result.HealthTimeline.Count > 500) result.HealthTimeline.RemoveRange(500, result.HealthTimeline.Count - 500);
    }

    /// <summary>Group log errors by normalized pattern for actionable diagnostics.</summary>
    private void GroupLogErrors(MpSupportAnalysisResult result)
    {
        // Normalize: strip timestamps, hex codes, GUIDs, long numbers
        var rxNormalize = new Regex(@"(\d{4}[-/]\d{2}[-/]\d{2}[T ]\d{2}:\d{2}:\d{2}[^\s]*|0x[0-9A-Fa-f]+|\b[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\b|\d{5,})", RegexOptions.IgnoreCase);

        // The result is sorted by rank, then by size, and at most 200 groups are kept.
        var groups = result.LogErrors
            .GroupBy(e => {
                // Timestamps (with any non-space suffix), 0x codes, GUIDs and runs of five or more
                // digits become ###, then drive-letter paths up to the next space become PATH. So
                // "Failed 0x80070005 at C:\x\y.dll" and "Failed 0x80004005 at C:\z.dll" share the
                // key "Failed ### at PATH".
                var normalized = rxNormalize.Replace(e.Raw ?? "", "###");
                // Also normalize full file paths
                normalized = Regex.Replace(normalized, @"[A-Z]:\\[^\s]+", "PATH", RegexOptions.IgnoreCase);
                // Keys are cut to 150 characters, so messages that differ only after that point
                // fall into one group.
                return normalized.Length > 150 ? normalized.Substring(0, 150) : normalized;
            })
            .Select(g => {
                // The first entry of each group, in LogErrors order, supplies the pattern,
                // category, level and source for the whole group.
                var first = g.First();
                var timestamps = g.Where(e => e.Timestamp != null).Select(e => e.Timestamp!.Value).ToList();
                // Error scores 3, or 5 above 10 entries; Warning scores 2, or 4 above 20; any
                // other level scores 1. The three critical categories add one, so 12 Connectivity
                // errors rank 5 + 1 = 6.
                int severityRank = first.Level switch {
                    "Error" => g.Count() > 10 ? 5 : 3,
                    "Warning" => g.Count() > 20 ? 4 : 2,
                    _ => 1
                };
                // Boost impact score for critical categories
                if (first.Category is "Service Health" or "Connectivity" or "Update / Signatures")
                    severityRank++;
                // FirstSeen and LastSeen span only the entries that have a timestamp, and both are
                // null when none do.
                return new MpSupportLogErrorGroup
                {
                    Pattern = first.Raw?.Length > 120 ? first.Raw.Substring(0, 120) + "..." : first.Raw ?? "",
                    Category = first.Category,
                    Level = first.Level ?? "Unknown",
                    Count = g.Count(),
                    FirstSeen = timestamps.Count > 0 ? timestamps.Min() : null,
                    LastSeen = timestamps.Count > 0 ? timestamps.Max() : null,
                    SampleRaw = first.Raw ?? "",
                    SourceFile = first.SourceFile,
                    SeverityRank = severityRank,
                    Impact = DescribeErrorImpact(first.Category, g.Count()),
                };
            })
            .OrderByDescending(g => g.SeverityRank)
            .ThenByDescending(g => g.Count)
            .Take(200)
            .ToList();

        // Groups are appended, so any groups already in the list are kept alongside these.
        result.LogErrorGroups.AddRange(groups);
    }

    #endregion
}
