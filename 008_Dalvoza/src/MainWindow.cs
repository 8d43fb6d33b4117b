/*
 * Event handlers for the main window that turn menu, button and grid clicks into calls on the
 * MainViewModel held in DataContext, and most of them return quietly when DataContext is some
 * other type. Export actions share one order: the enterprise export check comes first, then a file
 * dialog, then a report service or a view-model command does the writing. Three data grids expand
 * row details on click, and two of them let only one row stay expanded. Sub-view-models for
 * networking and the compliance manager are created on first use and kept on the main view model.
 * The remaining handlers switch the theme, open links, restart the app elevated and navigate
 * between panels.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace Dalvoza;

public partial class MainWindow
{
    /// <summary>
    /// Writes a triage report in the format picked from the chosen file's extension, after the
    /// export check passes and a MainViewModel is present.
    /// </summary>
    private async void ExportTriageReport_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this))
        {
            return;
        }

        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }
        // The default name carries a local-time stamp in yyyyMMdd_HHmm form, and HTML is the
        // preselected filter.
        var saveDialog = new SaveFileDialog
        {
            Title = "Export Triage Report",
            Filter = "HTML|*.html|Markdown|*.md",
            FilterIndex = 1,
            DefaultExt = ".html",
            FileName = $"MDE_TriageReport_{DateTime.Now:yyyyMMdd_HHmm}.html"
        };
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }
        // The wait cursor is set before the export, and the finally block clears it again when an
        // export call throws or is cancelled.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Both export calls get a token that is cancelled 30 seconds after it is created,
            // which bounds how long the report can take.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The match is case-insensitive, so "Report.HTM" and "report.html" both go to the HTML
            // writer, and every other extension, ".md" included, goes to the Markdown writer.
            MdeTriageReportService.ExportResult saveResult = saveDialog.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || saveDialog.FileName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
                ? await MdeTriageReportService.ExportHtmlAsync(viewModel, saveDialog.FileName, cts.Token)
                : await MdeTriageReportService.ExportMarkdownAsync(viewModel, saveDialog.FileName, cts.Token);
            // The cursor is cleared here so the result box below is not shown under a wait cursor.
            // The finally block clears it again, which does no harm.
            Mouse.OverrideCursor = null;
            if (saveResult.Success)
            {
                var openResult = MessageBox.Show(Window.GetWindow(this), "Triage report written to:\n" + saveResult.Path + "\n\nOpen it now?", "Triage Report", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (openResult == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Opens the file with the shell's associated program. Any failure is
                        // swallowed, so a missing file association does not show an error after
                        // the report was written.
                        Process.Start(new ProcessStartInfo(saveResult.Path) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
                return;
            }
            // Only reached when the service reports failure. Its Error text is shown as it stands.
            MessageBox.Show(Window.GetWindow(this), "Export failed: " + saveResult.Error, "Triage Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Toggles the details of the clicked policy row. Other expanded rows stay open, unlike in the
    /// logs grid.
    /// </summary>
    private void PolicyRulesGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid)
        {
            return;
        }
        if (e.OriginalSource is not DependencyObject dependencyObject)
        {
            return;
        }
        // Clicks inside the nested grid named RuleEntriesGrid are left alone, so that grid's own
        // rows keep working inside the expanded details.
        var parentGrid = FindAncestor<DataGrid>(dependencyObject);
        if (parentGrid != null && parentGrid.Name == "RuleEntriesGrid")
        {
            return;
        }
        // Clicks on buttons, text boxes and combo boxes pass through so those controls get the
        // click instead of the row collapsing under them.
        if (FindAncestor<Button>(dependencyObject) != null || FindAncestor<TextBox>(dependencyObject) != null || FindAncestor<ComboBox>(dependencyObject) != null)
        {
            return;
        }
        var row = FindAncestor<DataGridRow>(dependencyObject);
        if (row == null)
        {
            return;
        }
        // Marking the event handled stops the click from travelling on to the grid's normal mouse
        // handling once the details have been toggled.
        row.DetailsVisibility = (row.DetailsVisibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        e.Handled = true;
    }

    /// <summary>
    /// Works like an accordion: clicking an expanded row collapses it, and clicking any other row
    /// collapses the rest, then expands and selects that one.
    /// </summary>
    private void LogsDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid logsDataGrid)
        {
            return;
        }
        DependencyObject current = (DependencyObject)e.OriginalSource;
        // Walks up the visual tree from the clicked element and stops at the first row or column
        // header. It ends at null for clicks outside any row, such as empty space below the last
        // row.
        while (current != null && !(current is DataGridRow) && !(current is System.Windows.Controls.Primitives.DataGridColumnHeader))
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        // Header clicks return unhandled, so sorting and resizing still work.
        if (current is System.Windows.Controls.Primitives.DataGridColumnHeader)
        {
            return;
        }
        if (!(current is DataGridRow dataGridRow))
        {
            return;
        }
        if (dataGridRow.DetailsVisibility == Visibility.Visible)
        {
            dataGridRow.DetailsVisibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }
        // ContainerFromItem returns null for items that have no generated row, such as virtualized
        // rows that are off screen, so those are skipped. Only realized rows can be collapsed
        // here.
        foreach (object item in logsDataGrid.Items)
        {
            DataGridRow otherRow = logsDataGrid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            if (otherRow != null && otherRow != dataGridRow && otherRow.DetailsVisibility == Visibility.Visible)
            {
                otherRow.DetailsVisibility = Visibility.Collapsed;
            }
        }
        dataGridRow.DetailsVisibility = Visibility.Visible;
        // Selection follows the expanded row, so the highlighted item and the open details always
        // match after a click.
        dataGridRow.IsSelected = true;
        e.Handled = true;
    }

    private void AppControlDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Same accordion behaviour as the logs grid. It first returns unhandled when the click lands
    /// inside the row-details area, so controls in the expanded content work and the row does not
    /// collapse.
    /// </summary>
    private void WdacPoliciesGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInRowDetails(e.OriginalSource))
        {
            return;
        }

        if (sender is not DataGrid grid)
        {
            return;
        }

        DependencyObject current = (DependencyObject)e.OriginalSource;
        while (current != null && !(current is DataGridRow) && !(current is System.Windows.Controls.Primitives.DataGridColumnHeader))
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        if (current is System.Windows.Controls.Primitives.DataGridColumnHeader)
        {
            return;
        }

        if (current is not DataGridRow row)
        {
            return;
        }

        if (row.DetailsVisibility == Visibility.Visible)
        {
            row.DetailsVisibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        foreach (object item in grid.Items)
        {
            DataGridRow other = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            if (other != null && other != row && other.DetailsVisibility == Visibility.Visible)
            {
                other.DetailsVisibility = Visibility.Collapsed;
            }
        }

        row.DetailsVisibility = Visibility.Visible;
        row.IsSelected = true;
        e.Handled = true;
    }

    /// <summary>
    /// Runs after the first render. It starts update handling, then shows usage when asked to.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        InitializeUpdates();

        string[] args = Environment.GetCommandLineArgs();
        // Skip(1) drops the first element, which is the program path. The match is exact and
        // case-sensitive, so only "--help" or "/?" trigger the usage box.
        if (args.Skip(1).Any(a => a == "--help" || a == "/?"))
        {
            MessageBox.Show(CommandLineOptions.Usage, "Usage", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void FileExit_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The networking view model is created once. The target machine and PsExec settings are copied
    /// into fields only at that moment, so later changes on the main view model do not reach these
    /// fields while NetworkingVm is still set.
    /// </summary>
    private void AdvancedNetworking_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            if (vm.NetworkingVm == null)
            {
                vm.NetworkingVm = new AdvancedNetworkingViewModel();
                _networkingTargetMachine = vm.EffectiveTargetMachine;
                _networkingUsePsExec = vm.UsePsExec;
                _networkingPsExecPath = vm.PsExecPath;
            }
            NavigateToPanelAndClearSelection("Networking");
        }
    }

    private void HelpUsage_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, CommandLineOptions.Usage, "Usage", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Clears the nav tree's selection so no tree node stays highlighted for a panel reached from a
    /// menu. A null NavTree skips that step.
    /// </summary>
    private void NavigateToPanelAndClearSelection(string tag)
    {
        if (NavTree?.SelectedItem is TreeViewItem item)
        {
            item.IsSelected = false;
        }

        NavigateToPanel(tag);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        NavigateToPanelAndClearSelection("Settings");
    }

    /// <summary>
    /// Starts a new copy of this program elevated, then shuts down the current one.
    /// </summary>
    private void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Falls back to the main module's file name when ProcessPath is null. With no path at
            // all, nothing happens.
            string? exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                return;
            }
            // The "runas" verb needs UseShellExecute to be true, and it is what raises the
            // elevation prompt.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(psi);
            // Shutdown runs only after Process.Start returns. A cancelled prompt throws
            // Win32Exception first, so the current instance keeps running.
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User cancelled UAC
        }
    }

    private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections that are not ComboBoxItem instances, or no selection at all, change nothing.
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        string? tag = selectedItem.Tag?.ToString();
        // Any tag other than Dark or Light, including a missing tag, falls back to following the
        // system theme through the theme manager's system-theme call. For Dark and Light the
        // window's current backdrop type is kept.
        switch (tag)
        {
            case "Dark":
                ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType, updateAccent: true);
                break;
            case "Light":
                ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType, updateAccent: true);
                break;
            case "System":
            default:
                ApplicationThemeManager.ApplySystemTheme(updateAccent: true);
                break;
        }
    }

    /// <summary>
    /// Opens the link's absolute URI through the shell, normally in the default browser. Marking it
    /// handled keeps the hyperlink from trying to navigate inside the window.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        var psi = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
        Process.Start(psi);
        e.Handled = true;
    }

    /// <summary>
    /// This handler and the edit and add-policy handlers that follow it forward straight to the
    /// view model. Each does nothing when DataContext is not a MainViewModel.
    /// </summary>
    private void EditPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.OpenEditPanel();
        }
    }

    private void CloseEditPanel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseEditPanel();
        }
    }

    private async void SavePolicyChanges_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.SavePolicyChangesAsync();
        }
    }

    private void AddEditEntry_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.AddEditEntry();
        }
    }

    private void RemoveEditEntry_Click(object sender, RoutedEventArgs e)
    {
        // The entry to remove comes from the clicked element's DataContext, which is the row's
        // EditablePolicyEntry inside the entries template. Other elements are ignored.
        if (sender is FrameworkElement element && element.DataContext is EditablePolicyEntry entry)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.RemoveEditEntry(entry);
            }
        }
    }

    private void OpenAddPolicyPanel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.OpenAddPolicyPanel();
        }
    }

    private void CloseAddPolicyPanel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseAddPolicyPanel();
        }
    }

    private void AddPolicyNextStep_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.AddPolicyNextStep();
        }
    }

    private void AddPolicyPreviousStep_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.AddPolicyPreviousStep();
        }
    }

    private void AddPolicyAddEntry_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.AddPolicyAddEntry();
        }
    }

    private void AddPolicyRemoveEntry_Click(object sender, RoutedEventArgs e)
    {
        // Like RemoveEditEntry_Click, the entry is taken from the clicking element's DataContext
        // before being handed to the add-policy wizard.
        if (sender is FrameworkElement element && element.DataContext is EditablePolicyEntry entry)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.AddPolicyRemoveEntry(entry);
            }
        }
    }

    private async void CreatePolicy_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.CreatePolicyAsync();
        }
    }

    /// <summary>
    /// Asks for a single file to scan. The first filter lists common binaries and scripts, and "All
    /// Files" lets any other file be picked.
    /// </summary>
    private async void ScanFile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select file to scan",
            Filter = "Executables|*.exe;*.dll;*.sys;*.ocx;*.msi;*.msp;*.ps1;*.bat;*.cmd;*.vbs;*.js|All Files|*.*"
        };

        // The scan runs only when the dialog is confirmed. Cancelling does nothing.
        if (dialog.ShowDialog() == true)
        {
            await vm.ScanSingleFileAsync(dialog.FileName);
        }
    }

    private async void ScanFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Folder scans pass the chosen folder path to the view model as it stands.
        var dialog = new OpenFolderDialog
        {
            Title = "Select folder to scan"
        };

        if (dialog.ShowDialog() == true)
        {
            await vm.ScanFolderAsync(dialog.FolderName);
        }
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CancelScan();
        }
    }

    private void ClearScanResults_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ClearScanResults();
        }
    }

    /// <summary>
    /// The export check runs before the view model is looked up, so a denied export stops here
    /// whatever DataContext holds.
    /// </summary>
    private async void ExportScanResults_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this))
        {
            return;
        }

        if (DataContext is MainViewModel vm)
        {
            await vm.ExportScanResultsAsync();
        }
    }

    private void CopyScanDetails_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CopyScanResultDetails();
        }
    }

    /// <summary>
    /// Offers the view model's default scan roots in a modal dialog and scans only what the user
    /// confirms.
    /// </summary>
    private async void ScanLocalMachine_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var dialog = new LocalMachineScanRootsWindow(vm.GetDefaultLocalMachineScanRoots())
        {
            Owner = this
        };

        // Returns on cancel, a null list or an empty list, so the scan never starts with zero
        // roots.
        if (dialog.ShowDialog() != true || dialog.SelectedRoots == null || dialog.SelectedRoots.Count == 0)
        {
            return;
        }

        await vm.ScanLocalMachineAsync(dialog.SelectedRoots);
    }

    private async void ScannerLoadLocalActive_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.LoadScannerLocalActivePoliciesAsync();
        }
    }

    private async void ScannerBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Picks a folder of App Control policies for the impact scanner.
        var dlg = new OpenFolderDialog
        {
            Title = "Select folder containing .cip / .p7b / .xml App Control policies"
        };
        if (dlg.ShowDialog() == true)
        {
            await vm.LoadScannerCustomFolderAsync(dlg.FolderName, true);
        }
    }

    private async void ScannerLoadMsBaselines_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.LoadScannerMicrosoftBaselinesAsync();
        }
    }

    private void ScannerClearPolicies_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Clears the scanner's policy sources directly on the collection and reports it
            // through the status text.
            vm.ScannerPolicySources.Clear();
            vm.ScanStatusText = "Impact-scanner policies cleared.";
        }
    }

    private void CopyMdePolicySetting_Click(object sender, RoutedEventArgs e)
    {
        // All three checks must pass: a MainViewModel, a framework element as sender, and a
        // PolicySetting bound to that element.
        if (DataContext is MainViewModel vm && sender is FrameworkElement element && element.DataContext is PolicySetting setting)
        {
            vm.CopyPolicySetting(setting);
        }
    }

    private void CopyPolicyManagerSetting_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern, but the bound item must be the nested MainViewModel.PolicyManagerSetting
        // type.
        if (DataContext is MainViewModel vm && sender is FrameworkElement element && element.DataContext is MainViewModel.PolicyManagerSetting setting)
        {
            vm.CopyPolicyManagerSetting(setting);
        }
    }

    private void CopyAllMdePolicies_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CopyAllMdePolicies();
        }
    }

    private void CopyAllPolicyManagerSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CopyAllPolicyManagerSettings();
        }
    }

    private void ClearMdePolicySearch_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Clearing is done by setting the search text to an empty string on the view model.
            vm.MdePolicySearchText = "";
        }
    }

    private void ClearPolicyManagerSearch_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.PolicyManagerSearchText = "";
        }
    }

    /// <summary>
    /// The compliance manager view model is built once, given the main view model, and reused on
    /// later opens.
    /// </summary>
    private void FileComplianceManager_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            if (vm.ComplianceManagerVm == null)
            {
                vm.ComplianceManagerVm = new ComplianceManagerViewModel(vm);
            }
            NavigateToPanel("ComplianceSettings");
        }
    }

    /// <summary>
    /// Closing always returns to the Compliance panel, whichever panel was open before.
    /// </summary>
    private void CloseComplianceManager_Click(object sender, RoutedEventArgs e)
    {
        NavigateToPanel("Compliance");
    }

    private void ReloadCompliancePolicy_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.LoadCompliancePolicy();
        }
    }

    /// <summary>
    /// Static set and get pair for DisplayedCountProperty in the usual attached-property form, so
    /// XAML can write and read DisplayedCount on any element.
    /// </summary>
    public static void SetDisplayedCount(DependencyObject obj, int value)
    {
        obj.SetValue(DisplayedCountProperty, value);
    }

    public static int GetDisplayedCount(DependencyObject obj)
    {
        // The stored value is cast to int, so it must hold an int when read.
        return (int)obj.GetValue(DisplayedCountProperty);
    }

    private void ReloadWdacPolicies_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.LoadWdacPolicies(showStatus: true);
        }
    }

    /// <summary>
    /// Toggling the EFI option reloads the WDAC list so it matches the new setting.
    /// </summary>
    private void IncludeEfiPolicies_Toggled(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.LoadWdacPolicies(showStatus: true);
        }
    }

    private void BrowseCipDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select folder containing .cip policy files"
        };
        // The directory changes only when the dialog is confirmed and a MainViewModel is present,
        // and the list is then reloaded from it.
        if (dialog.ShowDialog() == true && DataContext is MainViewModel vm)
        {
            vm.WdacCipDirectory = dialog.FolderName;
            vm.LoadWdacPolicies(showStatus: true);
        }
    }

    private void ResetCipDirectory_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Reset comes before reload so the reload reads the default directory.
            vm.ResetCipDirectoryToDefault();
            vm.LoadWdacPolicies(showStatus: true);
        }
    }

    /// <summary>
    /// The Advanced Hunting handlers return when AdvancedHuntingVm is null. Here the chosen folder
    /// is passed as the command parameter.
    /// </summary>
    private void AhBrowseCustomPolicyDir_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        var dlg = new OpenFolderDialog
        {
            Title = "Select folder containing .cip / .p7b / .xml App Control policy files"
        };
        if (dlg.ShowDialog() == true)
        {
            vm.AdvancedHuntingVm.LoadCustomFolderCommand.Execute(dlg.FolderName);
        }
    }

    private void AhOpenVendorProductPicker_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        // The picker is modal and owned by this window, and it works on the Advanced Hunting view
        // model.
        Window picker = new VendorProductPickerWindow(vm.AdvancedHuntingVm)
        {
            Owner = this
        };
        picker.ShowDialog();
    }

    private void AhPolicyDiff_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        // A diff needs at least two policy sources. With zero or one, an info box is shown and no
        // window opens.
        if (vm.AdvancedHuntingVm.PolicySources.Count < 2)
        {
            MessageBox.Show(this, "Load two or more policies before diffing.", "Policy diff / merge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Window dlg = new PolicyDiffWindow(vm.AdvancedHuntingVm.PolicySources)
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Exports the shown events: export check, then the save dialog, then the command with the
    /// chosen path as its parameter. The XML exports below use the same order.
    /// </summary>
    private void AhExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export the events currently shown",
            Filter = "CSV (Comma-separated values) (*.csv)|*.csv|All Files|*.*",
            FileName = $"WDAC-AH-Events-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            DefaultExt = ".csv"
        };
        if (dlg.ShowDialog(this) == true)
        {
            vm.AdvancedHuntingVm.ExportCsvCommand.Execute(dlg.FileName);
        }
    }

    private void AhExportRecommendedXml_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export recommended SiPolicy fragments",
            Filter = "App Control policy fragments (*.xml)|*.xml|All Files|*.*",
            FileName = $"WDAC-AH-Recommended-{DateTime.Now:yyyyMMdd-HHmm}.xml",
            DefaultExt = ".xml"
        };
        if (dlg.ShowDialog(this) == true)
        {
            vm.AdvancedHuntingVm.ExportRecommendedXmlCommand.Execute(dlg.FileName);
        }
    }

    private void AhExportSupplementalPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Export supplemental policy",
            Filter = "App Control policy (*.xml)|*.xml|All Files|*.*",
            FileName = $"WDAC-AH-Supplemental-{DateTime.Now:yyyyMMdd-HHmm}.xml",
            DefaultExt = ".xml"
        };
        if (dlg.ShowDialog(this) == true)
        {
            vm.AdvancedHuntingVm.ExportSupplementalPolicyCommand.Execute(dlg.FileName);
        }
    }

    /// <summary>
    /// Resolved on every access. It is null when DataContext is not a MainViewModel or its
    /// InstalledAppsVm is null, and each installed-apps handler checks for that before acting.
    /// </summary>
    private Dalvoza.ViewModels.InstalledApplicationsViewModel? InstalledApps => (DataContext as MainViewModel)?.InstalledAppsVm;

    private async void InstalledAppsScan_Click(object sender, RoutedEventArgs e)
    {
        var vm = InstalledApps;
        // Only a non-null view model is scanned. Otherwise the click does nothing.
        if (vm != null) await vm.ScanAsync();
    }

    private async void InstalledAppsCheckSelected_Click(object sender, RoutedEventArgs e)
    {
        var vm = InstalledApps;
        if (vm != null) await vm.CheckSelectedAsync();
    }

    private async void InstalledAppsCheckAll_Click(object sender, RoutedEventArgs e)
    {
        var vm = InstalledApps;
        if (vm != null) await vm.CheckAsync();
    }

    private void InstalledAppsCancel_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional call makes cancel, select and clear do nothing when no
        // installed-apps view model is present.
        InstalledApps?.Cancel();
    }

    private void InstalledAppsSelectBlocked_Click(object sender, RoutedEventArgs e)
    {
        InstalledApps?.SelectWouldBlock();
    }

    private void InstalledAppsClear_Click(object sender, RoutedEventArgs e)
    {
        InstalledApps?.ClearSelection();
    }
}
