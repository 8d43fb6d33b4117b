using System.Text;
using System.Text.Json;

namespace Dalvoza.Services;

/// <summary>
/// Pulls a broad per-device evidence pack for the AI-native Machine Investigation
/// feature. Fires 16 small KQL queries per selection against the same
/// Advanced Hunting backend the rest of the agent uses; results are
/// fed verbatim to the local AI for cross-signal reasoning.
///
/// Per-section failures are recorded rather than thrown, so a slow
/// endpoint can't stall the entire run — the failure is stamped onto
/// each device snapshot so the AI doesn't conclude "host is clean"
/// when in fact we just didn't see.
/// </summary>
public sealed class MachineInvestigationService
{
    private readonly AdvancedHuntingService _ah;

    public MachineInvestigationService(AdvancedHuntingService ah)
    {
        _ah = ah ?? throw new ArgumentNullException(nameof(ah));
    }

    /// <summary>
    /// Fire every per-section query in parallel (capped at maxParallel),
    /// return a flat list of per-section result entries. Caller pivots
    /// these into a per-device evidence object.
    /// </summary>
    public async Task<IReadOnlyList<InvestigationQueryResult>> RunPackAsync(
        IReadOnlyList<InvestigationQuery> pack,
        IProgress<(int done, int total, string last)>? progress = null,
        int maxParallel = 3,
        CancellationToken ct = default)
    {
        // A null or empty pack returns an empty list without touching the backend.
        if (pack == null || pack.Count == 0) return Array.Empty<InvestigationQueryResult>();

        // Each task writes only its own index, so the results keep pack order no matter which
        // query finishes first. This needs no locking.
        var results = new InvestigationQueryResult[pack.Count];
        // maxParallel must be at least 1; at 3, no more than three section queries are in flight
        // at once.
        using var sem = new SemaphoreSlim(maxParallel);
        var done = 0;
        var tasks = pack.Select(async (q, i) =>
        {
            // Acquire the slot outside the try, so the finally only releases a slot this task
            // actually holds. Cancellation while waiting throws out through Task.WhenAll instead
            // of becoming a failed section.
            await sem.WaitAsync(ct);
            try
            {
                var raw = await _ah.RunQueryRawAsync(q.Kql, ct);
                if (!raw.Success)
                {
                    results[i] = new InvestigationQueryResult
                    {
                        Section = q.Section,
                        Success = false,
                        ErrorMessage = raw.ErrorMessage ?? $"HTTP {raw.HttpStatusCode}",
                    };
                    return;
                }
                results[i] = new InvestigationQueryResult
                {
                    Section = q.Section,
                    Success = true,
                    Rows = ParseRows(raw.ResponseBody),
                };
            }
            catch (Exception ex)
            {
                results[i] = new InvestigationQueryResult
                {
                    Section = q.Section,
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                // Tasks finish on different threads, so the counter is bumped atomically. Failed
                // sections count as done too, so progress always reaches pack.Count when no
                // cancellation escapes.
                var d = Interlocked.Increment(ref done);
                progress?.Report((d, pack.Count, q.Section));
                sem.Release();
            }
        });
        await Task.WhenAll(tasks);
        // All slots are filled here, because every path through a task that acquired the semaphore
        // assigns its index.
        return results;
    }

    // ── KQL pack construction ──────────────────────────────────────────
    //
    // Every section filters DeviceName to the user's selected devices.

    public sealed record InvestigationQuery(string Section, string Kql);

    /// <summary>
    /// Pivot per-section rows out of a flat InvestigationQueryResult[]
    /// into one DeviceSnapshot per device, keyed by short device name.
    /// Failed sections are recorded in each snapshot's Errors map.
    /// </summary>
    public IReadOnlyList<DeviceSnapshot> SplitByDevice(
        IReadOnlyList<string> devices,
        IReadOnlyList<InvestigationQueryResult> results)
    {
        // Device keys compare by short name without regard to case, so "HOST01" and "host01.corp"
        // share one snapshot.
        var byDevice = new Dictionary<string, DeviceSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in devices)
        {
            var key = ShortName(d);
            // When two inputs share a short name, the first spelling is kept as the snapshot's
            // DeviceName.
            if (!byDevice.ContainsKey(key)) byDevice[key] = new DeviceSnapshot { DeviceName = d };
        }

        foreach (var r in results)
        {
            if (!r.Success)
            {
                // Stamp the failure onto every device so this section
                // reads as unavailable rather than "no events found".
                foreach (var snap in byDevice.Values)
                    snap.Errors[r.Section] = r.ErrorMessage ?? "unknown error";
                continue;
            }
            foreach (var row in r.Rows)
            {
                var rowDevice = FindString(row, "DeviceName");
                var key = ShortName(rowDevice);
                // Rows with no usable DeviceName cannot be attributed to a device and are dropped.
                if (string.IsNullOrEmpty(key)) continue;
                if (!byDevice.TryGetValue(key, out var snap))
                {
                    // Partial-match fallback — KQL `in~` should be exact
                    // but DeviceName can include FQDN suffixes on some
                    // tenants. Pick the device whose short name is a
                    // prefix of the row's value or vice versa.
                    snap = byDevice.Values.FirstOrDefault(s =>
                        key.StartsWith(ShortName(s.DeviceName), StringComparison.OrdinalIgnoreCase)
                        || ShortName(s.DeviceName).StartsWith(key, StringComparison.OrdinalIgnoreCase));
                    // Rows that match no selected device are discarded.
                    if (snap == null) continue;
                }
                // A section bucket is created only when a device has at least one row, so an
                // absent key with no Errors entry means the query succeeded with no hits.
                if (!snap.Sections.TryGetValue(r.Section, out var bucket))
                {
                    bucket = new List<Dictionary<string, JsonElement>>();
                    snap.Sections[r.Section] = bucket;
                }
                bucket.Add(row);
            }
        }
        // Holds one snapshot per distinct short name, including devices that produced no rows.
        return byDevice.Values.ToList();
    }

    private static string BuildDeviceInList(IReadOnlyList<string> devices)
    {
        var sb = new StringBuilder("dynamic([");
        for (var i = 0; i < devices.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('\'');
            // Escape backslashes before quotes. Doing it the other way round would double the
            // backslash added for the quote. For example, O'Neil becomes 'O\'Neil' inside the
            // dynamic list.
            sb.Append(devices[i].Replace("\\", "\\\\").Replace("'", "\\'"));
            sb.Append('\'');
        }
        sb.Append("])");
        return sb.ToString();
    }

    private static List<Dictionary<string, JsonElement>> ParseRows(string? responseBody)
    {
        var rows = new List<Dictionary<string, JsonElement>>();
        // An empty or whitespace body yields zero rows, not an error.
        if (string.IsNullOrWhiteSpace(responseBody)) return rows;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            JsonElement resultsEl;
            // The results array is accepted under either casing of the property name.
            if (!doc.RootElement.TryGetProperty("Results", out resultsEl) &&
                !doc.RootElement.TryGetProperty("results", out resultsEl))
            {
                return rows;
            }
            foreach (var rowEl in resultsEl.EnumerateArray())
            {
                var dict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in rowEl.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
                rows.Add(dict);
            }
        }
        catch { throw; /* malformed JSON — caller records the section as failed */ }
        return rows;
    }

    private static string FindString(Dictionary<string, JsonElement> row, string name)
    {
        if (!row.TryGetValue(name, out var v)) return "";
        // Non-string values fall back to their raw text; for example, the number 5 becomes "5".
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Null => "",
            _ => v.ToString(),
        };
    }

    /// <summary>
    /// Cuts at the first dot, so "host01.contoso.local" becomes "host01". A leading dot (dot == 0)
    /// leaves the string whole, and null or blank input gives "".
    /// </summary>
    private static string ShortName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        var s = input.Trim();
        var dot = s.IndexOf('.');
        if (dot > 0) s = s[..dot];
        return s;
    }

    /// <summary>
    /// Output of one section's query. Section name mirrors the kql
    /// purpose so the prompt builder can format deterministically.
    /// </summary>
    public sealed class InvestigationQueryResult
    {
        public string Section   { get; init; } = "";
        public bool   Success   { get; init; }
        public string? ErrorMessage { get; init; }
        public List<Dictionary<string, JsonElement>> Rows { get; init; } = new();
    }

    /// <summary>
    /// Per-device pivot of every section's rows. Returned aggregate
    /// from MachineInvestigationService.SplitByDevice. Drives the
    /// per-device prompt to the AI layer.
    /// </summary>
    public sealed class DeviceSnapshot
    {
        public string DeviceName { get; init; } = "";
        /// <summary>
        /// Section and error names are matched without regard to case, in line with the
        /// case-insensitive row dictionaries.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, JsonElement>>> Sections { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Errors { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string ToJson()
        {
            // The property names here must match what FromJson reads back: deviceName, sections
            // and errors.
            return JsonSerializer.Serialize(new
            {
                deviceName = DeviceName,
                sections = Sections.ToDictionary(k => k.Key, v => (object)v.Value),
                errors = Errors,
            }, new JsonSerializerOptions { WriteIndented = false });
        }

        public static DeviceSnapshot FromJson(string json)
        {
            var snap = new DeviceSnapshot();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Building a new snapshot discards anything already added. This is safe only because
            // the name is read before sections and errors are filled.
            if (root.TryGetProperty("deviceName", out var dnEl))
                snap = new DeviceSnapshot { DeviceName = dnEl.GetString() ?? "" };
            if (root.TryGetProperty("sections", out var secEl) && secEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in secEl.EnumerateObject())
                {
                    var rows = new List<Dictionary<string, JsonElement>>();
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var rowEl in prop.Value.EnumerateArray())
                        {
                            // Non-object entries in a section array are skipped rather than
                            // failing the load.
                            if (rowEl.ValueKind != JsonValueKind.Object) continue;
                            var d = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                            foreach (var p in rowEl.EnumerateObject()) d[p.Name] = p.Value.Clone();
                            rows.Add(d);
                        }
                    }
                    // A section whose value is not an array still gets an empty bucket, so its key
                    // survives the round trip.
                    snap.Sections[prop.Name] = rows;
                }
            }
            if (root.TryGetProperty("errors", out var errEl) && errEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in errEl.EnumerateObject())
                    snap.Errors[prop.Name] = prop.Value.GetString() ?? "unknown error";
            }
            return snap;
        }
    }

    public IReadOnlyList<InvestigationQuery> BuildQueryPack(IReadOnlyList<string> devices, int lookbackDays)
    {
        // Placeholder swapped for the real device list once the pack is built.
        static string DeviceNamePredicate() => "__DEVICE_PREDICATE__";

        // With no devices, no queries are produced. This keeps an empty dynamic([]) list out of
        // any query.
        if (devices == null || devices.Count == 0) return Array.Empty<InvestigationQuery>();
        // Lookback is held to 1..30 days; for example, 0 becomes 1 and 90 becomes 30.
        var days = Math.Clamp(lookbackDays, 1, 30);
        var deviceList = BuildDeviceInList(devices);
        // Only event-table sections use this window. DeviceInfo, Vulnerabilities, SecureConfigGaps
        // and SensorHealth report current state and ignore the lookback.
        var since = $"Timestamp > ago({days}d)";

        // Each entry is a complete, self-contained KQL string that
        // returns a flat result set the UI can render as a table.
        var queries = new List<InvestigationQuery>
        {
            new("DeviceInfo",
@"DeviceInfo
| where " + DeviceNamePredicate() + @"
| summarize arg_max(Timestamp, *) by DeviceId
| project DeviceName, DeviceId, OSPlatform, OSVersion, OSBuild, OSArchitecture,
          OSVersionInfo, OSDistribution,
          OnboardingStatus, DeviceType, DeviceSubtype, DeviceCategory,
          MachineGroup, PublicIP, LoggedOnUsers,
          SensorHealthState, IsAzureADJoined, JoinType,
          ExposureLevel, AssetValue, IsInternetFacing,
          DeviceManualTags, DeviceDynamicTags,
          Model, Vendor,
          CloudPlatforms, AzureVmId, AzureResourceId, AzureVmSubscriptionId,
          MitigationStatus, ConnectivityType,
          DlpInfo, OsBuildRevision"),

            // Top per-CVE rollup enriched from the vulnerability KB,
            // highest CVSS first.
            new("Vulnerabilities",
@"DeviceTvmSoftwareVulnerabilities
| where " + DeviceNamePredicate() + @"
| where isnotempty(CveId)
| join kind=leftouter (
    DeviceTvmSoftwareVulnerabilitiesKB
    | project CveId, CvssScore, CveSupportability, IsExploitAvailable,
              KbVulnerabilitySeverityLevel = VulnerabilitySeverityLevel,
              PublishedDate
  ) on CveId
| project DeviceName, CveId, CvssScore, VulnerabilitySeverityLevel,
          SoftwareName, SoftwareVendor, SoftwareVersion,
          IsExploitAvailable, CveSupportability,
          RecommendedSecurityUpdate, PublishedDate
| top 30 by CvssScore desc"),

            // AlertEvidence joined back to AlertInfo on AlertId gives
            // Title + Category + Severity per device hit. Bounded to
            // the 50 most-recent rows.
            new("Alerts",
$"AlertEvidence\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| join kind=inner (AlertInfo) on AlertId\r\n| project Timestamp, DeviceName, AlertId, Title, Category, Severity, ServiceSource,\r\n          DetectionSource, AttackTechniques\r\n| top 50 by Timestamp desc"),

            // Processes spawned by script hosts and commonly abused
            // system binaries. Bounded to 60 events.
            new("SuspiciousProcesses",
$"DeviceProcessEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where InitiatingProcessFileName in~\r\n    (\"powershell.exe\",\"pwsh.exe\",\"wscript.exe\",\"cscript.exe\",\"mshta.exe\",\r\n     \"rundll32.exe\",\"regsvr32.exe\",\"certutil.exe\",\"bitsadmin.exe\",\"cmd.exe\")\r\n| project Timestamp, DeviceName, InitiatingProcessFileName, FileName, ProcessCommandLine,\r\n          AccountName, InitiatingProcessAccountName\r\n| top 60 by Timestamp desc"),

            // Network connections to unusual destinations. Filters
            // down to non-standard ports + public remote IPs rather
            // than dumping every TCP/UDP flow.
            new("Network",
$"DeviceNetworkEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType == \"ConnectionSuccess\"\r\n| where RemotePort !in (80, 443, 53, 88, 445, 389, 636, 3389, 5985, 5986)\r\n| where RemoteIPType == \"Public\"\r\n| summarize Count = count(), FirstSeen = min(Timestamp), LastSeen = max(Timestamp)\r\n    by DeviceName, RemoteIP, RemotePort, InitiatingProcessFileName\r\n| top 50 by Count desc"),

            // Logon events: failed and successful logons grouped by
            // logon type and failure reason.
            new("Logons",
$"DeviceLogonEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType in (\"LogonFailed\",\"LogonSuccess\")\r\n| summarize Count = count(), Users = make_set(AccountName, 20), LastSeen = max(Timestamp)\r\n    by DeviceName, ActionType, LogonType, FailureReason\r\n| top 40 by Count desc"),

            // .exe/.dll/.ps1 drops to Temp, Downloads, AppData\Local\Temp
            // and Users\Public. Common initial-access pattern.
            new("SuspiciousFileWrites",
$"DeviceFileEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType == \"FileCreated\"\r\n| where FileName endswith \".exe\" or FileName endswith \".dll\" or FileName endswith \".ps1\"\r\n| where FolderPath has_any (\"\\\\Temp\\\\\",\"\\\\Downloads\\\\\",\"\\\\AppData\\\\Local\\\\Temp\\\\\",\"\\\\Users\\\\Public\\\\\")\r\n| project Timestamp, DeviceName, FileName, FolderPath, SHA256,\r\n          InitiatingProcessFileName, InitiatingProcessAccountName\r\n| top 40 by Timestamp desc"),

            // ASR rule fires.
            new("AsrEvents",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType startswith \"Asr\"\r\n| summarize Count = count(), LastSeen = max(Timestamp)\r\n    by DeviceName, ActionType, InitiatingProcessFileName, FileName\r\n| top 40 by Count desc"),

            // Defender AV detections plus SmartScreen warnings and
            // user overrides.
            new("AvDetections",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType in~ (\"AntivirusDetection\",\"AntivirusDetectionEvent\",\"AntivirusEmergencyUpdate\",\"SmartScreenUrlWarning\",\"SmartScreenAppWarning\",\"SmartScreenUserOverride\")\r\n| project Timestamp, DeviceName, ActionType, FileName, FolderPath, SHA256,\r\n          InitiatingProcessFileName, AdditionalFields\r\n| top 50 by Timestamp desc"),

            // Registry persistence keys commonly abused: Run/RunOnce,
            // Services, Winlogon, IFEO.
            new("Persistence",
$"DeviceRegistryEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType in~ (\"RegistryValueSet\",\"RegistryKeyCreated\")\r\n| where RegistryKey has_any (\r\n    \"\\\\CurrentVersion\\\\Run\",\r\n    \"\\\\CurrentVersion\\\\RunOnce\",\r\n    \"\\\\Services\\\\\",\r\n    \"\\\\Winlogon\\\\\",\r\n    \"\\\\Image File Execution Options\\\\\")\r\n| project Timestamp, DeviceName, ActionType, RegistryKey, RegistryValueName,\r\n          RegistryValueData, InitiatingProcessFileName\r\n| top 50 by Timestamp desc"),

            // Secure-configuration assessment gaps: applicable but
            // non-compliant settings, latest assessment per config.
            new("SecureConfigGaps",
@"DeviceTvmSecureConfigurationAssessment
| where " + DeviceNamePredicate() + @"
| summarize arg_max(Timestamp, *) by DeviceId, ConfigurationId
| where IsApplicable == true and IsCompliant == false
| project DeviceName, ConfigurationId, ConfigurationCategory,
          ConfigurationSubcategory, IsCompliant, Timestamp
| order by ConfigurationCategory asc, ConfigurationId asc"),

            // ── App Control for Business (consolidated AppControl* events)
            new("AppControlEvents",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType startswith \"AppControl\"\r\n| summarize Count = count(), LastSeen = max(Timestamp),\r\n            SampleAdditionalFields = any(AdditionalFields)\r\n    by DeviceName, ActionType, FileName, FolderPath, InitiatingProcessFileName\r\n| top 60 by Count desc"),

            // ── Device control (PnpDevice* + new SKU consolidated family)
            new("DeviceControlEvents",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType startswith \"Pnp\"\r\n     or ActionType startswith \"DeviceControl\"\r\n     or ActionType in~ (\"RemovableStoragePolicyTriggered\",\"PrinterConnectionBlocked\",\"UsbDriveMounted\",\"UsbDriveUnmounted\")\r\n| summarize Count = count(), LastSeen = max(Timestamp),\r\n            SampleAdditionalFields = any(AdditionalFields)\r\n    by DeviceName, ActionType\r\n| top 40 by Count desc"),

            // ── Network protection (browser-level)
            new("NetworkProtectionEvents",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType startswith \"NetworkProtection\"\r\n     or ActionType startswith \"ExploitGuard\"\r\n     or ActionType in~ (\"SmartScreenUrlWarning\",\"SmartScreenUrlBlocked\",\"SmartScreenUserOverride\")\r\n| summarize Count = count(), LastSeen = max(Timestamp)\r\n    by DeviceName, ActionType, RemoteUrl, InitiatingProcessFileName\r\n| top 40 by Count desc"),

            // ── Persistence + recon consolidated family
            new("PersistenceAndRecon",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType in~ (\r\n    \"ServiceInstalled\",\r\n    \"ScheduledTaskCreated\",\"ScheduledTaskUpdated\",\"ScheduledTaskDeleted\",\r\n    \"WmiBindEventFilterToConsumer\",\r\n    \"DriverLoad\",\r\n    \"RemoteDesktopConnection\")\r\n| summarize Count = count(), LastSeen = max(Timestamp)\r\n    by DeviceName, ActionType, InitiatingProcessFileName, FileName, FolderPath\r\n| top 40 by Count desc"),

            // ── Firewall (consolidated)
            new("FirewallEvents",
$"DeviceEvents\r\n| where {DeviceNamePredicate()}\r\n| where {since}\r\n| where ActionType startswith \"Firewall\"\r\n| summarize Count = count(), LastSeen = max(Timestamp),\r\n            SampleRemoteIP = any(RemoteIP), SampleRemotePort = any(RemotePort),\r\n            SampleAdditionalFields = any(AdditionalFields)\r\n    by DeviceName, ActionType, InitiatingProcessFileName\r\n| top 40 by Count desc"),

            // ── Sensor health (separate, very cheap, useful context for
            //    "host has gone silent" investigations).
            new("SensorHealth",
@"DeviceInfo
| where " + DeviceNamePredicate() + @"
| summarize arg_max(Timestamp, *) by DeviceId
| project DeviceName, DeviceId, SensorHealthState, OnboardingStatus,
          DeviceCategory, LastSeen = Timestamp"),
        };

        // Replace the placeholder predicate above with the real
        // device list.
        var finalised = new List<InvestigationQuery>(queries.Count);
        foreach (var q in queries)
        {
            // Every placeholder becomes a case-insensitive in~ over the escaped list. This is
            // applied after the pack is built, so each query carries the same device set.
            finalised.Add(q with { Kql = q.Kql.Replace("__DEVICE_PREDICATE__", $"DeviceName in~ ({deviceList})") });
        }
        return finalised;
    }
}
