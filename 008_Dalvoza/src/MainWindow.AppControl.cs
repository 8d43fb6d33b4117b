/*
 * Event handlers for the App Control area of the main window. They cover building a policy from
 * scanner results, exporting and importing Advanced Hunting reports and the decision ledger,
 * copying Device Control event rows, and per-row context-menu actions on hunting results. Most
 * handlers read MainViewModel from DataContext and return quietly when it, or its
 * AdvancedHuntingVm, is missing. They then either show a file dialog and pass the chosen path to a
 * view-model command, or act on the row that AhContextEvaluation resolves. Every export first
 * passes EnterpriseUiPolicy.EnsureExportAllowed, while import and sync skip that gate. Local file
 * checks, single or bulk, feed back into the grid: recommendations are recomputed first, then
 * Items.Refresh redraws the rows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using DataGrid = System.Windows.Controls.DataGrid;

namespace Dalvoza
{
    public partial class MainWindow : FluentWindow
    {
        // "Create policy from scan" for the Scanner tab. On the installed-apps tab
        // it hands off to that tab's own compile path (InstalledAppsRules_Click).
        private async void CreatePolicyFromScan_Click(object sender, RoutedEventArgs e)
        {
            // The export gate runs before anything else, so a disallowed export never reaches the
            // installed-apps handoff either.
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this))
            {
                return;
            }

            // Without the main view model there are no results or settings to work from, so the
            // click does nothing.
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            // The "Installed apps" tab owns its own selection and output paths, so
            // hand off to it instead of building a policy from the Scanner's results.
            if (ScannerTabs.SelectedIndex == 1 && InstalledApps is { } installed)
            {
                // The Scanner's auto-compile setting is copied onto the installed-apps model
                // before the handoff, so the compile choice made on the Scanner side also applies
                // there.
                installed.CompileToCip = vm.ScannerAutoCompileCip;
                InstalledAppsRules_Click(sender, e);
                return;
            }

            // The guard tests the filtered view. If the current filter hides every row, the user
            // gets this message and no dialog opens.
            if (vm.FilteredScanResults.Count == 0)
            {
                MessageBox.Show(this,
                    "There are no scan results to build a policy from. Scan a file, a folder, or this machine first.",
                    "Create policy from scan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var template = vm.SelectedScannerTemplate;
            // A base template yields a name built from its ShortName with spaces turned into
            // underscores, so "Allow Microsoft" gives "WDAC-Scan-Base-Allow_Microsoft".
            // Supplemental policies get a fixed name. A timestamp to the minute is appended below.
            var defaultName = template.IsBasePolicy
                ? $"WDAC-Scan-Base-{template.ShortName.Replace(' ', '_')}"
                : "WDAC-Scan-Supplemental";

            var dialog = new SaveFileDialog
            {
                Title = template.IsBasePolicy
                    ? $"Create {template.ShortName} base App Control policy from scan"
                    : "Create supplemental App Control policy from scan",
                Filter = "App Control policy XML (*.xml)|*.xml|All Files|*.*",
                FileName = $"{defaultName}-{DateTime.Now:yyyyMMdd-HHmm}.xml",
                DefaultExt = ".xml",
            };
            // ShowDialog returns a nullable bool. Both false and null count as cancel.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Awaited, so the status text shown next describes the finished creation and not a
            // stale earlier state.
            await vm.CreatePolicyFromScanResults(dialog.FileName);

            // The outcome is reported through vm.ScanStatusText with the Information icon,
            // whatever that text says.
            MessageBox.Show(this, vm.ScanStatusText, "Create policy from scan",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OpenAppControlKbGuide_Click(object sender, RoutedEventArgs e)
        {
            // The panel is selected first, then the tab inside it is chosen by its path-like key.
            NavigateToPanel("KnowledgeBase");
            NavigateToKbTab("Dalvoza Guide/Application Control");
        }

        private void OpenAppControlDocs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution hands the address to the default browser. Any launch failure is
                // swallowed, so the click then just does nothing.
                Process.Start(new ProcessStartInfo("https://appcontrol-docs.example/app-control.html") { UseShellExecute = true });
            }
            catch { }
        }

        // ========== Advanced Hunting Export Handlers ==========
        private void AhExportApplicationInventory_Click(object sender, RoutedEventArgs e)
        {
            // The export handlers below share one shape: gate, view-model check, save dialog, then
            // the matching AdvancedHuntingVm command with the chosen path as its parameter.
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export App Control application inventory",
                Filter = "CSV (*.csv)|*.csv|All Files|*.*",
                FileName = $"AppControl-Application-Inventory-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                DefaultExt = ".csv",
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The command receives the file path as its parameter. Writing the CSV is left to
                // the view model.
                vm.AdvancedHuntingVm.ExportApplicationInventoryCommand.Execute(dialog.FileName);
            }
        }

        private void AhExportPublisherSummary_Click(object sender, RoutedEventArgs e)
        {
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export App Control publisher shortlist",
                Filter = "CSV (*.csv)|*.csv|All Files|*.*",
                FileName = $"AppControl-Publisher-Shortlist-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                DefaultExt = ".csv",
            };
            if (dialog.ShowDialog(this) == true)
            {
                // Same flow as the inventory export, producing a publisher shortlist CSV.
                vm.AdvancedHuntingVm.ExportPublisherSummaryCommand.Execute(dialog.FileName);
            }
        }

        private void AhExportRolloutReadiness_Click(object sender, RoutedEventArgs e)
        {
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            // Markdown is the default type, but .txt can be picked too. The path is passed
            // unchanged whichever filter was used.
            var dialog = new SaveFileDialog
            {
                Title = "Export App Control rollout readiness report",
                Filter = "Markdown (*.md)|*.md|Text (*.txt)|*.txt|All Files|*.*",
                FileName = $"AppControl-Rollout-Readiness-{DateTime.Now:yyyyMMdd-HHmm}.md",
                DefaultExt = ".md",
            };
            if (dialog.ShowDialog(this) == true)
            {
                vm.AdvancedHuntingVm.ExportRolloutReadinessCommand.Execute(dialog.FileName);
            }
        }

        private void AhExportDecisionLedger_Click(object sender, RoutedEventArgs e)
        {
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export whitelist decision ledger",
                Filter = "CSV (*.csv)|*.csv|All Files|*.*",
                FileName = $"AppControl-Decisions-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                DefaultExt = ".csv",
            };
            if (dialog.ShowDialog(this) == true)
            {
                // CSV form of the ledger. The JSON export further down is the portable form that
                // import and sync read back.
                vm.AdvancedHuntingVm.ExportDecisionLedgerCommand.Execute(dialog.FileName);
            }
        }

        // The Export ledger dropdown is a Button that opens its ContextMenu when clicked.
        private void AhLedgerMenu_Click(object sender, RoutedEventArgs e)
        {
            // A WPF ContextMenu normally opens on right-click. Setting PlacementTarget anchors it
            // under this button, and setting IsOpen opens it on a left click.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void AhExportDecisionLedgerJson_Click(object sender, RoutedEventArgs e)
        {
            // Writes the ledger as JSON, the same format the import and sync dialogs below accept.
            if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new SaveFileDialog
            {
                Title = "Export decision ledger (portable JSON)",
                Filter = "Decision ledger (*.json)|*.json|All Files|*.*",
                FileName = $"AppControl-Ledger-{DateTime.Now:yyyyMMdd-HHmm}.json",
                DefaultExt = ".json",
            };
            if (dialog.ShowDialog(this) == true)
            {
                vm.AdvancedHuntingVm.ExportDecisionLedgerJsonCommand.Execute(dialog.FileName);
            }
        }

        private void AhImportDecisionLedger_Click(object sender, RoutedEventArgs e)
        {
            // No export gate here, because this only reads a file the user picks. CheckFileExists
            // makes the dialog refuse missing files.
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "Import / merge decision ledger",
                Filter = "Decision ledger (*.json)|*.json|All Files|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) == true)
            {
                vm.AdvancedHuntingVm.ImportDecisionLedgerCommand.Execute(dialog.FileName);
            }
        }

        private void AhSyncDecisionLedger_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "Sync with shared decision ledger",
                Filter = "Decision ledger (*.json)|*.json|All Files|*.*",
                // The shared ledger does not have to exist yet (the first node to
                // sync creates it), so a not-yet-created file is accepted.
                FileName = "AppControl-Ledger-shared.json",
                CheckFileExists = false,
                CheckPathExists = true,
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The path handed to the sync command may name a file that does not exist yet.
                // CheckPathExists still requires its folder to exist.
                vm.AdvancedHuntingVm.SyncDecisionLedgerCommand.Execute(dialog.FileName);
            }
        }

        // Resolve the parent AdvancedHuntingPolicyEvaluation for a context-menu
        // command. These ContextMenu.Items are plain MenuItems whose DataContext
        // does NOT propagate, so walk parent → PlacementTarget instead.
        private static AdvancedHuntingPolicyEvaluation? AhContextEvaluation(object sender)
        {
            // Any sender other than a MenuItem yields null, which every caller treats as "nothing
            // to act on".
            if (sender is MenuItem mi)
            {
                DependencyObject? probe = null;
                // For a top-level item, PlacementTarget is the element that was right-clicked,
                // such as a cell. The walk below climbs from it to the first ancestor whose
                // DataContext is an evaluation, normally the row.
                if (mi.Parent is System.Windows.Controls.ContextMenu cm)
                {
                    probe = cm.PlacementTarget;
                }
                else if (mi.DataContext is AdvancedHuntingPolicyEvaluation direct)
                {
                    // An item that does not sit directly in a ContextMenu, such as a submenu
                    // entry, is only matched by its own DataContext. Otherwise probe stays null,
                    // the loop is skipped and null is returned.
                    return direct;
                }

                while (probe != null)
                {
                    if (probe is FrameworkElement fe &&
                        fe.DataContext is AdvancedHuntingPolicyEvaluation found)
                    {
                        return found;
                    }
                    // GetParent returns null above the root, which ends the walk when no
                    // evaluation is found.
                    probe = VisualTreeHelper.GetParent(probe);
                }
            }
            return null;
        }

        private static void TryCopy(string? text)
        {
            // Null or empty text leaves the clipboard unchanged, so copying a field the row lacks
            // has no effect.
            if (string.IsNullOrEmpty(text)) return;
            // Clipboard.SetText can throw while another process holds the clipboard. The copy is
            // then dropped without notice.
            try { Clipboard.SetText(text); } catch { /* clipboard busy */ }
        }

        // Tab-separated so paste-into-Excel keeps column alignment. Column
        // order matches DcEventCopyHeader: Timestamp, Device Instance, VID,
        // PID, Granted, Denied.
        private static string FormatDcEventRow(DeviceControlEvent ev) =>
            string.Join(
                "\t",
                ev.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                ev.InstancePathId ?? string.Empty,
                ev.VID            ?? string.Empty,
                ev.PID            ?? string.Empty,
                ev.GrantedAccess  ?? string.Empty,
                ev.DeniedAccess   ?? string.Empty);

        private void CopyDcEventSelected_Click(object sender, RoutedEventArgs e)
        {
            // A missing grid or an empty selection gives an audible beep instead of copying
            // nothing.
            if (DcEventsGrid?.SelectedItem is not DeviceControlEvent ev)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            // A single selected row is still copied with the header line, so it pastes as a small
            // table.
            TryCopy(DcEventCopyHeader + Environment.NewLine + FormatDcEventRow(ev));
        }

        private void CopyDcEventAll_Click(object sender, RoutedEventArgs e)
        {
            // Beeps when there are no events. A missing view model is treated the same way.
            if (DataContext is not MainViewModel vm || vm.DeviceControlEvents.Count == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            // The capacity is a rough estimate of 96 characters per row to cut reallocations, so
            // 50 events reserve 4800 characters. Longer rows just grow the builder.
            var sb = new StringBuilder(vm.DeviceControlEvents.Count * 96);
            sb.AppendLine(DcEventCopyHeader);
            foreach (var ev in vm.DeviceControlEvents)
                sb.AppendLine(FormatDcEventRow(ev));
            // Every line ends with a newline, including the last, because AppendLine is used
            // throughout.
            TryCopy(sb.ToString());
        }

        private void AhContextCopySha_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender);
            // When no evaluation is found, the null-conditional yields null and TryCopy skips the
            // copy.
            TryCopy(ev?.Event.SHA256);
        }

        private void AhContextCopyPath_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender);
            TryCopy(ev?.Event.FullPath);
        }

        private void AhContextCopyName_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender);
            TryCopy(ev?.Event.FileName);
        }

        private void AhContextCopyPublisher_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender);
            TryCopy(ev?.Event.PublisherName);
        }

        private void AhContextCopyRuleXml_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender);
            // Rows without a recommendation copy nothing, through the same null path.
            TryCopy(ev?.Recommendation?.SuggestedXml);
        }

        private async void AhContextVerifyLocal_Click(object sender, RoutedEventArgs e)
        {
            // Only the underlying event is needed. Without one there is nothing to look for on
            // disk.
            var ev = AhContextEvaluation(sender)?.Event;
            if (ev == null)
            {
                return;
            }

            try
            {
                // The result object supplies the message text, the file path, the signer details
                // and the verified flag used for the icon below.
                var result = await LocalEventFileLocator.VerifyAndRecordAsync(ev);

                // Recompute the row's recommendation in place.
                if (DataContext is MainViewModel vm2)
                {
                    // Recommendations are recomputed before the grid refresh, so the redrawn row
                    // shows the new rule and not the old one.
                    vm2.AdvancedHuntingVm?.RefreshRecommendationsAfterLocalVerification();
                }

                // Only the grid that owns the clicked menu is refreshed, found through the same
                // placement-target walk.
                RefreshGridContaining(sender);

                var message = result.Detail;
                if (result.FilePath != null)
                {
                    message += $"\n\nFile: {result.FilePath}";
                }

                // Signer details are added only when a signer exists and is usable. Original file
                // name and file version lines are left out when empty.
                if (result.Signer is { IsUsable: true } signer)
                {
                    message += $"\n\nPublisher: {signer.PublisherName}" +
                               $"\nIssuer: {signer.IssuerName}" +
                               $"\nCertificate root (TBS): {signer.IssuerTBSHash}" +
                               (string.IsNullOrEmpty(result.OriginalFileName) ? "" : $"\nOriginal file name: {result.OriginalFileName}") +
                               (string.IsNullOrEmpty(result.FileVersion) ? "" : $"\nFile version: {result.FileVersion}") +
                               "\n\nThis signer is now available when adding a rule for this file, including publisher rules.";
                }

                // An unverified result still shows the detail text, but with a Warning icon
                // instead of Information.
                MessageBox.Show(this, message, "Check this file on my machine",
                    MessageBoxButton.OK,
                    result.IsVerified ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the recommendation refresh or the grid refresh
                // ends up in this message.
                MessageBox.Show(this, $"The file could not be checked: {ex.Message}",
                    "Check this file on my machine", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AhBulkVerifyLocal_Click(object sender, RoutedEventArgs e)
        {
            // The button path always asks for confirmation and shows message boxes. Only other
            // callers can pass quiet.
            await RunBulkVerifyAsync(askFirst: true);
        }

        /// <summary>
        /// Runs the bulk local check, optionally asking for confirmation first.
        /// With <c>quiet: true</c> no message boxes are shown and the outcome is
        /// reported on the Advanced Hunting status line instead.
        /// </summary>
        private async System.Threading.Tasks.Task RunBulkVerifyAsync(bool askFirst, bool quiet = false)
        {
            // Null when the view model or its hunting part is missing. The checks below then stop
            // with the "no results" case.
            var advanced = (DataContext as MainViewModel)?.AdvancedHuntingVm;
            // Drive off the Evaluations view rather than the raw Events list, falling
            // back to Events only when there are no evaluations.
            var evaluations = advanced?.Evaluations;
            // Empty evaluations fall through to this inner test. The method only stops when the
            // raw Events list is empty too.
            if (evaluations == null || evaluations.Count == 0)
            {
                if (advanced == null || advanced.Events.Count == 0)
                {
                    if (!quiet)
                    {
                        MessageBox.Show(this, "There are no results to check. Run a query first.",
                            BulkVerifyCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }
            }

            // The null-forgiving operator holds here: this branch runs only when evaluations are
            // empty, and then advanced was already checked to be non-null with events. For
            // example, 0 evaluations and 12 events give a batch of 12 events.
            var batch = (evaluations != null && evaluations.Count > 0
                    ? evaluations.Select(x => x.Event).ToList()
                    : advanced!.Events.ToList());
            // The candidate list only drives the count in the prompt and the "nothing to check"
            // exit. VerifyAllAsync below still receives the full batch.
            var candidates = BulkLocalVerifier.SelectCandidates(batch);

            if (candidates.Count == 0)
            {
                if (!quiet)
                {
                    MessageBox.Show(this,
                        "Every row already carries signer information, or has no hash to match a local file " +
                        "against, so there is nothing to check.",
                        BulkVerifyCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // Quiet callers can skip the prompt, so the check starts straight away.
            if (askFirst)
            {
                var go = MessageBox.Show(this,
                    $"Check {candidates.Count} file(s) against this machine?\n\n" +
                    "Only files whose SHA-256 matches the event will be used, so a file that happens to share " +
                    "a name cannot contribute its certificate.",
                    BulkVerifyCaption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (go != MessageBoxResult.OK)
                {
                    return;
                }
            }

            // The button stays disabled for the whole run to block a second overlapping run. The
            // finally block re-enables it on every path, including errors.
            AhBulkVerifyButton.IsEnabled = false;
            AhBulkVerifyStatus.Visibility = Visibility.Visible;
            AhBulkVerifyStatus.Text = $"Checking {candidates.Count} file(s)...";

            try
            {
                // Progress<T> created on the UI thread posts its callback back to that thread,
                // which lets it set the status TextBlock directly.
                var progress = new System.Progress<BulkVerificationProgress>(p =>
                {
                    AhBulkVerifyStatus.Text = p.Display;
                });

                var summary = await BulkLocalVerifier.VerifyAllAsync(batch, progress);

                // Recompute the recommendations for the rows whose signer was recovered.
                var refreshed = (DataContext as MainViewModel)?.AdvancedHuntingVm?.RefreshRecommendationsAfterLocalVerification() ?? 0;

                // Redraws the events grid after the recommendations were recomputed, the same
                // order as the single-row check. The refreshed count is 0 when the view model is
                // missing.
                AhEventsGrid.Items?.Refresh();

                // With Recovered 3 and FromCache 2 this reads "3 signer(s) recovered · 2 from
                // cache". With both at 0 it reads "No signers recovered", and the cache suffix is
                // dropped.
                AhBulkVerifyStatus.Text = summary.Recovered > 0
                    ? $"{summary.Recovered} signer(s) recovered" + (summary.FromCache > 0 ? $" · {summary.FromCache} from cache" : "")
                    : "No signers recovered" + (summary.FromCache > 0 ? $" · {summary.FromCache} from cache" : "");

                // In quiet mode the summary also goes to the view model's StatusMessage, in
                // addition to the status text set above.
                if (quiet)
                {
                    // No modal - surface the outcome on the live status line instead.
                    if (DataContext is MainViewModel qvm && qvm.AdvancedHuntingVm is { } ah)
                    {
                        ah.StatusMessage = "Local unsigned-file check: " + summary.Display;
                    }
                }
                else
                {
                    // Extra paragraphs appear only when signers were recovered or rows changed
                    // their recommendation. Otherwise the summary stands alone.
                    MessageBox.Show(this,
                        summary.Display +
                        (summary.Recovered > 0
                            ? "\n\nPublisher rules are now available for the files whose signer was recovered. " +
                              "Those rules are marked as locally recovered so they stay distinguishable from " +
                              "signers Defender observed across the fleet."
                            : string.Empty) +
                        (refreshed > 0
                            ? $"\n\n{refreshed} row(s) now recommend a different rule - a durable " +
                              "publisher rule in place of a hash, path or file-attribute one."
                            : string.Empty),
                        BulkVerifyCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // On failure the status line is hidden. On success it stays visible, showing the
                // summary text.
                AhBulkVerifyStatus.Visibility = Visibility.Collapsed;
                MessageBox.Show(this, $"The files could not be checked: {ex.Message}",
                    BulkVerifyCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after both the success and the error path.
                AhBulkVerifyButton.IsEnabled = true;
            }
        }

        /// <summary>Re-evaluates the DataGrid a context-menu item belongs to, so the
        /// per-row recommendation picks up whatever was just cached for it.</summary>
        private static void RefreshGridContaining(object sender)
        {
            // Submenu items, or senders that are not MenuItems, return without refreshing
            // anything.
            if (sender is not MenuItem mi || mi.Parent is not System.Windows.Controls.ContextMenu cm)
            {
                return;
            }

            // The walk stops at the first DataGrid ancestor, so a grid nested inside another one
            // refreshes only the inner grid.
            DependencyObject? probe = cm.PlacementTarget;
            while (probe != null)
            {
                if (probe is DataGrid grid)
                {
                    grid.Items.Refresh();
                    return;
                }
                probe = VisualTreeHelper.GetParent(probe);
            }
        }

        private void AhContextAddToPolicy_Click(object sender, RoutedEventArgs e)
        {
            // A menu item whose row cannot be resolved does nothing, without any message.
            var ev = AhContextEvaluation(sender)?.Event;
            if (ev == null)
            {
                return;
            }
            try
            {
                // The editor is modal and owned by this window, so the handler waits until it
                // closes.
                var editor = new AddToLocalPolicyWindow(ev) { Owner = this };
                editor.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"The rule editor could not be opened: {ex.Message}",
                    "Add rule to local policy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ScannerAddToPolicy_Click(object sender, RoutedEventArgs e)
        {
            // Works from the Scanner's selected result, not a context menu. A null selection does
            // nothing.
            var scanResult = (DataContext as MainViewModel)?.SelectedScanResult;
            if (scanResult == null)
            {
                return;
            }
            try
            {
                // The scan result is converted into a hunting event, so the same rule editor
                // serves both the Scanner and Advanced Hunting.
                var ev = AppControlScannerService.ToAdvancedHuntingEvent(scanResult);
                var editor = new AddToLocalPolicyWindow(ev) { Owner = this };
                editor.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"The rule editor could not be opened: {ex.Message}",
                    "Add rule to local policy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AhContextOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender)?.Event;
            var folder = ev?.FolderOnly;
            // The folder must exist on this machine. Otherwise nothing is opened. Shell execution
            // shows it in the default file browser.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
            catch { }
        }

        private void AhContextVirusTotal_Click(object sender, RoutedEventArgs e)
        {
            var ev = AhContextEvaluation(sender)?.Event;
            var sha = ev?.SHA256;
            // The SHA-256 is put into a VirusTotal lookup address and opened in the browser. Rows
            // without a hash do nothing.
            if (string.IsNullOrWhiteSpace(sha)) return;
            var url = $"https://www.virustotal.com/gui/file/{sha}";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        private void AhContextFilterPublisher_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var ev = AhContextEvaluation(sender)?.Event;
            var pub = ev?.PublisherName;
            if (!string.IsNullOrWhiteSpace(pub))
            {
                // Replaces whatever search text was there with the publisher name. An empty
                // publisher leaves the current search in place.
                vm.AdvancedHuntingVm.SearchText = pub;
            }
        }

        private void AhContextFilterFile_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            var ev = AhContextEvaluation(sender)?.Event;
            var fn = ev?.FileName;
            if (!string.IsNullOrWhiteSpace(fn))
            {
                // Same as the publisher filter, but matching on the file name.
                vm.AdvancedHuntingVm.SearchText = fn;
            }
        }

        private void AhDrawerThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The width is reduced by the drag offset, so a drag of -30 on a 540-wide drawer makes
            // it 570. This handler applies no bounds.
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            // Drag to the LEFT (negative HorizontalChange) WIDENS the drawer.
            vm.AdvancedHuntingVm.DrawerWidth =
                vm.AdvancedHuntingVm.DrawerWidth - e.HorizontalChange;
        }

        private void AhDrawerThumb_ResetWidth(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            // 540 is the width restored on reset. Marking the event handled keeps the mouse action
            // from reaching other handlers.
            vm.AdvancedHuntingVm.DrawerWidth = 540;
            e.Handled = true;
        }

        // ========== Advanced Hunting grid + column chooser ==========
        private void AhEventRowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Stop the click from falling through to the row, where the grid would
            // otherwise react to it as a row selection.
            e.Handled = true;
        }

        // Rebuild the column chooser list from the grid's columns.
        private void AhColumnChooser_Checked(object sender, RoutedEventArgs e)
        {
            // Returns early if either named element is not available yet, so there is no null
            // access.
            if (AhColumnChooserList is null || AhEventsGrid is null)
            {
                return;
            }

            // The list is rebuilt every time the chooser is checked, so it reflects the grid's
            // columns as they are at that moment.
            AhColumnChooserList.ItemsSource = Dalvoza.Behaviors.DataGridColumnChooser.GetItems(AhEventsGrid);
        }

        // Double-clicking a row (not a column header) opens the detail drawer.
        private void AhEventsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
            // OriginalSource is the innermost element hit. Walking up from it finds a column
            // header even when the click landed on the header's text.
            if (e.OriginalSource is DependencyObject src && FindAncestor<DataGridColumnHeader>(src) != null) return;
            // Which row the drawer shows is left to the view model. This handler only asks it to
            // open.
            vm.AdvancedHuntingVm.OpenDetailDrawer();
        }
    }
}
