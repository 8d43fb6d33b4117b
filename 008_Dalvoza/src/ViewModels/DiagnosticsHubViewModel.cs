using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// The diagnostics hub behind the Health snapshot and Live events pages: the curated health
/// checks built from the main view model's current state (<see cref="MdeHealthSnapshotService"/>),
/// and the security logs tailed live (<see cref="LiveEventTailService"/>). A check names the page
/// that fixes it; opening it asks the window to go there.
/// </summary>
public sealed class DiagnosticsHubViewModel : INotifyPropertyChanged
{
    /// <summary>The channels the live view reads: Defender, the MDE sensor, App Control and the firewall.</summary>
    internal static readonly string[] LiveLogs =
    {
        "Microsoft-Windows-Windows Defender/Operational",
        "Microsoft-Windows-SENSE/Operational",
        "Microsoft-Windows-CodeIntegrity/Operational",
        "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
    };

    internal const int MaxLiveEvents = 500;
    private const int RecentPerLog = 50;

    private readonly MainViewModel _main;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private LiveEventTailService? _tail;
    private string _healthGrade = "";
    private string _liveStatus = "";

    public DiagnosticsHubViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        NavigateCommand = new RelayCommand(p => { if (p is string tag && tag.Length > 0) NavigationRequested?.Invoke(tag); });
        RefreshHealthCommand = new RelayCommand(_ => RefreshHealth());
        // The checks read the Defender status, so they are built once the first refresh has read it.
        _main.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.DefenderStatus)) RefreshHealth(); };
        RefreshHealth();
        _ = StartLiveAsync();
    }

    /// <summary>Raised with a page tag when a health check's page should be shown.</summary>
    public event Action<string>? NavigationRequested;

    public ObservableCollection<HealthCheckResult> HealthRows { get; } = new();

    public string HealthGrade
    {
        get => _healthGrade;
        private set { _healthGrade = value; OnPropertyChanged(); }
    }

    /// <summary>Newest first, at most <see cref="MaxLiveEvents"/>.</summary>
    public ObservableCollection<LiveEventRecord> LiveEvents { get; } = new();

    public string LiveStatus
    {
        get => _liveStatus;
        private set { _liveStatus = value; OnPropertyChanged(); }
    }

    /// <summary>Parameter: the page tag (HealthCheckResult.NavigateTag).</summary>
    public ICommand NavigateCommand { get; }

    public ICommand RefreshHealthCommand { get; }

    /// <summary>Re-evaluates the health checks from what the main view model holds now (nothing before the first refresh).</summary>
    public void RefreshHealth()
    {
        if (_main.DefenderStatus is null)
        {
            HealthGrade = "No data yet: the checks are built when the first refresh has read the Defender status.";
            return;
        }
        var snapshot = MdeHealthSnapshotService.Build(_main);
        HealthRows.Clear();
        foreach (var r in snapshot.Results) HealthRows.Add(r);
        HealthGrade = $"{snapshot.OverallGrade} - {snapshot.HealthPercent:0}% " +
                      $"({snapshot.GoodCount} good, {snapshot.WarnCount} warning, {snapshot.CriticalCount} critical, {snapshot.UnknownCount} unknown)";
    }

    /// <summary>Shows the latest events of each channel, then tails them as new ones arrive.</summary>
    private async Task StartLiveAsync()
    {
        try
        {
            var target = _main.IsRemote ? _main.TargetMachine : null;
            var recent = await LiveEventTailService.ReadRecentAsync(LiveLogs, RecentPerLog, CancellationToken.None, target);
            foreach (var e in recent.OrderByDescending(e => e.TimeCreated).Take(MaxLiveEvents)) LiveEvents.Add(e);

            _tail = new LiveEventTailService();
            _tail.EventArrived += e => OnUi(() => Add(e));
            _tail.SubscriptionError += message => OnUi(() => LiveStatus = message);
            _tail.Start(LiveLogs);
            if (_tail.IsRunning) LiveStatus = $"Tailing {LiveLogs.Length} logs" + (target is null ? "." : $" on {target}.");
        }
        catch (Exception ex)
        {
            LiveStatus = "The event logs cannot be read here: " + ex.Message;
        }
    }

    internal void Add(LiveEventRecord record)
    {
        LiveEvents.Insert(0, record);
        while (LiveEvents.Count > MaxLiveEvents) LiveEvents.RemoveAt(LiveEvents.Count - 1);
    }

    private void OnUi(Action action)
    {
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
