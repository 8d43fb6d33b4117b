/*
 * Runs a batch investigation over a list of up to 25 device names. The list is typed in or
 * imported from a text or CSV file. RunAsync checks the Advanced Hunting sign-in, runs one query
 * pack for the whole list through MachineInvestigationService, splits the results into per-device
 * snapshots and turns each into a DeviceReport with LocalMachineAnalyzer or an AiFeedbackService
 * chat call. Snapshots and per-device chat view-models are cached by case-insensitive device name
 * and cleared at the start of each run. After a run, the report with the most severe verdict
 * marker is selected, which drives the chat panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Dalvoza.Services;
using Dalvoza.Services.Agent;

namespace Dalvoza.ViewModels;

/// <summary>
/// Drives the "Machine Investigator" tab: collects device names, runs ONE consolidated
/// <see cref="MachineInvestigationService"/> query pack across the whole list, then builds a
/// triage report per device with the selected engine (local rules by default, or Microsoft
/// Foundry). Surfaces a ranked verdict per device.
/// </summary>
public sealed class MachineInvestigatorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Enforced in CanAddPending, AddPendingDevice and ImportList; CanAddMore exposes the same
    /// limit to bindings.
    /// </summary>
    public const int MaxDevices = 25;
    /// <summary>
    /// LookbackDays clamps every assignment into MinLookbackDays..MaxLookbackDays, so 0 becomes 1
    /// and 45 becomes 30.
    /// </summary>
    public const int MinLookbackDays = 1;
    public const int MaxLookbackDays = 30;
    public const int DefaultLookbackDays = 7;

    private bool _isRunning;
    private string _statusMessage;
    private string _pendingDeviceName = string.Empty;
    private int _lookbackDays = DefaultLookbackDays;
    /// <summary>
    /// May be null when the parameterless constructor is used; the bridge members then return null
    /// or fallback text, and RunAsync stops at its sign-in check.
    /// </summary>
    private readonly MainViewModel _main;
    private MachineInvestigatorEngine _selectedEngine = MachineInvestigatorEngine.Local;
    private MdeKnowledgeBase _knowledgeBase;
    /// <summary>
    /// Filled by RunAsync and read lazily by each device chat's snapshotProvider, so an agent sees
    /// whatever snapshot is stored for its device when it asks.
    /// </summary>
    private readonly Dictionary<string, MachineInvestigationService.DeviceSnapshot> _snapshots
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One chat per device name, ignoring case; RunAsync clears it so no conversation outlives the
    /// snapshots it was built on.
    /// </summary>
    private readonly Dictionary<string, AgentChatViewModel> _deviceChats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Single-item selection mirror of <see cref="SelectedReport"/>. Every
    /// <see cref="SelectedReport"/> setter clears and repopulates this collection so a
    /// stale entry never lingers after the selection switches devices.
    /// </summary>
    public ObservableCollection<DeviceReport> SelectedReports { get; } = new();

    /// <summary>
    /// Without a main view-model, every sign-in and environment member resolves to null or the
    /// fallback status text.
    /// </summary>
    public MachineInvestigatorViewModel()
        : this(main: null)
    {
    }

    public MachineInvestigatorViewModel(MainViewModel main)
    {
        _main = main;
        Devices = new ObservableCollection<string>();
        Reports = new ObservableCollection<DeviceReport>();

        // Fires for every add, remove and clear, including each line ImportList adds, so the
        // count, cap and command enabled state stay in step with the list.
        Devices.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DeviceCount));
            OnPropertyChanged(nameof(CanAddMore));
            OnPropertyChanged(nameof(HasDevices));
            (RunInvestigationCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
        };

        AddDeviceCommand = new RelayCommand(_ => AddPendingDevice(), _ => CanAddPending());
        RemoveDeviceCommand = new RelayCommand(p => RemoveDevice(p as string));
        // Clears only the device list; reports, snapshots and chats from the last run stay until
        // the next run.
        ClearAllCommand = new RelayCommand(_ => Devices.Clear(), _ => HasDevices);
        ImportListCommand = new RelayCommand(_ => ImportList());
        // RunAsync catches its own exceptions, so the awaited lambda does not surface failures to
        // the command; CanRun is re-queried when IsRunning or the device list changes.
        RunInvestigationCommand = new RelayCommand(async _ => await RunAsync(), _ => CanRun());
        CopyReportCommand = new RelayCommand(p =>
        {
            if (p is DeviceReport r && !string.IsNullOrEmpty(r.Body))
            {
                // Any clipboard exception is swallowed, so a failed copy leaves the UI unchanged
                // and shows no message.
                try { Clipboard.SetText(r.Body); } catch { }
            }
        });
        CopyDetailsCommand = new RelayCommand(p =>
        {
            if (p is DeviceReport r)
            {
                try { Clipboard.SetText(BuildDetailsText(r)); } catch { }
            }
        });
        ExportDetailsCsvCommand = new RelayCommand(p =>
        {
            if (p is DeviceReport r)
            {
                ExportDetailsCsv(r);
            }
        });
        // Assigning a non-null finding opens the drawer, because IsFindingDrawerOpen tracks
        // whether SelectedFinding is set.
        ShowFindingCommand = new RelayCommand(p => SelectedFinding = FindingViewModel.From(p));
        CloseFindingCommand = new RelayCommand(_ => SelectedFinding = null);
        CopyFindingSnippetCommand = new RelayCommand(p =>
        {
            try { if (p is string s && s.Length > 0) Clipboard.SetText(s); } catch { }
        });

        // Bridge: re-publish HuntingVm sign-in state on this view-model so the
        // investigator responds to sign-in/out without the page needing two
        // separate references.
        if (_main?.AdvancedHuntingVm is not null)
        {
            _main.AdvancedHuntingVm.PropertyChanged += OnHuntingVmPropertyChanged;
        }
    }

    private void OnHuntingVmPropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any of these three names re-raises all four bridge properties, so the sign-in controls
        // and environment picker refresh together.
        if (e.PropertyName is nameof(AdvancedHuntingViewModel.IsAuthenticated)
            or nameof(AdvancedHuntingViewModel.AuthStatus)
            or nameof(AdvancedHuntingViewModel.IsBusy))
        {
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AuthStatus));
            OnPropertyChanged(nameof(AvailableEnvironments));
            OnPropertyChanged(nameof(SelectedEnvironment));
        }
    }

    // ---- Advanced Hunting bridge ------------------------------------
    /// <summary>The owning Advanced Hunting view-model, or null when there is no main view-model.</summary>
    public AdvancedHuntingViewModel HuntingVm => _main?.AdvancedHuntingVm;

    /// <summary>True when the Advanced Hunting service is signed in.</summary>
    public bool IsAuthenticated => HuntingVm?.IsAuthenticated == true;

    /// <summary>Advanced Hunting sign-in status text.</summary>
    public string AuthStatus =>
        HuntingVm?.AuthStatus ?? "Advanced Hunting view-model not initialised.";

    /// <summary>Environments offered by the Advanced Hunting view-model.</summary>
    public System.Collections.IEnumerable AvailableEnvironments =>
        HuntingVm?.AvailableEnvironments;

    /// <summary>The currently-active environment.</summary>
    public object SelectedEnvironment
    {
        get => HuntingVm?.SelectedEnvironment;
        set
        {
            if (HuntingVm is null) return;
            // Values of other types are ignored, and this setter raises nothing itself; the UI
            // refreshes only when HuntingVm reports one of the names watched in
            // OnHuntingVmPropertyChanged.
            if (value is Dalvoza.Models.AdvancedHuntingEnvironmentInfo env)
                HuntingVm.SelectedEnvironment = env;
        }
    }

    /// <summary>Start an interactive sign-in (see HuntingVm.SignInCommand).</summary>
    public ICommand SignInCommand => HuntingVm?.SignInCommand;

    /// <summary>Clear the active Advanced Hunting session.</summary>
    public ICommand SignOutCommand => HuntingVm?.SignOutCommand;

    public ObservableCollection<string> Devices { get; }
    public ObservableCollection<DeviceReport> Reports { get; }

    /// <summary>True when at least one report exists.</summary>
    public bool HasReports => Reports.Count > 0;

    /// <summary>True when more than one report was generated — used to show the device-picker.</summary>
    public bool HasMultipleReports => Reports.Count > 1;

    /// <summary>
    /// Tracks the currently-selected report — drives the per-device chat panel. Notifies on
    /// <see cref="SelectedDeviceName"/>, <see cref="HasSelectedReport"/> and
    /// <see cref="DeviceChat"/>.
    /// </summary>
    public DeviceReport SelectedReport
    {
        get => _selectedReport;
        set
        {
            // Setting the same report again does nothing, so SelectedReports is not cleared and
            // refilled needlessly.
            if (ReferenceEquals(_selectedReport, value)) return;
            _selectedReport = value;
            // Clearing before adding keeps SelectedReports at zero or one item.
            SelectedReports.Clear();
            if (value != null) SelectedReports.Add(value);
            OnPropertyChanged(nameof(SelectedReport));
            OnPropertyChanged(nameof(HasSelectedReport));
            OnPropertyChanged(nameof(SelectedDeviceName));
            // Raising DeviceChat makes the binding re-run the getter, which creates or fetches the
            // chat for the new device.
            OnPropertyChanged(nameof(DeviceChat));
        }
    }
    private DeviceReport _selectedReport;

    public bool HasSelectedReport => _selectedReport != null;
    public string SelectedDeviceName => _selectedReport?.DeviceName ?? string.Empty;

    /// <summary>
    /// The currently-selected device's chat view-model, or null when no device report is
    /// selected. Created on first access per device and cached so switching between
    /// devices doesn't reset a conversation already in progress.
    /// </summary>
    public AgentChatViewModel DeviceChat
    {
        get
        {
            var rep = _selectedReport;
            // No chat exists without a named device; the panel binding receives null.
            if (rep is null || string.IsNullOrWhiteSpace(rep.DeviceName))
                return null;
            if (_deviceChats.TryGetValue(rep.DeviceName, out var existing))
                return existing;
            var device = rep.DeviceName;
            // Created once, on the first chat ever opened, and shared by every device agent; runs
            // do not reset it.
            _knowledgeBase ??= new MdeKnowledgeBase();
            // The providers capture only the device name and look it up in _snapshots and Reports
            // at call time; the report lookup takes the first case-insensitive match.
            var agent = SecurityAgent.CreateForDevice(_knowledgeBase,
                snapshotProvider: () => _snapshots.TryGetValue(device, out var s) ? s : null,
                reportProvider: () => Reports.FirstOrDefault(r =>
                    string.Equals(r.DeviceName, device, StringComparison.OrdinalIgnoreCase)),
                collectorProvider: null);
            var prompts = Dalvoza.Models.Agent.PromptLibrary.ForDevice(device);
            // The welcome text uses the LookbackDays value current when the chat is first opened,
            // which is the first time this device is selected after a run.
            var chat = new AgentChatViewModel(agent, () => device,
                welcome: $"I've read the Advanced Hunting telemetry collected for **{device}** over the " +
                         $"last {LookbackDays} day(s), along with the findings the rules engine produced " +
                         $"from it.\n\nAsk me anything about this device. I only look at this device's data - " +
                         $"I can't see the machine Dalvoza is running on from here, and I'll tell you when " +
                         $"a query came back empty rather than reading that as all clear.",
                suggestions: null,
                promptCategories: prompts);
            // Stored under the report's device name; later lookups with different casing hit the
            // same entry.
            _deviceChats[device] = chat;
            return chat;
        }
    }

    public int DeviceCount => Devices.Count;
    public bool HasDevices => Devices.Count > 0;
    public bool CanAddMore => Devices.Count < MaxDevices;

    public string PendingDeviceName
    {
        get => _pendingDeviceName;
        set
        {
            if (_pendingDeviceName == value) return;
            // Null is stored as empty, so NormalizeName and CanAddPending always receive a string.
            _pendingDeviceName = value ?? string.Empty;
            OnPropertyChanged();
            (AddDeviceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public int LookbackDays
    {
        get => _lookbackDays;
        set
        {
            // Clamped before comparison, so assigning 45 while already at 30 raises no change
            // notification.
            var clamped = Math.Clamp(value, MinLookbackDays, MaxLookbackDays);
            if (_lookbackDays == clamped) return;
            _lookbackDays = clamped;
            OnPropertyChanged();
        }
    }

    public MachineInvestigatorEngine SelectedEngine
    {
        get => _selectedEngine;
        set
        {
            if (_selectedEngine == value) return;
            _selectedEngine = value;
            OnPropertyChanged();
            // The radio-button flags and the description all derive from the engine, so each must
            // be re-raised with it.
            OnPropertyChanged(nameof(IsLocalEngine));
            OnPropertyChanged(nameof(IsAzureOpenAiEngine));
            OnPropertyChanged(nameof(EngineDescription));
        }
    }

    public bool IsLocalEngine
    {
        get => _selectedEngine == MachineInvestigatorEngine.Local;
        // A false assignment is ignored, so a radio button being unchecked never changes the
        // engine; only the newly checked button sets it.
        set { if (value) SelectedEngine = MachineInvestigatorEngine.Local; }
    }

    public bool IsAzureOpenAiEngine
    {
        get => _selectedEngine == MachineInvestigatorEngine.AzureOpenAi;
        set { if (value) SelectedEngine = MachineInvestigatorEngine.AzureOpenAi; }
    }

    /// <summary>
    /// Any engine value other than the two shown gets an empty description.
    /// </summary>
    public string EngineDescription => _selectedEngine switch
    {
        MachineInvestigatorEngine.Local =>
            "Local rules - deterministic, offline, no data leaves the device. Recommended.",
        MachineInvestigatorEngine.AzureOpenAi =>
            "Microsoft Foundry - natural-language reasoning. Requires Microsoft Foundry to be connected on the Dalvoza AI page.",
        _ => "",
    };

    public bool IsRunning
    {
        get => _isRunning;
        // Set only by RunAsync; raising CanExecuteChanged here disables the Run command for the
        // whole run.
        private set
        {
            if (_isRunning == value) return;
            _isRunning = value;
            OnPropertyChanged();
            (RunInvestigationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (_statusMessage != value) { _statusMessage = value; OnPropertyChanged(); } }
    }

    public ICommand AddDeviceCommand { get; }
    public ICommand RemoveDeviceCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand ImportListCommand { get; }
    public ICommand RunInvestigationCommand { get; }
    public ICommand CopyReportCommand { get; }
    public ICommand CopyDetailsCommand { get; }
    public ICommand ExportDetailsCsvCommand { get; }
    public ICommand ShowFindingCommand { get; }
    public ICommand CloseFindingCommand { get; }
    public ICommand CopyFindingSnippetCommand { get; }

    public FindingViewModel SelectedFinding
    {
        get => _selectedFinding;
        set
        {
            if (ReferenceEquals(_selectedFinding, value)) return;
            _selectedFinding = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFindingDrawerOpen));
        }
    }
    private FindingViewModel _selectedFinding;

    public bool IsFindingDrawerOpen => _selectedFinding is not null;

    // ---------------------------------------------------------------
    // Commands implementations
    // ---------------------------------------------------------------

    private bool CanAddPending()
    {
        // Applies the same three checks as AddPendingDevice, so the Add button is enabled exactly
        // when an add would succeed.
        if (!CanAddMore) return false;
        var normalized = NormalizeName(_pendingDeviceName);
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        // A pending value of ` "PC01" ` normalises to PC01, so the button stays disabled while
        // pc01 is already listed.
        return !Devices.Any(d => string.Equals(d, normalized, StringComparison.OrdinalIgnoreCase));
    }

    private void AddPendingDevice()
    {
        var normalized = NormalizeName(_pendingDeviceName);
        if (string.IsNullOrWhiteSpace(normalized)) return;
        if (Devices.Count >= MaxDevices) return;
        if (Devices.Any(d => string.Equals(d, normalized, StringComparison.OrdinalIgnoreCase))) return;
        Devices.Add(normalized);
        // Resetting through the property raises its notification and re-queries the Add command.
        PendingDeviceName = string.Empty;
    }

    private void RemoveDevice(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // A case-insensitive match lets "pc01" remove a stored "PC01"; the stored instance is
        // removed.
        var existing = Devices.FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) Devices.Remove(existing);
    }

    private void ImportList()
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import device list",
                Filter = "Text and CSV files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
                Multiselect = false,
            };
            // A cancelled dialog returns without touching the status message.
            if (dlg.ShowDialog() != true) return;

            int added = 0, dup = 0, overflow = 0;
            // Lines are read lazily; if reading fails midway, devices already added stay in the
            // list and the catch reports the error.
            foreach (var raw in File.ReadLines(dlg.FileName))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Accept CSV rows by taking the first comma-separated field.
                var candidate = raw.Split(',', 2)[0];
                var name = NormalizeName(candidate);
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The cap is checked before duplicates, so once the list is full, duplicates are
                // counted as overflow too.
                if (Devices.Count >= MaxDevices) { overflow++; continue; }
                if (Devices.Any(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase))) { dup++; continue; }
                Devices.Add(name);
                added++;
            }
            // For example, 20 added, 3 duplicates and 2 over the cap gives "Imported 20 device(s).
            // Skipped 3 duplicate(s). Cap of 25 reached - 2 skipped."
            var note = $"Imported {added} device(s).";
            if (dup > 0) note += $" Skipped {dup} duplicate(s).";
            if (overflow > 0) note += $" Cap of {MaxDevices} reached - {overflow} skipped.";
            StatusMessage = note;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Import failed: {ex.Message}";
        }
    }

    private bool CanRun() => !IsRunning && HasDevices;

    private async Task RunAsync()
    {
        // Rechecks the command condition, so a second invocation during a run returns at once.
        if (!CanRun()) return;

        var huntingSvc = _main?.AdvancedHuntingVm?.HuntingService;
        // Sign-in is read from the hunting service itself rather than the forwarded
        // IsAuthenticated property.
        if (huntingSvc is null || !huntingSvc.IsAuthenticated)
        {
            StatusMessage = "Advanced Hunting is not signed in. Use the Sign In button above (or on the App Control → Advanced Hunting page) and try again.";
            return;
        }

        AiFeedbackService ai = null;
        // Only the Foundry engine needs the feedback service; a null service means it is not
        // connected, and the run stops before any state is cleared.
        if (_selectedEngine == MachineInvestigatorEngine.AzureOpenAi)
        {
            ai = _main?.AiAnalysisVm?.FeedbackService;
            if (ai is null)
            {
                StatusMessage = "Microsoft Foundry engine selected but it is not connected. Open Dalvoza AI, switch on OpenAI, click Connect, then return here - or switch to the Local engine to run offline.";
                return;
            }
        }

        // Set before the clearing steps; the finally block resets it even when the run throws.
        IsRunning = true;
        Reports.Clear();
        // Nulling the selection empties SelectedReports and sends DeviceChat to null before the
        // cached chats are dropped.
        SelectedReport = null;
        _deviceChats.Clear();
        _snapshots.Clear();
        // Reports changes do not raise these computed flags, so they are raised here and after
        // every add.
        OnPropertyChanged(nameof(HasReports));
        OnPropertyChanged(nameof(HasMultipleReports));

        // Copies the list and the lookback, so edits made during the awaits cannot change the
        // running investigation.
        var devices = Devices.ToList();
        var lookback = LookbackDays;
        StatusMessage = $"Running Advanced Hunting query pack for {devices.Count} device(s)…";

        try
        {
            var svc = new MachineInvestigationService(huntingSvc);
            var pack = svc.BuildQueryPack(devices, lookback);
            // Progress<T> created on the UI thread posts each report back to it, so StatusMessage
            // is set on the UI thread.
            var progress = new Progress<(int completed, int total, string label)>(p =>
            {
                StatusMessage = $"Query {p.completed}/{p.total} - {p.label}";
            });
            var results = await svc.RunPackAsync(pack, progress, 3);
            // Results from the single pack are divided into one snapshot per listed device name.
            var snapshots = svc.SplitByDevice(devices, results);

            // Indexed by name ignoring case; a later snapshot with the same name replaces an
            // earlier one.
            foreach (var s in snapshots) _snapshots[s.DeviceName] = s;

            // Optional snapshot capture to disk.
            if (DeviceSnapshotStore.CaptureEnabled)
            {
                // Counts snapshots for which DeviceSnapshotStore.TrySave returned a non-null
                // result.
                int captured = snapshots.Count(s => DeviceSnapshotStore.TrySave(s) is not null);
                if (captured > 0)
                    StatusMessage = $"Captured {captured} snapshot(s) to {DeviceSnapshotStore.DefaultDirectory}";
            }
            // For example, 20 results with 2 failures report "18 ok, 2 failed".
            var failedQueries = results.Count(r => !r.Success);
            var engineLabel = _selectedEngine == MachineInvestigatorEngine.Local ? "local analyzer" : "Microsoft Foundry";
            StatusMessage = failedQueries > 0
                ? $"Query pack complete ({results.Count - failedQueries} ok, {failedQueries} failed). Building reports via {engineLabel}…"
                : $"Query pack complete ({results.Count} sections). Building reports via {engineLabel}…";

            if (_selectedEngine == MachineInvestigatorEngine.Local)
            {
                // The local engine runs synchronously, adding one report per snapshot in snapshot
                // order.
                var analyzer = new LocalMachineAnalyzer();
                foreach (var snap in snapshots)
                {
                    var report = analyzer.Analyze(snap, lookback);
                    Reports.Add(report);
                    OnPropertyChanged(nameof(HasReports));
                    OnPropertyChanged(nameof(HasMultipleReports));
                }
            }
            else
            {
                // The semaphore keeps at most three Foundry report requests in flight at once.
                const int maxParallel = 3;
                using var sem = new SemaphoreSlim(maxParallel, maxParallel);
                // Every snapshot gets a task at once; each waits on the semaphore and releases its
                // slot in finally, even if the add fails.
                var tasks = snapshots.Select(async snap =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        // BuildDeviceReportAsync turns a failed AI call into an error report, so
                        // one device's failure does not fault Task.WhenAll.
                        var report = await BuildDeviceReportAsync(ai, snap, lookback);
                        // Reports are added on the UI dispatcher in completion order, which can
                        // differ from the device list order.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            Reports.Add(report);
                            OnPropertyChanged(nameof(HasReports));
                            OnPropertyChanged(nameof(HasMultipleReports));
                        });
                    }
                    finally { sem.Release(); }
                });
                await Task.WhenAll(tasks);
            }

            StatusMessage = $"Investigation complete - {Reports.Count} report(s) generated via {engineLabel}.";
            // Picks the highest-ranked verdict. The sort keeps list order on ties, so with 🟡, 🔴
            // and 🔴 the first 🔴 report is selected; an empty list selects null.
            SelectedReport = Reports.OrderByDescending(r => VerdictRank(r.Verdict)).FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Covers query pack, split and analyzer failures; reports already added stay visible.
            StatusMessage = $"Investigation failed: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Checked from most to least severe, so a verdict holding several markers takes the highest
    /// rank. "⚠️ Error" ranks 3, between 🔴 and 🟡, and "❓ Unknown" or empty ranks 0.
    /// </summary>
    private static int VerdictRank(string verdict)
    {
        if (string.IsNullOrEmpty(verdict)) return 0;
        if (verdict.Contains("🔴")) return 4;
        if (verdict.Contains("⚠"))  return 3;
        if (verdict.Contains("🟡"))  return 2;
        if (verdict.Contains("🟢"))  return 1;
        return 0;
    }

    /// <summary>
    /// Builds tab-separated text for pasting into a spreadsheet, writing a section only when its
    /// Has flag is set.
    /// </summary>
    private static string BuildDetailsText(DeviceReport rep)
    {
        var sb = new StringBuilder();
        sb.Append("Machine Investigator - Details for ").AppendLine(rep.DeviceName)
          .AppendLine(rep.Verdict)
          .AppendLine(new string('=', 72)).AppendLine();

        if (rep.HasVulns)
        {
            sb.Append("Vulnerabilities (").Append(rep.Vulnerabilities.Count).AppendLine(")")
              .AppendLine(new string('-', 72));
            sb.AppendLine("CVE\tCVSS\tSeverity\tExploit?\tSoftware\tVendor\tVersion");
            foreach (var v in rep.Vulnerabilities)
            {
                sb.Append(v.Cve).Append('\t').Append(v.CvssDisplay).Append('\t')
                  .Append(v.Severity).Append('\t').Append(v.ExploitDisplay).Append('\t')
                  .Append(v.SoftwareName).Append('\t').Append(v.SoftwareVendor).Append('\t')
                  .AppendLine(v.SoftwareVersion);
            }
            sb.AppendLine();
        }

        if (rep.HasEnforcement)
        {
            sb.Append("Enforcement Actions (").Append(rep.Enforcement.Count).AppendLine(")")
              .AppendLine(new string('-', 72));
            sb.AppendLine("Component\tAction\tVerdict\tCount\tFirst seen\tDocs");
            foreach (var e in rep.Enforcement)
            {
                sb.Append(e.Component).Append('\t').Append(e.FriendlyName).Append('\t')
                  .Append(e.Verdict).Append('\t').Append(e.Count).Append('\t')
                  .Append(e.Sample).Append('\t').AppendLine(e.DocsUrl);
            }
            sb.AppendLine();
        }

        if (rep.HasConfigGaps)
        {
            sb.Append("Configuration Gaps (").Append(rep.ConfigGaps.Count).AppendLine(")")
              .AppendLine(new string('-', 72));
            sb.AppendLine("Category\tItem\tID\tSubcategory");
            foreach (var g in rep.ConfigGaps)
            {
                sb.Append(g.Category).Append('\t').Append(g.FriendlyName).Append('\t')
                  .Append(g.ConfigurationId).Append('\t').AppendLine(g.Subcategory);
            }
            sb.AppendLine();
        }

        if (rep.HasActivity)
        {
            sb.Append("Notable Activity (").Append(rep.Activity.Count).AppendLine(")")
              .AppendLine(new string('-', 72));
            sb.AppendLine("Kind\tSummary\tDetail\tCount");
            foreach (var a in rep.Activity)
            {
                sb.Append(a.Kind).Append('\t').Append(a.Summary).Append('\t')
                  .Append(a.Detail).Append('\t').AppendLine(a.Count.ToString());
            }
            sb.AppendLine();
        }

        // The placeholder line is added only when the report has none of the four sections.
        if (!rep.HasAnyDetails)
        {
            sb.AppendLine("(No structured details in this report.)");
        }
        return sb.ToString();
    }

    private void ExportDetailsCsv(DeviceReport rep)
    {
        if (rep is null) return;
        // A false result from EnterpriseUiPolicy.EnsureExportAllowed ends the export before any
        // dialog appears.
        if (!Dalvoza.Services.EnterpriseUiPolicy.EnsureExportAllowed(null)) return;
        // Characters that are invalid in file names are removed, so "PC:01" becomes PC01; a null
        // name falls back to "device".
        var safeName = string.Concat((rep.DeviceName ?? "device").Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        var dlg = new SaveFileDialog
        {
            Title = "Export investigation details",
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"MachineInvestigator-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Overwrites the chosen file and writes a UTF-8 byte order mark first; the using
            // disposes the writer on both success and failure.
            using var sw = new StreamWriter(dlg.FileName, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            sw.WriteLine("Machine Investigator export");
            sw.WriteLine($"Device,{Csv(rep.DeviceName)}");
            sw.WriteLine($"Verdict,{Csv(rep.Verdict)}");
            // The export timestamp uses local time, matching the default file name.
            sw.WriteLine($"Exported,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sw.WriteLine();

            if (rep.HasVulns)
            {
                sw.WriteLine($"Vulnerabilities ({rep.Vulnerabilities.Count})");
                sw.WriteLine("CVE,CVSS,Severity,Exploit Available,Software,Vendor,Version,NVD Link");
                // ExploitAvailable becomes "Yes" or an empty field; numeric Count columns
                // elsewhere pass through string.Join unquoted.
                foreach (var v in rep.Vulnerabilities)
                    sw.WriteLine(string.Join(",",
                        Csv(v.Cve), Csv(v.CvssDisplay), Csv(v.Severity),
                        v.ExploitAvailable ? "Yes" : "", Csv(v.SoftwareName),
                        Csv(v.SoftwareVendor), Csv(v.SoftwareVersion), Csv(v.CveUrl)));
                sw.WriteLine();
            }
            if (rep.HasEnforcement)
            {
                sw.WriteLine($"Enforcement Actions ({rep.Enforcement.Count})");
                sw.WriteLine("Component,Action,Raw ActionType,Verdict,Count,First seen,Docs");
                foreach (var e in rep.Enforcement)
                    sw.WriteLine(string.Join(",",
                        Csv(e.Component), Csv(e.FriendlyName), Csv(e.ActionType),
                        Csv(e.Verdict), e.Count, Csv(e.Sample), Csv(e.DocsUrl)));
                sw.WriteLine();
            }
            if (rep.HasConfigGaps)
            {
                sw.WriteLine($"Configuration Gaps ({rep.ConfigGaps.Count})");
                sw.WriteLine("Category,Item,Configuration ID,Subcategory,Docs");
                foreach (var g in rep.ConfigGaps)
                    sw.WriteLine(string.Join(",",
                        Csv(g.Category), Csv(g.FriendlyName), Csv(g.ConfigurationId),
                        Csv(g.Subcategory), Csv(g.DocsUrl)));
                sw.WriteLine();
            }
            if (rep.HasActivity)
            {
                sw.WriteLine($"Notable Activity ({rep.Activity.Count})");
                sw.WriteLine("Kind,Summary,Detail,Count");
                foreach (var a in rep.Activity)
                    sw.WriteLine(string.Join(",", Csv(a.Kind), Csv(a.Summary), Csv(a.Detail), a.Count));
                sw.WriteLine();
            }
            if (!rep.HasAnyDetails)
            {
                sw.WriteLine("(No structured details in this report.)");
            }
            // Set only after every section is written without an exception.
            StatusMessage = $"Exported details for {rep.DeviceName} → {dlg.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, quote or line break, doubling inner quotes:
    /// `a,"b"` becomes `"a,""b"""`, while plain text is returned unchanged.
    /// </summary>
    private static string Csv(string value)
    {
        // Null and empty values both become an empty field.
        if (string.IsNullOrEmpty(value)) return "";
        bool needsQuoting = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
        string escaped = value.Replace("\"", "\"\"");
        return needsQuoting ? $"\"{escaped}\"" : escaped;
    }

    private static async Task<DeviceReport> BuildDeviceReportAsync(
        AiFeedbackService ai, MachineInvestigationService.DeviceSnapshot snap, int lookbackDays)
    {
        // Asks the model for the 🟢, 🟡 and 🔴 verdict markers that DetectVerdict later searches for.
        var systemPrompt = """
            You are a senior Microsoft Defender for Endpoint L2 analyst. Given the JSON telemetry snapshot for ONE device, produce a concise triage report in GitHub-flavored markdown with these sections (omit a section only if truly empty):
            1. **Verdict** - one of: 🟢 Healthy / 🟡 Needs attention / 🔴 Investigate now. One sentence why.
            2. **Device Facts** - OS, sensor health, onboarding, last seen (bullet list, short).
            3. **Open Risks** - active alerts, CVEs (CVSS ≥ 7), notable ASR blocks/warns, AV detections.
            4. **Notable Activity** - top 3-5 suspicious processes / network / logon anomalies.
            5. **Configuration Gaps** - failed secure-config items, missing controls.
            6. **Recommended Actions** - 3-7 prioritized, specific next steps (patch CVE-XXX, investigate PID chain, etc.).
            7. **Data Gaps** - sections that were empty or failed, so the admin knows what wasn't checked.

            Rules: base every claim on the JSON. Never invent alert IDs, CVEs, or process names. Prefer specific citations over vague warnings. If a section has zero rows, say so under Data Gaps.
            """;
        var userPrompt = $"Device: {snap.DeviceName}\nLookback window: last {lookbackDays} day(s).\nProduce the triage report now.";
        try
        {
            // The snapshot JSON goes in its own system message, apart from the instructions, with
            // temperature 0.2 and a 1400-token limit.
            var body = await ai.SendChatAsync(new[]
            {
                ("system", systemPrompt),
                ("system", "DEVICE_SNAPSHOT (JSON):\n" + snap.ToJson()),
                ("user", userPrompt),
            }, temperature: 0.2, maxTokens: 1400);

            var verdict = DetectVerdict(body);
            return new DeviceReport
            {
                DeviceName = snap.DeviceName,
                Verdict    = verdict,
                Body       = body,
                HasErrors  = snap.Errors.Count > 0,
                ErrorSummary = snap.Errors.Count == 0 ? null : string.Join("; ", snap.Errors.Select(e => e.Key + ": " + e.Value)),
            };
        }
        catch (Exception ex)
        {
            return new DeviceReport
            {
                DeviceName = snap.DeviceName,
                Verdict    = "⚠️ Error",
                Body       = "AI report failed: " + ex.Message,
                HasErrors  = true,
            };
        }
    }

    /// <summary>
    /// Red is checked before yellow and green, so a body that repeats the whole marker legend is
    /// classed as "🔴 Investigate now".
    /// </summary>
    private static string DetectVerdict(string body)
    {
        if (string.IsNullOrEmpty(body)) return "❓ Unknown";
        if (body.Contains("🔴")) return "🔴 Investigate now";
        if (body.Contains("🟡")) return "🟡 Needs attention";
        if (body.Contains("🟢")) return "🟢 Healthy";
        return "❓ Unknown";
    }

    /// <summary>
    /// Trims whitespace, then strips leading and trailing quotes, spaces and tabs in any mix, so `
    /// "'PC01'"  ` becomes PC01; inner characters are kept.
    /// </summary>
    private static string NormalizeName(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim().Trim('"', '\'', ' ', '\t');
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
