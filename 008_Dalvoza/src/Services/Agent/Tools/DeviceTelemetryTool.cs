using System.Text;
using System.Text.Json;
using static Dalvoza.Services.MachineInvestigationService;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Answers questions about the device the agent is currently investigating, from the
/// Advanced Hunting snapshot already collected. One instance per section group, so a
/// question about vulnerabilities gets the vulnerability tables and not the login list.
/// No tenant calls: the snapshot is the data.
/// </summary>
public sealed class DeviceTelemetryTool : IAgentTool
{
    /// <summary>Table name as a person would say it, where it is not just the name spaced out.</summary>
    private static readonly Dictionary<string, string> Display = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AvDetections"] = "antivirus detection",
        ["AsrEvents"] = "ASR event",
        ["SecureConfigGaps"] = "secure configuration gap",
        ["PersistenceAndRecon"] = "persistence and reconnaissance",
    };
    private readonly Func<DeviceSnapshot?> _provider;
    private readonly Func<string, CollectorSnapshotStore.Snapshot?>? _collector;
    private readonly string[] _sections;
    private readonly int _maxRows;

    public string Name { get; }
    public string Description { get; }
    public IReadOnlyList<string> Triggers { get; }

    public DeviceTelemetryTool(
        string name,
        string description,
        IReadOnlyList<string> triggers,
        IReadOnlyList<string> sections,
        Func<DeviceSnapshot?> provider,
        int maxRows = 25,
        Func<string, CollectorSnapshotStore.Snapshot?>? collector = null)
    {
        Name = name;
        Description = description;
        Triggers = triggers;
        _sections = sections.ToArray();
        _provider = provider;
        _maxRows = maxRows;
        _collector = collector;
    }

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        var snap = _provider();
        if (snap is null)
            return Task.FromResult(AgentToolResult.Unavailable(
                "No Advanced Hunting snapshot has been collected for this device yet. Run the investigation first."));

        var sb = new StringBuilder();
        var populated = 0;
        var total = 0;
        var notChecked = new List<string>();
        var answerSections = new Dictionary<string, List<Dictionary<string, JsonElement>>>(StringComparer.OrdinalIgnoreCase);

        // Which areas this question is actually about. "What's blocked?" should not come
        // back with vulnerabilities, logons and secure-config gaps too.
        var topics = AgentTopics.Detect(request.Question);
        var scope = AgentTopics.Narrow(_sections, topics);
        // True when the topic filter left out some of this tool's sections; it changes the
        // empty-result wording and adds the "also has" note below.
        var scopedDown = scope.Count < _sections.Length;

        foreach (var section in scope)
        {
            ct.ThrowIfCancellationRequested();

            // A section that failed is said so, rather than shown as empty. Empty means the
            // device did nothing; this means we do not know, and people act differently on the two.
            if (snap.Errors.TryGetValue(section, out var err))
            {
                notChecked.Add($"{section}: {err}");
                continue;
            }
            if (!snap.Sections.TryGetValue(section, out var rows) || rows.Count == 0)
                continue;

            var all = rows;
            var matched = false;
            if (topics.Count > 0)
            {
                var matching = rows.Where(r => AgentTopics.Matches(RowText(r), topics)).ToList();
                // Narrowing only applies when some rows match and some do not. If none match, or
                // all do, every row stays, so a topic word that appears in no cell never empties a
                // table the question was routed to.
                if (matching.Count > 0 && matching.Count < rows.Count)
                {
                    rows = matching;
                    matched = true;
                }
            }

            populated++;
            total += rows.Count;
            // Copies the list so the structured answer holds its own rows, unaffected by later
            // reassignment of rows.
            answerSections[section] = [.. rows];

            // With only one section in scope the tool's own name already says what the table is,
            // so no heading.
            if (scope.Count > 1)
            {
                sb.AppendLine($"**{Humanise(section)}** ({rows.Count} row{(rows.Count == 1 ? "" : "s")})");
                sb.AppendLine();
            }

            AppendTable(sb, [.. rows.Take(_maxRows)]);

            // Counts against the matched rows, not all rows: 40 matches with maxRows 15 reads "25
            // more rows not shown".
            if (rows.Count > _maxRows)
                sb.AppendLine($"_{rows.Count - _maxRows} more row{(rows.Count - _maxRows == 1 ? "" : "s")} not shown._");
            if (matched)
                sb.AppendLine($"_Showing the {rows.Count} of {all.Count} {Humanise(section)} rows that match your question._");
            sb.AppendLine();
        }

        // Nothing shown. If every in-scope section failed the answer is Unavailable rather than
        // Empty, because failed is not the same as empty.
        if (populated == 0)
        {
            if (notChecked.Count > 0)
                return Task.FromResult(AgentToolResult.Unavailable(
                    $"This data could not be queried for {snap.DeviceName}: {string.Join("; ", notChecked)}"));

            // A question about one area must not come back "nothing found in all your Defender
            // telemetry" when only the tables for that area were looked at.
            var asked = scopedDown ? string.Join(" and ", scope.Select(Humanise)) : null;
            return Task.FromResult(AgentToolResult.Empty(
                "nothing found",
                asked is null
                    ? $"Advanced Hunting returned no matching rows for {snap.DeviceName} in the investigation window. " +
                      "That is a measurement, not a gap: the tables were queried and were empty."
                    : $"No {asked} rows for {snap.DeviceName} in the investigation window. That " +
                      "is a measurement, not a gap: the table was queried and was empty."));
        }

        // Partial failures are still listed after the tables, so a good answer from some sections
        // does not hide that others could not be read.
        if (notChecked.Count > 0)
        {
            sb.AppendLine("_Not checked: " + string.Join("; ", notChecked) + "_");
            sb.AppendLine();
        }

        if (scopedDown)
        {
            // Sections this tool owns that were left out of scope but do hold rows, so the reader
            // knows more is there.
            var elsewhere = _sections
                .Except(scope, StringComparer.OrdinalIgnoreCase)
                .Where(s => snap.Sections.TryGetValue(s, out var r) && r.Count > 0)
                .Select(Humanise)
                .ToList();
            if (elsewhere.Count > 0)
            {
                sb.AppendLine("_Focused on your question. This device also has " +
                    string.Join(", ", elsewhere) + " in the same window - ask about those to see them._");
                sb.AppendLine();
            }
        }

        var rowCount = $"{total} row{(total == 1 ? "" : "s")}";
        return Task.FromResult(AgentToolResult.Ok(
            sb.ToString().TrimEnd(),
            summary: rowCount,
            answer: DeviceTelemetryAnswers.Build(snap.DeviceName, answerSections, snap.Sections, Field, request.Question, _collector?.Invoke(snap.DeviceName))));
    }

    /// <summary>
    /// A reply column: the exact name first, then the same name ignoring case.
    /// </summary>
    private static string Field(Dictionary<string, JsonElement> row, string key)
    {
        // Exact key first, because a case-insensitive scan walks the whole row.
        if (row.TryGetValue(key, out var v))
            return Stringify(v).Trim();
        foreach (var kvp in row)
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                return Stringify(kvp.Value).Trim();
        return string.Empty;
    }

    /// <summary>Every field name and cell of a row as one string, for spotting a topic word in any of them.</summary>
    private static string RowText(Dictionary<string, JsonElement> row)
    {
        var sb = new StringBuilder();
        foreach (var kvp in row)
        {
            sb.Append(kvp.Key).Append(' ');
            // Strings are taken raw so topic words are matched without the JSON quotes that
            // ToString would keep.
            sb.Append(kvp.Value.ValueKind == JsonValueKind.String
                ? kvp.Value.GetString()
                : kvp.Value.ToString()).Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A markdown table. Defender rows carry many columns, far too wide to show, so we keep
    /// the ones a person would read: the timestamp, what it was, how bad, what it is, and who
    /// was involved.
    /// </summary>
    private static void AppendTable(StringBuilder sb, List<Dictionary<string, JsonElement>> rows)
    {
        var columns = SelectColumns(rows);
        if (columns.Count == 0) return;

        // Single-row cells get 300 characters against 90 in a multi-row table, because they have
        // the full width.
        if (rows.Count == 1)
        {
            // A single row reads better as field: value pairs than as a one-line table.
            sb.AppendLine("| Field | Value |");
            sb.AppendLine("| --- | --- |");
            foreach (var c in columns)
            {
                var v = Cell(rows[0], c, max: 300);
                // Empty fields are left out rather than shown as blank rows.
                if (v.Length > 0) sb.AppendLine($"| {Humanise(c)} | {v} |");
            }
            sb.AppendLine();
            return;
        }

        sb.AppendLine("| " + string.Join(" | ", columns.Select(Humanise)) + " |");
        // Markdown needs a separator row with one cell per header cell.
        sb.AppendLine("| " + string.Join(" | ", columns.Select(_ => "---")) + " |");
        foreach (var row in rows)
            sb.AppendLine("| " + string.Join(" | ", columns.Select(c => Cell(row, c, max: 90))) + " |");
        sb.AppendLine();
    }

    /// <summary>
    /// Up to six columns a person would read, that at least one returned row actually sets.
    /// Priority picks them: time, what happened, how bad, and the subject of it.
    /// </summary>
    private static List<string> SelectColumns(List<Dictionary<string, JsonElement>> rows)
    {
        var keys = new List<string>();
        foreach (var row in rows)
            foreach (var key in row.Keys)
                if (!IsNoiseColumn(key) && !keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    keys.Add(key);

        // A column survives only if some row gives it a real value; HasValue treats "0" and
        // "false" as unset, so flag columns that are false on every row drop out too.
        keys = keys.Where(k => rows.Any(r => r.TryGetValue(k, out var v) && HasValue(Stringify(v)))).ToList();

        // A single row is shown as field/value pairs down the page, so width is no concern there
        // and every set column is kept.
        if (rows.Count == 1 || keys.Count <= 6)
            return keys;

        // Ranks by Priority, ties by original order, keeps the first six, then puts them back in
        // the order they first appeared, so the table reads in row order rather than in priority
        // order. Example: eight keys whose priorities are 0,2,4,4,6,1,3,5 keep the ones ranked
        // 0,1,2,3,4,4 and drop the 5 and the 6.
        return keys
            .Select((k, i) => (k, p: Priority(k), i))
            .OrderBy(x => x.p)
            .ThenBy(x => x.i)
            .Take(6)
            .OrderBy(x => x.i)
            .Select(x => x.k)
            .ToList();
    }

    // "DeviceName" is the same for every row because these are per-device tables, and "ReportId"
    // is noise: neither helps the answer.
    private static bool IsNoiseColumn(string key) =>
        key.Equals("DeviceName", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DeviceId", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ReportId", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("TenantId", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("MachineGroup", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lower is more important. Time first, then what and how bad, the subject, and
    /// only then the command line and the opaque identifiers that crowd a table out.</summary>
    private static int Priority(string key)
    {
        var k = key.ToLowerInvariant();
        // Order of these tests matters: "LastSeenTime" contains "time" and "name"-free keys like
        // "AccountName" contain both "account" and "name", and the first test that hits wins, so
        // AccountName ranks 2, not 3.
        if (k.Contains("timestamp") || k.Contains("time")) return 0;
        // Severity and the summary before the object they apply to.
        if (k.Contains("severity") || k.Contains("title") || k.Contains("action")) return 1;
        if (k.Contains("name") || k.Contains("cve") || k.Contains("rule")) return 2;
        if (k.Contains("account") || k.Contains("user") || k.Contains("remote") || k.Contains("path")) return 3;
        if (k.Contains("commandline") || k.Contains("command")) return 5;
        // "id" is tested late on purpose: it is a substring of many words, and checking it earlier
        // would push columns such as "SensorHealthValid" or any name ending in "...id..." down to
        // 6.
        if (k.Contains("id") || k.Contains("sha") || k.Contains("hash")) return 6;
        return 4;
    }

    private static bool HasValue(string s) =>
        !string.IsNullOrWhiteSpace(s) && !(s == "0" || s == "false" || s == "False");

    private static string Cell(Dictionary<string, JsonElement> row, string key, int max)
    {
        if (!row.TryGetValue(key, out var el)) return string.Empty;
        var s = Stringify(el);
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // A pipe or a line break inside a cell would break the table for the whole row.
        s = s.Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();
        // Cut after escaping, so the limit counts the backslashes added; a cut can fall between a
        // backslash and its pipe.
        return s.Length > max ? s[..max] + "…" : s;
    }

    private static string Stringify(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        JsonValueKind.String => e.GetString() ?? string.Empty,
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : e.GetDouble().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Array => string.Join(", ", e.EnumerateArray().Select(Stringify).Where(s => s.Length > 0)),
        _ => e.ToString(),
    };

    private static string Humanise(string section)
    {
        // Spaces the words back out: AsrEvents -> "Asr Events" is harmless in a model reply,
        // but these turn up in the chat too, so we get "ASR event" because that is what it is.
        if (Display.TryGetValue(section, out var name)) return name;
        var sb = new StringBuilder();
        for (var i = 0; i < section.Length; i++)
        {
            // A space only at a lower-to-upper change, so runs of capitals stay together:
            // "SensorHealth" -> "Sensor Health", "DeviceInfo" -> "Device Info".
            if (i > 0 && char.IsUpper(section[i]) && !char.IsUpper(section[i - 1]))
                sb.Append(' ');
            sb.Append(section[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The device-telemetry tools, grouped so a question reaches the tables it is about.
    /// Routing on the group, not on one word per table: "who owns the machine" should find device
    /// information, and a question about exposure should find vulnerabilities and CVEs.
    /// </summary>
    public static IEnumerable<IAgentTool> CreateSet(
        Func<DeviceSnapshot?> provider,
        Func<string, CollectorSnapshotStore.Snapshot?>? collector = null)
    {
        yield return new DeviceTelemetryTool(
            "get_device_facts",
            "Device identity, OS, onboarding state, sensor health and exposure level for the device under investigation.",
            ["os", "operating system", "onboard", "onboarding", "sensor", "health", "last seen",
             "exposure", "who owns", "machine group", "tags", "internet facing", "joined",
             "version", "build", "what kind of device", "device info", "device details"],
            ["DeviceInfo", "SensorHealth"], provider);

        // Several trigger words such as "compromise" and "threat" appear in more than one tool, so
        // such questions reach more than one group.
        yield return new DeviceTelemetryTool(
            "get_device_alerts",
            "Defender alerts raised against the device under investigation.",
            ["alert", "alerts", "incident", "detection", "severity", "attack", "technique",
             "mitre", "triggered", "fired", "compromise", "compromised", "breach", "breached",
             "hacked", "infected", "owned", "malicious", "threat", "threats", "ioc", "indicator", "anything bad"],
            ["Alerts"], provider, maxRows: 30);

        yield return new DeviceTelemetryTool(
            "get_device_vulnerabilities",
            "Open CVEs on the device under investigation, with CVSS score and exploit availability.",
            ["cve", "vulnerability", "vulnerabilities", "patch", "patching", "unpatched", "cvss",
             "exploit", "update", "outdated", "software", "tvm"],
            ["Vulnerabilities"], provider, maxRows: 30);

        // The enforcement tool is the only one given the collector, and also shares "firewall"
        // triggers with the config-gap tool, so a firewall question can reach both.
        yield return new DeviceTelemetryTool(
            "get_device_enforcement",
            "What Defender actually blocked, warned or audited on the device: ASR, antivirus, App Control, Device Control, Windows Firewall and network protection.",
            ["asr", "attack surface", "block", "blocked", "warn", "audit", "enforcement", "antivirus", "av",
             "malware", "quarantine", "app control", "wdac", "device control", "usb", "removable",
             "network protection", "smartscreen", "exploit guard", "firewall", "windows firewall",
             "defender firewall", "inbound", "outbound connection", "blocked connection", "port blocked",
             "threat", "threats", "detected", "detection", "detections", "virus", "trojan", "ransomware"],
            ["AsrEvents", "AvDetections", "AppControlEvents", "DeviceControlEvents", "NetworkProtectionEvents", "FirewallEvents"],
            provider, maxRows: 15, collector: collector);

        yield return new DeviceTelemetryTool(
            "get_device_activity",
            "Notable activity on the device: process launches, outbound network connections, logons, file writes and persistence.",
            ["process", "processes", "command line", "powershell", "script", "network", "connection",
             "outbound", "remote ip", "port", "logon", "login", "sign in", "failed logon", "brute",
             "file", "wrote", "dropped", "persistence", "scheduled task", "service", "registry",
             "run key", "suspicious", "activity", "behaviour", "behavior", "lateral", "rdp",
             "compromise", "compromised", "breach", "hacked", "infected", "malicious",
             "credential theft", "credential dump", "credentials", "lsass", "mimikatz", "stolen", "exfiltrat"],
            ["SuspiciousProcesses", "Network", "Logons", "SuspiciousFileWrites", "Persistence", "PersistenceAndRecon"],
            provider, maxRows: 15);

        yield return new DeviceTelemetryTool(
            "get_device_config_gaps",
            "Secure configuration assessment items the device is failing, including firewall profile state.",
            ["config", "configuration", "secure config", "baseline", "compliance", "compliant",
             "hardening", "gap", "misconfigured", "scid", "benchmark", "firewall", "windows firewall",
             "defender firewall", "firewall profile", "firewall enabled", "turned off", "configuration gap", "config gap"],
            ["SecureConfigGaps"], provider, maxRows: 40);
    }
}
