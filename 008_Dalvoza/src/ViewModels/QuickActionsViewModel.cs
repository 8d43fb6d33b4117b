/*
 * Runs local Defender/MDE maintenance from one tab. Button commands call async methods that query
 * and control services, launch processes and probe cloud endpoints through MdeQuickActionsService,
 * mostly on pool threads. Results go into observable collections and a capped action log, and each
 * log entry also becomes the status text. Command availability rests on shared state: the
 * view-model IsBusy and IsTestingConnectivity flags, the per-row IsBusy and tamper-block flags,
 * and RemoteTargetContext.IsRemote. The constructor must build every command before
 * ApplyRemoteTargetState runs, because that method raises CanExecuteChanged on them and may start
 * the first service refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    /// <summary>
    /// Backing store for the Quick Actions tab. Owns:
    ///   - <see cref="MdeQuickActionsService"/>
    ///   - <see cref="ObservableCollection{T}"/> of service + endpoint results
    ///   - <see cref="RelayCommand"/> instances bound to the action buttons
    ///
    /// Long-running work runs off the UI thread and reports
    /// back to the UI thread via dispatcher.
    /// </summary>
    public sealed class QuickActionsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One service instance is shared by every action. Its blocking query and service-control
        /// calls are wrapped in Task.Run so they run on pool threads rather than the UI thread.
        /// </summary>
        private readonly MdeQuickActionsService _svc = new MdeQuickActionsService();
        /// <summary>
        /// Token source for the connectivity run in progress. TestConnectivityAsync disposes and
        /// replaces it at the start of each run. CancelConnectivityCommand cancels it through a
        /// null-conditional call, so cancelling before the first run does nothing.
        /// </summary>
        private CancellationTokenSource _connectivityCts;

        // -------------------------------- services grid --------------------------------
        public ObservableCollection<MdeServiceInfo> Services { get; } =
            new ObservableCollection<MdeServiceInfo>();

        // -------------------------------- connectivity grid ----------------------------
        public ObservableCollection<MdeConnectivityResult> ConnectivityResults { get; } =
            new ObservableCollection<MdeConnectivityResult>();

        // -------------------------------- action log -----------------------------------
        public ObservableCollection<string> ActionLog { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Log overwrites this with every message it writes, so it normally shows the latest log
        /// entry. Like the other setters here, it raises PropertyChanged only when the value
        /// actually differs.
        /// </summary>
        private string _statusMessage = "Ready.";
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True only while RefreshServicesAsync runs, and read by RefreshServicesCommand's
        /// CanExecute. Start, stop and restart of a single row are gated by that row's own IsBusy
        /// instead.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Prevents overlapping probe runs. TestConnectivityCommand is enabled only while this is
        /// false and CancelConnectivityCommand only while it is true, and TestConnectivityAsync
        /// also returns early if it is already set.
        /// </summary>
        private bool _isTestingConnectivity;
        public bool IsTestingConnectivity
        {
            get => _isTestingConnectivity;
            private set
            {
                if (_isTestingConnectivity != value)
                {
                    _isTestingConnectivity = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts as "Not tested." and is rewritten when a run starts and again when it finishes or
        /// is cancelled.
        /// </summary>
        private string _connectivitySummary = "Not tested.";
        public string ConnectivitySummary
        {
            get => _connectivitySummary;
            private set
            {
                if (_connectivitySummary != value)
                {
                    _connectivitySummary = value;
                    OnPropertyChanged();
                }
            }
        }

        // -------------------------------- commands -------------------------------------
        public ICommand RefreshServicesCommand { get; }
        public ICommand StartServiceCommand   { get; }
        public ICommand StopServiceCommand    { get; }
        public ICommand RestartServiceCommand { get; }

        public ICommand TestConnectivityCommand    { get; }
        public ICommand CancelConnectivityCommand  { get; }

        public ICommand UpdateSignaturesCommand    { get; }
        public ICommand QuickScanCommand           { get; }
        public ICommand FullScanCommand            { get; }
        public ICommand RestartSenseCommand        { get; }
        public ICommand RestartWinDefendCommand    { get; }
        public ICommand RestartWdNisSvcCommand     { get; }
        public ICommand GpUpdateCommand            { get; }
        public ICommand IntuneSyncCommand          { get; }
        public ICommand OpenWindowsSecurityCommand { get; }
        public ICommand CopyDiagBundleCommand      { get; }
        public ICommand ValidateMapsConnectionCommand { get; }
        public ICommand ClearLogCommand            { get; }

        public QuickActionsViewModel()
        {
            // Refresh is blocked both during a refresh and in remote mode, because the list would
            // describe this machine rather than the target.
            RefreshServicesCommand = new RelayCommand(async _ => await RefreshServicesAsync(),
                _ => !IsBusy && !IsRemoteTarget);
            // The command parameter is expected to be the grid row. Any other type becomes null
            // through "as", and ServiceActionAsync then returns without acting.
            StartServiceCommand    = new RelayCommand(async p => await ServiceActionAsync(p as MdeServiceInfo, verb: "start"),   _ => !IsRemoteTarget);
            StopServiceCommand     = new RelayCommand(async p => await ServiceActionAsync(p as MdeServiceInfo, verb: "stop"),    _ => !IsRemoteTarget);
            RestartServiceCommand  = new RelayCommand(async p => await ServiceActionAsync(p as MdeServiceInfo, verb: "restart"), _ => !IsRemoteTarget);

            TestConnectivityCommand   = new RelayCommand(async _ => await TestConnectivityAsync(),
                _ => !IsTestingConnectivity);
            // Cancel only signals the token. The probe loop checks it between endpoints, and each
            // probe also receives it.
            CancelConnectivityCommand = new RelayCommand(_ => _connectivityCts?.Cancel(),
                _ => IsTestingConnectivity);

            // These shell out to MpCmdRun/gpupdate on this machine, so they
            // are disabled in remote mode.
            UpdateSignaturesCommand    = new RelayCommand(async _ => await RunMpCmdRunAsync("-SignatureUpdate", "Updating security intelligence", TimeSpan.FromMinutes(3)), _ => !IsRemoteTarget);
            // Each scan passes its own limit to RunProcessAsync: 15 minutes for the quick scan
            // against 30 seconds for the full-scan launch.
            QuickScanCommand           = new RelayCommand(async _ => await RunMpCmdRunAsync("-Scan -ScanType 1", "Starting Quick Scan",              TimeSpan.FromMinutes(15)), _=> !IsRemoteTarget);
            FullScanCommand            = new RelayCommand(async _ => await RunMpCmdRunAsync("-Scan -ScanType 2", "Starting Full Scan (background)", TimeSpan.FromSeconds(30)), _ => !IsRemoteTarget);
            ValidateMapsConnectionCommand = new RelayCommand(async _ => await RunMpCmdRunAsync("-ValidateMapsConnection", "Validating MAPS connection", TimeSpan.FromSeconds(30)), _ => !IsRemoteTarget);

            // These restart through the matching grid row, so its busy state and LastError show
            // the progress and the outcome.
            RestartSenseCommand        = new RelayCommand(async _ => await RestartByNameAsync("Sense"),    _ => !IsRemoteTarget);
            RestartWinDefendCommand    = new RelayCommand(async _ => await RestartByNameAsync("WinDefend"), _ => !IsRemoteTarget);
            RestartWdNisSvcCommand     = new RelayCommand(async _ => await RestartByNameAsync("WdNisSvc"),  _ => !IsRemoteTarget);

            // Only the bare executable name is passed; locating gpupdate.exe is left to
            // RunProcessAsync.
            GpUpdateCommand            = new RelayCommand(async _ => await RunRawAsync("gpupdate.exe", "/force", "Refreshing Group Policy", TimeSpan.FromMinutes(2)), _=> !IsRemoteTarget);
            IntuneSyncCommand          = new RelayCommand(async _ => await IntuneSyncAsync(),      _ => !IsRemoteTarget);
            OpenWindowsSecurityCommand = new RelayCommand(_ => OpenUri("windowsdefender://"), _ => !IsRemoteTarget);

            // Clipboard only, so never disabled.
            CopyDiagBundleCommand = new RelayCommand(_ => CopyDiagBundle(), null);
            ClearLogCommand       = new RelayCommand(_ => { ActionLog.Clear(); StatusMessage = "Log cleared."; }, null);

            // Seeds one result row per configured endpoint, once. Later runs update these rows in
            // place instead of adding new ones.
            foreach (var c in MdeQuickActionsService.CloudEndpoints)
            {
                ConnectivityResults.Add(new MdeConnectivityResult { Endpoint = c.Endpoint, Port = c.Port, Purpose = c.Purpose });
            }

            RemoteTargetContext.Changed += OnRemoteTargetChanged;
            // Reading tamper protection before ApplyRemoteTargetState means the first refresh it
            // may start already applies the correct block flag to each row.
            TryReadInitialTamperProtection();
            ApplyRemoteTargetState();
        }

        /// <summary>
        /// Changed may be raised on any thread. The update runs directly when already on the UI
        /// thread or when no Application exists; otherwise it is queued with BeginInvoke.
        /// </summary>
        private void OnRemoteTargetChanged(object sender, EventArgs e)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) ApplyRemoteTargetState();
            else dispatcher.BeginInvoke((Action)ApplyRemoteTargetState);
        }

        /// <summary>
        /// The three remote-target properties have no backing fields, so change notifications are
        /// raised by hand to make bindings re-read them.
        /// </summary>
        private void ApplyRemoteTargetState()
        {
            OnPropertyChanged(nameof(IsRemoteTarget));
            OnPropertyChanged(nameof(RemoteTargetNotice));
            OnPropertyChanged(nameof(HasRemoteTargetNotice));

            // Services are reloaded only when the list is empty, so returning to local mode
            // re-queries after a clear but keeps rows that are already loaded.
            if (IsRemoteTarget)
            {
                // The service list describes *this* machine, not the target.
                Services.Clear();
                StatusMessage = "Quick Actions is disabled while a remote target is selected.";
            }
            else if (Services.Count == 0)
            {
                // The task is discarded. RefreshServicesAsync catches and logs query failures
                // itself.
                _ = RefreshServicesAsync();
            }

            // The connectivity, copy and clear-log commands are left out because their CanExecute
            // does not depend on the remote target. InvalidateRequerySuggested then asks WPF to
            // requery all command bindings as well.
            foreach (var c in new ICommand[] { RefreshServicesCommand, StartServiceCommand,
                StopServiceCommand, RestartServiceCommand, UpdateSignaturesCommand,
                QuickScanCommand, FullScanCommand, ValidateMapsConnectionCommand,
                RestartSenseCommand, RestartWinDefendCommand, RestartWdNisSvcCommand,
                GpUpdateCommand, IntuneSyncCommand, OpenWindowsSecurityCommand })
            {
                (c as RelayCommand)?.RaiseCanExecuteChanged();
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>True when the Quick Actions tab is pointed at a remote endpoint.</summary>
        public bool IsRemoteTarget => RemoteTargetContext.IsRemote;
        /// <summary>
        /// HasRemoteTargetNotice is simply whether this text is non-empty, so the text returned by
        /// RemoteTargetContext decides whether the notice shows.
        /// </summary>
        public string RemoteTargetNotice => RemoteTargetContext.LocalOnlyNotice("Quick Actions (service control, scans, gpupdate, Intune sync)");
        public bool HasRemoteTargetNotice => !string.IsNullOrEmpty(RemoteTargetNotice);

        // -------------------------------- actions --------------------------------------

        private void TryReadInitialTamperProtection()
        {
            // HKLM\SOFTWARE\Microsoft\Windows Defender\Features :: TamperProtection
            // Only a value of 5 is considered "on".
            try
            {
                // OpenSubKey returns null when the key is absent, and k? then yields no value.
                // Only an int (DWORD) value can set the flag; any other type or a missing value
                // leaves it at its default of false.
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Features");
                var value = k?.GetValue("TamperProtection");
                if (value is int iv)
                {
                    TamperProtectionOn = iv == 5;
                }
            }
            catch { /* treat any failure as unknown */ }
        }

        /// <summary>
        /// The setter is public, and every real change pushes the new state onto all rows currently
        /// loaded.
        /// </summary>
        public bool TamperProtectionOn
        {
            get => _tamperProtectionOn;
            set
            {
                if (_tamperProtectionOn == value) return;
                _tamperProtectionOn = value;
                OnPropertyChanged();
                ApplyTamperGuardsToServices();
            }
        }
        private bool _tamperProtectionOn;

        private void ApplyTamperGuardsToServices()
        {
            // Flip the per-row block flag for every service row we currently hold.
            foreach (var s in Services)
            {
                // For example, with protection on, a row marked ProtectedByTamperProtection
                // becomes blocked while an unmarked row stays unblocked. Turning protection off
                // unblocks every row.
                s.IsActionBlockedByTamper = _tamperProtectionOn && s.ProtectedByTamperProtection;
            }
        }

        private async Task RefreshServicesAsync()
        {
            IsBusy = true;
            StatusMessage = "Refreshing service health...";
            try
            {
                List<MdeServiceInfo> list;
                try
                {
                    // The query runs on a pool thread. The collection is rebuilt inside
                    // Dispatcher.Invoke because the grid is bound to it, and each row gets its
                    // tamper flag before it is added, so no row is ever shown unguarded.
                    list = await Task.Run(() => _svc.QueryServices());
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Services.Clear();
                        foreach (var s in list)
                        {
                            s.IsActionBlockedByTamper = _tamperProtectionOn && s.ProtectedByTamperProtection;
                            Services.Add(s);
                        }
                    });
                    StatusMessage = $"Found {list.Count} MDE-related services.";
                }
                catch (Exception ex)
                {
                    StatusMessage = "Service query failed: " + ex.Message;
                    Log("ERROR", StatusMessage);
                }
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// The per-row IsBusy check rejects a second action on the same row until the first one
        /// finishes. An unrecognised verb yields a failed result instead of throwing.
        /// </summary>
        private async Task ServiceActionAsync(MdeServiceInfo info, string verb)
        {
            if (info == null) return;
            if (info.IsBusy) return;

            info.IsBusy    = true;
            info.LastError = null;
            Log("Service", $"{verb} {info.Name} ({info.DisplayName})...");

            try
            {
                var (ok, message) = await Task.Run(() => verb switch
                {
                    "start"   => _svc.StartService(info.Name),
                    "stop"    => _svc.StopService(info.Name),
                    "restart" => _svc.RestartService(info.Name),
                    _         => (false, "Unknown verb")
                });
                // LastError was cleared at the start, so a successful action leaves it null and a
                // failure stores the service's message.
                Log(ok ? "Service" : "ERROR", $"{info.Name} {verb}: {message}");
                if (!ok) info.LastError = message;

                // The row is re-read after both success and failure, so it reflects the state the
                // service actually reached.
                await Task.Run(() => _svc.RefreshService(info));
            }
            catch (Exception ex)
            {
                info.LastError = ex.Message;
                Log("ERROR", $"{info.Name} {verb}: {ex.Message}");
            }
            finally
            {
                info.IsBusy = false;
            }
        }

        /// <summary>
        /// Names are matched case-insensitively. If the row is missing, the list is refreshed once;
        /// if the row is still missing, the failure is logged and nothing is restarted.
        /// </summary>
        private async Task RestartByNameAsync(string serviceName)
        {
            // Find the row in our list (if MDE is installed) so we reuse its UI.
            var row = Services.FirstOrDefault(s => string.Equals(s.Name, serviceName, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                // Refresh first - user clicked before we've loaded.
                Log("Service", $"{serviceName}: not loaded yet - refreshing first.");
                await RefreshServicesAsync();
                row = Services.FirstOrDefault(s => string.Equals(s.Name, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            if (row == null)
            {
                Log("ERROR", $"{serviceName}: service not present on this machine.");
                return;
            }
            await ServiceActionAsync(row, "restart");
        }

        /// <summary>
        /// Each endpoint gets up to 5 seconds. Every row is reset to Pending first, so stale
        /// results from a previous run never mix with new ones.
        /// </summary>
        private async Task TestConnectivityAsync()
        {
            if (IsTestingConnectivity) return;
            IsTestingConnectivity = true;
            ConnectivitySummary   = "Probing endpoints...";

            _connectivityCts?.Dispose();
            _connectivityCts = new CancellationTokenSource();
            var ct = _connectivityCts.Token;
            var perStep = TimeSpan.FromSeconds(5);

            foreach (var r in ConnectivityResults)
            {
                r.Status  = "Pending";
                r.Detail  = "";
                r.LatencyMs = 0;
            }

            try
            {
                foreach (var r in ConnectivityResults)
                {
                    // Breaking here leaves the remaining rows at Pending, and the summary counts
                    // them.
                    if (ct.IsCancellationRequested) break;
                    // Sequentially probe so the UI updates row-by-row.
                    await MdeQuickActionsService.ProbeEndpointAsync(r, perStep, ct);
                }

                // Rows that are neither OK nor failed count as pending. For example, 10 endpoints
                // cancelled after four probes with 3 OK and 1 failed gives "Cancelled - 3 OK / 1
                // failed / 6 pending."
                var ok   = ConnectivityResults.Count(r => r.IsOk);
                var fail = ConnectivityResults.Count(r => r.IsFail);
                ConnectivitySummary = ct.IsCancellationRequested
                    ? $"Cancelled - {ok} OK / {fail} failed / {ConnectivityResults.Count - ok - fail} pending."
                    : $"Completed - {ok} OK / {fail} failed of {ConnectivityResults.Count}.";
                Log("Connectivity", ConnectivitySummary);
            }
            finally
            {
                // There is no catch, so an exception from a probe leaves the method without
                // updating the summary, but this still clears the flag and re-enables testing.
                IsTestingConnectivity = false;
            }
        }

        /// <summary>
        /// The resolved path is checked before launching. The process runs without a cancellation
        /// token and is bounded only by the given timeout, and at most 15 non-blank output lines
        /// are copied into the log.
        /// </summary>
        private async Task RunMpCmdRunAsync(string args, string banner, TimeSpan timeout)
        {
            var exe = MdeQuickActionsService.ResolveMpCmdRunPath();
            if (!File.Exists(exe)) { Log("ERROR", $"MpCmdRun.exe not found at {exe}"); return; }

            Log("MpCmdRun", $"{banner} → {Path.GetFileName(exe)} {args}");
            var r = await MdeQuickActionsService.RunProcessAsync(exe, args, timeout, CancellationToken.None);
            Log(r.Success ? "MpCmdRun" : "ERROR", $"{banner}: {r.Summary}");
            if (!string.IsNullOrWhiteSpace(r.StdOut))
            {
                // Splitting on '\n' leaves a trailing '\r' on CRLF output, and TrimEnd removes it.
                foreach (var line in r.StdOut.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(15))
                    Log("MpCmdRun ", "  " + line.TrimEnd());
            }
        }

        /// <summary>
        /// Same pattern as RunMpCmdRunAsync, but with no existence check and a cap of 8 output
        /// lines.
        /// </summary>
        private async Task RunRawAsync(string exe, string args, string banner, TimeSpan timeout)
        {
            Log("Action", $"{banner} → {exe} {args}");
            var r = await MdeQuickActionsService.RunProcessAsync(exe, args, timeout, CancellationToken.None);
            Log(r.Success ? "Action" : "ERROR", $"{banner}: {r.Summary}");
            if (!string.IsNullOrWhiteSpace(r.StdOut))
            {
                foreach (var line in r.StdOut.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(8))
                    Log("Action  ", "  " + line.TrimEnd());
            }
        }

        private async Task IntuneSyncAsync()
        {
            Log("Intune", "Triggering EnterpriseMgmt PushLaunch...");
            // The outcome is only logged and does not change any view-model state.
            var r = await MdeQuickActionsService.TriggerIntuneSyncAsync(CancellationToken.None);
            Log(r.Success ? "Intune" : "ERROR", $"Intune sync: {r.Summary}");
        }

        private void OpenUri(string uri)
        {
            // UseShellExecute must be true for a URI scheme to open through its registered handler
            // instead of being treated as a file to execute.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); Log("Open", $"Launched {uri}"); }
            catch (Exception ex) { Log("ERROR", $"Failed to launch {uri}: {ex.Message}"); }
        }

        private void CopyDiagBundle()
        {
            try
            {
                var bundle = MdeQuickActionsService.BuildDiagnosticCommandBundle();
                // Clipboard errors are caught and logged, so a failed copy never escapes the
                // command.
                System.Windows.Clipboard.SetText(bundle);
                Log("Copy", $"Diagnostic command bundle copied ({bundle.Length} chars).");
            }
            catch (Exception ex) { Log("ERROR", $"Clipboard copy failed: {ex.Message}"); }
        }

        // -------------------------------- helpers --------------------------------------

        private void Log(string stage, string message)
        {
            // The stage is left-aligned in a 12-character column so messages line up, and the time
            // is local wall-clock time.
            var line = $"[{DateTime.Now:HH:mm:ss}] {stage,-12} {message}";
            // Invoke runs synchronously, so a pool-thread caller waits until the entry is on
            // screen. With no Application, nothing is logged and the status is left unchanged.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The newest entry goes first, and the loop then drops the oldest from the end, so
                // the log never holds more than 500 lines.
                ActionLog.Insert(0, line);
                while (ActionLog.Count > 500) ActionLog.RemoveAt(ActionLog.Count - 1);
                StatusMessage = message;
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters can call this with
        /// no argument.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
