using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.ViewModels;

namespace Dalvoza;

/// <summary>
/// The main window's view model: one partial file per area, like MainWindow. This part holds the
/// refresh (all sources, or the ones a page watches), the page-level view models the window creates
/// on first visit, and the run facts the header and reports show.
/// </summary>
public partial class MainViewModel : INotifyPropertyChanged
{
    private bool _isBusy;
    private string _statusText = "";
    private DateTime _lastRefreshed = DateTime.MinValue;
    private string? _currentPageTag = "Overview";
    private SystemInfo? _currentSystem;

    public MainViewModel()
        : this(true)
    {
    }

    /// <summary>
    /// <paramref name="loadOnStart"/> false builds an idle view model (the batch report sets its
    /// target first and then refreshes it itself).
    /// </summary>
    public MainViewModel(bool loadOnStart)
    {
        InstalledAppsVm = new InstalledApplicationsViewModel(
            () => ScannerPolicySources.Where(s => s.IsSelected).ToList(),
            () => AdvancedHuntingVm?.RuleLevelOrder.Select(r => r.Level) ?? Enumerable.Empty<AppControlFileRuleLevel>());
        KbSearchCommand = new RelayCommand(_ => RunKbSearch());
        _wdacCipDirectory = DefaultCipDirectory;
        SelectedScannerTemplate = ScannerTemplates.FirstOrDefault(t => !t.IsBasePolicy) ?? ScannerTemplates[0];

        if (loadOnStart)
        {
            if (DemoModeService.Instance.IsDemoMode)
            {
                IsDemoDataLoaded = true;
                LoadDemoData();
            }
            else
            {
                _ = RefreshDataAsync();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    // ---- page view models (created by the window on first visit) ---------------------------

    private AdvancedHuntingViewModel? _advancedHuntingVm;
    private AiAnalysisViewModel? _aiAnalysisVm;
    private AsrEventsViewModel? _asrEventsVm;
    private MachineInvestigatorViewModel? _machineInvestigatorVm;
    private QuickActionsViewModel? _quickActionsVm;
    private DiagnosticsHubViewModel? _diagnosticsHubVm;
    private AdvancedNetworkingViewModel? _networkingVm;
    private ComplianceManagerViewModel? _complianceManagerVm;

    public AdvancedHuntingViewModel? AdvancedHuntingVm { get => _advancedHuntingVm; set => SetField(ref _advancedHuntingVm, value); }
    public AiAnalysisViewModel? AiAnalysisVm { get => _aiAnalysisVm; set => SetField(ref _aiAnalysisVm, value); }
    public AsrEventsViewModel? AsrEventsVm { get => _asrEventsVm; set => SetField(ref _asrEventsVm, value); }
    public MachineInvestigatorViewModel? MachineInvestigatorVm { get => _machineInvestigatorVm; set => SetField(ref _machineInvestigatorVm, value); }
    public QuickActionsViewModel? QuickActionsVm { get => _quickActionsVm; set => SetField(ref _quickActionsVm, value); }
    public DiagnosticsHubViewModel? DiagnosticsHubVm { get => _diagnosticsHubVm; set => SetField(ref _diagnosticsHubVm, value); }
    public AdvancedNetworkingViewModel? NetworkingVm { get => _networkingVm; set => SetField(ref _networkingVm, value); }
    public ComplianceManagerViewModel? ComplianceManagerVm { get => _complianceManagerVm; set => SetField(ref _complianceManagerVm, value); }
    public InstalledApplicationsViewModel InstalledAppsVm { get; }

    // ---- run facts ---------------------------------------------------------------------------

    public bool IsBusy { get => _isBusy; set => SetField(ref _isBusy, value); }

    /// <summary>The status bar's sentence: what the last refresh or action did.</summary>
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    public string? CurrentPageTag { get => _currentPageTag; set => SetField(ref _currentPageTag, value); }

    public DateTime LastRefreshed
    {
        get => _lastRefreshed;
        private set { if (SetField(ref _lastRefreshed, value)) OnPropertyChanged(nameof(LastRefreshedDisplay)); }
    }

    public string LastRefreshedDisplay => LastRefreshed == DateTime.MinValue ? "Never" : LastRefreshed.ToString("yyyy-MM-dd HH:mm:ss");

    public SystemInfo? CurrentSystem { get => _currentSystem; private set => SetField(ref _currentSystem, value); }

    public bool IsRunningAsAdmin { get; } = DetectAdmin();

    public string AppVersionDisplay { get; } =
        "Dalvoza " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0");

    public string RunModeDisplay => (IsRunningAsAdmin ? "Administrator" : "Standard user") + (IsDemoDataLoaded ? " (demo data)" : "");

    public string CurrentUserDisplay => Environment.UserDomainName + "\\" + Environment.UserName;

    private static bool DetectAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    // ---- refresh -----------------------------------------------------------------------------

    /// <summary>Reloads every source from the target machine.</summary>
    public Task RefreshDataAsync() => RefreshSourcesAsync(null);

    /// <summary>
    /// Reloads only what the page watches (PageRefreshSources); a page that lists no sources
    /// reloads everything.
    /// </summary>
    public Task RefreshPageAsync(string? pageTag) => RefreshSourcesAsync(PageRefreshSources.For(pageTag));

    /// <summary>
    /// Runs the loaders for the named sources (all when null). Each loader's failure is reported
    /// in StatusText and does not stop the others. Demo data stays until it is switched off.
    /// </summary>
    internal async Task RefreshSourcesAsync(IReadOnlySet<string>? sources)
    {
        if (IsDemoDataLoaded)
        {
            LoadDemoData();
            return;
        }

        bool Wants(string source) => sources is null || sources.Contains(source);
        var target = IsRemote ? EffectiveTargetMachine : null;
        var failures = new List<string>();

        async Task Run(string name, Func<Task> load)
        {
            try { await load(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failures.Add($"{name}: {ex.Message}");
            }
        }

        IsBusy = true;
        StatusText = "Refreshing…";
        RemoteTargetContext.Set(target);
        RemoteCredentialContext.Set(target, RemoteDomain, RemoteUser, GetRemotePasswordCopy());
        try
        {
            if (Wants("System info")) await Run("System info", () => LoadSystemInfoAsync(target));
            if (Wants("Defender status")) await Run("Defender status", () => LoadDefenderStatusAsync(target));
            if (sources is null) await Run("ASR rules", () => LoadAsrRulesAsync(target));
            if (sources is null) await Run("Threat history", () => LoadThreatHistoryAsync(target));
            if (Wants("Intune enrollment")) await Run("Intune enrollment", () => LoadIntuneEnrollmentAsync(target));
            if (Wants("Defender logs")) await Run("Defender logs", () => LoadDefenderLogsAsync(target));
            if (Wants("Firewall rules")) await Run("Firewall rules", () => LoadFirewallRulesAsync(target));
            if (Wants("Firewall profiles")) await Run("Firewall profiles", () => LoadFirewallProfilesAsync(target));
            if (Wants("Firewall drops")) await Run("Firewall drops", () => LoadFirewallDropsAsync(target));
            if (Wants("Device Control events")) await Run("Device Control events", () => LoadDeviceControlEventsAsync(target));
            if (Wants("Device Control policy")) await Run("Device Control policy", () => LoadDeviceControlPolicyAsync(target));
            if (Wants("App Control logs")) await Run("App Control logs", () => LoadAppControlEventsAsync(target));
            if (Wants("WDAC policies")) await Run("WDAC policies", () => LoadWdacPoliciesAsync(fullScan: false, showStatus: false, forceRefresh: false));
            if (sources is null) await Run("Compliance", LoadComplianceAsync);
            if (sources is null) await Run("Overview", () => LoadOverviewAsync());
            LastRefreshed = DateTime.Now;
            StatusText = failures.Count == 0
                ? $"Refreshed {(IsRemote ? EffectiveTargetMachine : "this machine")} at {LastRefreshed:HH:mm:ss}."
                : $"Refreshed with {failures.Count} problem(s): " + string.Join("; ", failures);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSystemInfoAsync(string? target)
    {
        var info = await Task.Run(() =>
        {
            var host = target ?? Environment.MachineName;
            var domain = target is null ? System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName : "";
            return new SystemInfo
            {
                MachineName = host,
                CurrentUser = CurrentUserDisplay,
                IPAddress = string.Join(", ", System.Net.Dns.GetHostAddresses(host)
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.ToString())),
                JoinType = target is not null ? "" : string.IsNullOrEmpty(domain) ? "Workgroup" : "Domain joined (" + domain + ")",
            };
        });
        CurrentSystem = info;
    }

    /// <summary>
    /// What the AI analysis and the settings snapshot read: the state the pages already hold, with
    /// no new reads from the machine.
    /// </summary>
    public SettingsSnapshot BuildSettingsSnapshot() => new()
    {
        TargetMachine = EffectiveTargetMachine,
        CollectedUtc = DateTime.UtcNow,
        JoinType = CurrentSystem?.JoinType ?? "",
        CurrentUser = CurrentUserDisplay,
        Defender = DefenderStatus ?? new DefenderStatus(),
        DefenderPolicies = DefenderPolicies.ToList(),
        FirewallProfiles = FirewallProfileStatusesDisplay.ToList(),
        WfpFilterCount = WfpFilterCount,
        WdacPolicies = WdacPolicies.ToList(),
        IntuneEnrollmentDisplay = IntuneEnrollmentDisplay,
        DefenderStatus = DefenderStatus ?? new DefenderStatus(),
    };
}
