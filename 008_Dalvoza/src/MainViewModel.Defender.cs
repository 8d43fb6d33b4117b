using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;

namespace Dalvoza;

/// <summary>
/// Antivirus status, the Defender event log, Defender policies (Group Policy and MDM Policy
/// Manager) and the ASR rule states.
/// </summary>
public partial class MainViewModel
{
    private const string DefenderOperationalLog = "Microsoft-Windows-Windows Defender/Operational";
    private const string DefenderPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows Defender";
    private const string PolicyManagerDevicePath = @"SOFTWARE\Microsoft\PolicyManager\current\device";
    private const int MaxLogEvents = 500;

    private DefenderStatus? _defenderStatus;
    private string? _platformStatusText;
    private string? _engineStatusText;
    private bool _platformUpToDate;
    private bool _engineUpToDate;
    private LatestFetchState _latestFetchState = LatestFetchState.Pending;
    private string _intuneEnrollmentDisplay = "";
    private string _logFilter = "All";
    private string _mdePolicySearchText = "";
    private string _policyManagerSearchText = "";
    private string _asrRuleSearchText = "";

    /// <summary>One MDM Policy Manager value: its area (the key under current\device), name and value.</summary>
    public sealed record PolicyManagerSetting(string Area, string Name, string Value);

    public DefenderStatus? DefenderStatus { get => _defenderStatus; private set => SetField(ref _defenderStatus, value); }
    public string? PlatformStatusText { get => _platformStatusText; private set => SetField(ref _platformStatusText, value); }
    public string? EngineStatusText { get => _engineStatusText; private set => SetField(ref _engineStatusText, value); }
    public bool PlatformUpToDate { get => _platformUpToDate; private set => SetField(ref _platformUpToDate, value); }
    public bool EngineUpToDate { get => _engineUpToDate; private set => SetField(ref _engineUpToDate, value); }
    public LatestFetchState LatestFetchState { get => _latestFetchState; private set => SetField(ref _latestFetchState, value); }
    public string IntuneEnrollmentDisplay { get => _intuneEnrollmentDisplay; private set => SetField(ref _intuneEnrollmentDisplay, value); }

    // ---- Defender event log --------------------------------------------------------------------

    public ObservableCollection<LogEntry> Logs { get; } = new();

    /// <summary>The AV events page's level chip: All, or a level name (Error, Warning, …).</summary>
    public string LogFilter
    {
        get => _logFilter;
        set { if (SetField(ref _logFilter, string.IsNullOrWhiteSpace(value) ? "All" : value)) OnPropertyChanged(nameof(FilteredLogs)); }
    }

    private DefenderThreatHistory? _threatHistory;

    /// <summary>The Threat history page: detections and quarantine over the last 90 days.</summary>
    public DefenderThreatHistory? ThreatHistory { get => _threatHistory; private set => SetField(ref _threatHistory, value); }

    private async Task LoadThreatHistoryAsync(string? target) =>
        ThreatHistory = await DefenderThreatHistoryService.LoadAsync(targetMachine: target);

    public IEnumerable<LogEntry> FilteredLogs => LogFilter == "All"
        ? Logs
        : Logs.Where(l => string.Equals(l.Level, LogFilter, StringComparison.OrdinalIgnoreCase));

    // ---- policies ------------------------------------------------------------------------------

    public ObservableCollection<PolicySetting> DefenderPolicies { get; } = new();
    public ObservableCollection<PolicyManagerSetting> PolicyManagerSettings { get; } = new();

    public string MdePolicySearchText
    {
        get => _mdePolicySearchText;
        set { if (SetField(ref _mdePolicySearchText, value ?? "")) OnPropertyChanged(nameof(FilteredDefenderPolicies)); }
    }

    public string PolicyManagerSearchText
    {
        get => _policyManagerSearchText;
        set { if (SetField(ref _policyManagerSearchText, value ?? "")) OnPropertyChanged(nameof(FilteredPolicyManagerSettings)); }
    }

    public IEnumerable<PolicySetting> FilteredDefenderPolicies => DefenderPolicies.Where(p =>
        Matches(MdePolicySearchText, p.DisplayName, p.Name, p.InterpretedValue, p.Source, p.Category));

    public IEnumerable<PolicyManagerSetting> FilteredPolicyManagerSettings => PolicyManagerSettings.Where(s =>
        Matches(PolicyManagerSearchText, s.Area, s.Name, s.Value));

    public void CopyPolicySetting(PolicySetting setting) => CopyText(FormatPolicySetting(setting));

    public void CopyPolicyManagerSetting(PolicyManagerSetting setting) => CopyText(FormatPolicyManagerSetting(setting));

    public void CopyAllMdePolicies() => CopyText(string.Join(Environment.NewLine, FilteredDefenderPolicies.Select(FormatPolicySetting)));

    public void CopyAllPolicyManagerSettings() => CopyText(string.Join(Environment.NewLine, FilteredPolicyManagerSettings.Select(FormatPolicyManagerSetting)));

    internal static string FormatPolicySetting(PolicySetting p) => $"{p.DisplayName}\t{p.InterpretedValue}\t{p.Source}";

    internal static string FormatPolicyManagerSetting(PolicyManagerSetting s) => $"{s.Area}\\{s.Name}\t{s.Value}";

    /// <summary>Blank search matches everything; otherwise any field containing the text, ignoring case.</summary>
    internal static bool Matches(string? search, params string?[] fields) =>
        string.IsNullOrWhiteSpace(search)
        || fields.Any(f => f?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    private void CopyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusText = "Copied to the clipboard.";
        }
        catch (Exception ex)
        {
            StatusText = "Could not copy: " + ex.Message;
        }
    }

    // ---- ASR -------------------------------------------------------------------------------------

    public ObservableCollection<AsrRuleState> AsrRuleStates { get; } = new();
    public ObservableCollection<AsrEventEntry> AsrRecentEvents { get; } = new();

    public int AsrTotalRules => AsrRuleStates.Count;
    public int AsrBlockingCount => AsrRuleStates.Count(r => r.IsProtecting);
    public int AsrAuditCount => AsrRuleStates.Count(r => r.Mode == AsrMode.Audit);
    public int AsrConflictCount => AsrRuleStates.Count(r => r.HasConflict);
    public int AsrLocalOnlyCount => AsrRuleStates.Count(r => r.IsLocalOnly);

    public string AsrRuleSearchText
    {
        get => _asrRuleSearchText;
        set { if (SetField(ref _asrRuleSearchText, value ?? "")) OnPropertyChanged(nameof(FilteredAsrRuleStates)); }
    }

    public IEnumerable<AsrRuleState> FilteredAsrRuleStates => AsrRuleStates.Where(r =>
        Matches(AsrRuleSearchText, r.Name, r.Category, r.ModeDisplay, r.Guid));

    public void ClearAsrRuleFilters() => AsrRuleSearchText = "";

    private void SetAsrRules(IEnumerable<AsrRuleState> rules)
    {
        Replace(AsrRuleStates, rules);
        OnPropertyChanged(nameof(AsrTotalRules));
        OnPropertyChanged(nameof(AsrBlockingCount));
        OnPropertyChanged(nameof(AsrAuditCount));
        OnPropertyChanged(nameof(AsrConflictCount));
        OnPropertyChanged(nameof(AsrLocalOnlyCount));
        OnPropertyChanged(nameof(FilteredAsrRuleStates));
    }

    private async Task LoadAsrRulesAsync(string? target)
    {
        var result = await AsrRuleStateService.LoadAsync(target);
        SetAsrRules(result.Rules);
        var events = await AsrEventLogService.LoadAsync(days: 7, maxEvents: 20, targetMachine: target);
        Replace(AsrRecentEvents, events.Events.OrderByDescending(e => e.Timestamp).Take(10));
    }

    // ---- loaders ---------------------------------------------------------------------------------

    private async Task LoadDefenderStatusAsync(string? target)
    {
        var status = await Task.Run(() => new DefenderStatusService().GetStatus(target, TimeSpan.FromSeconds(30)));
        DefenderStatus = status;
        PlatformStatusText = string.IsNullOrWhiteSpace(status.AMProductVersion) ? "Unknown" : status.AMProductVersion;
        EngineStatusText = string.IsNullOrWhiteSpace(status.AMEngineVersion) ? "Unknown" : status.AMEngineVersion;

        var (policies, managerSettings) = await Task.Run(() => (ReadDefenderPolicies(target), ReadPolicyManagerSettings(target)));
        Replace(DefenderPolicies, policies);
        Replace(PolicyManagerSettings, managerSettings);
        OnPropertyChanged(nameof(FilteredDefenderPolicies));
        OnPropertyChanged(nameof(FilteredPolicyManagerSettings));
    }

    private async Task LoadDefenderLogsAsync(string? target)
    {
        var entries = await Task.Run(() => ReadEventLog(target, DefenderOperationalLog, "*", MaxLogEvents));
        Replace(Logs, entries.Select(ToLogEntry));
        OnPropertyChanged(nameof(FilteredLogs));
    }

    /// <summary>Newest first, at most <paramref name="max"/> records of the channel matching the XPath query.</summary>
    private List<EventRecord> ReadEventLog(string? target, string channel, string query, int max)
    {
        var logQuery = new EventLogQuery(channel, PathType.LogName, query) { ReverseDirection = true };
        if (target is not null)
        {
            var (domain, user, password) = RemoteCredentialContext.ForHost(target);
            logQuery.Session = new EventLogSession(target, domain, user, password, SessionAuthentication.Default);
        }

        var records = new List<EventRecord>();
        using var reader = new EventLogReader(logQuery);
        for (var record = reader.ReadEvent(); record is not null && records.Count < max; record = reader.ReadEvent())
        {
            records.Add(record);
        }
        return records;
    }

    private static LogEntry ToLogEntry(EventRecord r)
    {
        string message;
        try { message = r.FormatDescription() ?? ""; }
        catch (EventLogException) { message = ""; }
        var xml = r.ToXml();
        var entry = new LogEntry
        {
            Time = r.TimeCreated ?? DateTime.MinValue,
            Id = r.Id,
            Level = r.LevelDisplayName ?? "",
            Message = message,
            ProviderName = r.ProviderName ?? "",
            Channel = r.LogName ?? "",
            MachineName = r.MachineName ?? "",
            ProcessId = r.ProcessId ?? 0,
            ThreadId = r.ThreadId ?? 0,
            RecordId = r.RecordId ?? 0,
            XmlProvider = () => xml,
        };
        r.Dispose();
        return entry;
    }

    /// <summary>Every value under the Defender Group Policy key, one setting per value.</summary>
    private static List<PolicySetting> ReadDefenderPolicies(string? target)
    {
        var list = new List<PolicySetting>();
        using var hive = target is null
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
        using var root = hive.OpenSubKey(DefenderPolicyPath);
        if (root is null) return list;

        void Walk(RegistryKey key, string relative)
        {
            foreach (var name in key.GetValueNames())
            {
                var raw = key.GetValue(name);
                list.Add(new PolicySetting
                {
                    Name = name,
                    DisplayName = relative.Length == 0 ? name : relative + "\\" + name,
                    InterpretedValue = raw is string[] multi ? string.Join("; ", multi) : raw?.ToString() ?? "",
                    RawValue = raw,
                    Source = "Group Policy",
                    Category = relative,
                });
            }
            foreach (var sub in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(sub);
                if (child is not null) Walk(child, relative.Length == 0 ? sub : relative + "\\" + sub);
            }
        }

        Walk(root, "");
        return list;
    }

    /// <summary>The values under PolicyManager\current\device, one per area and name.</summary>
    private static List<PolicyManagerSetting> ReadPolicyManagerSettings(string? target)
    {
        var list = new List<PolicyManagerSetting>();
        using var hive = target is null
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
        using var device = hive.OpenSubKey(PolicyManagerDevicePath);
        if (device is null) return list;

        foreach (var area in device.GetSubKeyNames().OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
        {
            using var key = device.OpenSubKey(area);
            if (key is null) continue;
            foreach (var name in key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                var raw = key.GetValue(name);
                list.Add(new PolicyManagerSetting(area, name, raw is string[] multi ? string.Join("; ", multi) : raw?.ToString() ?? ""));
            }
        }
        return list;
    }

    private const string EnrollmentsPath = @"SOFTWARE\Microsoft\Enrollments";

    /// <summary>The MDM (Intune) enrollment under the Enrollments key: "Enrolled (UPN)" or "Not enrolled".</summary>
    private async Task LoadIntuneEnrollmentAsync(string? target)
    {
        IntuneEnrollmentDisplay = await Task.Run(() =>
        {
            using var hive = target is null
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            using var enrollments = hive.OpenSubKey(EnrollmentsPath);
            foreach (var id in enrollments?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var key = enrollments!.OpenSubKey(id);
                if (key?.GetValue("ProviderID") as string == "MS DM Server")
                {
                    var upn = key.GetValue("UPN") as string;
                    return string.IsNullOrWhiteSpace(upn) ? "Enrolled" : $"Enrolled ({upn})";
                }
            }
            return "Not enrolled";
        });
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
