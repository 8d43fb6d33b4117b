/*
 * Turns a Defender client-analyzer ZIP into one MpSupportAnalysisResult. AnalyzeAsync extracts the
 * archive into a temp folder and lists every extracted file. It then runs a fixed sequence of
 * parsers on a background thread; each finds its input by exact file name anywhere under the
 * extraction root and appends issues, registry-style rows, connectivity rows, events or versions
 * to the shared result. Most parsers swallow their own exceptions, so an absent or malformed file
 * just contributes nothing, and version, age and timestamp fields are filled with ??= or null
 * checks so the earliest parser in the sequence supplies the value. Component versions, summary
 * values, event insights and derived issues come last because they read what the earlier parsers
 * stored, and cancellation or escaping exceptions become issues, so the caller always receives a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Dalvoza.Services;

/// <summary>
/// Parses Microsoft MDEClientAnalyzer.zip output.
/// ZIP contains HTML report + XML + JSON + EventLogs + SystemInfoLogs + MDEConfigMgrLogs etc.
/// </summary>
public sealed class MdeAnalyzerService
{
    /// <summary>
    /// Always returns a result rather than throwing for a missing ZIP, a corrupt archive or a
    /// parser failure; problems surface as entries in result.Issues. The token is checked before
    /// the extraction and parsing tasks start, at the top of the parsing task, and inside the XML
    /// finding loop and the per-file event log loop, so a cancellation arriving between those
    /// points lets the current parser finish before the Info issue is recorded.
    /// </summary>
    public async Task<MpSupportAnalysisResult> AnalyzeAsync(string zipPath, CancellationToken ct)
    {
        // The Cab-named properties hold the ZIP's path here, and further down its size and
        // last-write time; AcquireAction is a fixed label for this kind of input.
        var result = new MpSupportAnalysisResult
        {
            SourceCabPath = zipPath,
            AcquireAction = "MDEClientAnalyzer ZIP"
        };

        // A missing ZIP yields a result with one Error issue and nothing else: no extraction
        // folder is created, and ExtractedRootPath, Files and all parser output stay at their
        // defaults.
        if (!File.Exists(zipPath))
        {
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                Title = "ZIP file not found", Detail = zipPath, RecommendedAction = "Verify file path." });
            return result;
        }

        // The ZIP's last-write time is used twice: it is stored on the result and built into the
        // extraction folder name below, so a ZIP replaced by a newer copy gets a fresh folder.
        var zipInfo = new FileInfo(zipPath);
        result.CabLastWriteUtc = zipInfo.LastWriteTimeUtc;
        result.CabSizeBytes = zipInfo.Length;

        // The extraction folder is keyed by the ZIP's file name plus its last-write time to the
        // second, so reopening the same unchanged ZIP lands in the same folder. For example,
        // "Client.zip" last written at 14:05:09 UTC on a given day gives "Client_yyyyMMdd_140509"
        // under %TEMP%\Dalvoza\AnalyzerZip.
        string extractRoot = Path.Combine(Path.GetTempPath(), "Dalvoza", "AnalyzerZip",
            Path.GetFileNameWithoutExtension(zipPath) + "_" + zipInfo.LastWriteTimeUtc.ToString("yyyyMMdd_HHmmss"));
        // CreateDirectory does nothing when the folder already exists, which is the normal case
        // when the same unchanged ZIP is analyzed a second time.
        Directory.CreateDirectory(extractRoot);
        result.ExtractedRootPath = extractRoot;

        try
        {
            // Extraction happens only when the folder is empty. Any existing entry counts as a
            // previous extraction, so the folder's current contents are used as they stand and the
            // archive is not reopened.
            if (!Directory.EnumerateFileSystemEntries(extractRoot).Any())
            {
                // ZipFile.ExtractToDirectory is synchronous, so it is moved off the caller's
                // thread; the token only stops the task from starting, not an extraction already
                // underway. A corrupt archive throws here and is reported by the general catch
                // below, with no parser having run.
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractRoot, overwriteFiles: true), ct);
            }

            // The inventory walks the extraction folder recursively rather than the ZIP's entry
            // list, so it reflects whatever the folder holds. IsLarge marks files over 2 MiB: a
            // 3,000,000-byte log is large, a 2,097,152-byte one is not.
            foreach (var f in Directory.EnumerateFiles(extractRoot, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep their folder names, which ClassifyAnalyzerFile relies on to
                // tell event-log and system-info files apart from other files with the same
                // extension.
                string rel = Path.GetRelativePath(extractRoot, f);
                var fi = new FileInfo(f);
                result.Files.Add(new MpSupportFileEntry
                {
                    RelativePath = rel,
                    SizeBytes = fi.Length,
                    Category = ClassifyAnalyzerFile(rel),
                    IsLarge = fi.Length > 2 * 1024 * 1024
                });
            }

            // This Info issue is added before any parsing, so it is present even when a later
            // parser throws or the run is cancelled; the count comes from the inventory just
            // built.
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                Title = "MDEClientAnalyzer ZIP loaded",
                Detail = $"Extracted {result.Files.Count} files to {extractRoot}",
                RecommendedAction = "Review findings below." });

            // All parsers run one after another on a single thread-pool thread and write into the
            // same result object. The order matters because later steps read fields that earlier
            // ones set, and fields assigned with ??= keep the first value found.
            await Task.Run(() => {
                // Catches a cancellation that arrived after extraction but before this task began
                // its work, so no parser runs and the cancel issue is recorded instead.
                ct.ThrowIfCancellationRequested();

                // XML: findings, connectivity tests and component versions
                ParseAnalyzerXml(result, extractRoot, ct);

                // Registry state (RegOnboardedInfoCurrent.Json - HKCU/HKLM MDE onboarding params)
                ParseOnboardingInfo(result, extractRoot);

                // Onboarding policy present (RegOnboardingInfoPolicy.Json - may be empty object)
                ParseOnboardingPolicy(result, extractRoot);

                // Cloud connectivity results
                ParseConnectivityResults(result, extractRoot);

                // dsregcmd output (AzureAD/Domain join type)
                ParseDsregCmd(result, extractRoot);

                // MDE security management config / policies
                ParseSecurityManagement(result, extractRoot);

                // Event logs (all *.evtx files in the ZIP)
                ParseAnalyzerEventLogs(result, extractRoot, ct);

                // Error highlights from MDEClientAnalyzer.txt, IFEO.txt and AddRemovePrograms.csv
                ParseSystemInfoLogs(result, extractRoot);

                // Certificate validation log
                ParseCertValidation(result, extractRoot);

                // SCHANNEL TLS config
                ParseSchannelConfig(result, extractRoot);

                // Proxy config from MDEClientAnalyzer.txt
                ParseProxyConfig(result, extractRoot);

                // Enforcement report JSON (per-policy)
                ParseEnforcementReports(result, extractRoot);

                // Service status from MDEClientAnalyzer.txt
                ParseServiceStatus(result, extractRoot);

                // Get-MpComputerStatus.txt & MpPreference.txt (dedicated snapshot files)
                ParseMpComputerStatus(result, extractRoot);
                // Within this class, Get-MpPreference output is the only source of
                // result.Exclusions; the same parser also records cloud, sample-submission and ASR
                // settings as registry-style rows.
                ParseMpPreference(result, extractRoot);

                // Hosts file - check for MDE domains blocked
                ParseHostsFile(result, extractRoot);

                // Tasklist / process list
                ParseRunningProcesses(result, extractRoot);

                // Crash dumps (*.dmp) - MDE sensor crash analysis
                ParseCrashDumps(result, extractRoot);

                // Effective config (MPSupportEffectiveConfig.json)
                ParseEffectiveConfig(result, extractRoot);

                // Policy-DefenderAV.txt, Policy-Firewall.txt, Policy-NetworkService.txt, Policy-SystemService.txt
                ParseDefenderAvPolicies(result, extractRoot);

                // service.txt - running services snapshot
                ParseServiceList(result, extractRoot);

                // DeviceGuard / HVCI settings
                ParseDeviceGuardSettings(result, extractRoot);

                // NetworkProtection diagnostics files (npdiag, NetworkProtectionState)
                ParseNetworkProtectionDiag(result, extractRoot);

                // Offboarding info (RegOffboardingInfo.Json)
                ParseOffboardingInfo(result, extractRoot);

                // Component version enrichment from any version listing files
                ParseAnalyzerComponentVersions(result, extractRoot);

                // Normalized computation from raw fields
                ComputeAnalyzerSummaryData(result, extractRoot);

                // Decode event insights for repeated error events
                MpSupportBundleService.DecodeEventInsights(result);

                // Build issues from key signals
                DeriveAnalyzerIssues(result);

            }, ct);
        }
        catch (OperationCanceledException)
        {
            // The result keeps everything the parsers wrote before the cancellation was observed,
            // so a cancelled run returns a partly filled result with this Info issue appended.
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                Title = "Analysis cancelled", Detail = "MDEClientAnalyzer analysis was cancelled.", RecommendedAction = "Retry if needed." });
        }
        catch (Exception ex)
        {
            // Reached by exceptions that no parser caught itself: a corrupt archive during
            // extraction, a directory enumeration that sits outside a parser's try block, or a
            // failure in the final derivation steps. Every parser later in the sequence is
            // skipped, and the exception message becomes the issue detail.
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                Title = "Analyzer parse error", Detail = ex.Message,
                RecommendedAction = "Verify ZIP integrity. The file may be from an unsupported analyzer version." });
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // File classification
    // -------------------------------------------------------------------------
    public static bool IsAnalyzerZip(string zipPath)
    {
        // Any failure to open the file, including a missing path or a file that is not a ZIP,
        // makes the method return false instead of throwing.
        try
        {
            using var za = ZipFile.OpenRead(zipPath);
            // The archive counts as analyzer output when any entry path ends with the HTML or XML
            // report name, or mentions a SystemInfoLogs folder anywhere in its path. Matching
            // ignores case, and a single such entry is enough.
            return za.Entries.Any(e =>
                e.FullName.EndsWith("MDEClientAnalyzer.htm", StringComparison.OrdinalIgnoreCase) ||
                e.FullName.EndsWith("MDEClientAnalyzer.xml", StringComparison.OrdinalIgnoreCase) ||
                e.FullName.Contains("SystemInfoLogs", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Tests run in a fixed order and the first hit wins, so folder names outrank extensions. For
    /// example "SystemInfoLogs\Reg.json" becomes SystemInfo rather than Config,
    /// "EventLogs\notes.txt" becomes EventLogs, and "report.HTML" becomes Report after lowercasing.
    /// </summary>
    private static string ClassifyAnalyzerFile(string rel)
    {
        string r = rel.ToLowerInvariant();
        if (r.Contains("eventlogs") || r.EndsWith(".evtx")) return "EventLogs";
        if (r.Contains("systeminfologs")) return "SystemInfo";
        if (r.Contains("mdeconfigmgrlogs")) return "Config";
        // JSON and XML files outside the three named folders both go into the Config bucket, the
        // same one used for anything under MDEConfigMgrLogs.
        if (r.EndsWith(".json")) return "Config";
        if (r.EndsWith(".xml")) return "Config";
        if (r.EndsWith(".htm") || r.EndsWith(".html")) return "Report";
        if (r.EndsWith(".log") || r.EndsWith(".txt")) return "Logs";
        if (r.EndsWith(".csv")) return "Inventory";
        // Files whose extension is not listed, such as .dmp crash dumps, fall through to Misc.
        return "Misc";
    }

    // -------------------------------------------------------------------------
    // MDEClientAnalyzer.xml - primary structured data source
    // -------------------------------------------------------------------------
    private void ParseAnalyzerXml(MpSupportAnalysisResult result, string root, CancellationToken ct)
    {
        // FindFile returns the first file with this exact name anywhere under the extraction root,
        // or null; with no XML report the findings, tests and versions below are simply not
        // produced.
        string xmlPath = FindFile(root, "MDEClientAnalyzer.xml");
        if (xmlPath == null) return;

        try
        {
            // Findings, tests and versions are all read inside one try, so a document that fails
            // to load becomes a single Warning issue, and an exception part-way keeps the output
            // of the earlier sections and skips the rest.
            var doc = XDocument.Load(xmlPath);

            // Scan for Finding elements
            var findings = doc.Descendants("Finding").ToList();
            // Element names in LINQ to XML are case-sensitive, so the lowercase spelling is tried
            // only when no capitalised Finding element exists; a document using both spellings
            // keeps only the capitalised ones.
            if (findings.Count == 0) findings = doc.Descendants("finding").ToList();
            foreach (var f in findings)
            {
                ct.ThrowIfCancellationRequested();
                // Attributes take precedence over child elements for severity and title, and
                // severity defaults to "Info" when neither is present.
                string severity = f.Attribute("severity")?.Value ?? f.Element("Severity")?.Value ?? "Info";
                string title = f.Attribute("title")?.Value ?? f.Element("Title")?.Value ?? f.Element("Name")?.Value ?? "";
                // When there is no Detail or Description child, the element's whole text is used;
                // XElement.Value joins the text of every descendant, so a finding with only a
                // Title child ends up with its title text as the detail too.
                string detail = f.Element("Detail")?.Value ?? f.Element("Description")?.Value ?? f.Value?.Trim() ?? "";
                string rec = f.Element("Recommendation")?.Value ?? f.Element("Action")?.Value ?? "";

                // Severity words are matched case-insensitively against three groups, and anything
                // else, including an empty string, becomes Info. "Critical" maps to Error, so no
                // analyzer finding reaches the Critical level through this path.
                var sev = severity.ToLowerInvariant() switch
                {
                    "error" or "critical" or "red" => MpSupportIssueSeverity.Error,
                    "warning" or "yellow" or "orange" => MpSupportIssueSeverity.Warning,
                    _ => MpSupportIssueSeverity.Info
                };

                // A finding needs a title or some detail text to be kept; if only the detail
                // exists, the generic title "Analyzer Finding" is used.
                if (!string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(detail))
                {
                    // Detail is capped at 500 characters and the recommendation at 400, each
                    // followed by "..." when cut, so the stored strings are at most 503 and 403
                    // characters long.
                    result.Issues.Add(new MpSupportIssue
                    {
                        Severity = sev,
                        Title = string.IsNullOrWhiteSpace(title) ? "Analyzer Finding" : title,
                        Detail = detail.Length > 500 ? detail[..500] + "..." : detail,
                        RecommendedAction = rec.Length > 400 ? rec[..400] + "..." : rec,
                        Component = "MDEClientAnalyzer"
                    });
                }
            }

            // Tests results (name, URL and result value)
            var tests = doc.Descendants("Test")
                .Concat(doc.Descendants("test"))
                .ToList();
            // Unlike findings, both spellings of the test element are collected together, so a
            // document that mixes Test and test contributes every one of them.
            foreach (var test in tests)
            {
                // Name, result and URL each fall back through attribute and element spellings in a
                // fixed order; a missing value becomes an empty string rather than null. The name
                // result2 avoids a clash with the method's result parameter.
                string name = test.Attribute("name")?.Value ?? test.Element("Name")?.Value ?? "";
                string result2 = test.Attribute("result")?.Value ?? test.Element("Result")?.Value ?? test.Element("Status")?.Value ?? "";
                string url = test.Element("URL")?.Value ?? test.Element("Url")?.Value ?? test.Attribute("url")?.Value ?? "";
                string detail = test.Element("Detail")?.Value ?? "";

                // Only tests with a name or a URL become connectivity rows; a test with neither is
                // ignored even when it carries a result.
                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(url))
                {
                    // The endpoint shown is the URL when there is one, otherwise the test name,
                    // while Service always keeps the name, possibly empty.
                    string ep2 = !string.IsNullOrWhiteSpace(url) ? url : name;
                    // Raw results are folded into four statuses ignoring case: "Passed" becomes
                    // OK, "RED" becomes Error, and an empty or unrecognised value becomes Unknown.
                    // DeriveAnalyzerIssues later counts the Error rows.
                    var status = result2.ToLowerInvariant() switch
                    {
                        "pass" or "passed" or "success" or "ok" or "green" => "OK",
                        "fail" or "failed" or "error" or "red" => "Error",
                        "yellow" or "warning" => "Warning",
                        _ => "Unknown"
                    };
                    // These rows are added before ParseConnectivityResults runs, so when a text
                    // log later names the same exact endpoint string, the XML row is kept and the
                    // text line is skipped. Without a Detail child, the detail reads "Result: "
                    // followed by the raw value.
                    result.ConnectivityResults.Add(new MpSupportConnectivityResult
                    {
                        Endpoint = ep2,
                        Service = name,
                        Status = status,
                        Detail = string.IsNullOrWhiteSpace(detail) ? "Result: " + result2 : detail
                    });
                }
            }

            // Parse key fields from the Versions list
            var versionsEl = doc.Descendants("Version").FirstOrDefault()
                            ?? doc.Descendants("Versions").FirstOrDefault();
            // Only the first Version element, or failing that the first Versions element, is
            // consulted; other version blocks in the document are not read here.
            if (versionsEl != null)
            {
                // Each field is set only while still null, and this parser runs first in the
                // sequence, so these values take precedence over Get-MpComputerStatus and the text
                // scans. A missing child yields null and leaves the field for a later source.
                result.PlatformVersion ??= versionsEl.Element("Platform")?.Value ?? versionsEl.Element("AMProductVersion")?.Value;
                result.EngineVersion   ??= versionsEl.Element("Engine")?.Value   ?? versionsEl.Element("AMEngineVersion")?.Value;
                result.AvSignatureVersion ??= versionsEl.Element("Signatures")?.Value ?? versionsEl.Element("AntispywareSignatureVersion")?.Value;
            }
        }
        catch (Exception ex)
        {
            // Findings and tests added before the failure remain in the result; the warning sends
            // the reader to the HTML report for the rest.
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                Title = "XML parse incomplete", Detail = "MDEClientAnalyzer.xml: " + ex.Message,
                RecommendedAction = "Manual review of the HTML report may be needed.", Component = "MDEClientAnalyzer" });
        }
    }

    // -------------------------------------------------------------------------
    // RegOnboardedInfoCurrent.Json
    // -------------------------------------------------------------------------
    private void ParseOnboardingInfo(MpSupportAnalysisResult result, string root)
    {
        // Without this file no org id, onboarding state or registry rows come from this source.
        string path = FindFile(root, "RegOnboardedInfoCurrent.Json");
        if (path == null) return;
        try
        {
            string json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            // TryGetProperty throws for a root that is not a JSON object, so such a file records
            // nothing; the empty catch below also absorbs unreadable or malformed files.
            var root2 = doc.RootElement;

            // Common keys found in RegOnboardedInfoCurrent.Json
            string? orgId = TryGetString(root2, "OrgId") ?? TryGetString(root2, "orgId");
            // The org id is recorded only if no earlier step set one.
            if (orgId != null) result.SenseOrgId ??= orgId;

            string? onboardingState = TryGetString(root2, "OnboardingState") ?? TryGetString(root2, "onboardingState");
            // TryGetString returns the raw JSON text for numbers, so both the string "1" and the
            // number 1 map to Onboarded. Any other value is kept as "State=" plus the value, so 0
            // becomes "State=0", which DeriveAnalyzerIssues treats as not onboarded because it
            // contains a zero. Without the property the state stays as it was.
            if (onboardingState != null) result.SenseOnboardingState = onboardingState == "1" ? "Onboarded" : "State=" + onboardingState;

            // Every top-level property is copied under a fixed key path label, not a path read
            // from the file, with values cut to 200 characters and no ellipsis.
            foreach (var prop in root2.EnumerateObject())
                result.RegistrySample.Add(new MpSupportRegistryValue
                {
                    KeyPath = "HKLM\\SOFTWARE\\Microsoft\\Windows Advanced Threat Protection",
                    Name = prop.Name,
                    Value = prop.Value.ToString().Length > 200 ? prop.Value.ToString()[..200] : prop.Value.ToString()
                });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // RegOnboardingInfoPolicy.Json
    // -------------------------------------------------------------------------
    private void ParseOnboardingPolicy(MpSupportAnalysisResult result, string root)
    {
        // Works like the onboarding-info parser but records values under the policy key path
        // label; an empty object yields no rows and no issue.
        string path = FindFile(root, "RegOnboardingInfoPolicy.Json");
        if (path == null) return;
        try
        {
            string json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root2 = doc.RootElement;

            // After the top-level properties are copied, a SampleCollection value of "0" raises a
            // Warning, whether stored as a string or a number, since TryGetString returns number
            // text. Any other value or a missing property raises nothing.
            foreach (var prop in root2.EnumerateObject())
                result.RegistrySample.Add(new MpSupportRegistryValue
                {
                    KeyPath = "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Advanced Threat Protection",
                    Name = prop.Name,
                    Value = prop.Value.ToString().Length > 200 ? prop.Value.ToString()[..200] : prop.Value.ToString()
                });

            // Check for sample collection disabled
            if (TryGetString(root2, "SampleCollection") == "0")
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Sample Collection Disabled",
                    Detail = "SampleCollection=0 in onboarding policy. File sample submission to MDE is disabled.",
                    RecommendedAction = "Enable sample collection in the MDE onboarding package or Intune policy.",
                    Component = "EDR / Sense" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Cloud connectivity result files
    // -------------------------------------------------------------------------
    private void ParseConnectivityResults(MpSupportAnalysisResult result, string root)
    {
        // Files are gathered by three name patterns and then limited to .txt and .log. The
        // patterns can overlap, so the case-insensitive Distinct keeps each path once. This
        // enumeration sits outside the try blocks, so an I/O error here reaches AnalyzeAsync's
        // general handler.
        var connFiles = Directory.GetFiles(root, "*connect*", SearchOption.AllDirectories)
                        .Concat(Directory.GetFiles(root, "*cloud*", SearchOption.AllDirectories))
                        .Concat(Directory.GetFiles(root, "*TestCloudConnection*", SearchOption.AllDirectories))
                        .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                                    f.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

        var urlPattern = new System.Text.RegularExpressions.Regex(@"https?://[^\s""<>]+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        // The first status word or HTTP code found anywhere on the line decides the status, and
        // the search includes the URL text itself. For example, a line holding a URL followed by
        // "failed (timeout)" matches "fail" first and is marked Error.
        var statusPattern = new System.Text.RegularExpressions.Regex(@"(pass|fail|success|error|timeout|refused|unreachable|200|403|404|503)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        foreach (var f in connFiles)
        {
            try
            {
                // Only the first 500 lines of each file are read, and lines without a URL are
                // skipped.
                foreach (var line in File.ReadAllLines(f).Take(500))
                {
                    var urlMatch = urlPattern.Match(line);
                    if (!urlMatch.Success) continue;
                    // Trailing slashes, dots, commas and closing parentheses are stripped, so a
                    // URL written at the end of a sentence as "...com/)." is stored without them
                    // and compares equal to the bare form.
                    string url = urlMatch.Value.TrimEnd('/', '.', ',', ')');
                    var stMatch = statusPattern.Match(line);
                    string status = "Unknown";
                    if (stMatch.Success)
                    {
                        string s = stMatch.Value.ToLowerInvariant();
                        // Every word the pattern can match belongs to one of the two groups: pass,
                        // success and 200 mean OK; fail, error, timeout, refused, unreachable,
                        // 403, 404 and 503 mean Error. A line with a URL but none of these words
                        // stays Unknown.
                        status = s is "pass" or "success" or "200" ? "OK"
                               : s is "fail" or "timeout" or "refused" or "403" or "404" or "503" or "error" or "unreachable" ? "Error"
                               : "Unknown";
                    }

                    // Endpoints are compared exactly and case-sensitively against every row
                    // already present, including the XML test rows. The first line naming a URL
                    // therefore fixes its status, and later lines with a different outcome are
                    // ignored.
                    if (!result.ConnectivityResults.Any(c => c.Endpoint == url))
                        result.ConnectivityResults.Add(new MpSupportConnectivityResult
                        {
                            Endpoint = url,
                            Service = ClassifyMdeEndpoint(url),
                            Status = status,
                            Detail = line.Trim().Length > 200 ? line.Trim()[..200] : line.Trim()
                        });
                }
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // DsRegCmd / dsregcmd.txt - Azure AD join type
    // -------------------------------------------------------------------------
    private void ParseDsregCmd(MpSupportAnalysisResult result, string root)
    {
        // dsregcmd output is read as plain text; only the join flags and the tenant id are taken
        // from it.
        string path = FindFile(root, "dsregcmd.txt");
        if (path == null) return;
        try
        {
            string content = File.ReadAllText(path);
            // Splitting on '\n' and trimming each line also removes a trailing '\r', so Windows
            // line endings do not disturb the StartsWith tests.
            var lines = content.Split('\n').Select(l => l.Trim()).ToList();

            string? joinType = null;
            // A flag counts as set when the line starts with its name and contains YES anywhere,
            // ignoring case, as in "AzureAdJoined : YES".
            bool azureAd = lines.Any(l => l.StartsWith("AzureAdJoined", StringComparison.OrdinalIgnoreCase) && l.Contains("YES", StringComparison.OrdinalIgnoreCase));
            bool domainJoined = lines.Any(l => l.StartsWith("DomainJoined", StringComparison.OrdinalIgnoreCase) && l.Contains("YES", StringComparison.OrdinalIgnoreCase));
            bool wpJoined = lines.Any(l => l.StartsWith("WorkplaceJoined", StringComparison.OrdinalIgnoreCase) && l.Contains("YES", StringComparison.OrdinalIgnoreCase));

            // Azure AD plus domain join is reported as hybrid. Workplace join is reported only
            // when neither of the other two is set, and with no flag at all the result is "Not
            // Joined", the only case that adds an issue below.
            if (azureAd && domainJoined) joinType = "Hybrid Azure AD Joined";
            else if (azureAd) joinType = "Azure AD Joined";
            else if (domainJoined) joinType = "Domain Joined";
            else if (wpJoined) joinType = "Workplace Joined";
            else joinType = "Not Joined";

            result.RegistrySample.Add(new MpSupportRegistryValue
            {
                KeyPath = "dsregcmd",
                Name = "JoinType",
                Value = joinType
            });

            var tenantLine = lines.FirstOrDefault(l => l.StartsWith("TenantId", StringComparison.OrdinalIgnoreCase));
            if (tenantLine != null)
            {
                // The tenant id is the text after the first colon, so "TenantId : abc" stores
                // "abc"; a line with no colon adds nothing.
                var parts = tenantLine.Split(':');
                if (parts.Length > 1) result.RegistrySample.Add(new MpSupportRegistryValue
                {
                    KeyPath = "dsregcmd",
                    Name = "TenantId",
                    Value = parts[1].Trim()
                });
            }

            if (joinType == "Not Joined")
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Device Not Joined to Azure AD",
                    Detail = "The device is not Azure AD joined, Hybrid joined, or Workplace joined. MDE features requiring device identity may not function.",
                    RecommendedAction = "Join the device to Azure AD or Hybrid Azure AD for full MDE functionality.",
                    Component = "Device Identity" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // SecurityManagementConfiguration.json / policies.json
    // -------------------------------------------------------------------------
    private void ParseSecurityManagement(MpSupportAnalysisResult result, string root)
    {
        // The two files are looked up and parsed independently, each in its own try, so a failure
        // in one does not stop the other.
        string? mgmtConfig = FindFile(root, "SecurityManagementConfiguration.json");
        string? mgmtPolicies = FindFile(root, "policies.json");

        if (mgmtConfig != null)
        {
            try
            {
                string json = File.ReadAllText(mgmtConfig);
                using var doc = JsonDocument.Parse(json);
                // Presence is recorded as soon as the JSON parses, before any property is read; a
                // root that is not an object then throws in TryGetProperty, leaving only this row.
                result.RegistrySample.Add(new MpSupportRegistryValue
                {
                    KeyPath = "MdeConfigMgr\\SecurityManagement",
                    Name = "ConfigurationPresent",
                    Value = "Yes"
                });

                // EnforcementLevel is copied as its raw JSON text when present.
                if (doc.RootElement.TryGetProperty("enforcementLevel", out var el))
                    result.RegistrySample.Add(new MpSupportRegistryValue
                    {
                        KeyPath = "MdeConfigMgr\\SecurityManagement",
                        Name = "EnforcementLevel",
                        Value = el.ToString()
                    });
            }
            catch { }
        }

        if (mgmtPolicies != null)
        {
            try
            {
                string json = File.ReadAllText(mgmtPolicies);
                using var doc = JsonDocument.Parse(json);
                // Only an array root has a countable length. An object or any other root leaves
                // the count at 0, which records PolicyCount 0 and raises the Info issue just as an
                // empty array would.
                int policyCount = 0;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    policyCount = doc.RootElement.GetArrayLength();

                result.RegistrySample.Add(new MpSupportRegistryValue
                {
                    KeyPath = "MdeConfigMgr\\Policies",
                    Name = "PolicyCount",
                    Value = policyCount.ToString()
                });

                if (policyCount == 0)
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                        Title = "No MDE Security Management Policies",
                        Detail = "policies.json is empty. No security management policies are being enforced via MDE.",
                        RecommendedAction = "Configure endpoint security policies in the MDE portal if using Security Management for MDE.",
                        Component = "Security Management" });
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // Event logs (SenseLogs/EventLogs folder)
    // -------------------------------------------------------------------------
    private void ParseAnalyzerEventLogs(MpSupportAnalysisResult result, string root, CancellationToken ct)
    {
        // Every .evtx under the root is read, whatever folder it sits in. The enumeration is
        // outside any try, so an I/O error here reaches AnalyzeAsync's general handler and stops
        // the remaining parsers.
        var evtxFiles = Directory.GetFiles(root, "*.evtx", SearchOption.AllDirectories).ToList();

        foreach (var f in evtxFiles)
        {
            // Cancellation is checked once per file, so a large log is read up to its cap before
            // the token is seen.
            ct.ThrowIfCancellationRequested();
            string fileName = Path.GetFileName(f);
            var fi = new FileInfo(f);
            // SizeKB uses integer division, so a 1,500-byte file reports 1 and anything under
            // 1,024 bytes reports 0.
            var summary = new MpSupportEventLogSummary
            {
                FileName = fileName,
                SizeKB = fi.Length / 1024,
                LastWriteUtc = fi.LastWriteTimeUtc
            };

            // If opening or reading the log fails, the summary is still added, with SampleTotal
            // set to null to mark it unreadable and the error and warning counts left unset.
            // Events already copied into AllEvents before the failure stay there.
            try
            {
                // The query targets a file path, so records come from the exported log rather than
                // from any log on the machine running this code.
                var query = new EventLogQuery(f, PathType.FilePath);
                using var reader = new EventLogReader(query);
                int total = 0, errors = 0, warnings = 0;
                EventRecord? ev;
                // Each file is read for at most 10,000 events; the counts and the AllEvents copy
                // both stop there.
                while ((ev = reader.ReadEvent()) != null && total < 10000)
                {
                    total++;
                    // A record without a level is treated as 4 (Info). Only levels 2 and 3 are
                    // counted as errors and warnings, so Critical (1) events appear in AllEvents
                    // but in neither count.
                    byte level = ev.Level ?? 4;
                    if (level == 2) errors++;
                    else if (level == 3) warnings++;

                    // AllEvents is capped at 50,000 records across all files combined. Once it is
                    // full, later files still get counted for their summaries but add no records.
                    if (result.AllEvents.Count < 50000)
                    {
                        string desc = "";
                        // FormatDescription can fail or return null when the provider's message
                        // resources are not on this machine; the message is then left empty rather
                        // than abandoning the file.
                        try { desc = ev.FormatDescription() ?? ""; } catch { }

                        result.AllEvents.Add(new MpSupportEventRecord
                        {
                            SourceFile = fileName,
                            TimeCreatedUtc = ev.TimeCreated?.ToUniversalTime(),
                            Level = level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", 4 => "Info", 5 => "Verbose", _ => "Unknown" },
                            Provider = ev.ProviderName ?? fileName,
                            EventId = ev.Id,
                            Message = desc
                        });
                    }
                    // Each record is disposed as soon as it has been copied, so only one is held
                    // at a time.
                    ev.Dispose();
                }
                summary.SampleTotal = total;
                summary.SampleErrors = errors;
                summary.SampleWarnings = warnings;
            }
            catch { summary.SampleTotal = null; }

            result.EventLogs.Add(summary);
        }
    }

    // -------------------------------------------------------------------------
    // SystemInfoLogs/MDEClientAnalyzer.txt - scan for errors
    // -------------------------------------------------------------------------
    private void ParseSystemInfoLogs(MpSupportAnalysisResult result, string root)
    {
        // MDEClientAnalyzer.txt - search for obvious error lines
        string? analyzerTxt = FindFile(root, "MDEClientAnalyzer.txt");
        // MDEClientAnalyzer.txt is read separately by five steps in this class; this one streams
        // it and keeps every matching line as a log error.
        if (analyzerTxt != null)
        {
            try
            {
                var errorPattern = new System.Text.RegularExpressions.Regex(@"(error|fail|critical|cannot|unable|timeout|denied|refused)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var warnPattern = new System.Text.RegularExpressions.Regex(@"(warn|unexpected|retry|stale|delay)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

                int lines = 0;
                foreach (var line in File.ReadLines(analyzerTxt))
                {
                    // At most 10,000 lines are examined; blank lines count toward the limit but
                    // are not tested.
                    if (++lines > 10000) break;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // The error pattern wins over the warning pattern, and both match anywhere in
                    // the line ignoring case, even inside longer words. "Retry after timeout" is
                    // an Error because of "timeout", while "Retry scheduled" is a Warning.
                    bool isError = errorPattern.IsMatch(line);
                    bool isWarn = !isError && warnPattern.IsMatch(line);
                    // Stored lines are trimmed and cut to 500 characters; each matching line
                    // becomes its own entry, so a repeated message appears repeatedly.
                    if (isError || isWarn)
                        result.LogErrors.Add(new MpSupportLogError
                        {
                            Raw = line.Trim().Length > 500 ? line.Trim()[..500] : line.Trim(),
                            SourceFile = "MDEClientAnalyzer.txt",
                            Level = isError ? "Error" : "Warning"
                        });
                }
            }
            catch { }
        }

        // IFEO.txt - check for Defender tampering via IFEO (image file execution options)
        string? ifeoTxt = FindFile(root, "IFEO.txt");
        // The check is a plain text search: any mention of one of the three Defender process names
        // anywhere in the exported IFEO listing raises the Critical issue, whatever value sits
        // beside it.
        if (ifeoTxt != null)
        {
            try
            {
                string ifeo = File.ReadAllText(ifeoTxt);
                if (ifeo.IndexOf("MsMpEng", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ifeo.IndexOf("MsSense", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ifeo.IndexOf("MpCmdRun", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Critical,
                        Title = "IFEO Debugger Set on Defender Process",
                        Detail = "Image File Execution Options has a debugger configured for a Defender process (MsMpEng, MsSense, or MpCmdRun). This is a known attack technique to disable Defender.",
                        RecommendedAction = "Immediately investigate. Remove the IFEO debugger entry. This may indicate active tampering or malware presence.",
                        Component = "Tamper Protection" });
                }
            }
            catch { }
        }

        // AddRemovePrograms.csv - look for third-party AV
        string? addrem = FindFile(root, "AddRemovePrograms.csv");
        if (addrem != null)
        {
            try
            {
                var avNames = new[] { "symantec", "norton", "mcafee", "kaspersky", "avast", "avg", "bitdefender", "eset", "trend micro", "webroot", "sophos", "crowdstrike" };
                // Only the first 500 lines are scanned, header included.
                var lines = File.ReadAllLines(addrem).Take(500).ToList();
                var found = new List<string>();
                // Each line is tested against every product keyword. A hit takes the line's first
                // comma-separated field, with surrounding quotes removed, as the product name, and
                // each name is kept once regardless of case; a line whose first field is "Suite X"
                // in quotes yields Suite X even when two keywords match it.
                foreach (var line in lines)
                    foreach (var av in avNames)
                        if (line.IndexOf(av, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string name = line.Split(',').FirstOrDefault()?.Trim('"') ?? line;
                            if (!found.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                found.Add(name);
                        }

                // All detected products go into one Warning issue rather than one issue per
                // product.
                if (found.Count > 0)
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                        Title = "Third-Party Security Software Detected",
                        Detail = "The following security products are installed and may conflict with Defender: " + string.Join(", ", found),
                        RecommendedAction = "Verify Defender is not in passive mode unexpectedly. If co-existence is intended, confirm EDR in block mode is enabled. Remove conflicting AV if Defender should be primary.",
                        Component = "Compatibility" });
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // CertValidate.log
    // -------------------------------------------------------------------------
    private void ParseCertValidation(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "CertValidate.log");
        if (path == null) return;
        try
        {
            string content = File.ReadAllText(path);
            // Revocation trouble is inferred when the word revocation and either error or fail
            // appear anywhere in the log, not necessarily on the same line. The three checks are
            // independent, so one log can raise up to three issues.
            bool hasRevocation = content.IndexOf("revocation", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                 (content.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  content.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0);
            bool hasExpired = content.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasUntrusted = content.IndexOf("untrusted", StringComparison.OrdinalIgnoreCase) >= 0;

            if (hasRevocation)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                    Title = "Certificate Revocation Check Failed",
                    Detail = "CRL/OCSP revocation checks are failing. This can prevent Defender from validating cloud certificates, blocking cloud protection and updates.",
                    RecommendedAction = "Verify connectivity to CRL endpoints (crl.microsoft.com, oneocsp.microsoft.com). Check proxy settings and firewall rules. Ensure system time is correct.",
                    Component = "Connectivity" });

            if (hasExpired)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Expired Certificate Detected",
                    Detail = "An expired certificate was detected during validation. This may impact secure communication with MDE cloud services.",
                    RecommendedAction = "Update root certificates via Windows Update. Check system clock accuracy.",
                    Component = "Connectivity" });

            if (hasUntrusted)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Untrusted Certificate Chain",
                    Detail = "Certificate chain validation found untrusted elements. SSL inspection or proxy may be interfering.",
                    RecommendedAction = "If using SSL inspection proxy, ensure the proxy CA cert is in the machine trusted root store. Verify no MITM appliances are breaking TLS.",
                    Component = "Connectivity" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Proxy configuration from MDEClientAnalyzer.txt
    // -------------------------------------------------------------------------
    private void ParseProxyConfig(MpSupportAnalysisResult result, string root)
    {
        string? analyzerTxt = FindFile(root, "MDEClientAnalyzer.txt");
        if (analyzerTxt == null) return;
        try
        {
            // The whole analyzer text is read into memory and trimmed per line; only lines
            // mentioning proxy-related terms feed the values below.
            var lines = File.ReadAllText(analyzerTxt).Split('\n').Select(l => l.Trim()).ToList();
            var proxyLines = new System.Text.RegularExpressions.Regex(@"(proxy|winhttp|pac\s*file|autoproxy|wpad)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Only the first 50 proxy-related lines are considered, and a later matching line
            // overwrites the value taken from an earlier one.
            var proxyEntries = lines.Where(l => proxyLines.IsMatch(l)).Take(50).ToList();
            string? proxyServer = null;
            string? pacFile = null;
            bool bypassConfigured = false;

            foreach (var pe in proxyEntries)
            {
                if (pe.IndexOf("ProxyServer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pe.IndexOf("proxy server", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A proxy server needs name:port text right after '=' or after ':' and
                    // optional spaces, so "ProxyServer=gw:8080" yields gw:8080; a line that names
                    // the proxy without a port sets nothing.
                    var m = System.Text.RegularExpressions.Regex.Match(pe, @"(?:=|:\s*)(\S+:\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) proxyServer = m.Groups[1].Value;
                }
                // Any line containing "pac" is tested, but only an http or https address ending in
                // .pac is taken as the PAC file.
                if (pe.IndexOf("AutoConfigUrl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pe.IndexOf("pac", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var m = System.Text.RegularExpressions.Regex.Match(pe, @"(https?://\S+\.pac)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success) pacFile = m.Groups[1].Value;
                }
                // Bypass is recorded as soon as any of the 50 proxy lines mentions it; no bypass
                // list is parsed.
                if (pe.IndexOf("bypass", StringComparison.OrdinalIgnoreCase) >= 0)
                    bypassConfigured = true;
            }

            if (proxyServer != null || pacFile != null)
            {
                // When only a PAC file was found, ProxyServer is stored as "(PAC file)" and the
                // issue detail names the PAC address instead.
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Network\\Proxy", Name = "ProxyServer", Value = proxyServer ?? "(PAC file)" });
                if (pacFile != null) result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Network\\Proxy", Name = "PacFileUrl", Value = pacFile });

                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                    Title = "Proxy Configuration Detected",
                    Detail = $"Proxy: {(proxyServer ?? "PAC: " + pacFile)}. Bypass rules: {(bypassConfigured ? "Yes" : "Not detected")}. Ensure MDE URLs are accessible through the proxy.",
                    RecommendedAction = "Verify proxy allows: *.wdcp.microsoft.com, *.wd.microsoft.com, *.securitycenter.windows.com, *.blob.core.windows.net. Consider static proxy for MDE via 'netsh winhttp set proxy' or Defender-specific proxy setting.",
                    Component = "Connectivity" });
            }

            // Detect direct connections
            var noProxy = lines.FirstOrDefault(l => l.IndexOf("winhttp", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                                    l.IndexOf("direct", StringComparison.OrdinalIgnoreCase) >= 0);
            // The direct-access row searches all lines, not just the first 50, and is skipped
            // whenever a proxy server was parsed; a PAC file alone does not prevent it.
            if (noProxy != null && proxyServer == null)
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Network\\WinHTTP", Name = "ProxyConfig", Value = "Direct access (no proxy)" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Enforcement report JSON files
    // -------------------------------------------------------------------------
    private void ParseEnforcementReports(MpSupportAnalysisResult result, string root)
    {
        var reportFiles = new List<string>();
        // A failed enumeration ends the parser quietly, with no enforcement rows or issues.
        try { reportFiles = Directory.GetFiles(root, "report_*.json", SearchOption.AllDirectories).ToList(); }
        catch { return; }

        int totalPolicies = 0, failedPolicies = 0;
        var failures = new List<string>();

        // At most 20 report files are read, in enumeration order. Each is parsed in its own try,
        // so a malformed report is skipped without affecting the totals from the others.
        foreach (var f in reportFiles.Take(20))
        {
            try
            {
                string json = File.ReadAllText(f);
                using var doc = JsonDocument.Parse(json);
                var root2 = doc.RootElement;

                // CustomizationID mapping report has array of policies
                if (root2.ValueKind == JsonValueKind.Array)
                {
                    // Each array element is one policy, and a status containing fail or error
                    // counts as a failure. The fallback name uses the running total across all
                    // files, so the third unnamed policy after five earlier ones is "Policy #8".
                    foreach (var policy in root2.EnumerateArray())
                    {
                        totalPolicies++;
                        string status = TryGetString(policy, "status") ?? TryGetString(policy, "enforcementStatus") ?? "";
                        string name = TryGetString(policy, "name") ?? TryGetString(policy, "policyName") ?? $"Policy #{totalPolicies}";
                        if (status.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            failedPolicies++;
                            failures.Add($"{name}: {status}");
                        }
                    }
                }
                else if (root2.ValueKind == JsonValueKind.Object)
                {
                    // A single-object report counts as one policy, and only a status containing
                    // fail marks it failed; an error status alone does not, and the failure entry
                    // holds just the status text.
                    totalPolicies++;
                    string status = TryGetString(root2, "status") ?? TryGetString(root2, "enforcementStatus") ?? "";
                    if (status.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        failedPolicies++;
                        failures.Add(status);
                    }
                }
            }
            catch { }
        }

        // Total and failed counts are recorded only when at least one policy was seen, so absent
        // or empty reports leave no rows.
        if (totalPolicies > 0)
        {
            result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "MdeConfigMgr\\Enforcement", Name = "TotalPoliciesReported", Value = totalPolicies.ToString() });
            result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "MdeConfigMgr\\Enforcement", Name = "FailedPolicies", Value = failedPolicies.ToString() });
        }

        // One Error issue summarises all failures and quotes the first five; 3 failures out of 12
        // read "Out of 12 policies reported, 3 failed to enforce: ...".
        if (failedPolicies > 0)
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                Title = $"{failedPolicies} Policy Enforcement Failures",
                Detail = $"Out of {totalPolicies} policies reported, {failedPolicies} failed to enforce: {string.Join("; ", failures.Take(5))}",
                RecommendedAction = "Review failed policies in Intune > Endpoint Security > Configuration. Check for conflicts between GPO and MDM. Verify device is receiving current policy.",
                Component = "Security Management" });
    }

    // -------------------------------------------------------------------------
    // Service status from MDEClientAnalyzer.txt
    // -------------------------------------------------------------------------
    private void ParseServiceStatus(MpSupportAnalysisResult result, string root)
    {
        string? analyzerTxt = FindFile(root, "MDEClientAnalyzer.txt");
        if (analyzerTxt == null) return;

        try
        {
            // Only the first 5,000 lines are read.
            var lines = File.ReadAllLines(analyzerTxt).Take(5000).ToList();
            var serviceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["WinDefend"] = "Windows Defender Antivirus Service",
                ["Sense"] = "Windows Defender Advanced Threat Protection (EDR)",
                ["WdNisSvc"] = "Windows Defender Network Inspection Service",
                ["WdFilter"] = "Windows Defender Mini-Filter Driver",
                ["WdBoot"] = "Windows Defender ELAM Boot Driver",
                ["DiagTrack"] = "Connected User Experiences and Telemetry",
                ["MpsSvc"] = "Windows Defender Firewall"
            };

            // A service name must be followed by ':' or '-' and a word, so "WinDefend : Running"
            // gives WinDefend and Running; only the first match on each line is used.
            var statusPattern = new System.Text.RegularExpressions.Regex(
                @"(?<name>WinDefend|Sense|WdNisSvc|WdFilter|WdBoot|DiagTrack|MpsSvc)\s*[:\-]\s*(?<status>\w+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

            var issues = new List<string>();
            foreach (var line in lines)
            {
                var m = statusPattern.Match(line);
                if (m.Success)
                {
                    string svcName = m.Groups["name"].Value;
                    string status = m.Groups["status"].Value;
                    // Every matching line adds a row under the friendly name from the map, so a
                    // service listed twice produces two rows.
                    result.RegistrySample.Add(new MpSupportRegistryValue
                    {
                        KeyPath = "Services",
                        Name = serviceMap.GetValueOrDefault(svcName, svcName),
                        Value = status
                    });
                    // Only the words Stopped and Disabled count as not running; any other status
                    // word is recorded but raises nothing.
                    if (status.Equals("Stopped", StringComparison.OrdinalIgnoreCase) ||
                        status.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                        issues.Add($"{serviceMap.GetValueOrDefault(svcName, svcName)} ({status})");
                }
            }

            if (issues.Count > 0)
            {
                // The issue is Critical when a listed friendly name contains Antivirus or EDR,
                // which in this map means WinDefend or Sense; other stopped services give a
                // Warning. ParseServiceList runs its own check on service.txt, so both may report.
                var sev = issues.Any(s => s.Contains("Antivirus") || s.Contains("EDR"))
                    ? MpSupportIssueSeverity.Critical
                    : MpSupportIssueSeverity.Warning;
                result.Issues.Add(new MpSupportIssue { Severity = sev,
                    Title = $"{issues.Count} Critical Service(s) Not Running",
                    Detail = "The following services are stopped or disabled: " + string.Join("; ", issues),
                    RecommendedAction = "Start the services: 'sc start WinDefend', 'sc start Sense'. If disabled, check GPO/MDM for service control policies. Verify Tamper Protection is enabled to prevent unauthorized service changes.",
                    Component = "Service Health" });
            }
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Get-MpComputerStatus.txt - detailed Defender status
    // -------------------------------------------------------------------------
    private void ParseMpComputerStatus(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "MpComputerStatus.txt") ?? FindFile(root, "GetMpComputerStatus.txt");
        if (path == null) return;

        try
        {
            // Lines of the form "Key : Value" are captured. A key repeated later overwrites the
            // earlier value, and a value wrapped onto the next line keeps only its first line;
            // "AntivirusSignatureAge : 9" stores 9 under AntivirusSignatureAge.
            var pattern = new System.Text.RegularExpressions.Regex(@"^\s*(?<key>[A-Za-z][A-Za-z0-9_]+)\s*:\s*(?<val>.+)$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
            // Case-insensitive keys let the lookups below match however the export capitalised
            // them.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(path))
            {
                var m = pattern.Match(line);
                if (m.Success) settings[m.Groups["key"].Value] = m.Groups["val"].Value.Trim();
            }

            // Key Defender status indicators
            string[] statusKeys = {
                "AMServiceEnabled", "AntispywareEnabled", "AntivirusEnabled",
                "BehaviorMonitorEnabled", "IoavProtectionEnabled", "IsTamperProtected",
                "NISEnabled", "OnAccessProtectionEnabled", "RealTimeProtectionEnabled",
                "RealTimeScanDirection", "AMRunningMode", "AMProductVersion",
                "AMEngineVersion", "AntispywareSignatureVersion", "AntispywareSignatureAge",
                "AntivirusSignatureAge", "AntivirusSignatureLastUpdated", "QuickScanAge",
                "FullScanAge", "FullScanEndTime", "QuickScanEndTime", "ComputerState",
                "DefenderSignaturesOutOfDate"
            };

            // Only the listed keys are copied, in list order, with values cut to 200 characters;
            // keys absent from the file are skipped.
            foreach (var key in statusKeys)
            {
                if (settings.TryGetValue(key, out var val))
                    result.RegistrySample.Add(new MpSupportRegistryValue
                    {
                        KeyPath = "Get-MpComputerStatus",
                        Name = key,
                        Value = val.Length > 200 ? val[..200] : val
                    });
            }

            // Generate issues from status
            if (settings.TryGetValue("RealTimeProtectionEnabled", out var rtp) && (rtp.Equals("False", StringComparison.OrdinalIgnoreCase) || rtp == "0"))
            {
                // Setting the flag here also stops ComputeAnalyzerSummaryData from scanning for
                // the same signal, since it looks only while the flag is false.
                result.RealTimeProtectionDisabled = true;
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Critical,
                    Title = "Real-Time Protection Disabled",
                    Detail = "Get-MpComputerStatus shows RealTimeProtectionEnabled=False. The system has NO active file scanning protection.",
                    RecommendedAction = "Enable RTP immediately: Set-MpPreference -DisableRealtimeMonitoring $false. Check for GPO/MDM policies forcing it off. Verify Tamper Protection status.",
                    Component = "Real-Time Protection" });
            }

            // False (any case) and 0 are the only values treated as off; an empty or unexpected
            // value raises nothing.
            if (settings.TryGetValue("IsTamperProtected", out var tamper) && (tamper.Equals("False", StringComparison.OrdinalIgnoreCase) || tamper == "0"))
            {
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Tamper Protection Disabled",
                    Detail = "Tamper Protection is not enabled. Malware or malicious scripts can modify Defender settings, disable services, or delete quarantined files.",
                    RecommendedAction = "Enable Tamper Protection via MDE portal (Settings > Endpoints > Advanced features). Cannot be enabled locally if managed by Intune.",
                    Component = "Tamper Protection" });
            }

            // Passive mode is detected by the substring anywhere in the value, ignoring case.
            if (settings.TryGetValue("AMRunningMode", out var mode) && mode.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                    Title = "Defender Running in Passive Mode",
                    Detail = "AMRunningMode=" + mode + ". Defender is not the primary AV - a third-party AV is active. Defender provides limited scanning but no real-time protection.",
                    RecommendedAction = "If intentional (3rd-party AV), ensure EDR in Block Mode is enabled for additional protection. If not, remove the conflicting AV.",
                    Component = "Compatibility" });
            }

            if (settings.TryGetValue("BehaviorMonitorEnabled", out var bm) && (bm.Equals("False", StringComparison.OrdinalIgnoreCase) || bm == "0"))
            {
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Behavior Monitoring Disabled",
                    Detail = "BehaviorMonitorEnabled=False. Process behavior monitoring (detecting living-off-the-land attacks, ransomware patterns) is not active.",
                    RecommendedAction = "Enable: Set-MpPreference -DisableBehaviorMonitoring $false. Check Intune/GPO policies.",
                    Component = "Real-Time Protection" });
            }

            // The age is in whole days. Above 7 days it also seeds SignatureAgeHours if still
            // unset, so 9 days becomes 216 hours; at 7 or fewer the field is left for the later
            // text and XML scans. A non-numeric age skips both the field and the issue.
            if (settings.TryGetValue("AntivirusSignatureAge", out var sigAgeStr))
            {
                if (int.TryParse(sigAgeStr, out int sigAge))
                {
                    if (sigAge > 7)
                    {
                        result.SignatureAgeHours ??= sigAge * 24.0;
                    }

                    if (sigAge > 7)
                    {
                        // Ages above 14 days are Errors and 8 to 14 days Warnings, so 9 gives a
                        // Warning and 15 an Error.
                        result.Issues.Add(new MpSupportIssue { Severity = sigAge > 14 ? MpSupportIssueSeverity.Error : MpSupportIssueSeverity.Warning,
                            Title = $"Antivirus Signatures {sigAge} Days Old",
                            Detail = $"Signature age is {sigAge} days. Protection against recent threats is significantly reduced.",
                            RecommendedAction = "Run 'Update-MpSignature' or 'MpCmdRun -SignatureUpdate'. Check WSUS/MMPC connectivity and update channel configuration.",
                            Component = "Update / Signatures" });
                    }
                }
            }

            // These fill the version fields only when the XML left them empty.
            if (settings.TryGetValue("AMProductVersion", out var prodVer))
                result.PlatformVersion ??= prodVer;
            if (settings.TryGetValue("AMEngineVersion", out var engVer))
                result.EngineVersion ??= engVer;
            if (settings.TryGetValue("AntispywareSignatureVersion", out var asVer))
                result.AvSignatureVersion ??= asVer;

            // Scan ages are whole days here; once set, ComputeAnalyzerSummaryData neither
            // overwrites them nor derives them from scan timestamps.
            if (settings.TryGetValue("QuickScanAge", out var qsAge) && int.TryParse(qsAge, out int qsDays))
                result.LastQuickScanUtcGapDays ??= qsDays;
            if (settings.TryGetValue("FullScanAge", out var fsAge) && int.TryParse(fsAge, out int fsDays))
                result.LastFullScanUtcGapDays ??= fsDays;
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Get-MpPreference.txt - Defender policy/preference settings
    // -------------------------------------------------------------------------
    private void ParseMpPreference(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "MpPreference.txt") ?? FindFile(root, "GetMpPreference.txt");
        if (path == null) return;

        try
        {
            var pattern = new System.Text.RegularExpressions.Regex(@"^\s*(?<key>[A-Za-z][A-Za-z0-9_]+)\s*:\s*(?<val>.+)$",
                System.Text.RegularExpressions.RegexOptions.Compiled);
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(path))
            {
                var m = pattern.Match(line);
                if (m.Success) settings[m.Groups["key"].Value] = m.Groups["val"].Value.Trim();
            }

            // Check exclusions
            void ParseExclusionList(string key, string type)
            {
                // The local function reads the settings dictionary built above, so it has to be
                // called after that loop. A missing list, an empty one or a bare "{}" adds
                // nothing.
                if (!settings.TryGetValue(key, out var val)) return;
                if (string.IsNullOrWhiteSpace(val) || val == "{}" || val == "{}") return;
                // Lists in the form "{a, b}" have braces and spaces trimmed from the ends and the
                // rest split on commas, so "{C:\Temp, D:\Build}" gives C:\Temp and D:\Build.
                var items = val.Trim('{', '}', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items.Select(x => x.Trim()))
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    // Each item becomes its own exclusion with a risk level from
                    // ClassifyExclusionRiskLevel; duplicates in the list are kept.
                    result.Exclusions.Add(new MpSupportExclusion
                    {
                        Type = type,
                        Value = item,
                        Source = "Get-MpPreference",
                        RiskLevel = ClassifyExclusionRiskLevel(type, item)
                    });
                }
            }

            ParseExclusionList("ExclusionPath", "Path");
            ParseExclusionList("ExclusionExtension", "Extension");
            ParseExclusionList("ExclusionProcess", "Process");
            ParseExclusionList("ExclusionIpAddress", "IP Address");

            // Key policy values
            if (settings.TryGetValue("MAPSReporting", out var maps))
            {
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Get-MpPreference", Name = "MAPSReporting", Value = maps });
                // Comparisons use the raw text, so only exactly "0" raises the MAPS issue.
                if (maps == "0")
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                        Title = "Cloud Protection (MAPS) Disabled",
                        Detail = "MAPSReporting=0. Cloud-delivered protection is disabled. The device cannot benefit from cloud-based ML models, rapid signature delivery, or sample analysis.",
                        RecommendedAction = "Set MAPSReporting to 2 (Advanced) via GPO/Intune: Computer Config > Admin Templates > Windows Defender > MAPS.",
                        Component = "Cloud Protection" });
            }

            if (settings.TryGetValue("SubmitSamplesConsent", out var sample))
            {
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Get-MpPreference", Name = "SubmitSamplesConsent", Value = sample });
                if (sample == "2")
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                        Title = "Automatic Sample Submission Disabled",
                        Detail = "SubmitSamplesConsent=2 (Never Send). Microsoft will not receive file samples for cloud analysis, reducing detection efficacy for unknown threats.",
                        RecommendedAction = "Set to 1 (Send safe samples) or 3 (Send all samples) unless regulatory requirements prevent it.",
                        Component = "Cloud Protection" });
            }

            if (settings.TryGetValue("CloudBlockLevel", out var blockLevel))
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Get-MpPreference", Name = "CloudBlockLevel", Value = blockLevel });

            if (settings.TryGetValue("AttackSurfaceReductionRules_Actions", out var asr))
                result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Get-MpPreference", Name = "ASR_Actions", Value = asr.Length > 200 ? asr[..200] : asr });

            // Each configured ASR rule by name: the ids and actions are listed in the same order,
            // and the analyzer catalog turns each rule id into its name.
            if (settings.TryGetValue("AttackSurfaceReductionRules_Ids", out var asrIds))
            {
                // Ids and actions are split the same way and paired by position, and ids are
                // uppercased for the catalog lookup. If the actions key is missing, asr is null
                // and every rule gets an empty action; with ids "{a, b}" and actions "{1, 2}", a
                // pairs with 1 and b with 2.
                var ids = asrIds.Trim('{', '}', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var actions = (asr ?? "").Trim('{', '}', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // When the catalog returns no rule for an id, the row is named by the id as
                // written; an id with no matching action gets an empty value.
                for (int i = 0; i < ids.Length; i++)
                    result.RegistrySample.Add(new MpSupportRegistryValue
                    {
                        KeyPath = "Get-MpPreference ASR",
                        Name = AnalyzerCatalog.Instance.Asr.RuleForGuid(ids[i].ToUpperInvariant())?.Name ?? ids[i],
                        Value = i < actions.Length ? actions[i] : ""
                    });
            }

            // Check for important settings
            string[] importantSettings = {
                "DisableRealtimeMonitoring", "DisableBehaviorMonitoring", "DisableIOAVProtection",
                "DisableScriptScanning", "PUAProtection", "EnableNetworkProtection",
                "EnableControlledFolderAccess", "CloudExtendedTimeout", "DisableBlockAtFirstSeen"
            };
            // The listed settings are recorded verbatim when present; the three checks below then
            // raise issues for specific values.
            foreach (var ss in importantSettings)
                if (settings.TryGetValue(ss, out var ssVal))
                    result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "Get-MpPreference", Name = ss, Value = ssVal });

            if (settings.TryGetValue("DisableIOAVProtection", out var ioav) && (ioav.Equals("True", StringComparison.OrdinalIgnoreCase) || ioav == "1"))
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "IOAV Protection Disabled",
                    Detail = "DisableIOAVProtection=True. Downloaded files and email attachments are not being scanned on access.",
                    RecommendedAction = "Enable IOAV: Set-MpPreference -DisableIOAVProtection $false.",
                    Component = "Real-Time Protection" });

            if (settings.TryGetValue("PUAProtection", out var pua) && pua == "0")
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                    Title = "PUA Protection Not Enabled",
                    Detail = "PUAProtection=0. Potentially Unwanted Applications (adware, bundleware) are not being blocked.",
                    RecommendedAction = "Enable PUA protection: Set-MpPreference -PUAProtection 1.",
                    Component = "Detection Settings" });

            if (settings.TryGetValue("EnableNetworkProtection", out var np) && np == "0")
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                    Title = "Network Protection Not Enabled",
                    Detail = "EnableNetworkProtection=0. Web-based threat protection for outbound connections is disabled.",
                    RecommendedAction = "Enable Network Protection: Set-MpPreference -EnableNetworkProtection 1 (Block) or 2 (Audit). Requires Defender to be active AV.",
                    Component = "Network Protection" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // hosts file - check for MDE domain blocks
    // -------------------------------------------------------------------------
    private void ParseHostsFile(MpSupportAnalysisResult result, string root)
    {
        // The name has no extension, so only a file called exactly hosts is matched.
        string? hostsPath = FindFile(root, "hosts");
        if (hostsPath == null) return;

        try
        {
            // Only the first 500 lines are read.
            var lines = File.ReadLines(hostsPath).Take(500).ToList();
            var mdeEntries = new[] { "wdcp", "wd.microsoft", "securitycenter", "events.data",
                "settings-win", "smartscreen", "blob.core.windows.net", "winatp", "endpoint.security" };
            var blocked = new List<string>();
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                // Blank lines and lines starting with # are skipped.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) continue;
                foreach (var entry in mdeEntries)
                    if (trimmed.IndexOf(entry, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        (trimmed.StartsWith("127.") || trimmed.StartsWith("0.0.0.0") || trimmed.StartsWith("::1")))
                        blocked.Add(trimmed);
            }

            // Any blocking line raises one Critical issue that quotes the first five.
            if (blocked.Count > 0)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Critical,
                    Title = "MDE Endpoints Blocked in Hosts File",
                    Detail = "The hosts file is redirecting MDE-related domains to localhost, blocking cloud protection and EDR communication: " + string.Join("; ", blocked.Take(5)),
                    RecommendedAction = "Remove these entries from C:\\Windows\\System32\\drivers\\etc\\hosts immediately. This may indicate tampering or malware that disabled Defender connectivity.",
                    Component = "Connectivity" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Running processes (tasklist / process.txt)
    // -------------------------------------------------------------------------
    private void ParseRunningProcesses(MpSupportAnalysisResult result, string root)
    {
        // The three file names are tried in order and the first one found is used.
        string? path = FindFile(root, "process.txt") ?? FindFile(root, "tasklist.txt") ?? FindFile(root, "RunningProcesses.txt");
        if (path == null) return;

        try
        {
            // Detection is a substring search over the whole lowercased file, not a parse of a
            // process table.
            string content = File.ReadAllText(path).ToLowerInvariant();
            bool msMpEngRunning = content.Contains("msmpeng");
            bool mssenseRunning = content.Contains("mssense");

            // When the file exists but never mentions msmpeng or mssense, a Critical or a Warning
            // issue is raised; when no process file exists at all, neither is.
            if (!msMpEngRunning)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Critical,
                    Title = "MsMpEng.exe Not Running",
                    Detail = "The Defender antimalware service executable (MsMpEng.exe) was not found in the running process list. Real-time protection is not active.",
                    RecommendedAction = "Start WinDefend service. Check if another AV has replaced Defender. Verify service is not disabled via GPO.",
                    Component = "Service Health" });

            if (!mssenseRunning)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "MsSense.exe Not Running",
                    Detail = "The MDE EDR sensor process (MsSense.exe) was not found in running processes. EDR telemetry and response capabilities are unavailable.",
                    RecommendedAction = "Start Sense service. Verify the device is onboarded. Check 'sc query sense' and onboarding status.",
                    Component = "EDR / Sense" });

            // Keys are process-name fragments matched against the lowercased text; each matched
            // key adds its product label, in dictionary enumeration order.
            var avProcs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ccSvcHst"] = "Symantec/Norton", ["mcshield"] = "McAfee", ["avp"] = "Kaspersky",
                ["avgnt"] = "Avira", ["AvastSvc"] = "Avast", ["bdagent"] = "Bitdefender",
                ["ekrn"] = "ESET", ["PccNTMon"] = "Trend Micro", ["SophosHealth"] = "Sophos",
                ["CSFalconService"] = "CrowdStrike"
            };
            var found = new List<string>();
            foreach (var kvp in avProcs)
                if (content.Contains(kvp.Key.ToLowerInvariant()))
                    found.Add(kvp.Value);

            if (found.Count > 0)
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                    Title = "Third-Party AV Process(es) Running",
                    Detail = "Detected running processes from: " + string.Join(", ", found) + ". Defender may be in passive mode.",
                    RecommendedAction = "If co-existence is intended, verify EDR in Block Mode is enabled. If Defender should be primary, uninstall the third-party product.",
                    Component = "Compatibility" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Helper: exclusion risk level for analyzer
    // -------------------------------------------------------------------------
    private static string ClassifyExclusionRiskLevel(string type, string value)
    {
        // Process exclusions are always Medium. For other types the checks run in order: drive
        // roots, then user, temp, download and app-data folders, then program folders, then risky
        // extensions. C:\ProgramData\Temp is High because the temp test comes before the
        // ProgramData one, C:\Program Files\Tool is Medium, and an extension of ".log" is Low.
        if (type == "Process") return "Medium";
        string lower = value.ToLowerInvariant();
        // Only the exact root forms listed count as a drive root; other drives fall through to the
        // later tests.
        if (lower == "c:\\" || lower == "c:" || lower == "d:\\")
            return "High";
        if (lower.Contains("\\users\\") || lower.Contains("\\temp") ||
            lower.Contains("\\downloads") || lower.Contains("\\windows\\temp") ||
            lower.Contains("\\appdata"))
            return "High";
        if (lower.Contains("\\programdata") || lower.Contains("\\program files"))
            return "Medium";
        // Extension exclusions are matched against the listed extensions as substrings including
        // the dot, so ".ps1" is High while "ps1" without its dot is Low.
        if (type == "Extension" && new[] { ".exe", ".dll", ".ps1", ".bat", ".cmd", ".vbs", ".js", ".wsf", ".scr" }.Any(e => lower.Contains(e)))
            return "High";
        return "Low";
    }

    // -------------------------------------------------------------------------
    // Crash dump analysis
    // -------------------------------------------------------------------------
    private void ParseCrashDumps(MpSupportAnalysisResult result, string root)
    {
        List<string> dumpFiles = new();
        // An enumeration failure ends the parser quietly.
        try { dumpFiles = Directory.GetFiles(root, "*.dmp", SearchOption.AllDirectories).ToList(); }
        catch { return; }

        if (dumpFiles.Count == 0) return;

        // Dumps are grouped by file-name prefix; anything not starting with one of the four
        // prefixes counts as other.
        var senseDumps = dumpFiles.Where(f => Path.GetFileName(f).StartsWith("SenseCE", StringComparison.OrdinalIgnoreCase)).ToList();
        var ndrDumps = dumpFiles.Where(f => Path.GetFileName(f).StartsWith("SenseNdr", StringComparison.OrdinalIgnoreCase)).ToList();
        var tvmDumps = dumpFiles.Where(f => Path.GetFileName(f).StartsWith("SenseTVM", StringComparison.OrdinalIgnoreCase)).ToList();
        var irDumps = dumpFiles.Where(f => Path.GetFileName(f).StartsWith("SenseIR", StringComparison.OrdinalIgnoreCase)).ToList();
        var otherDumps = dumpFiles.Except(senseDumps).Except(ndrDumps).Except(tvmDumps).Except(irDumps).ToList();

        if (senseDumps.Count > 0)
        {
            // The PID is the digits in the first "_digits." run of the file name, so
            // "SenseCE_77_4120.dmp" gives 4120; names without that shape are left out of the PID
            // list but still counted.
            var uniquePids = senseDumps
                .Select(f => System.Text.RegularExpressions.Regex.Match(Path.GetFileName(f), @"_(\d+)\.", System.Text.RegularExpressions.RegexOptions.None))
                .Where(m => m.Success)
                .Select(m => m.Groups[1].Value)
                .Distinct()
                .ToList();

            // A single SenseCE dump is enough to raise this Critical issue; the detail lists up to
            // six file names.
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Critical,
                Title = $"EDR Sensor Crash Dumps Found ({senseDumps.Count} files, {uniquePids.Count} unique PIDs)",
                Detail = "SenseCE (EDR core engine) crashed multiple times. PIDs: " + string.Join(", ", uniquePids) + ". Crash dumps: " + string.Join(", ", senseDumps.Select(Path.GetFileName).Take(6)),
                RecommendedAction = "Open a Microsoft support case and provide these dump files. EDR protection was interrupted during each crash. Check for driver conflicts, low memory, or corrupted installation. Consider reinstalling the MDE agent.",
                Component = "EDR / Sense"
            });
        }

        // The network and TVM groups each raise a Warning that lists every file in the group,
        // while other dumps list only the first five.
        if (ndrDumps.Count > 0)
        {
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Warning,
                Title = $"Network Detection Crash Dumps ({ndrDumps.Count} files)",
                Detail = "SenseNdr (network detection component) crashed. Files: " + string.Join(", ", ndrDumps.Select(Path.GetFileName)),
                RecommendedAction = "Network-based detections were interrupted. Check NIC driver compatibility and NIS service health.",
                Component = "Network Inspection"
            });
        }

        if (tvmDumps.Count > 0)
        {
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Warning,
                Title = $"TVM Component Crash Dumps ({tvmDumps.Count} files)",
                Detail = "SenseTVM (Threat and Vulnerability Management) crashed. Files: " + string.Join(", ", tvmDumps.Select(Path.GetFileName)),
                RecommendedAction = "Vulnerability assessment data may be incomplete. Check for agent update availability.",
                Component = "EDR / Sense"
            });
        }

        if (otherDumps.Count > 0)
        {
            result.Issues.Add(new MpSupportIssue
            {
                Severity = MpSupportIssueSeverity.Warning,
                Title = $"{otherDumps.Count} Additional Crash Dump(s)",
                Detail = "Other crash dumps: " + string.Join(", ", otherDumps.Select(Path.GetFileName).Take(5)),
                RecommendedAction = "Review dump files for the faulting module. May indicate system instability.",
                Component = "System Health"
            });
        }

        // Every dump, whatever its prefix, also gets a Critical entry on the health timeline
        // stamped with the extracted file's last-write time; a file that cannot be read is
        // skipped.
        foreach (var dmp in dumpFiles)
        {
            try
            {
                var fi = new FileInfo(dmp);
                // Size is shown in whole KB with N0 grouping, so 1,048,576 bytes reads "1,024 KB"
                // under a culture that uses comma separators.
                result.HealthTimeline.Add(new MpSupportHealthEvent
                {
                    Timestamp = fi.LastWriteTimeUtc,
                    EventType = "Crash",
                    Severity = "Critical",
                    Detail = $"Crash dump created: {Path.GetFileName(dmp)} ({fi.Length / 1024:N0} KB)",
                    Source = "CrashDumps"
                });
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // Effective config (MPSupportEffectiveConfig.json)
    // -------------------------------------------------------------------------
    private void ParseEffectiveConfig(MpSupportAnalysisResult result, string root)
    {
        // Only the top level of the object is walked. Nested objects and arrays are stored as
        // their JSON text cut to 200 characters plus "...", scalars are cut to 200 with no suffix,
        // and a root that is not an object adds nothing.
        void ExtractSettings(JsonElement el, string prefix)
        {
            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in el.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Object || prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        string val = prop.Value.ToString();
                        if (val.Length > 200) val = val[..200] + "...";
                        result.RegistrySample.Add(new MpSupportRegistryValue
                        {
                            KeyPath = "EffectiveConfig\\" + prefix,
                            Name = prop.Name,
                            Value = val
                        });
                        continue;
                    }
                    result.RegistrySample.Add(new MpSupportRegistryValue
                    {
                        KeyPath = "EffectiveConfig\\" + prefix,
                        Name = prop.Name,
                        Value = prop.Value.ToString().Length > 200 ? prop.Value.ToString()[..200] : prop.Value.ToString()
                    });
                }
            }
        }

        string? path = FindFile(root, "MPSupportEffectiveConfig.json");
        if (path == null) return;

        try
        {
            string json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root2 = doc.RootElement;

            // Every top-level property is recorded under EffectiveConfig\Root before the two
            // specific checks.
            ExtractSettings(root2, "Root");

            // JsonElement.ToString gives "1" for both the number 1 and the string "1", so either
            // sets the flag, which is only ever set, never cleared. A non-object root throws in
            // TryGetProperty and the catch ends the parse.
            if (root2.TryGetProperty("DisableRealtimeMonitoring", out var drm) && drm.ToString() == "1")
                result.RealTimeProtectionDisabled = true;

            if (root2.TryGetProperty("DisableAntiSpyware", out var disableAs) && disableAs.ToString() == "1")
            {
                result.Issues.Add(new MpSupportIssue
                {
                    Severity = MpSupportIssueSeverity.Critical,
                    Title = "Defender Disabled via DisableAntiSpyware Policy",
                    Detail = "DisableAntiSpyware=1 in effective config. Defender is completely disabled by policy. This is a deprecated setting that may indicate tampering.",
                    RecommendedAction = "Remove this GPO/registry setting immediately. On modern Windows, this setting is ignored when Tamper Protection is enabled. Check for malware that set this.",
                    Component = "Service Health"
                });
            }
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Defender policy files (Policy-DefenderAV.txt, Policy-Firewall.txt, etc.)
    // -------------------------------------------------------------------------
    private void ParseDefenderAvPolicies(MpSupportAnalysisResult result, string root)
    {
        // Each of the four fixed file names is looked up separately; a missing one is skipped and
        // a failing one does not stop the rest.
        foreach (var name in new[] { "Policy-DefenderAV.txt", "Policy-Firewall.txt", "Policy-NetworkService.txt", "Policy-SystemService.txt" })
        {
            string? path = FindFile(root, name);
            if (path == null) continue;
            try
            {
                // Only the first 500 lines of each file are read.
                var lines = File.ReadAllLines(path).Take(500).ToList();
                // Rows start under a section named after the file, such as "Policy-Firewall",
                // until a "[Name]" line switches the section used in the key path.
                string section = name.Replace(".txt", "");
                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed)) continue;
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        section = trimmed[1..^1];
                        continue;
                    }
                    // The first '=' is the separator, and ':' is used only when the line has no
                    // '='. A separator at the very start leaves no key and the line is skipped,
                    // while "Enabled = 1" stores Enabled with value 1.
                    int ep = trimmed.IndexOf('=');
                    if (ep < 0) ep = trimmed.IndexOf(':');
                    if (ep > 0)
                    {
                        string key = trimmed[..ep].Trim();
                        string val = trimmed[(ep + 1)..].Trim();
                        result.RegistrySample.Add(new MpSupportRegistryValue
                        {
                            KeyPath = $"Policy\\{section}",
                            Name = key,
                            Value = val.Length > 200 ? val[..200] : val
                        });
                    }
                }
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // Service list (service.txt - running services snapshot)
    // -------------------------------------------------------------------------
    private void ParseServiceList(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "service.txt");
        if (path == null) return;

        try
        {
            var keyServices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["WinDefend"] = "Windows Defender Antivirus",
                ["Sense"] = "MDE EDR Sensor",
                ["WdNisSvc"] = "Network Inspection Service",
                ["DiagTrack"] = "Connected User Experiences (Telemetry)",
                ["MpsSvc"] = "Windows Firewall",
                ["wscsvc"] = "Security Center",
                ["EventLog"] = "Windows Event Log",
                ["Winmgmt"] = "WMI (required for policy)"
            };

            // The name is followed, possibly after other text, by the first Running, Stopped or
            // Disabled on the line, so "WinDefend  Windows Defender  Stopped" yields WinDefend and
            // Stopped. Only names present both in this pattern and in the map above are recorded.
            var inlinePattern = new System.Text.RegularExpressions.Regex(
                @"(?<name>WinDefend|Sense|WdNisSvc|DiagTrack|MpsSvc|wscsvc|WdFilter|WdBoot)\b.*?(?<status>Running|Stopped|Disabled)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

            var issues = new List<string>();
            // At most 1,000 lines are read.
            foreach (var line in File.ReadLines(path).Take(1000))
            {
                var inline = inlinePattern.Match(line);
                if (inline.Success)
                {
                    string svcName = inline.Groups["name"].Value;
                    string status = inline.Groups["status"].Value;
                    if (keyServices.ContainsKey(svcName))
                    {
                        result.RegistrySample.Add(new MpSupportRegistryValue
                        {
                            KeyPath = "Services",
                            Name = keyServices[svcName],
                            Value = status
                        });
                        if (status.Equals("Stopped", StringComparison.OrdinalIgnoreCase) ||
                            status.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                        {
                            issues.Add($"{keyServices[svcName]} ({status})");
                        }
                    }
                }
            }

            if (issues.Count > 0)
            {
                // Critical applies when the stopped list includes the antivirus or EDR friendly
                // names from the map; the remaining services give a Warning.
                bool critical = issues.Any(s => s.Contains("Antivirus") || s.Contains("EDR"));
                result.Issues.Add(new MpSupportIssue
                {
                    Severity = critical ? MpSupportIssueSeverity.Critical : MpSupportIssueSeverity.Warning,
                    Title = $"{issues.Count} Security Service(s) Not Running",
                    Detail = "Stopped/Disabled: " + string.Join("; ", issues),
                    RecommendedAction = "Start services: sc start WinDefend / sc start Sense. Check GPO and Tamper Protection settings.",
                    Component = "Service Health"
                });
            }
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Device Guard / HVCI settings
    // -------------------------------------------------------------------------
    private void ParseDeviceGuardSettings(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "DeviceGuardSettings.txt");
        if (path == null) return;

        try
        {
            string content = File.ReadAllText(path);
            // Multiline lets ^ and $ match at each line, and the lazy key may contain spaces but
            // not the ones before the colon. The captured value can keep a '\r' from Windows line
            // endings, which the Trim below removes.
            var pattern = new System.Text.RegularExpressions.Regex(
                @"^\s*(?<key>[A-Za-z][A-Za-z0-9_ ]+?)\s*:\s*(?<val>.+)$",
                System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Multiline);

            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A key repeated in the file keeps its last value.
            foreach (System.Text.RegularExpressions.Match m in pattern.Matches(content))
                settings[m.Groups["key"].Value.Trim()] = m.Groups["val"].Value.Trim();

            string[] interesting = { "VirtualizationBasedSecurityStatus", "RequiredSecurityProperties", "AvailableSecurityProperties",
                "CodeIntegrityPolicyEnforcementStatus", "UsermodeCodeIntegrityPolicyEnforcementStatus", "SecurityServicesConfigured", "SecurityServicesRunning" };
            foreach (var key in interesting)
                if (settings.TryGetValue(key, out var val))
                    result.RegistrySample.Add(new MpSupportRegistryValue { KeyPath = "DeviceGuard", Name = key, Value = val });

            // VBS counts as not running when the status contains "Not" in any case or is exactly
            // "0".
            if (settings.TryGetValue("VirtualizationBasedSecurityStatus", out var vbsStatus))
            {
                if (vbsStatus.Contains("Not", StringComparison.OrdinalIgnoreCase) || vbsStatus == "0")
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                        Title = "Virtualization-Based Security Not Running",
                        Detail = "VBS Status: " + vbsStatus + ". Credential Guard, HVCI, and kernel-level exploit mitigations are not active.",
                        RecommendedAction = "Enable VBS via GPO or Intune. Requires compatible hardware (UEFI, TPM 2.0, SLAT). Benefits: Credential Guard, kernel code integrity.",
                        Component = "System Hardening" });
            }

            if (settings.TryGetValue("SecurityServicesRunning", out var svcRunning))
            {
                // HVCI counts as running when the value contains the full service name, "HVCI", or
                // the character 2 anywhere, so "{1, 2}" raises nothing while "{1}" and "{}" raise
                // the Info issue.
                if (!svcRunning.Contains("HypervisorEnforcedCodeIntegrity", StringComparison.OrdinalIgnoreCase) &&
                    !svcRunning.Contains("HVCI", StringComparison.OrdinalIgnoreCase) &&
                    !svcRunning.Contains("2"))
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                        Title = "HVCI (Memory Integrity) Not Active",
                        Detail = "Hypervisor-enforced Code Integrity is not running. Kernel-mode code integrity is not hardware-enforced, leaving the kernel more vulnerable to rootkits.",
                        RecommendedAction = "Enable Memory Integrity in Windows Security > Device Security > Core Isolation. May cause driver compatibility issues.",
                        Component = "System Hardening" });
            }
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Network Protection diagnostics (npdiag, NetworkProtectionState)
    // -------------------------------------------------------------------------
    private void ParseNetworkProtectionDiag(MpSupportAnalysisResult result, string root)
    {
        var npFiles = new List<string>();
        // A failed npdiag search ends the parser before the state file is checked.
        try { npFiles = Directory.GetFiles(root, "npdiag*", SearchOption.AllDirectories).ToList(); }
        catch { return; }

        string? npState = FindFile(root, "NetworkProtectionState.txt");
        if (npState != null)
        {
            try
            {
                string content = File.ReadAllText(npState);
                string lower = content.ToLowerInvariant();
                // The state file is judged by lowercase substrings: disabled, not enabled or "= 0"
                // anywhere raise the Info issue.
                if (lower.Contains("disabled") || lower.Contains("not enabled") || lower.Contains("= 0"))
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Info,
                        Title = "Network Protection Not Enabled",
                        Detail = "NetworkProtectionState indicates the feature is disabled or not configured.",
                        RecommendedAction = "Enable via: Set-MpPreference -EnableNetworkProtection Enabled. Blocks connections to malicious domains/IPs. Requires Defender as primary AV.",
                        Component = "Network Protection" });

                // The count is the first number after the first block, denied or dropped word. \D*
                // skips any non-digits, line breaks included, so the number can come from a later
                // line; a count of 73 gives a Warning and 12 an Info.
                var blockMatch = System.Text.RegularExpressions.Regex.Match(content, @"(?:block|denied|dropped)\D*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (blockMatch.Success && int.TryParse(blockMatch.Groups[1].Value, out int blocked) && blocked > 0)
                    result.Issues.Add(new MpSupportIssue { Severity = blocked > 50 ? MpSupportIssueSeverity.Warning : MpSupportIssueSeverity.Info,
                        Title = $"Network Protection Blocked {blocked} Connection(s)",
                        Detail = $"{blocked} outbound connections were blocked by Network Protection. Review for false positives affecting business applications.",
                        RecommendedAction = "Check Event ID 1125 in Defender Operational log for details. Add indicators to allow list if legitimate.",
                        Component = "Network Protection" });
            }
            catch { }
        }

        // Only the first three npdiag files and their first 2,000 lines are read; each file with
        // more than 10 lines mentioning error or fail raises its own Warning.
        foreach (var f in npFiles.Take(3))
        {
            try
            {
                var lines = File.ReadAllLines(f).Take(2000);
                int errorLines = 0;
                foreach (var line in lines)
                    if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
                        errorLines++;
                if (errorLines > 10)
                    result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                        Title = $"Network Protection Diagnostics Errors ({errorLines})",
                        Detail = $"{Path.GetFileName(f)} contains {errorLines} error/failure entries. NP may not be functioning correctly.",
                        RecommendedAction = "Review the npdiag log for WFP filter registration failures, driver issues, or connectivity problems.",
                        Component = "Network Protection" });
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // Offboarding info (RegOffboardingInfo.Json)
    // -------------------------------------------------------------------------
    private void ParseOffboardingInfo(MpSupportAnalysisResult result, string root)
    {
        string? path = FindFile(root, "RegOffboardingInfo.Json");
        if (path == null) return;
        try
        {
            string json = File.ReadAllText(path);
            // Empty text, "{}" and "null" count as no offboarding data and skip parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "{}" || json.Trim() == "null") return;
            using var doc = JsonDocument.Parse(json);
            var root2 = doc.RootElement;

            bool hasOffboardInfo = false;
            foreach (var prop in root2.EnumerateObject())
            {
                if (prop.Name.IndexOf("blob", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    prop.Name.IndexOf("offboard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hasOffboardInfo = true;
                    break;
                }
            }

            // Any property at all satisfies the second test, so the warning appears whenever the
            // root object has at least one property; the name scan above only sets the flag. A
            // non-object root throws in EnumerateObject and the catch adds nothing.
            if (hasOffboardInfo || root2.EnumerateObject().Any())
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                    Title = "Offboarding Configuration Present",
                    Detail = "RegOffboardingInfo.Json contains data. The device may have been offboarded or is in the process of offboarding from MDE.",
                    RecommendedAction = "Verify in MDE portal whether this device should still be onboarded. If accidental, re-onboard the device. Check offboarding expiry date.",
                    Component = "EDR / Sense" });
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Component versions from analyzer data (enrich the versions table)
    // -------------------------------------------------------------------------
    private void ParseAnalyzerComponentVersions(MpSupportAnalysisResult result, string root)
    {
        // The table is first seeded from the version fields set by the earlier parsers at this
        // point in the sequence. AddComponentIfMissing keeps the first entry per name, so these
        // take precedence over the same names found below.
        if (!string.IsNullOrWhiteSpace(result.PlatformVersion))
            AddComponentIfMissing(result, "MsMpEng.exe", result.PlatformVersion, "Antivirus Engine");
        if (!string.IsNullOrWhiteSpace(result.EngineVersion))
            AddComponentIfMissing(result, "MpEngine.dll", result.EngineVersion, "Antivirus Engine");
        if (!string.IsNullOrWhiteSpace(result.AvSignatureVersion))
            AddComponentIfMissing(result, "AV Signatures", result.AvSignatureVersion, "Update");

        string? analyzerTxt = FindFile(root, "MDEClientAnalyzer.txt");
        if (analyzerTxt != null)
        {
            try
            {
                // Keys must end in Version, Build or Release and be followed by ':' or '=' and a
                // dotted number, so "AMEngineVersion = 1.2.3" gives key AMEngineVersion and value
                // 1.2.3; a trailing '-' or '.' is trimmed from the value.
                var versionPattern = new System.Text.RegularExpressions.Regex(
                    @"^\s*(?<key>[A-Za-z][A-Za-z0-9_]+(?:Version|Build|Release))\s*[:=]\s*(?<val>[0-9]+\.[0-9][0-9\.\-]*)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                // The second pattern, tried only when the first fails, takes a file name with a
                // 2-5 character extension followed by a dotted version, so "Foo.dll   1.2.3" gives
                // Foo.dll and 1.2.3, categorised Other.
                var dotVerPattern = new System.Text.RegularExpressions.Regex(
                    @"^\s*(?<name>[A-Za-z0-9_\-\.]+\.\w{2,5})\s+:?\s+(?<ver>[0-9]+\.[0-9][0-9\.\-]*)",
                    System.Text.RegularExpressions.RegexOptions.Compiled);

                int lines = 0;
                foreach (var line in File.ReadLines(analyzerTxt))
                {
                    // At most 5,000 lines are read.
                    if (++lines > 5000) break;
                    var vm = versionPattern.Match(line);
                    if (vm.Success)
                    {
                        string key = vm.Groups["key"].Value;
                        string val = vm.Groups["val"].Value.TrimEnd('-', '.');
                        string cat = ClassifyVersionKey(key);
                        AddComponentIfMissing(result, key, val, cat);
                        // A key mentioning Sense sets the onboarding state only when nothing set
                        // it before; the text "Present (version found)" then no longer meets the
                        // not-onboarded test in DeriveAnalyzerIssues.
                        if (key.IndexOf("AMProduct", StringComparison.OrdinalIgnoreCase) >= 0) result.PlatformVersion ??= val;
                        else if (key.IndexOf("AMEngine", StringComparison.OrdinalIgnoreCase) >= 0) result.EngineVersion ??= val;
                        else if (key.IndexOf("Sense", StringComparison.OrdinalIgnoreCase) >= 0) result.SenseOnboardingState ??= "Present (version found)";
                    }
                    else
                    {
                        var dm = dotVerPattern.Match(line);
                        if (dm.Success)
                        {
                            string name = dm.Groups["name"].Value;
                            string ver = dm.Groups["ver"].Value.TrimEnd('-', '.');
                            if (ver.Length >= 3) AddComponentIfMissing(result, name, ver, ClassifyComponentName(name));
                        }
                    }
                }
            }
            catch { }
        }

        // FileVersions.txt uses the same file-name-and-version layout; names already in the table
        // are ignored.
        string? fileVersions = FindFile(root, "FileVersions.txt");
        if (fileVersions != null)
        {
            try
            {
                var fvPattern = new System.Text.RegularExpressions.Regex(
                    @"^\s*(?<name>[A-Za-z0-9_\-\.]+\.\w{2,5})\s+:?\s+(?<ver>[0-9]+\.[0-9][0-9\.\-]*)",
                    System.Text.RegularExpressions.RegexOptions.Compiled);
                foreach (var line in File.ReadLines(fileVersions))
                {
                    var m = fvPattern.Match(line);
                    if (m.Success)
                    {
                        string name = m.Groups["name"].Value;
                        string ver = m.Groups["ver"].Value.TrimEnd('-', '.');
                        if (ver.Length >= 3) AddComponentIfMissing(result, name, ver, ClassifyComponentName(name));
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Names compare case-insensitively and the first version recorded for a name is kept, so the
    /// order in which parsers call this decides which version wins.
    /// </summary>
    private static void AddComponentIfMissing(MpSupportAnalysisResult result, string name, string version, string category)
    {
        if (result.ComponentVersions.Any(c => c.FileName.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        result.ComponentVersions.Add(new MpSupportComponentVersion { FileName = name, Version = version, Category = category });
    }

    /// <summary>
    /// Tests run in order and the first match wins: "AMProductVersion" is Antivirus Engine,
    /// "NISSignatureVersion" is Network Inspection because nis is tested before signature, and
    /// "OSBuild" falls through to Platform.
    /// </summary>
    private static string ClassifyVersionKey(string key)
    {
        var lower = key.ToLowerInvariant();
        if (lower.Contains("amproduct") || lower.Contains("platform")) return "Antivirus Engine";
        if (lower.Contains("amengine") || lower.Contains("engine")) return "Antivirus Engine";
        if (lower.Contains("sense") || lower.Contains("edr")) return "EDR / Sense";
        if (lower.Contains("nis")) return "Network Inspection";
        if (lower.Contains("signature") || lower.Contains("definition")) return "Update";
        return "Platform";
    }

    /// <summary>
    /// First match wins: "WdNisDrv.sys" is Network Inspection rather than Driver because nis is
    /// tested first, "WdFilter.sys" is Driver, "MpSigStub.exe" is Update, and an unlisted name is
    /// Other.
    /// </summary>
    private static string ClassifyComponentName(string name)
    {
        var lower = name.ToLowerInvariant();
        if (lower.Contains("mssense") || lower.Contains("sense")) return "EDR / Sense";
        if (lower.Contains("msmpeng") || lower.Contains("mpcmdrun") || lower.Contains("mpengine") || lower.Contains("mprtp") || lower.Contains("mpam")) return "Antivirus Engine";
        if (lower.Contains("nis") || lower.Contains("nidri")) return "Network Inspection";
        if (lower.Contains("wdfilter") || lower.Contains("wdboot") || lower.Contains("wdnisdrv")) return "Driver";
        if (lower.Contains("mpsigstub") || lower.Contains("mpupdate")) return "Update";
        return "Other";
    }

     // -------------------------------------------------------------------------
    // Compute summary values from analyzer data
    // -------------------------------------------------------------------------
    private void ComputeAnalyzerSummaryData(MpSupportAnalysisResult result, string root)
    {
        // Each target is looked for only while still null, or for the protection flag while false,
        // so values already set by the XML or Get-MpComputerStatus parsers are kept and, within
        // the text, the first matching line wins. At most 8,000 lines are read.
        string? analyzerTxt = FindFile(root, "MDEClientAnalyzer.txt");
        if (analyzerTxt != null)
        {
            try
            {
                // Timestamps need a four-digit year and two-digit month and day separated by '-'
                // or '/', then 'T' or a space and hh:mm:ss.
                var scanPattern = new System.Text.RegularExpressions.Regex(
                    @"(?:QuickScanEndTime|LastQuickScan\w*)\s*[:=]\s*(?<dt>\d{4}[-/]\d{2}[-/]\d{2}[T ]\d{2}:\d{2}:\d{2})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var fullScanPattern = new System.Text.RegularExpressions.Regex(
                    @"(?:FullScanEndTime|LastFullScan\w*)\s*[:=]\s*(?<dt>\d{4}[-/]\d{2}[-/]\d{2}[T ]\d{2}:\d{2}:\d{2})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var sigAgePattern = new System.Text.RegularExpressions.Regex(
                    @"(?:AntivirusSignatureAge|AntispywareSignatureAge|SignatureAge)\s*[:=]\s*(?<val>\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var sigTimePattern = new System.Text.RegularExpressions.Regex(
                    @"(?:AntivirusSignatureLastUpdated|SignatureLastUpdated|AntispywareSignatureLastUpdated)\s*[:=]\s*(?<dt>\d{4}[-/]\d{2}[-/]\d{2}[T ]\d{2}:\d{2}:\d{2})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var rtpPattern = new System.Text.RegularExpressions.Regex(
                    @"(?:RealTimeProtectionEnabled|AMServiceEnabled|RealTimeScanDirection)\s*[:=]\s*(?<val>\w+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var qsAgePattern = new System.Text.RegularExpressions.Regex(
                    @"(?:QuickScanAge)\s*[:=]\s*(?<val>\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                var fsAgePattern = new System.Text.RegularExpressions.Regex(
                    @"(?:FullScanAge)\s*[:=]\s*(?<val>\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

                int lines = 0;
                foreach (var line in File.ReadLines(analyzerTxt))
                {
                    if (++lines > 8000) break;

                    if (result.LastQuickScanUtc == null)
                    {
                        var m = scanPattern.Match(line);
                        // DateTime.TryParse uses the current culture and yields an unspecified
                        // kind, which ToUniversalTime treats as local time, so the stored value is
                        // shifted by this machine's offset.
                        if (m.Success && DateTime.TryParse(m.Groups["dt"].Value, out var dt))
                            result.LastQuickScanUtc = dt.ToUniversalTime();
                    }

                    if (result.LastFullScanUtc == null)
                    {
                        var m = fullScanPattern.Match(line);
                        if (m.Success && DateTime.TryParse(m.Groups["dt"].Value, out var dt))
                            result.LastFullScanUtc = dt.ToUniversalTime();
                    }

                    if (result.SignatureAgeHours == null)
                    {
                        var m = sigAgePattern.Match(line);
                        if (m.Success && int.TryParse(m.Groups["val"].Value, out int days))
                            result.SignatureAgeHours = (double)days * 24;
                    }

                    if (result.SignatureTimestampUtc == null)
                    {
                        var m = sigTimePattern.Match(line);
                        if (m.Success && DateTime.TryParse(m.Groups["dt"].Value, out var dt))
                        {
                            result.SignatureTimestampUtc = dt.ToUniversalTime();
                            // When no age line came first, the age is derived from the timestamp
                            // against the current time, so a timestamp 36 hours before now gives
                            // 36.
                            result.SignatureAgeHours ??= (DateTime.UtcNow - result.SignatureTimestampUtc.Value).TotalHours;
                        }
                    }

                    // Any of the three keys with False or 0 sets the flag, including
                    // RealTimeScanDirection with a value of 0.
                    if (!result.RealTimeProtectionDisabled)
                    {
                        var m = rtpPattern.Match(line);
                        if (m.Success)
                        {
                            string val = m.Groups["val"].Value;
                            if (val.Equals("False", StringComparison.OrdinalIgnoreCase) || val == "0")
                                result.RealTimeProtectionDisabled = true;
                        }
                    }

                    // Age lines give whole days and are used only if no earlier step set them.
                    if (result.LastQuickScanUtcGapDays == null)
                    {
                        var m = qsAgePattern.Match(line);
                        if (m.Success && int.TryParse(m.Groups["val"].Value, out int d))
                            result.LastQuickScanUtcGapDays = d;
                    }

                    if (result.LastFullScanUtcGapDays == null)
                    {
                        var m = fsAgePattern.Match(line);
                        if (m.Success && int.TryParse(m.Groups["val"].Value, out int d))
                            result.LastFullScanUtcGapDays = d;
                    }
                }
            }
            catch { }
        }

        string? analyzerXml = FindFile(root, "MDEClientAnalyzer.xml");
        if (analyzerXml != null)
        {
            try
            {
                // The XML is loaded a second time and every element is visited, with names matched
                // by substring, so "AntivirusSignatureAge" hits the SignatureAge branch. Value
                // includes all descendant text, so container elements rarely parse as numbers and
                // are passed over.
                var doc = XDocument.Load(analyzerXml);
                foreach (var el in doc.Descendants())
                {
                    string elName = el.Name.LocalName;
                    string val = el.Value?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(val)) continue;

                    // For each element only the first branch whose name test and parse both
                    // succeed runs, and each target is set only while null.
                    if (elName.IndexOf("QuickScanAge", StringComparison.OrdinalIgnoreCase) >= 0 && int.TryParse(val, out int qd))
                        result.LastQuickScanUtcGapDays ??= qd;
                    else if (elName.IndexOf("FullScanAge", StringComparison.OrdinalIgnoreCase) >= 0 && int.TryParse(val, out int fd))
                        result.LastFullScanUtcGapDays ??= fd;
                    else if (elName.IndexOf("SignatureAge", StringComparison.OrdinalIgnoreCase) >= 0 && int.TryParse(val, out int sd))
                        result.SignatureAgeHours ??= (double)sd * 24;
                    else if (elName.IndexOf("AMProductVersion", StringComparison.OrdinalIgnoreCase) >= 0 && val.Contains('.'))
                        result.PlatformVersion ??= val;
                    else if (elName.IndexOf("AMEngineVersion", StringComparison.OrdinalIgnoreCase) >= 0 && val.Contains('.'))
                        result.EngineVersion ??= val;
                    else if (elName.IndexOf("RealTimeProtectionEnabled", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (val.Equals("False", StringComparison.OrdinalIgnoreCase) || val == "0")
                            result.RealTimeProtectionDisabled = true;
                    }
                }
            }
            catch { }
        }

        // Compute gap days from timestamps if xml didn't provide them
        var nowUtc = DateTime.UtcNow;
        // Gaps from timestamps are fractional days against the current time, so a quick scan 36
        // hours ago gives 1.5.
        if (result.LastQuickScanUtc != null && result.LastQuickScanUtcGapDays == null)
            result.LastQuickScanUtcGapDays = (nowUtc - result.LastQuickScanUtc.Value).TotalDays;
        if (result.LastFullScanUtc != null && result.LastFullScanUtcGapDays == null)
            result.LastFullScanUtcGapDays = (nowUtc - result.LastFullScanUtc.Value).TotalDays;
        if (result.SignatureTimestampUtc != null && result.SignatureAgeHours == null)
            result.SignatureAgeHours = (nowUtc - result.SignatureTimestampUtc.Value).TotalHours;
    }

    // -------------------------------------------------------------------------
    // Derive issues from analyzer data
    // -------------------------------------------------------------------------
    private void DeriveAnalyzerIssues(MpSupportAnalysisResult result)
    {
        // Check if device not onboarded
        if (result.SenseOnboardingState == null || result.SenseOnboardingState.Contains("0") || result.SenseOnboardingState == "Not Onboarded")
        {
            // The issue is suppressed when any registry-style row named OnboardingState has the
            // value "1". OnboardingState 0 in RegOnboardedInfoCurrent.Json gives the state
            // "State=0" and a row with value "0", so the issue is raised; when the state is still
            // null the issue is raised unless such a row exists.
            if (!result.RegistrySample.Any(r => r.Name.Equals("OnboardingState", StringComparison.OrdinalIgnoreCase) && r.Value == "1"))
                result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                    Title = "Device Not Onboarded to MDE",
                    Detail = "OnboardingState is not 1 in the registry. The EDR sensor is not reporting to the MDE portal. No threat detection, alerting, or response capabilities are active.",
                    RecommendedAction = "Run the MDE onboarding script from Security Settings > Endpoints > Onboarding. Verify network connectivity to *.securitycenter.windows.com.",
                    Component = "EDR / Sense" });
        }

        // Connectivity failures
        var endpointFail = result.ConnectivityResults.Where(c => c.Status == "Error").ToList();
        // Error rows from both the XML tests and the text scans count. More than three failures
        // make it an Error, otherwise a Warning, so 4 failures give an Error; the detail names the
        // first five endpoints.
        if (endpointFail.Count > 0)
            result.Issues.Add(new MpSupportIssue { Severity = endpointFail.Count > 3 ? MpSupportIssueSeverity.Error : MpSupportIssueSeverity.Warning,
                Title = $"{endpointFail.Count} Cloud Connectivity Failures",
                Detail = $"Failed endpoints: " + string.Join(", ", endpointFail.Take(5).Select(c => c.Endpoint)),
                RecommendedAction = "Check proxy/firewall rules. Required URLs: *.wdcp.microsoft.com, *.wd.microsoft.com, *.blob.core.windows.net, *.securitycenter.windows.com. Use the MDE connectivity test tool for validation.",
                Component = "Connectivity" });

        // Event log error threshold
        var senseLog = result.EventLogs.FirstOrDefault(e => e.FileName.IndexOf("sense", StringComparison.OrdinalIgnoreCase) >= 0);
        // Only the first event log whose file name contains sense is checked, and it needs more
        // than 10 Error-level events in its sample.
        if (senseLog != null && senseLog.SampleErrors > 10)
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                Title = "EDR Sensor Event Log Errors",
                Detail = $"{senseLog.SampleErrors} errors in {senseLog.FileName}. The EDR sensor may be experiencing issues communicating with the cloud or processing telemetry.",
                RecommendedAction = "Review sense.evtx in Event Viewer. Common causes: proxy issues, clock skew, disk space, service conflicts.",
                Component = "EDR / Sense" });

        var utcLog = result.EventLogs.FirstOrDefault(e => e.FileName.IndexOf("utc", StringComparison.OrdinalIgnoreCase) >= 0);
        // The telemetry check uses the first file name containing utc and a higher threshold of
        // more than 20 errors.
        if (utcLog != null && utcLog.SampleErrors > 20)
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Warning,
                Title = "DiagTrack/UTC Telemetry Errors",
                Detail = $"{utcLog.SampleErrors} errors in {utcLog.FileName}. Connected User Experiences and Telemetry service issues may affect MDE data upload.",
                RecommendedAction = "Verify DiagTrack service is running. Check 'Allow Telemetry' group policy. Ensure Level 2 (Enhanced) minimum for MDE.",
                Component = "Telemetry" });
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------
    private static string? FindFile(string root, string fileName)
    {
        // The name is passed as a search pattern with no wildcards, so it selects files with
        // exactly that name; when several folders hold one, whichever the enumeration yields first
        // is used. Any I/O error returns null, which every caller treats as absent.
        try
        {
            return Directory.GetFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault();
        }
        catch { return null; }
    }

    private static string? TryGetString(JsonElement el, string property)
    {
        // String values come back unquoted and other kinds as their JSON text, so the number 1
        // becomes "1". TryGetProperty throws when the element is not an object, which the callers'
        // try blocks absorb.
        if (el.TryGetProperty(property, out var val))
            return val.ValueKind == JsonValueKind.String ? val.GetString() : val.ToString();
        return null;
    }

    /// <summary>
    /// Tests run in order and the first hit wins, so a URL containing both wdcp and blob.core is
    /// labelled MAPS / Cloud Protection; anything unmatched is Cloud Service.
    /// </summary>
    private static string ClassifyMdeEndpoint(string url)
    {
        var lower = url.ToLowerInvariant();
        if (lower.Contains("securitycenter")) return "MDE Portal / EDR";
        if (lower.Contains("wdcp") || lower.Contains("wd.microsoft")) return "MAPS / Cloud Protection";
        if (lower.Contains("blob.core")) return "Sample Upload / Storage";
        if (lower.Contains("events.data")) return "Telemetry (UTC)";
        if (lower.Contains("settings-win")) return "Settings Service";
        if (lower.Contains("update") || lower.Contains("windowsupdate") || lower.Contains("delivery")) return "Windows Update";
        if (lower.Contains("smartscreen")) return "SmartScreen";
        if (lower.Contains("login") || lower.Contains("sts")) return "Authentication";
        return "Cloud Service";
    }

    // -------------------------------------------------------------------------
    // SCHANNEL / SSL_00010002.txt - TLS configuration
    // -------------------------------------------------------------------------
    private void ParseSchannelConfig(MpSupportAnalysisResult result, string root)
    {
        string? schannel = FindFile(root, "SCHANNEL.txt");
        string? sslInfo = FindFile(root, "SSL_00010002.txt");
        var tlsIssues = new List<string>();

        // Both files go through this local function, which appends to the shared tlsIssues list,
        // so a problem seen in both files is listed twice in the final detail.
        void ParseReg(string? path)
        {
            if (path == null) return;
            try
            {
                string content = File.ReadAllText(path);
                string lower = content.ToLowerInvariant();
                // These checks scan the whole file, not a single entry. A flag is set when the
                // value name is followed by the offending value (0 for Enabled, 1 for DisabledByDefault).
                if (lower.Contains("tls 1.2") && System.Text.RegularExpressions.Regex.IsMatch(lower, @"\benabled""?\s*(?:[:=]|reg_dword)\s*(?:dword:|0x)?0+\b"))
                    tlsIssues.Add("TLS 1.2 may be disabled");
                // Both flags also need "tls 1.2" somewhere in the file. This test accepts 1 with
                // optional leading zeros and an optional dword: or 0x prefix on the lowercased
                // text, so a line like DisabledByDefault=dword:00000001 matches.
                if (lower.Contains("tls 1.2") && System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bdisabledbydefault""?\s*(?:[:=]|reg_dword)\s*(?:dword:|0x)?0*1\b"))
                    tlsIssues.Add("TLS 1.2 DisabledByDefault=1");

                // Rows are built from the original-case text, first 200 lines only, and bracketed
                // lines set the key path, starting from SCHANNEL.
                var lines = content.Split('\n');
                string section = "SCHANNEL";
                foreach (var line in lines.Take(200))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        section = trimmed[1..^1];
                        continue;
                    }
                    // A line qualifies when it has '=' or both REG_ and ':'. It is split at
                    // whichever of '=' or ':' comes first, so Enabled=dword:00000000 becomes name
                    // Enabled and value dword:00000000, with surrounding quotes trimmed from both.
                    if (trimmed.Contains("=") || (trimmed.Contains("REG_") && trimmed.Contains(":")))
                    {
                        var parts = trimmed.Split(new[] { '=', ':' }, 2);
                        if (parts.Length == 2)
                        {
                            result.RegistrySample.Add(new MpSupportRegistryValue
                            {
                                KeyPath = section,
                                Name = parts[0].Trim().Trim('"'),
                                Value = parts[1].Trim().Trim('"')
                            });
                        }
                    }
                }
            }
            catch { }
        }

        ParseReg(schannel);
        ParseReg(sslInfo);

        // All TLS findings from both files are merged into one Error issue whose PolicySource
        // names the fixed TLS 1.2 protocol key.
        if (tlsIssues.Count > 0)
        {
            result.Issues.Add(new MpSupportIssue { Severity = MpSupportIssueSeverity.Error,
                Title = "TLS 1.2 Configuration Issue",
                Detail = "SCHANNEL/SSL settings indicate TLS 1.2 problems: " + string.Join("; ", tlsIssues) + ". MDE requires TLS 1.2 for all cloud communication.",
                RecommendedAction = "Enable TLS 1.2: Set HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2\\Client - Enabled=1, DisabledByDefault=0. Also set .NET: SchUseStrongCrypto=1.",
                Component = "Connectivity",
                PolicySource = "HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2" });
        }
    }
}
