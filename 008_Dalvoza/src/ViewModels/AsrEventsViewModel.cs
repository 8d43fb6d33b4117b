/*
 * Backs the ASR tab of a WPF window. It reads Defender ASR events for a chosen day range through
 * AsrEventLogService, fills three observable collections, and exposes filtered views, counters and
 * commands for binding. LoadAsync is the hub: it replaces Events and Groups, rebuilds the rule
 * list, reloads the exclusion ledger from AsrExclusionStore, refreshes views and counters, then
 * runs a silent expiry sweep and the sweep-task refresh. Filter properties share one predicate
 * path, so most filter changes only refresh the views; a time-range change starts a new load
 * instead. Adding, removing, sweeping and reconciling exclusions work only when the object is
 * constructed with admin rights.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Drives the ASR tab: surfaces the Windows Defender ASR event log and adds
/// bypass visibility and guided exclusion creation.
/// </summary>
public sealed class AsrEventsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Fixed at construction. Every privilege property and each exclusion command's CanExecute
    /// reads it, so the mode cannot change while this instance lives.
    /// </summary>
    private readonly bool _isRunningAsAdmin;
    /// <summary>
    /// Token source of the load in flight, or null when no load is running. LoadAsync cancels the
    /// previous source, and only the load that still owns this field clears IsBusy.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Created only in admin mode inside a running WPF application. It ticks every five minutes to
    /// run a sweep that reports nothing when no exclusion is due.
    /// </summary>
    private DispatcherTimer? _expiryTimer;

    /// <summary>
    /// No events are read here, so StatusMessage stays "Not loaded yet." until RefreshCommand runs
    /// or SelectedTimeRange changes.
    /// </summary>
    public AsrEventsViewModel(bool isRunningAsAdmin)
    {
        _isRunningAsAdmin = isRunningAsAdmin;

        Events = [];
        Groups = [];
        Exclusions = [];

        // GetDefaultView returns the same view for every binding to Events, so this filter also
        // applies to any control bound straight to the collection. FilterEvent reads the current
        // filter properties each time the view refreshes.
        EventsView = CollectionViewSource.GetDefaultView(Events);
        EventsView.Filter = FilterEvent;

        GroupsView = CollectionViewSource.GetDefaultView(Groups);
        GroupsView.Filter = FilterGroup;

        // The async lambdas make these commands fire-and-forget. SafeAsync catches exceptions, so
        // a failed load or exclusion action ends up in ActionResult rather than escaping on the
        // dispatcher.
        RefreshCommand = new RelayCommand(async _ => await SafeAsync(LoadAsync()), _ => !IsBusy);
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        ExportCsvCommand = new RelayCommand(_ => ExportCsv(), _ => Events.Count > 0);
        // Its CanExecute is constant true, so the button stays enabled even with no selection.
        // CopyKql then builds a query with no rule or process filter.
        CopyKqlCommand = new RelayCommand(p => CopyKql(p), _ => true);
        CopyEventDetailsCommand = new RelayCommand(p => CopyEventDetails(p as AsrEventEntry));

        // Exclusion controls are only functional in Admin Mode.
        AddExclusionCommand = new RelayCommand(async p => await SafeAsync(AddExclusionAsync(p)),
                                              _ => CanManageExclusions);
        // A parameter that is not an AsrExclusionRecord arrives as null, and RemoveExclusionAsync
        // then returns without any message.
        RemoveExclusionCommand = new RelayCommand(async p => await SafeAsync(RemoveExclusionAsync(p as AsrExclusionRecord)),
                                                 _ => CanManageExclusions);
        SweepNowCommand = new RelayCommand(async _ => await SafeAsync(SweepExpiredAsync(reportWhenNothingDue: true)),
                                          _ => CanManageExclusions);
        ReconcileCommand = new RelayCommand(async _ => await SafeAsync(ReconcileAsync()),
                                           _ => CanManageExclusions);
        // Setting SelectedGroup also moves SelectedEvent to the group's representative event,
        // which keeps the detail panel in step with the group.
        SelectGroupCommand = new RelayCommand(p => SelectedGroup = p as AsrEventGroup);

        // Detect ASR management source once, at construction.
        ManagementState = AsrExclusionWriterService.DetectManagementState();

        // The timer starts before any load, so in admin mode expired exclusions are swept even if
        // the tab is never refreshed.
        StartExpiryTimer();
    }

    // ── Collections / views ───────────────────────────────────────────
    public ObservableCollection<AsrEventEntry> Events { get; }
    public ObservableCollection<AsrEventGroup> Groups { get; }
    public ObservableCollection<AsrExclusionRecord> Exclusions { get; }
    public ICollectionView EventsView { get; }
    public ICollectionView GroupsView { get; }

    // ── Commands ──────────────────────────────────────────────────────
    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand CopyKqlCommand { get; }
    public ICommand CopyEventDetailsCommand { get; }
    public ICommand AddExclusionCommand { get; }
    public ICommand RemoveExclusionCommand { get; }
    public ICommand SweepNowCommand { get; }
    public ICommand ReconcileCommand { get; }
    public ICommand SelectGroupCommand { get; }

    // ── Privilege state ───────────────────────────────────────────────
    public bool IsRunningAsAdmin => _isRunningAsAdmin;
    /// <summary>
    /// This and the two neighbouring flags read the fixed field and never raise change
    /// notifications, because their values cannot change.
    /// </summary>
    public bool CanManageExclusions => _isRunningAsAdmin;
    public bool IsReadOnlyMode => !_isRunningAsAdmin;

    // ── Management source state ─────────────────────────────────────────
    /// <summary>
    /// Whether the device this session is running on is policy-managed for
    /// Defender AV / ASR, as detected at construction.
    /// </summary>
    public AsrManagementState ManagementState { get; }
    /// <summary>
    /// Both pass-throughs read the snapshot taken at construction. A change to device policy is not
    /// seen until a new view model is created.
    /// </summary>
    public bool IsPolicyManaged => ManagementState.IsPolicyManaged;
    public string ManagementDetail => ManagementState.Detail;

    // ── Filter state ───────────────────────────────────────────────────
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // A null value is stored as an empty string. Like the other filters, this setter only
        // refreshes the views and does not reread the event log.
        set { if (_searchText != value) { _searchText = value ?? ""; OnPropertyChanged(); RefreshViews(); } }
    }

    /// <summary>
    /// These strings are compared case-insensitively with each event's Action. "All actions" is the
    /// sentinel for no action filter, and FilterEvent, FilterGroup and ClearFilters use the same
    /// literal.
    /// </summary>
    public IReadOnlyList<string> ActionOptions { get; } = new[]
    {
        "All actions",
        "Block",
        "Audit",
        "Warn",
        "Bypassed",
    };

    private string _selectedAction = "All actions";
    public string SelectedAction
    {
        get => _selectedAction;
        set { if (_selectedAction != value) { _selectedAction = value ?? "All actions"; OnPropertyChanged(); RefreshViews(); } }
    }

    /// <summary>
    /// RebuildRuleOptions replaces the whole collection after each load, so the setter raises a
    /// change notification for the new instance.
    /// </summary>
    private ObservableCollection<string> _ruleOptions = ["All rules"];
    public ObservableCollection<string> RuleOptions
    {
        get => _ruleOptions;
        private set { _ruleOptions = value; OnPropertyChanged(); }
    }

    private string _selectedRule = "All rules";
    public string SelectedRule
    {
        get => _selectedRule;
        // "All rules" is the sentinel that switches rule filtering off. RebuildRuleOptions falls
        // back to it when the selected rule no longer appears in the loaded events.
        set { if (_selectedRule != value) { _selectedRule = value ?? "All rules"; OnPropertyChanged(); RefreshViews(); } }
    }

    public IReadOnlyList<string> TimeRangeOptions { get; } = new[]
    {
        "Last 24 hours", "Last 7 days", "Last 30 days", "Last 90 days",
    };

    private string _selectedTimeRange = "Last 7 days";
    public string SelectedTimeRange
    {
        get => _selectedTimeRange;
        // Unlike the other filters, this one starts a new load, because the time window limits
        // what is read from the log. The discard lets the setter return before that load finishes.
        set
        {
            if (_selectedTimeRange == value) return;
            _selectedTimeRange = value ?? "Last 7 days";
            OnPropertyChanged();
            OnPropertyChanged(nameof(TimeRangeDays));
            _ = SafeAsync(LoadAsync());
        }
    }

    /// <summary>
    /// Any string that is not listed, including "Last 7 days" itself, falls to the default arm. For
    /// example, "Last 30 days" gives 30, which is passed to the log reader and also used in the
    /// copied KQL as ago(30d).
    /// </summary>
    public int TimeRangeDays => SelectedTimeRange switch
    {
        "Last 24 hours" => 1,
        "Last 30 days" => 30,
        "Last 90 days" => 90,
        _ => 7,
    };

    private bool _onlyBypassed;
    /// <summary>
    /// When true, FilterEvent keeps only entries whose IsBypass is true. FilterGroup instead keeps
    /// only groups whose Action reads "Bypassed".
    /// </summary>
    public bool OnlyBypassed
    {
        get => _onlyBypassed;
        set { if (_onlyBypassed != value) { _onlyBypassed = value; OnPropertyChanged(); RefreshViews(); } }
    }

    // ── Selection / diagnostics ──────────────────────────────────────────
    private AsrEventEntry? _selectedEvent;
    public AsrEventEntry? SelectedEvent
    {
        get => _selectedEvent;
        set
        {
            // The check is by reference, so re-selecting the same instance raises no
            // notifications. It also stops a group selection from echoing back when it sets this
            // property.
            if (ReferenceEquals(_selectedEvent, value)) return;
            _selectedEvent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedEvent));
            OnPropertyChanged(nameof(HasNoSelectedEvent));
        }
    }
    public bool HasSelectedEvent => _selectedEvent is not null;
    public bool HasNoSelectedEvent => _selectedEvent is null;

    private AsrEventGroup? _selectedGroup;
    public AsrEventGroup? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            // A group with no Representative leaves SelectedEvent unchanged, so the detail panel
            // may still show an event from an earlier selection.
            if (ReferenceEquals(_selectedGroup, value)) return;
            _selectedGroup = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedGroup));
            // Keep the detail panel's raw message/path in sync with the
            // group the operator picked, not just the individual-event filter.
            if (value?.Representative is not null)
                SelectedEvent = value.Representative;
        }
    }
    public bool HasSelectedGroup => _selectedGroup is not null;

    private bool _isBusy;
    /// <summary>
    /// Only RefreshCommand's CanExecute depends on this flag, so only that command is told to
    /// re-query it.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            (RefreshCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// StatusMessage reports load progress and outcome, while ActionResult reports the outcome of
    /// commands such as export, copy and exclusion actions.
    /// </summary>
    private string _statusMessage = "Not loaded yet.";
    public string StatusMessage { get => _statusMessage; private set { _statusMessage = value; OnPropertyChanged(); } }

    private string _diagnostics = "";
    public string Diagnostics { get => _diagnostics; private set { _diagnostics = value; OnPropertyChanged(); } }

    private string? _loadError;
    public string? LoadError
    {
        get => _loadError;
        private set { _loadError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasLoadError)); }
    }
    /// <summary>
    /// A whitespace-only error text counts as no error, so it hides the error panel.
    /// </summary>
    public bool HasLoadError => !string.IsNullOrWhiteSpace(_loadError);

    private string _actionResult = "";
    public string ActionResult
    {
        get => _actionResult;
        private set { _actionResult = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasActionResult)); }
    }
    public bool HasActionResult => !string.IsNullOrWhiteSpace(_actionResult);

    // ── Derived aggregates ────────────────────────────────────────────────
    public int TotalCount => Events.Count;
    public int BlockCount => Events.Count(e => e.IsBlock);
    public int AuditCount => Events.Count(e => e.IsAudit);
    public int WarnCount => Events.Count(e => e.IsWarn);
    public int BypassCount => Events.Count(e => e.IsBypass);
    /// <summary>
    /// Rule GUIDs are compared with the default case-sensitive comparer, while process names ignore
    /// case. For example, "cmd.exe" and "CMD.EXE" count as one process.
    /// </summary>
    public int DistinctRuleCount => Events.Select(e => e.RuleGuid).Where(g => !string.IsNullOrEmpty(g)).Distinct().Count();
    public int DistinctProcessCount => Events.Select(e => e.ProcessName).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public int GroupCount => Groups.Count;
    public int ActiveExclusionCount => Exclusions.Count(x => x.IsActive);
    public int TemporaryExclusionCount => Exclusions.Count(x => x.IsActive && x.IsTemporary);
    /// <summary>
    /// Enumerates the view after filtering, so the result tracks the current filters and not
    /// Events.Count.
    /// </summary>
    public int FilteredCount => EventsView?.Cast<object>().Count() ?? 0;
    public bool HasNoEvents => Events.Count == 0 && !IsBusy;
    /// <summary>
    /// On a tie, GroupBy keeps first-appearance order and OrderByDescending is stable, so the rule
    /// met first in Events wins. For example, rule A with 3 hits shows as "A (3)"; with no named
    /// events the text is "-".
    /// </summary>
    public string TopRuleDisplay
    {
        get
        {
            var top = Events.Where(e => !string.IsNullOrEmpty(e.RuleName))
                .GroupBy(e => e.RuleName)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            return top is null ? "-" : $"{top.Key} ({top.Count()})";
        }
    }

    // ── Loading ─────────────────────────────────────────────────────────
    /// <summary>
    /// Reads the ASR event log, then rebuilds the collections. Sets
    /// <see cref="IsBusy"/> for the duration; a newer load cancels an
    /// older one.
    /// </summary>
    public async Task LoadAsync()
    {
        // A prior source that has already been disposed throws ObjectDisposedException on Cancel.
        // That case is ignored, because there is nothing left to cancel.
        try { _loadCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Each load keeps its own source in this local variable, so the finally block can tell
        // whether this load still owns _loadCts.
        var cts = new CancellationTokenSource();
        _loadCts = cts;

        IsBusy = true;
        LoadError = null;
        StatusMessage = $"Reading ASR events ({SelectedTimeRange.ToLowerInvariant()})…";

        try
        {
            var host = RemoteTargetContext.Host;
            // At most 5000 events are requested for the host held by RemoteTargetContext.
            // result.Truncated tells the status line that the cap was reached.
            var result = await AsrEventLogService.LoadAsync(TimeRangeDays, 5000, cts.Token, host);

            // A newer load cancelled this one after the read. Returning leaves the collections
            // alone, and the finally block sees that _loadCts has moved on, so IsBusy stays with
            // the newer load.
            if (cts.IsCancellationRequested) return;

            // The collections are cleared and refilled in place rather than replaced, so
            // EventsView and GroupsView keep their filters and bindings.
            Events.Clear();
            foreach (var e in result.Events) Events.Add(e);

            Groups.Clear();
            // Groups are built from every loaded event, not from the filtered view. Groups
            // therefore do not depend on the filters, and FilterGroup applies the filters to them
            // separately.
            foreach (var g in AsrEventLogService.BuildGroups(result.Events)) Groups.Add(g);

            // This must come after Events is refilled, because it derives the rule list from
            // Events and may reset SelectedRule.
            RebuildRuleOptions();
            ReloadExclusions();

            Diagnostics = result.Diagnostics;
            LoadError = result.Error;
            // An unreadable log gives a generic status line, and the reason appears through
            // LoadError and Diagnostics.
            StatusMessage = result.LogAccessible
                ? $"{Events.Count} event(s) in {Groups.Count} group(s) over the {SelectedTimeRange.ToLowerInvariant()}." +
                  (result.Truncated ? " Result was capped - narrow the time range for a complete view." : "")
                : "ASR events unavailable.";

            // The views refresh before the counters are raised, so FilteredCount reflects the new
            // data.
            RefreshViews();
            RaiseCounters();

            // Passing false stops a routine load from overwriting ActionResult when nothing has
            // expired. Both calls return at once outside admin mode.
            await SweepExpiredAsync(reportWhenNothingDue: false);
            await RefreshSweepScriptIfRegisteredAsync();
        }
        catch (OperationCanceledException)
        {
            // superseded by another load — newer work owns the result
        }
        catch (Exception ex)
        {
            LoadError = $"Failed to load ASR events: {ex.Message}";
            StatusMessage = "Load failed.";
        }
        finally
        {
            // Only the load that still owns _loadCts clears IsBusy and the field. Every load
            // disposes its own source, whatever the outcome.
            if (ReferenceEquals(_loadCts, cts))
            {
                IsBusy = false;
                _loadCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Starts with the sentinel, then adds each non-blank rule name once, ignoring case and sorted
    /// alphabetically. Contains uses ordinal comparison, so a selection that differs only in case
    /// from the surviving spelling is reset to "All rules", and that reset refreshes the views.
    /// </summary>
    private void RebuildRuleOptions()
    {
        var options = new ObservableCollection<string> { "All rules" };
        foreach (var name in Events.Select(e => e.RuleName)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            options.Add(name);
        RuleOptions = options;

        if (!options.Contains(SelectedRule))
            SelectedRule = "All rules";
    }

    /// <summary>
    /// Public so other callers can re-read the store. Records are listed newest first by
    /// CreatedUtc, and only the two exclusion counters are raised.
    /// </summary>
    public void ReloadExclusions()
    {
        Exclusions.Clear();
        foreach (var r in AsrExclusionStore.Load().OrderByDescending(r => r.CreatedUtc))
            Exclusions.Add(r);

        OnPropertyChanged(nameof(ActiveExclusionCount));
        OnPropertyChanged(nameof(TemporaryExclusionCount));
    }

    // ── Filtering ──────────────────────────────────────────────────────
    private bool FilterEvent(object obj)
    {
        // Any item that is not an AsrEventEntry is hidden. After that, every active filter must
        // pass, and the text search runs last.
        if (obj is not AsrEventEntry e) return false;

        if (OnlyBypassed && !e.IsBypass) return false;
        if (!string.Equals(SelectedAction, "All actions", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(e.Action, SelectedAction, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(SelectedRule, "All rules", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(e.RuleName, SelectedRule, StringComparison.OrdinalIgnoreCase)) return false;

        // The event search also looks at User, which the group search does not have.
        return MatchesSearch(e.RuleName, e.ProcessName, e.ProcessPath, e.TargetPath, e.User, e.RuleGuid);
    }

    private bool FilterGroup(object obj)
    {
        if (obj is not AsrEventGroup g) return false;

        if (OnlyBypassed && !string.Equals(g.Action, "Bypassed", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(SelectedAction, "All actions", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(g.Action, SelectedAction, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(SelectedRule, "All rules", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(g.RuleName, SelectedRule, StringComparison.OrdinalIgnoreCase)) return false;

        return MatchesSearch(g.RuleName, g.ProcessName, g.ProcessPath, g.TargetPath, g.RuleGuid);
    }

    /// <summary>
    /// A blank search matches everything. Otherwise the trimmed text must appear, ignoring case,
    /// inside at least one non-empty field. For example, " winword " matches a ProcessName of
    /// "WINWORD.EXE".
    /// </summary>
    private bool MatchesSearch(params string?[] fields)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        var needle = SearchText.Trim();
        foreach (var f in fields)
        {
            if (!string.IsNullOrEmpty(f) && f.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The backing fields are written directly, so the views refresh once instead of once per
    /// setter. The time range is left alone, so no reload starts.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = "";
        _selectedAction = "All actions";
        _selectedRule = "All rules";
        _onlyBypassed = false;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SelectedAction));
        OnPropertyChanged(nameof(SelectedRule));
        OnPropertyChanged(nameof(OnlyBypassed));
        RefreshViews();
    }

    private void RefreshViews()
    {
        EventsView?.Refresh();
        GroupsView?.Refresh();
        OnPropertyChanged(nameof(FilteredCount));
    }

    /// <summary>
    /// The counters do not watch the collections, so this must run after Events or Groups change.
    /// It also re-queries ExportCsvCommand, whose CanExecute depends on Events.Count.
    /// </summary>
    private void RaiseCounters()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(BlockCount));
        OnPropertyChanged(nameof(AuditCount));
        OnPropertyChanged(nameof(WarnCount));
        OnPropertyChanged(nameof(BypassCount));
        OnPropertyChanged(nameof(DistinctRuleCount));
        OnPropertyChanged(nameof(DistinctProcessCount));
        OnPropertyChanged(nameof(GroupCount));
        OnPropertyChanged(nameof(FilteredCount));
        OnPropertyChanged(nameof(TopRuleDisplay));
        OnPropertyChanged(nameof(HasNoEvents));
        (ExportCsvCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    // ── Exclusions ─────────────────────────────────────────────────────
    private async Task AddExclusionAsync(object? parameter)
    {
        // This repeats the CanExecute check for any caller that invokes the method directly.
        if (!CanManageExclusions)
        {
            ActionResult = "Exclusions can only be created in Admin Mode.";
            return;
        }

        // Prefer a directly-passed group/event (one-click from a row's own
        // Details/Add buttons); fall back to SelectedEvent so the existing
        // toolbar-bound "+ Exclude" button still works.
        var ruleGuid = "";
        var ruleName = "";
        var targetPath = "";
        var processPath = "";
        // An event or group passed directly takes priority over SelectedEvent. Only the default
        // branch needs a selection.
        switch (parameter)
        {
            case AsrEventEntry ev:
                ruleGuid = ev.RuleGuid; ruleName = ev.RuleName; targetPath = ev.TargetPath; processPath = ev.ProcessPath;
                break;
            case AsrEventGroup g:
                ruleGuid = g.RuleGuid; ruleName = g.RuleName; targetPath = g.TargetPath; processPath = g.ProcessPath;
                break;
            default:
                if (SelectedEvent is null)
                {
                    ActionResult = "Select an event first.";
                    return;
                }
                ruleGuid = SelectedEvent.RuleGuid; ruleName = SelectedEvent.RuleName;
                targetPath = SelectedEvent.TargetPath; processPath = SelectedEvent.ProcessPath;
                break;
        }

        // The dialog is modal and owned by the main window when one exists. It receives the
        // management state, so it can take policy management into account.
        var dialog = new AsrExclusionDialog(ruleGuid, ruleName, targetPath, processPath, ManagementState)
        {
            Owner = Application.Current?.MainWindow,
        };
        // If the dialog is cancelled or returns no plan, the method stops before IsBusy is set, so
        // nothing changes.
        if (dialog.ShowDialog() != true || dialog.ConfirmedPlan is null) return;

        IsBusy = true;
        ActionResult = "Applying exclusion…";
        try
        {
            // On success the code relies on a non-null record, which it reads through the
            // null-forgiving operator.
            var (success, detail, record) = await AsrExclusionWriterService.ApplyAsync(
                dialog.ConfirmedPlan, dialog.Justification);

            if (success)
            {
                var expiryNote = record!.IsTemporary ? $" It expires {record.ExpiresDisplay}." : "";
                var policyNote = record.WasPolicyManaged
                    ? " Note: this device is policy-managed, so the change may be reverted at the next policy refresh."
                    : "";
                var detailNote = string.IsNullOrWhiteSpace(detail) ? "" : $" {detail}";
                ActionResult = $"Exclusion added for '{record.Path}'.{expiryNote}{policyNote}{detailNote}";
            }
            else
            {
                ActionResult = $"Exclusion failed: {detail}";
            }

            // The ledger is reloaded after both success and failure, so the list shows whatever
            // the store now holds.
            ReloadExclusions();
        }
        catch (Exception ex)
        {
            ActionResult = $"Exclusion failed: {ex.Message}";
        }
        finally
        {
            // Exceptions are handled above, so SafeAsync never sees them, and this line resets
            // IsBusy in every case.
            IsBusy = false;
        }
    }

    private async Task RemoveExclusionAsync(AsrExclusionRecord? record)
    {
        if (!CanManageExclusions)
        {
            ActionResult = "Exclusions can only be removed in Admin Mode.";
            return;
        }
        if (record is null) return;

        // The removal command text is shown in the confirmation. Cancel is the default button, so
        // pressing Enter does not remove anything.
        var command = AsrExclusionWriterService.BuildRemoveCommand(record);
        var confirm = (Application.Current?.MainWindow is { } owner
            ? MessageBox.Show(owner, $"Remove this exclusion?\n\n{command}", "Remove ASR exclusion", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
            : MessageBox.Show($"Remove this exclusion?\n\n{command}", "Remove ASR exclusion", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel));
        if (confirm != MessageBoxResult.OK) return;

        IsBusy = true;
        try
        {
            // There is no catch here. A thrown exception reaches SafeAsync and lands in
            // ActionResult, while the finally block still clears IsBusy.
            var (ok, detail) = await AsrExclusionWriterService.RemoveAsync(record);
            ActionResult = ok ? $"Exclusion for '{record.Path}' removed." : $"Removal failed: {detail}";
            ReloadExclusions();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called by LoadAsync, the five-minute timer and Sweep Now, and only Sweep Now asks for a
    /// report when nothing is due. Exceptions are turned into ActionResult, so a timer tick never
    /// throws.
    /// </summary>
    public async Task SweepExpiredAsync(bool reportWhenNothingDue)
    {
        if (!CanManageExclusions) return;

        try
        {
            var reverted = await AsrExclusionStore.SweepExpiredAsync();
            if (reverted > 0)
            {
                ActionResult = $"{reverted} expired temporary exclusion(s) reverted.";
                ReloadExclusions();
            }
            else if (reportWhenNothingDue)
            {
                ActionResult = "No temporary exclusions are due to expire.";
            }
        }
        catch (Exception ex)
        {
            ActionResult = $"Expiry sweep failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Refreshes the temporary-exclusion sweep task each time this view
    /// loads. Does nothing if no sweep task is currently registered.
    /// </summary>
    private async Task RefreshSweepScriptIfRegisteredAsync()
    {
        if (!CanManageExclusions) return;
        try
        {
            // The task is refreshed only when one is already registered, so loading the tab never
            // creates the sweep task on its own.
            if (await AsrExclusionWriterService.IsSweepTaskRegisteredAsync())
                await AsrExclusionWriterService.EnsureSweepTaskAsync();
        }
        catch
        {
            // Best-effort only — never block or error the ASR tab's own
            // load over a scheduled-task housekeeping detail.
        }
    }

    /// <summary>
    /// The report text from the store is shown as-is, and the ledger is reloaded afterwards.
    /// Exceptions pass through to SafeAsync after the finally block clears IsBusy.
    /// </summary>
    public async Task ReconcileAsync()
    {
        if (!CanManageExclusions)
        {
            ActionResult = "Reconciling requires Admin Mode.";
            return;
        }

        IsBusy = true;
        ActionResult = "Comparing ledger against live Defender state…";
        try
        {
            var report = await AsrExclusionStore.ReconcileAsync();
            ActionResult = report;
            ReloadExclusions();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void StartExpiryTimer()
    {
        if (!CanManageExclusions) return;
        // Without a running WPF application there is no dispatcher to host the timer, so no timer
        // is created.
        if (Application.Current is null) return;

        _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // DispatcherTimer raises Tick on the UI thread, so the sweep's property updates happen on
        // the dispatcher thread.
        _expiryTimer.Tick += async (_, _) => await SweepExpiredAsync(reportWhenNothingDue: false);
        _expiryTimer.Start();
    }

    // ── CSV export ────────────────────────────────────────────────────
    private void ExportCsv()
    {
        // The export stops silently if the enterprise policy check refuses it.
        if (!EnterpriseUiPolicy.EnsureExportAllowed()) return;
        try
        {
            // The default file name uses the local time in the yyyyMMdd-HHmmss pattern.
            var dialog = new SaveFileDialog
            {
                Filter = "CSV file (*.csv)|*.csv",
                FileName = $"asr-events-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            };
            if (dialog.ShowDialog() != true) return;

            var sb = new StringBuilder();
            sb.AppendLine("Timestamp,EventId,Action,Rule,RuleGuid,Category,Process,ProcessPath,TargetPath,User");
            // Iterating EventsView exports only the rows that pass the current filters, in view
            // order.
            foreach (AsrEventEntry e in EventsView)
            {
                sb.AppendLine(string.Join(",",
                    Csv(e.TimestampSortable), Csv(e.EventId.ToString()), Csv(e.Action), Csv(e.RuleName),
                    Csv(e.RuleGuid), Csv(e.RuleCategory), Csv(e.ProcessName), Csv(e.ProcessPath),
                    Csv(e.TargetPath), Csv(e.User)));
            }

            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            ActionResult = $"Exported {FilteredCount} event(s) to {dialog.FileName}.";
        }
        catch (Exception ex)
        {
            ActionResult = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// A field containing a comma, a double quote or a newline is wrapped in quotes, with each
    /// inner quote doubled. For example, a"b,c becomes "a""b,c". Null becomes an empty field.
    /// </summary>
    private static string Csv(string? value)
    {
        var s = value ?? "";
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
            s = $"\"{s.Replace("\"", "\"\"")}\"";
        return s;
    }

    // ── Copy helpers ─────────────────────────────────────────────────
    private void CopyKql(object? parameter)
    {
        // The parameter is chosen the same way as in AddExclusionAsync. Without an event, group or
        // selection, the query keeps only the time and ActionType filters.
        var ruleGuid = "";
        var processName = "";
        switch (parameter)
        {
            case AsrEventEntry ev:
                ruleGuid = ev.RuleGuid; processName = ev.ProcessName;
                break;
            case AsrEventGroup g:
                ruleGuid = g.RuleGuid; processName = g.ProcessName;
                break;
            default:
                ruleGuid = SelectedEvent?.RuleGuid ?? "";
                processName = SelectedEvent?.ProcessName ?? "";
                break;
        }

        var sb = new StringBuilder();
        sb.AppendLine("DeviceEvents");
        // Uses the same day count as the loaded data. For example, "Last 90 days" gives ago(90d).
        sb.AppendLine($"| where Timestamp > ago({TimeRangeDays}d)");
        sb.AppendLine("| where ActionType startswith \"Asr\"");
        if (!string.IsNullOrEmpty(ruleGuid))
            sb.AppendLine($"| where AdditionalFields has \"{ruleGuid}\"");
        if (!string.IsNullOrEmpty(processName))
            sb.AppendLine($"| where InitiatingProcessFileName =~ \"{processName}\"");
        // Results are summarised per action type, process file and folder, counting distinct
        // devices and total hits, with the largest hit count first.
        sb.AppendLine("| summarize Devices = dcount(DeviceId), Hits = count() by ActionType, InitiatingProcessFileName, FolderPath");
        sb.AppendLine("| order by Hits desc");

        TrySetClipboard(sb.ToString(), "Advanced Hunting query copied to the clipboard.");
    }

    private void CopyEventDetails(AsrEventEntry? e)
    {
        // With no argument it falls back to SelectedEvent. With neither, nothing is copied and
        // ActionResult stays unchanged.
        e ??= SelectedEvent;
        if (e is null) return;

        var sb = new StringBuilder();
        sb.AppendLine($"Timestamp:    {e.TimestampSortable}");
        sb.AppendLine($"Event ID:     {e.EventId}");
        sb.AppendLine($"Action:       {e.Action}");
        sb.AppendLine($"Rule:         {e.RuleName}");
        sb.AppendLine($"Rule GUID:    {e.RuleGuid}");
        sb.AppendLine($"Category:     {e.RuleCategory}");
        sb.AppendLine($"Process:      {e.ProcessPath}");
        sb.AppendLine($"Target path:  {e.TargetPath}");
        sb.AppendLine($"User:         {e.User}");
        // The raw message is added after a blank line, and only when it has visible text.
        if (!string.IsNullOrWhiteSpace(e.RawMessage))
        {
            sb.AppendLine();
            sb.AppendLine("Raw event message:");
            sb.AppendLine(e.RawMessage);
        }

        TrySetClipboard(sb.ToString(), "Event details copied to the clipboard.");
    }

    private void TrySetClipboard(string text, string successMessage)
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, so the failure
            // is reported instead of propagating.
            Clipboard.SetText(text);
            ActionResult = successMessage;
        }
        catch (Exception ex)
        {
            ActionResult = $"Clipboard copy failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Cancellations are dropped without a message. Any other exception is shown in ActionResult
    /// and clears IsBusy, so a faulted action does not leave the refresh button disabled.
    /// </summary>
    private async Task SafeAsync(Task work)
    {
        try
        {
            await work;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ActionResult = "Action failed: " + ex.Message; IsBusy = false; }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
