/*
 * Collects Defender's detection history and quarantine contents, on this machine or on a named
 * remote one, into one DefenderThreatHistory snapshot. LoadAsync first runs a PowerShell script
 * that looks up each Get-MpThreatDetection row in a Get-MpThreat catalog by ThreatID and returns
 * the rows as JSON. Each raw row is then turned into a DefenderThreatDetection with readable
 * severity, category, status and action names. Only after that succeeds does it run MpCmdRun
 * -Restore -ListAll and parse the text output line by line into quarantine items. A detection
 * failure yields a snapshot holding only Error, while a quarantine failure just leaves that list
 * empty.
 */
using System.Globalization;

namespace Dalvoza.Services;

/// <summary>
/// A single Defender threat detection on this device.
/// </summary>
public sealed class DefenderThreatDetection
{
    public string ThreatName       { get; init; } = "";
    public string SeverityDisplay  { get; init; } = "Unknown";
    public string CategoryDisplay  { get; init; } = "Unknown";
    public string ActionDisplay    { get; init; } = "Unknown";
    public string StatusDisplay    { get; init; } = "Unknown";
    /// <summary>
    /// The raw status number is kept next to StatusDisplay because IsActive tests the number, not
    /// the label.
    /// </summary>
    public int?   StatusId         { get; init; }
    /// <summary>
    /// Both times come from round-trip ISO 8601 strings produced by the script, and are null when
    /// Defender reported no time.
    /// </summary>
    public DateTime? InitialDetectionTime       { get; init; }
    public DateTime? LastThreatStatusChangeTime { get; init; }
    /// <summary>
    /// Already stripped of Defender's kind prefix, with no empty entries and no case-insensitive
    /// duplicates.
    /// </summary>
    public List<string> Resources   { get; init; } = new();
    public string?   ProcessName    { get; init; }
    public string?   DomainUser     { get; init; }
    /// <summary>
    /// True while the threat is unresolved: detected, allowed, or with its
    /// quarantine failed.
    /// </summary>
    public bool IsActive => StatusId is 1 or 5 or 102;

    /// <summary>
    /// The first affected resource (file path or domain) Defender reported.
    /// Empty when the signature did not produce a resource.
    /// </summary>
    public string PrimaryResource => Resources.Count > 0 ? Resources[0] : "";
}

/// <summary>An item sitting in Defender's quarantine vault.</summary>
public sealed class DefenderQuarantineItem
{
    /// <summary>
    /// Taken from the most recent ThreatName= line seen before this file line, or empty if none
    /// came first.
    /// </summary>
    public string ThreatName { get; init; } = "";
    /// <summary>Path of the quarantined file as MpCmdRun reports it.</summary>
    public string FilePath   { get; init; } = "";
}

/// <summary>
/// Snapshot of threat history gathered from Microsoft Defender.
/// </summary>
public sealed class DefenderThreatHistory
{
    /// <summary>
    /// Newest first, because the script sorts descending and the mapping keeps that order, and
    /// capped at 500 rows within the lookback window.
    /// </summary>
    public IReadOnlyList<DefenderThreatDetection> Detections    { get; init; } = [];
    public IReadOnlyList<DefenderQuarantineItem>  Quarantined   { get; init; } = [];
    /// <summary>
    /// Set when the snapshot object is built, so error snapshots carry a time as well.
    /// </summary>
    public DateTime CollectedUtc { get; init; } = DateTime.UtcNow;
    public string?  Error        { get; init; }

    public int ActiveThreatCount => Detections.Count(d => d.IsActive);
    /// <summary>
    /// Matches labels rather than numbers, so only severity ids 4 and 5 count; unmapped ids become
    /// "Unknown" and are excluded.
    /// </summary>
    public int SevereThreatCount => Detections.Count(d => d.SeverityDisplay is "Severe" or "High");

    /// <summary>
    /// DefaultIfEmpty supplies default(DateTime) when no detection has a time, and that value is
    /// turned into null; a detection stamped exactly DateTime.MinValue would also give null.
    /// </summary>
    public DateTime? MostRecentDetection =>
        Detections.Where(d => d.InitialDetectionTime is not null)
                  .Select(d => d.InitialDetectionTime!.Value)
                  .DefaultIfEmpty()
                  .Max() is var dt && dt != default
            ? dt
            : null;

    /// <summary>True when the history was read successfully (possibly empty).</summary>
    public bool Succeeded => Error is null;
}

/// <summary>
/// Reads Defender's detection history (through PowerShell's Defender module)
/// and its quarantine vault.
/// </summary>
public static partial class DefenderThreatHistoryService
{
    /// <summary>
    /// Applied separately to the detection run and the quarantine run, so one LoadAsync can wait
    /// roughly twice this long.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// A null or whitespace targetMachine reads the local device; otherwise both scripts run on
    /// that machine through Invoke-Command.
    /// </summary>
    public static async Task<DefenderThreatHistory> LoadAsync(
        int lookbackDays = 90, CancellationToken ct = default,
        string? targetMachine = null)
    {
        var (detections, error) = await LoadDetectionsAsync(lookbackDays, ct, targetMachine).ConfigureAwait(false);
        // A detection error returns right away, so the quarantine vault is never read in that
        // case.
        if (error is not null)
            return new DefenderThreatHistory { Error = error };

        // This call never reports errors, so a failed vault read looks the same as an empty vault.
        var quarantined = await LoadQuarantineAsync(ct, targetMachine).ConfigureAwait(false);
        return new DefenderThreatHistory { Detections = detections, Quarantined = quarantined };
    }

    private static async Task<(IReadOnlyList<DefenderThreatDetection> Detections, string? Error)>
        LoadDetectionsAsync(int lookbackDays, CancellationToken ct, string? targetMachine = null)
    {
        // The catalog is keyed by ThreatID as a string so lookups match whatever numeric type the
        // two cmdlets return. A detection with no catalog entry keeps the name "Unknown (ID n)"
        // and null severity and category. With a negative lookbackDays the cutoff lies in the
        // future and no rows pass.
        var script = DefenderPowerShell.ForMachine($$"""
            $cut = (Get-Date).AddDays(-{{lookbackDays}});
            $cat = @{};
            Get-MpThreat -ErrorAction SilentlyContinue | ForEach-Object { $cat[[string]$_.ThreatID] = $_ };
            Get-MpThreatDetection -ErrorAction SilentlyContinue |
              Where-Object { $_.InitialDetectionTime -ge $cut } |
              Sort-Object InitialDetectionTime -Descending |
              Select-Object -First 500 |
              ForEach-Object {
                $d = $_;
                $t = $cat[[string]$d.ThreatID];
                $name = 'Unknown (ID ' + $d.ThreatID + ')';
                $sev  = $null;
                $ctg  = $null;
                if ($t) { $name = [string]$t.ThreatName; $sev = [int]$t.SeverityID; $ctg = [int]$t.CategoryID }

                # Windows PowerShell 5.1's ConvertTo-Json emits DateTime in the legacy
                # "/Date(1234567890)/" form, which no standard JSON date parser accepts.
                # Formatting to round-trip ISO 8601 here is the only reliable fix.
                $det = $null;
                $chg = $null;
                if ($d.InitialDetectionTime)      { $det = $d.InitialDetectionTime.ToString('o') }
                if ($d.LastThreatStatusChangeTime) { $chg = $d.LastThreatStatusChangeTime.ToString('o') }

                [pscustomobject]@{
                  ThreatName  = $name
                  Severity    = $sev
                  Category    = $ctg
                  StatusId    = [int]$d.ThreatStatusID
                  ActionId    = [int]$d.CleaningActionID
                  Detected    = $det
                  Changed     = $chg
                  ProcessName = [string]$d.ProcessName
                  DomainUser  = [string]$d.DomainUser
                  Resources   = @($d.Resources)
                }
              }
            """, targetMachine);

        // Property names are matched without regard to case, and the ISO strings in Detected and
        // Changed are read as DateTime values.
        var (ok, rows, error) = await DefenderPowerShell
            .RunJsonAsync<List<RawDetection>>(script, DefaultTimeout, ct)
            .ConfigureAwait(false);

        if (!ok) return ([], error ?? "Unknown failure.");
        // Null only when the output is blank or a literal null; when there are no detections the
        // script emits "[]", which gives an empty list.
        if (rows is null) return ([], null); // Defender cmdlets present but no rows

        // Example: Resources ["file:_C:\x.exe", "file:_c:\X.EXE", ""] become ["C:\x.exe"].
        // Prefixes are removed, blanks dropped, and the first spelling of each case-insensitive
        // duplicate is kept. Blank process and user names become null.
        var list = rows.Select(r => new DefenderThreatDetection
        {
            ThreatName    = r.ThreatName ?? "Unknown",
            SeverityDisplay = SeverityName(r.Severity),
            CategoryDisplay = CategoryName(r.Category),
            StatusId      = r.StatusId,
            StatusDisplay = StatusName(r.StatusId),
            ActionDisplay = ActionName(r.ActionId),
            InitialDetectionTime      = r.Detected,
            LastThreatStatusChangeTime = r.Changed,
            ProcessName = Blank(r.ProcessName) ? null : r.ProcessName,
            DomainUser  = Blank(r.DomainUser)  ? null : r.DomainUser,
            Resources   = (r.Resources ?? [])
                .Select(CleanResource)
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        }).ToList();

        return (list, null);
    }

    /// <summary>
    /// Reads the quarantine vault with MpCmdRun, the Defender-bundled utility Microsoft
    /// documents for exactly this (<c>MpCmdRun -Restore -ListAll</c>).
    /// It does not require the Defender PowerShell module.
    /// </summary>
    private static async Task<IReadOnlyList<DefenderQuarantineItem>> LoadQuarantineAsync(
        CancellationToken ct, string? targetMachine = null)
    {
        string script;
        // The local path is resolved in this process, and no PowerShell run happens when MpCmdRun
        // cannot be found.
        if (string.IsNullOrWhiteSpace(targetMachine))
        {
            // Resolve the real install path instead of hardcoding a platform build number.
            var mpCmdRun = ResolveMpCmdRunPath();
            if (mpCmdRun is null) return [];
            // Single quotes are doubled so the path survives inside a PowerShell single-quoted
            // string; for example a'b becomes a''b.
            script = $"& '{mpCmdRun.Replace("'", "''")}' -Restore -ListAll";
        }
        else
        {
            // The target device's Defender holds the vault, so run there.
            script = DefenderPowerShell.ForMachine("""
                $root = Join-Path $env:ProgramData 'Microsoft\Windows Defender\Platform';
                $exe = $null;
                if (Test-Path $root) {
                  $exe = Get-ChildItem $root -Directory -ErrorAction SilentlyContinue |
                    Sort-Object LastWriteTimeUtc -Descending |
                    ForEach-Object { Join-Path $_.FullName 'MpCmdRun.exe' } |
                    Where-Object { Test-Path $_ } |
                    Select-Object -First 1;
                }
                if (-not $exe) { $exe = Join-Path $env:ProgramFiles 'Windows Defender\MpCmdRun.exe'; }
                if (Test-Path $exe) { & $exe -Restore -ListAll }
                """, targetMachine);
        }

        var (ok, output) = await DefenderPowerShell.RunRawAsync(script, DefaultTimeout, ct)
            .ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(output))
            return [];

        var items = new List<DefenderQuarantineItem>();
        var currentThreat = "";
        // Splitting on '\n' leaves any '\r' at the line end, and the Trim below removes it.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // MpCmdRun writes ThreatName= before its file: lines within one record.
            if (line.StartsWith("ThreatName", StringComparison.OrdinalIgnoreCase))
            {
                var eq = line.IndexOf('=');
                // A ThreatName line without '=' is stored whole.
                currentThreat = eq >= 0 ? line[(eq + 1)..].Trim() : line;
                continue;
            }
            // All other lines, such as headers or blank separators, are skipped.
            if (!line.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) continue;

            // "file:<path> quarantined at <timestamp>": strip the literal, ignore the timestamp.
            var entry = line[5..].Trim();
            var at = entry.IndexOf(" quarantined at ", StringComparison.OrdinalIgnoreCase);
            if (at > 0) entry = entry[..at].Trim();
            if (entry.Length == 0) continue;

            items.Add(new DefenderQuarantineItem
            {
                ThreatName = currentThreat,
                FilePath   = entry
            });
        }
        return items;
    }

    /// <summary>
    /// Locates MpCmdRun without hardcoding the Defender platform build: the newest
    /// platform folder first, then the Program Files install.
    /// </summary>
    internal static string? ResolveMpCmdRunPath()
    {
        // Any exception, for example a folder that cannot be listed, gives null, and the caller
        // then treats the vault as empty.
        try
        {
            var platformRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows Defender", "Platform");

            if (Directory.Exists(platformRoot))
            {
                // Platform folders are ordered newest first by last write time, and the first one
                // that actually contains MpCmdRun.exe wins.
                var platform = new DirectoryInfo(platformRoot)
                    .GetDirectories()
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .Select(d => Path.Combine(d.FullName, "MpCmdRun.exe"))
                    .FirstOrDefault(File.Exists);
                if (platform is not null) return platform;
            }

            // Used only when the Platform folder is missing or none of its subfolders contains the
            // executable.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Windows Defender", "MpCmdRun.exe");
            return File.Exists(fallback) ? fallback : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Defender prefixes each resource with its kind, for example "file:_C:\x.exe" or
    /// "containerfile:_C:\a.zip"; the prefix is dropped so the path reads as a path.
    /// </summary>
    private static string CleanResource(string? resource)
    {
        // Example: "containerfile:_C:\a.zip" becomes "C:\a.zip". Only the first ":_" counts, and
        // it must not be at index 0. Text without the marker is returned trimmed but otherwise
        // unchanged.
        if (Blank(resource)) return "";
        var s = resource!.Trim();
        var marker = s.IndexOf(":_", StringComparison.Ordinal);
        return marker > 0 ? s[(marker + 2)..].Trim() : s;
    }

    /// <summary>
    /// Id 3, null and any unlisted id all give "Unknown", which SevereThreatCount relies on to
    /// leave them uncounted.
    /// </summary>
    private static string SeverityName(int? id) => id switch
    {
        0 => "Unknown",
        1 => "Low",
        2 => "Moderate",
        4 => "High",
        5 => "Severe",
        _ => "Unknown"
    };

    /// <summary>
    /// Unlisted ids are shown as their number, so new status codes still appear; null shows as
    /// "Unknown".
    /// </summary>
    private static string StatusName(int? id) => id switch
    {
        0 => "Unknown",
        1 => "Detected",
        2 => "Cleaned",
        3 => "Quarantined",
        4 => "Removed",
        5 => "Allowed",
        6 => "Blocked",
        102 => "Quarantine failed",
        103 => "Remove failed",
        104 => "Allow failed",
        105 => "Abort failed",
        106 => "Clean failed",
        _       => id?.ToString(CultureInfo.InvariantCulture) ?? "Unknown"
    };

    /// <summary>
    /// Same fallback as StatusName: unlisted ids appear as digits, null as "Unknown".
    /// </summary>
    private static string ActionName(int? id) => id switch
    {
        0 => "Unknown",
        1 => "Clean",
        2 => "Quarantine",
        3 => "Remove",
        6 => "Allow",
        8 => "User defined",
        9 => "No action",
        10 => "Block",
        _  => id?.ToString(CultureInfo.InvariantCulture) ?? "Unknown"
    };

    /// <summary>
    /// Id 0 reads "Invalid", while null and unlisted ids such as 35 and 41 read "Unknown".
    /// </summary>
    private static string CategoryName(int? id) => id switch
    {
        0 => "Invalid",
        1 => "Adware",
        2 => "Spyware",
        3 => "Password stealer",
        4 => "Trojan downloader",
        5 => "Worm",
        6 => "Backdoor",
        7 => "Remote access trojan",
        8 => "Trojan",
        9 => "Email flooder",
        10 => "Keylogger",
        11 => "Dialer",
        12 => "Monitoring software",
        13 => "Browser modifier",
        14 => "Cookie",
        15 => "Browser plugin",
        16 => "AOL exploit",
        17 => "Nuker",
        18 => "Security disabler",
        19 => "Joke program",
        20 => "Hostile ActiveX control",
        21 => "Software bundler",
        22 => "Stealth notifier",
        23 => "Settings modifier",
        24 => "Tool bar",
        25 => "Remote control software",
        26 => "Trojan FTP",
        27 => "Potential unwanted software",
        28 => "ICQ exploit",
        29 => "Trojan telnet",
        30 => "Exploit",
        31 => "Filesharing program",
        32 => "Malware creation tool",
        33 => "Remote control software",
        34 => "Tool",
        36 => "Trojan denial of service",
        37 => "Trojan dropper",
        38 => "Trojan mass mailer",
        39 => "Trojan monitoring software",
        40 => "Trojan proxy server",
        42 => "Virus",
        43 => "Known",
        44 => "Unknown",
        45 => "SPP",
        46 => "Behavior",
        47 => "Vulnerability",
        48 => "Policy",
        49 => "EUS",
        50 => "Ransomware",
        51 => "ASR rule",
        _  => "Unknown"
    };

    /// <summary>
    /// Mirrors the pscustomobject the detection script emits; all fields are nullable because the
    /// script can emit $null for severity, category and both times.
    /// </summary>
    private sealed class RawDetection
    {
        public string? ThreatName { get; set; }
        public int? Severity      { get; set; }
        public int? Category      { get; set; }
        public int? StatusId      { get; set; }
        public int? ActionId      { get; set; }
        public DateTime? Detected { get; set; }
        public DateTime? Changed  { get; set; }
        public string? ProcessName { get; set; }
        public string? DomainUser  { get; set; }
        public List<string>? Resources { get; set; }
    }
}
