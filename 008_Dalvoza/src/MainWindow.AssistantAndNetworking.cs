/*
 * Code-behind for the main window's assistant, networking-trace and event-grid interactions. The
 * AI analysis and agent chat view models are created lazily on the main view model or in
 * _agentChatVm and reused afterwards, and _agentWindow holds at most one open agent window.
 * Network tracing runs netsh through RunNetshCoreAsync, which streams output into the networking
 * status log. Start creates _netTraceCts and stop cancels and disposes it, so start must come
 * before stop. Copy buttons put text on the clipboard and report the outcome through
 * ShowTransientAsync.
 */
using Dalvoza.Services;
using Dalvoza.Services.Agent;
using Dalvoza.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;

namespace Dalvoza
{
    public partial class MainWindow : FluentWindow
    {
        // ── helpers ───────────────────────────────────────────────────────────────

        private static string SanitizeFileName(string raw)
        {
            // Null, empty or whitespace input returns the placeholder name rather than an empty
            // file name.
            if (string.IsNullOrWhiteSpace(raw)) return "UnknownPolicy";
            // Each invalid character is replaced before truncation, so on Windows "a/b:c" becomes
            // "a_b_c".
            foreach (char c in Path.GetInvalidFileNameChars()) raw = raw.Replace(c, '_');
            // The cap counts characters after replacement, so a 75-character name keeps its first
            // 60.
            if (raw.Length > 60) raw = raw.Substring(0, 60);
            return raw;
        }

        /// <summary>
        /// Probes the preferred folder by creating it and writing then deleting a small file; any
        /// failure in those steps returns a Desktop subfolder instead.
        /// </summary>
        private static string EnsureWritableDirectory(string preferred)
        {
            try
            {
                Directory.CreateDirectory(preferred);
                var test = Path.Combine(preferred, ".__wdac_test");
                File.WriteAllText(test, "ok");
                File.Delete(test);
                return preferred;
            }
            catch
            {
                var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WDAC_XML_Export");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }

        private void OpenAiAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // The view model is created only if absent, so reopening the panel keeps the
                // earlier analysis state.
                vm.AiAnalysisVm ??= new AiAnalysisViewModel(vm);
                NavigateToPanelAndClearSelection("AiAnalysis");
            }
        }

        private void OpenAiSettings_Click(object sender, RoutedEventArgs e)
        {
            var win = new AiSettingsWindow { Owner = this };
            win.ShowDialog();
        }

        // Standalone Security Agent window; a single instance is reused while it is open.
        private void OpenSecurityAgent_Click(object sender, RoutedEventArgs e)
        {
            // IsLoaded is false once the window has closed, so only a live window is brought
            // forward instead of creating a second one.
            if (_agentWindow is { IsLoaded: true })
            {
                _agentWindow.Activate();
                return;
            }

            var vm = EnsureAgentChatVm();
            if (vm == null) return;

            _agentWindow = new AgentChatWindow(vm) { Owner = this };
            // Clearing the field on close lets the next click create a new window around the same
            // cached chat view model.
            _agentWindow.Closed += (_, _) => _agentWindow = null;
            _agentWindow.Show();
        }

        private AgentChatViewModel? EnsureAgentChatVm()
        {
            // The chat view model is cached, so the agent and its conversation survive closing and
            // reopening the agent window.
            if (_agentChatVm != null) return _agentChatVm;
            var vm = DataContext as MainViewModel;
            if (vm == null) return null;

            var kb = new Services.MdeKnowledgeBase();
            // The delegate runs when the agent asks for a report, not here, so the analysis view
            // model is built only at first use.
            Func<Services.LocalInsightReport>? reportProvider = () =>
            {
                // Lazily create the AI analysis VM, which builds the local report.
                vm.AiAnalysisVm ??= new AiAnalysisViewModel(vm);
                return vm.AiAnalysisVm.BuildLocalReport();
            };

            var agent = SecurityAgent.CreateDefault(
                knowledgeBase: kb,
                reportProvider: reportProvider,
                agentSnapshotProvider: vm.BuildAgentSnapshot,
                agentSnapshotTask: null,
                eventsProvider: () => vm.AdvancedHuntingVm?.Events,
                evaluationsProvider: () => vm.AdvancedHuntingVm?.Evaluations);

            // The target delegate returns the remote machine name only in remote mode and null for
            // the local machine.
            _agentChatVm = new AgentChatViewModel(agent, () => vm.IsRemote ? vm.TargetMachine : null);
            return _agentChatVm;
        }

        private void NetworkingBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The default name is nettrace_ followed by the current year, month, day, hour and
            // minute.
            var dlg = new SaveFileDialog
            {
                Title = "Select trace output file",
                Filter = "ETL Trace|*.etl",
                FileName = $"nettrace_{DateTime.Now:yyyyMMdd_HHmm}.etl"
            };
            // The chosen path is stored only when the dialog is confirmed and a networking view
            // model exists.
            if (dlg.ShowDialog(this) == true && DataContext is MainViewModel vm && vm.NetworkingVm != null)
                vm.NetworkingVm.TraceFilePath = dlg.FileName;
        }

        private async void NetworkingStartTrace_Click(object sender, RoutedEventArgs e)
        {
            // Returns without action while a trace is already running, so a second click cannot
            // start another.
            if (DataContext is not MainViewModel vm || vm.NetworkingVm is not (AdvancedNetworkingViewModel nvm) || nvm.IsTracing) return;
            if (string.IsNullOrWhiteSpace(nvm.TraceFilePath)) { NetworkingAppendStatus("ERROR: Specify an output trace file."); return; }

            var args = new StringBuilder("trace start");
            if (nvm.CaptureYes) args.Append(" capture=yes");
            if (nvm.ReportYes) args.Append(" report=yes");
            // Double quotes are removed from the path so it cannot break out of the quoted
            // tracefile argument.
            args.Append($" tracefile=\"{nvm.TraceFilePath.Replace("\"", "")}\"");

            // With CaptureYes, path C:\t.etl and scenario InternetClient selected, the arguments
            // so far read: trace start capture=yes tracefile="C:\t.etl" scenario=InternetClient.
            var selectedScenarios = nvm.ScenarioOptions.Where(s => s.IsSelected).Select(s => s.Name).ToList();
            if (selectedScenarios.Count > 0)
                args.Append($" scenario={string.Join(",", selectedScenarios)}");

            var selectedProviders = nvm.Providers.Where(p => p.IsSelected).ToList();
            foreach (var p in selectedProviders)
            {
                // A provider name is preferred and quoted; a GUID is used unquoted only when the
                // name is blank, and providers with neither are skipped.
                if (!string.IsNullOrWhiteSpace(p.Name)) args.Append($" provider=\"{p.Name.Replace("\"", "")}\"");
                else if (!string.IsNullOrWhiteSpace(p.Guid)) args.Append($" provider={p.Guid}");
            }

            // A size of zero or below omits maxsize.
            if (nvm.MaxSizeMb > 0) args.Append($" maxsize={nvm.MaxSizeMb}");
            if (nvm.Overwrite) args.Append(" overwrite=yes");
            if (nvm.Persistent) args.Append(" persistent=yes");

            NetworkingAppendStatus("Starting: netsh " + args);
            // The token lets a later stop kill this netsh call if it is still running.
            _netTraceCts = new CancellationTokenSource();
            var started = await RunNetshCoreAsync(args.ToString(), _netTraceCts.Token);
            if (started)
            {
                nvm.IsTracing = true;
                NetworkingAppendStatus("Trace started.");
            }
            else
            {
                NetworkingAppendStatus("Failed to start trace.");
                // On failure the source is released at once so stop does not act on a trace that
                // never started.
                _netTraceCts.Dispose(); _netTraceCts = null;
            }
        }

        private async void NetworkingStopTrace_Click(object sender, RoutedEventArgs e)
        {
            // Returns early unless a trace is marked as running.
            if (DataContext is not MainViewModel vm || vm.NetworkingVm is not (AdvancedNetworkingViewModel nvm) || !nvm.IsTracing) return;
            NetworkingAppendStatus("Stopping trace...");
            // Cancelling first kills any start call still in progress before the stop command
            // runs.
            _netTraceCts?.Cancel();
            // The stop call gets no token, so it cannot be cancelled itself.
            await RunNetshCoreAsync("trace stop", System.Threading.CancellationToken.None);
            // The tracing flag is cleared whatever the stop command returns.
            nvm.IsTracing = false;
            NetworkingAppendStatus("Trace stopped.");
            _netTraceCts?.Dispose(); _netTraceCts = null;
        }

        private void NetworkingAppendStatus(string line)
        {
            // Lines are dropped when there is no networking view model; each kept line gets an
            // HH:mm:ss prefix and a newline.
            if (DataContext is MainViewModel vm && vm.NetworkingVm != null)
                vm.NetworkingVm.StatusLog += $"[{DateTime.Now:HH:mm:ss}] {line}\n";
        }

        /// <summary>
        /// Returns true only when netsh exits with code 0; start failure or any exception is logged
        /// and returns false.
        /// </summary>
        private async Task<bool> RunNetshCoreAsync(string arguments, System.Threading.CancellationToken token)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                };
                // EnableRaisingEvents is required for the Exited event that completes the task
                // below.
                using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                var tcs = new TaskCompletionSource<int>();
                // Output events arrive on worker threads, so each line is marshalled to the UI
                // thread before it touches the log.
                p.OutputDataReceived += (_, ev) => { if (ev.Data != null) Dispatcher.Invoke(() => NetworkingAppendStatus(ev.Data!)); };
                p.ErrorDataReceived += (_, ev) => { if (ev.Data != null) Dispatcher.Invoke(() => NetworkingAppendStatus("ERR: " + ev.Data!)); };
                p.Exited += (_, __) => tcs.TrySetResult(p.ExitCode);
                if (!p.Start()) { NetworkingAppendStatus("ERROR: netsh did not start."); return false; }
                // Asynchronous reads must begin after Start, or no output events are raised.
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // Disposing the registration once the process exits stops a later cancel from
                // touching the disposed process.
                using (token.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } }))
                {
                    var code = await tcs.Task;
                    NetworkingAppendStatus("netsh exit code: " + code);
                    return code == 0;
                }
            }
            catch (Exception ex)
            {
                NetworkingAppendStatus("EXCEPTION: " + ex.Message);
                return false;
            }
        }

        private void OverviewAction_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag names the navigation target.
            if (sender is FrameworkElement fe && fe.Tag is string tag && !string.IsNullOrEmpty(tag))
            {
                SelectNavItemByTag(tag);
                if (tag == "WdacPolicies" && DataContext is MainViewModel vm)
                {
                    // For the policies page, the first listed problem's source policy is
                    // preselected; with no problems the selection is left unchanged.
                    var first = vm.WdacPolicyProblems.FirstOrDefault()?.Source;
                    if (first is not null)
                        vm.SelectedWdacPolicy = first;
                }
            }
        }

        private void OverviewMore_Click(object sender, RoutedEventArgs e)
        {
            // The overview "More details…" links open the card's attached ContextMenu below the link.
            if (sender is FrameworkElement fe && fe.ContextMenu is System.Windows.Controls.ContextMenu cm)
            {
                cm.PlacementTarget = fe;
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                cm.IsOpen = true;
            }
        }

        private void AppControlDetailsExpander_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void MpDetectionsGrid_RowClickToggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.DependencyObject src) return;

            // FindAncestor resolves the row containing the clicked element; clicks outside any row
            // are ignored.
            var row = FindAncestor<DataGridRow>(src);
            if (row == null) return;

            // Don't toggle when the click lands on an interactive header chip or a button
            // (e.g. the "Raw" toggle) — those handle their own state.
            if (ClickOriginInsideInteractive(src)) return;

            if (row.IsSelected)
            {
                // Marking the event handled stops the grid's default click handling from selecting
                // the row again right after it is deselected.
                row.IsSelected = false;
                e.Handled = true;
            }
            else
            {
                // Left unhandled so the grid's normal selection handling still runs.
                row.IsSelected = true;
            }
        }

        /// <summary>
        /// Same deselect-or-select toggle as the detections grid.
        /// </summary>
        private void MpLogErrorsGrid_RowClickToggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.DependencyObject src) return;

            var row = FindAncestor<DataGridRow>(src);
            if (row == null) return;

            if (ClickOriginInsideInteractive(src)) return;

            if (row.IsSelected)
            {
                row.IsSelected = false;
                e.Handled = true;
            }
            else
            {
                row.IsSelected = true;
            }
        }

        private void AllEventsGrid_RowClickToggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.DependencyObject src) return;
            // Here the interactive check comes before the row lookup, and the click toggles the
            // row details instead of selection.
            if (ClickOriginInsideInteractive(src)) return;
            var row = FindAncestor<DataGridRow>(src);
            if (row == null) return;
            row.DetailsVisibility = row.DetailsVisibility == System.Windows.Visibility.Visible
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            // Always handled, so the grid does not also change selection on this click.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns the first match,
        /// or null at the root.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T p) return p;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// A new command object is built on each property read; empty strings are not copied.
        /// </summary>
        public System.Windows.Input.ICommand CopyRawDetectionCommand => new RelayCommand(p =>
        {
            if (p is string raw && raw.Length > 0) System.Windows.Clipboard.SetText(raw);
        });

        public System.Windows.Input.ICommand CopyRawLogErrorCommand => new RelayCommand(p =>
        {
            if (p is string raw && raw.Length > 0) System.Windows.Clipboard.SetText(raw);
        });

        /// <summary>
        /// Reports the result on the button itself: red for a missing event, missing XML or copy
        /// error, green on success.
        /// </summary>
        private async void CopyAvEventXml_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not Models.LogEntry entry)
            { await ShowTransientAsync(btn, "No Event", "#C42B1C"); return; }
            var xml = entry.Xml;
            if (string.IsNullOrWhiteSpace(xml))
            {
                // The clipboard is cleared so an older copied value is not pasted by mistake.
                System.Windows.Clipboard.Clear();
                await ShowTransientAsync(btn, "No XML", "#C42B1C");
                return;
            }
            try { System.Windows.Clipboard.SetText(xml); await ShowTransientAsync(btn, "Copied!", "#1E7D24"); }
            catch { await ShowTransientAsync(btn, "Copy Fail", "#C42B1C"); }
        }

        private void DcChip_Click(object sender, RoutedEventArgs e)
        {
            // The chip's Tag string becomes the filter value; the same pattern drives the log and
            // app-control chips below.
            if (sender is FrameworkElement fe && fe.Tag is string tag && DataContext is MainViewModel vm)
                vm.DcFilter = tag;
        }

        private void LogChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && DataContext is MainViewModel vm)
                vm.LogFilter = tag;
        }

        private void AppControlChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && DataContext is MainViewModel vm)
                vm.AppControlFilter = tag;
        }

        private async void CopyAppControlXmlPair_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not AppControlEvent ac)
            { await ShowTransientAsync(btn, "No Event", "#C42B1C"); return; }
            if (DataContext is not MainViewModel vm)
            { await ShowTransientAsync(btn, "No VM", "#C42B1C"); return; }
            // Event/policy block followed by the WDAC policy XML — one paste delivers both.
            var combined = vm.GetCombinedAppControlXml(ac, false);
            // A result containing the "(no xml)" marker counts as missing, like an empty one.
            if (string.IsNullOrWhiteSpace(combined) || combined.Contains("(no xml)"))
            {
                System.Windows.Clipboard.Clear();
                await ShowTransientAsync(btn, "No XML", "#C42B1C");
                return;
            }
            try { System.Windows.Clipboard.SetText(combined); await ShowTransientAsync(btn, "Copied!", "#1E7D24"); }
            catch { await ShowTransientAsync(btn, "Copy Fail", "#C42B1C"); }
        }

        /// <summary>
        /// Shows a temporary label and colour for 1200 ms, then restores the saved content and
        /// background.
        /// </summary>
        private async Task ShowTransientAsync(Button btn, string tempText, string tempColor)
        {
            var oldContent = btn.Content;
            var oldBrush = btn.Background;
            btn.Content = tempText;
            // The colour string is parsed as a hex brush such as "#1E7D24".
            btn.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(tempColor)!;
            // Disabling the button blocks a second click that would otherwise save the temporary
            // label as the content to restore.
            btn.IsEnabled = false;
            await Task.Delay(1200);
            btn.Content = oldContent;
            btn.Background = oldBrush;
            btn.IsEnabled = true;
        }
    }
}
