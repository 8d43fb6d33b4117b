using System.Globalization;
using System.Text;
using System.Text.Json;
using Dalvoza.ViewModels;

namespace Dalvoza.Services;

/// <summary>
/// Machine Investigator's offline engine: turns one device's Advanced Hunting snapshot into the
/// same report the AI path produces - a verdict, a markdown body and the four detail tables - by
/// rule, with no model and nothing leaving the machine.
/// </summary>
public sealed class LocalMachineAnalyzer
{
    /// <summary>Enforcement sections: the component each reports on and its documentation.</summary>
    private static readonly (string Section, string Component, string DocsUrl)[] EnforcementSections =
    {
        ("AvDetections", "Antivirus", "https://learn.microsoft.com/defender-endpoint/microsoft-defender-antivirus-windows"),
        ("AsrEvents", "Attack surface reduction", "https://learn.microsoft.com/defender-endpoint/attack-surface-reduction-rules-reference"),
        ("AppControlEvents", "App Control", "https://learn.microsoft.com/windows/security/application-security/application-control/app-control-for-business/"),
        ("DeviceControlEvents", "Device Control", "https://learn.microsoft.com/defender-endpoint/device-control-overview"),
        ("NetworkProtectionEvents", "Network protection", "https://learn.microsoft.com/defender-endpoint/network-protection"),
        ("FirewallEvents", "Firewall", "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"),
    };

    /// <summary>Activity sections and the kind each one is shown as.</summary>
    private static readonly (string Section, string Kind)[] ActivitySections =
    {
        ("SuspiciousProcesses", "Process"),
        ("Network", "Network"),
        ("Logons", "Logon"),
        ("SuspiciousFileWrites", "File write"),
        ("Persistence", "Persistence"),
        ("PersistenceAndRecon", "Persistence"),
    };

    public DeviceReport Analyze(MachineInvestigationService.DeviceSnapshot snap, int lookbackDays)
    {
        var vulns = Rows(snap, "Vulnerabilities")
            .Select(r => new CveDetail(
                Str(r, "CveId"),
                Num(r, "CvssScore"),
                Str(r, "VulnerabilitySeverityLevel"),
                Str(r, "SoftwareName"),
                Str(r, "SoftwareVendor"),
                Str(r, "SoftwareVersion"),
                Bool(r, "IsExploitAvailable")))
            .Where(v => v.Cve.Length > 0)
            .OrderByDescending(v => v.ExploitAvailable && v.CvssScore >= 7.0)
            .ThenByDescending(v => v.CvssScore)
            .ToList();

        var enforcement = new List<EnforcementDetail>();
        foreach (var (section, component, docs) in EnforcementSections)
        {
            foreach (var g in Rows(snap, section).GroupBy(r => Str(r, "ActionType"), StringComparer.OrdinalIgnoreCase))
            {
                if (g.Key.Length == 0) continue;
                // Summarised sections carry a Count column; event-level ones count one per row.
                int count = g.Sum(r => r.ContainsKey("Count") ? (int)Num(r, "Count") : 1);
                var sample = g.Select(r => Str(r, "FileName")).FirstOrDefault(s => s.Length > 0)
                             ?? g.Select(r => Str(r, "RemoteUrl")).FirstOrDefault(s => s.Length > 0) ?? "";
                string action = VerdictOf(g.Key);
                enforcement.Add(new EnforcementDetail(component, Spaced(g.Key), g.Key, action, count, sample, docs,
                    Priority: section == "AvDetections" && action == "Blocked" ? "high" : action == "Blocked" ? "medium" : "low"));
            }
        }

        var gaps = Rows(snap, "SecureConfigGaps")
            .Select(r => new ConfigGapDetail(
                Str(r, "ConfigurationId"),
                Or(Str(r, "ConfigurationName"), Str(r, "ConfigurationId")),
                Str(r, "ConfigurationCategory"),
                Str(r, "ConfigurationSubcategory"),
                "https://learn.microsoft.com/defender-vulnerability-management/tvm-security-recommendation"))
            .Where(g => g.ConfigurationId.Length > 0)
            .ToList();

        var activity = new List<ActivityDetail>();
        foreach (var (section, kind) in ActivitySections)
        {
            foreach (var r in Rows(snap, section))
            {
                var (summary, detail) = section switch
                {
                    "SuspiciousProcesses" => ($"{Str(r, "InitiatingProcessFileName")} started {Str(r, "FileName")}", Str(r, "ProcessCommandLine")),
                    "Network" => ($"{Str(r, "InitiatingProcessFileName")} to {Str(r, "RemoteIP")}:{Str(r, "RemotePort")}", ""),
                    "Logons" => ($"{Str(r, "ActionType")} ({Str(r, "LogonType")})", Str(r, "FailureReason")),
                    "SuspiciousFileWrites" => ($"{Str(r, "FileName")} written by {Str(r, "InitiatingProcessFileName")}", Str(r, "FolderPath")),
                    "Persistence" => ($"{Str(r, "ActionType")} by {Str(r, "InitiatingProcessFileName")}", Str(r, "RegistryKey")),
                    _ => ($"{Spaced(Str(r, "ActionType"))} by {Str(r, "InitiatingProcessFileName")}", Str(r, "FileName")),
                };
                activity.Add(new ActivityDetail(kind, summary, detail, r.ContainsKey("Count") ? (int)Num(r, "Count") : 1));
            }
        }

        var alerts = Rows(snap, "Alerts").ToList();
        bool highAlert = alerts.Any(r => Str(r, "Severity").Equals("High", StringComparison.OrdinalIgnoreCase));
        bool detections = enforcement.Any(e => e.Component == "Antivirus" && e.Verdict == "Blocked");
        bool exploitable = vulns.Any(v => v.Priority == "critical");

        // The same three verdicts the AI path detects, so both engines rank alike.
        string verdict = highAlert || detections || exploitable ? "🔴 Investigate now"
            : alerts.Count > 0 || vulns.Any(v => v.CvssScore >= 7.0) || gaps.Count > 0 || enforcement.Count > 0 ? "🟡 Needs attention"
            : "🟢 Healthy";

        var report = new DeviceReport
        {
            DeviceName = snap.DeviceName,
            Verdict = verdict,
            Body = BuildBody(snap, lookbackDays, verdict, alerts, vulns, enforcement, gaps, activity),
            HasErrors = snap.Errors.Count > 0,
            ErrorSummary = snap.Errors.Count == 0 ? "" : string.Join("; ", snap.Errors.Select(e => e.Key + ": " + e.Value)),
        };
        report.Vulnerabilities.AddRange(vulns);
        report.Enforcement.AddRange(enforcement);
        report.ConfigGaps.AddRange(gaps);
        report.Activity.AddRange(activity);
        return report;
    }

    private static string BuildBody(MachineInvestigationService.DeviceSnapshot snap, int lookbackDays, string verdict,
        List<Dictionary<string, JsonElement>> alerts, List<CveDetail> vulns, List<EnforcementDetail> enforcement,
        List<ConfigGapDetail> gaps, List<ActivityDetail> activity)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"**Verdict** - {verdict}");
        sb.AppendLine();
        sb.AppendLine($"Local analysis of **{snap.DeviceName}** over the last {lookbackDays} day(s).");
        sb.AppendLine();

        var info = Rows(snap, "DeviceInfo").FirstOrDefault();
        if (info is not null)
        {
            sb.AppendLine("**Device Facts**");
            sb.AppendLine($"- OS: {Or(Str(info, "OSPlatform"), "unknown")} {Str(info, "OSVersion")} build {Str(info, "OSBuild")}");
            sb.AppendLine($"- Sensor health: {Or(Str(info, "SensorHealthState"), "unknown")}; onboarding: {Or(Str(info, "OnboardingStatus"), "unknown")}");
            sb.AppendLine($"- Exposure level: {Or(Str(info, "ExposureLevel"), "unknown")}");
            sb.AppendLine();
        }

        sb.AppendLine("**Open Risks**");
        if (alerts.Count == 0 && vulns.Count == 0 && !enforcement.Any(e => e.Component == "Antivirus"))
            sb.AppendLine("- No alerts, vulnerabilities or antivirus detections in the snapshot.");
        foreach (var a in alerts.GroupBy(r => Str(r, "Title")).Take(10))
            sb.AppendLine($"- Alert: {a.Key} ({Str(a.First(), "Severity")}, {a.Count()} evidence row(s))");
        foreach (var v in vulns.Where(v => v.CvssScore >= 7.0).Take(10))
            sb.AppendLine($"- {v.Cve} (CVSS {v.CvssDisplay}{(v.ExploitAvailable ? ", exploit available" : "")}) in {v.SoftwareName} {v.SoftwareVersion}");
        foreach (var e in enforcement.Take(10))
            sb.AppendLine($"- {e.Component}: {e.FriendlyName} x{e.Count}{(e.Sample.Length > 0 ? $" ({e.Sample})" : "")}");
        sb.AppendLine();

        if (activity.Count > 0)
        {
            sb.AppendLine("**Notable Activity**");
            foreach (var a in activity.OrderByDescending(a => a.Count).Take(5))
                sb.AppendLine($"- {a.Kind}: {a.Summary}{(a.Count > 1 ? $" x{a.Count}" : "")}");
            sb.AppendLine();
        }

        if (gaps.Count > 0)
        {
            sb.AppendLine("**Configuration Gaps**");
            foreach (var g in gaps.Take(10))
                sb.AppendLine($"- {g.Category}: {g.FriendlyName}");
            sb.AppendLine();
        }

        // Sections that failed or came back empty, so a quiet report is not read as all clear.
        var empty = snap.Sections.Where(s => s.Value.Count == 0).Select(s => s.Key)
            .Concat(snap.Errors.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (empty.Count > 0)
        {
            sb.AppendLine("**Data Gaps**");
            sb.AppendLine("- No rows or failed: " + string.Join(", ", empty));
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Blocked, audited or reported, read from the ActionType's own wording.</summary>
    private static string VerdictOf(string actionType) =>
        actionType.Contains("Audit", StringComparison.OrdinalIgnoreCase) ? "Audited"
        : actionType.Contains("Block", StringComparison.OrdinalIgnoreCase)
          || actionType.Contains("Denied", StringComparison.OrdinalIgnoreCase)
          || actionType.Contains("Detection", StringComparison.OrdinalIgnoreCase) ? "Blocked"
        : "Reported";

    /// <summary>"AsrLsassCredentialTheftBlocked" reads as "Asr Lsass Credential Theft Blocked".</summary>
    private static string Spaced(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static IEnumerable<Dictionary<string, JsonElement>> Rows(MachineInvestigationService.DeviceSnapshot snap, string section) =>
        snap.Sections.TryGetValue(section, out var rows) ? rows : Enumerable.Empty<Dictionary<string, JsonElement>>();

    private static string Or(string v, string fallback) => v.Length > 0 ? v : fallback;

    private static string Str(Dictionary<string, JsonElement> row, string key) =>
        !row.TryGetValue(key, out var v) ? ""
        : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
        : v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? ""
        : v.ToString();

    private static double Num(Dictionary<string, JsonElement> row, string key) =>
        row.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble()
        : double.TryParse(Str(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static bool Bool(Dictionary<string, JsonElement> row, string key) =>
        row.TryGetValue(key, out var v) && (v.ValueKind == JsonValueKind.True
            || (v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase))
            || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));
}
