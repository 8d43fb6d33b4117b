/*
 * Code-behind handlers for the main window's Advanced Hunting, rule precedence, ci.exe tool, WDAC
 * policy and support-bundle views, wiring WPF mouse, drag and click events to the MainViewModel
 * and its AdvancedHuntingVm. Most handlers first confirm the DataContext is a MainViewModel and
 * return quietly otherwise, then walk the visual tree with FindAncestor or FindDescendant to find
 * the clicked row, item or grid. Rule-level reordering is a three-step drag: mouse-down records an
 * origin and payload in shared fields, mouse-move starts DoDragDrop once past the system
 * threshold, and Drop moves the entry in RuleLevelOrder. File-rule grids are filled lazily on
 * expand, capped at 200 rows until Show all, and emptied on collapse.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Dalvoza;
using System.Diagnostics;
using System.IO;

namespace Dalvoza;

public partial class MainWindow
{
    private void AhPublisherGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Without a view model or its hunting sub-model there is nothing to drill into, so the
        // double-click is ignored.
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;

        var origin = e.OriginalSource as System.Windows.DependencyObject;
        // Ignore clicks on column headers so the user's sort gesture isn't
        // swallowed by the drilldown.
        if (origin != null && FindAncestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(origin) != null)
        {
            return;
        }

        // The drilldown uses the grid's selected group rather than the clicked row, so it opens
        // whatever the selection is after the click has been processed.
        var grp = vm.AdvancedHuntingVm.SelectedPublisherGroup;
        if (grp?.Representative == null) return;

        // Row-level evaluation = the evaluation whose Event is the exact representative record.
        var rowEval = vm.AdvancedHuntingVm.Evaluations.FirstOrDefault(ev => ReferenceEquals(ev.Event, grp.Representative));
        if (rowEval == null) return;

        // The selection is set before the drawer opens so the drawer has the chosen evaluation
        // when it appears.
        vm.AdvancedHuntingVm.SelectedEvaluation = rowEval;
        vm.AdvancedHuntingVm.OpenDetailDrawer();
    }

    // --- Applications per-device tab handlers ---
    private static void ApplyApplicationDetails(System.Windows.Controls.DataGridRow row,
        Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
    {
        // Details visibility is driven from code by the group's IsExpanded flag, so every place
        // that changes the flag or creates a row must call this to keep the row in step.
        row.DetailsVisibility = grp.IsExpanded
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void AhApplicationGrid_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
    {
        // Reapplying on LoadingRow covers rows that the grid creates or reuses while scrolling,
        // which would otherwise show the details state of the item they last displayed.
        if (e.Row.Item is Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
        {
            ApplyApplicationDetails(e.Row, grp);
        }
    }

    private void AhApplicationGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
        var origin = e.OriginalSource as System.Windows.DependencyObject;
        // Double-clicks on headers, buttons or checkboxes belong to those controls, so they never
        // open the rules window.
        if (origin != null &&
            (FindAncestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(origin) != null ||
             FindAncestor<System.Windows.Controls.Button>(origin) != null ||
             FindAncestor<System.Windows.Controls.CheckBox>(origin) != null))
        {
            return;
        }

        // The window gets the group from the grid's SelectedItem; ShowDialog blocks here until it
        // closes.
        if (sender is System.Windows.Controls.DataGrid dg && dg.SelectedItem is Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
        {
            var win = new ApplicationRulesWindow(vm.AdvancedHuntingVm, grp)
            {
                Owner = this
            };
            win.ShowDialog();
        }
    }

    private void AhApplicationViewRules_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null) return;
        // The button's DataContext is the row's group, so this opens the same rules window as
        // double-clicking that row.
        if (sender is System.Windows.FrameworkElement fe && fe.DataContext is Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
        {
            var win = new ApplicationRulesWindow(vm.AdvancedHuntingVm, grp)
            {
                Owner = this
            };
            win.ShowDialog();
        }
    }

    private void AhApplicationToggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe)
        {
            return;
        }
        if (fe.DataContext is not Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
        {
            return;
        }

        // Flipping the model flag alone does not update the row, because details visibility is not
        // bound; the row is found by walking up from the button and updated directly.
        grp.IsExpanded = !grp.IsExpanded;
        // If the button is not inside a DataGridRow, the flag still flips and the row picks it up
        // on its next LoadingRow.
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(fe);
        if (row != null)
        {
            ApplyApplicationDetails(row, grp);
        }
    }

    private async void AhApplicationScan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        if (sender is not System.Windows.FrameworkElement fe || fe.DataContext is not Dalvoza.Decisions.AdvancedHuntingApplicationGroup grp)
        {
            return;
        }
        // The scan dialog is seeded with the group's name, devices and install folder; ShowDialog
        // returns true only on confirmation.
        var ownerWindow = new ScanOnDeviceWindow(grp.ApplicationName, grp.Devices, grp.InstallFolder)
        {
            Owner = this
        };
        var dialogResult = ownerWindow.ShowDialog();
        // A cancelled dialog or an empty chosen path ends here, before any navigation.
        if (dialogResult != true || string.IsNullOrEmpty(ownerWindow.ScanPath))
        {
            return;
        }

        // Switch to the File Scanner tab and scan the selected folder.
        NavigateToPanel("FileScanner");
        // The scan runs after the switch to the File Scanner panel; as an async void handler, any
        // exception from it is not caught here.
        await vm.ScanFolderAsync(ownerWindow.ScanPath);
    }

    // --- Rule Precedence ---
    private void CloseRulePrecedence_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.AdvancedHuntingVm != null)
        {
            vm.AdvancedHuntingVm.IsRulePrecedenceOpen = false;
        }
    }

    private void AhRuleLevelOrderList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The origin is captured on every press, even off an item, because
        // HasMovedPastDragThreshold compares later positions against it.
        _ahRuleLevelDragOrigin = e.GetPosition(null);
        // Clearing the payload first means a press on empty list space leaves no payload, so the
        // following mouse moves never start a drag.
        _ahRuleLevelDragPayload = null;
        if (e.OriginalSource is not System.Windows.DependencyObject dep)
        {
            return;
        }

        // Only capture a payload when the user actually starts the drag on a list item.
        var item = FindAncestor<System.Windows.Controls.ListBoxItem>(dep);
        if (item != null && item.DataContext != null)
        {
            _ahRuleLevelDragPayload = item.DataContext;
        }
    }

    private void AhRuleLevelOrderList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Each guard stops the drag unless the button is held, a payload was captured on an item
        // and the pointer has moved far enough.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }
        if (_ahRuleLevelDragPayload == null)
        {
            return;
        }
        if (sender is not System.Windows.Controls.ListBox)
        {
            return;
        }
        if (!HasMovedPastDragThreshold(e))
        {
            return;
        }

        var data = new System.Windows.DataObject(AhRuleLevelDragFormat, _ahRuleLevelDragPayload);
        try
        {
            // DoDragDrop runs until the drop finishes or is cancelled; the finally clears the
            // payload so further moves with the button still held do not start a second drag.
            System.Windows.DragDrop.DoDragDrop((System.Windows.DependencyObject)sender, data, System.Windows.DragDropEffects.Move);
        }
        finally
        {
            _ahRuleLevelDragPayload = null;
        }
    }

    private void AhRuleLevelOrderList_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Only data in the rule-level format is accepted; anything else shows the no-drop cursor.
        if (!e.Data.GetDataPresent(AhRuleLevelDragFormat))
        {
            e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = System.Windows.DragDropEffects.Move;
        e.Handled = true;
    }

    private void AhRuleLevelOrderList_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListBox)
        {
            return;
        }

        if (!e.Data.GetDataPresent(AhRuleLevelDragFormat))
        {
            return;
        }

        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }

        // The payload must be a rule-level info object; other data in this format is ignored.
        if (e.Data.GetData(AhRuleLevelDragFormat) is not Dalvoza.Models.AppControlFileRuleLevelInfo payload)
        {
            return;
        }

        // The source is looked up by Level, not by reference, and the list's own instance is what
        // gets moved and reselected.
        var source = vm.AdvancedHuntingVm.RuleLevelOrder
            .FirstOrDefault(l => l.Level == payload.Level);
        if (source == null)
        {
            return;
        }

        // Insert before the target item when the drop lands on its upper half, after it on
        // the lower half. If no target item, place at the end.
        var targetIndex = vm.AdvancedHuntingVm.RuleLevelOrder.Count;
        if (e.OriginalSource is System.Windows.DependencyObject dep)
        {
            var targetItem = FindAncestor<System.Windows.Controls.ListBoxItem>(dep);
            if (targetItem != null && targetItem.DataContext is Dalvoza.Models.AppControlFileRuleLevelInfo dest)
            {
                targetIndex = vm.AdvancedHuntingVm.RuleLevelOrder.IndexOf(dest);
                // A destination that is not in the list also falls back to the end.
                if (targetIndex < 0)
                {
                    targetIndex = vm.AdvancedHuntingVm.RuleLevelOrder.Count;
                }

                var relativeY = e.GetPosition(targetItem).Y;
                // Below the item's midpoint the insertion point moves after the item; for example
                // a drop on the lower half of index 2 gives 3.
                if (targetItem.ActualHeight / 2d < relativeY)
                {
                    targetIndex++;
                }
            }
        }

        var oldIndex = vm.AdvancedHuntingVm.RuleLevelOrder.IndexOf(source);
        // An insertion point equal to oldIndex or oldIndex + 1 leaves the item where it is, such
        // as a drop on its own item or on the upper half of the item just below it, so nothing
        // moves.
        if (oldIndex == targetIndex || (oldIndex + 1) == targetIndex)
        {
            return;
        }
        // Insertion points count slots before removal, while Move takes the final index; a point
        // past the source shifts down by one. For [A,B,C,D], dragging A to the lower half of C
        // gives 3, then 2, and Move(0,2) yields [B,C,A,D].
        if (targetIndex > oldIndex)
        {
            targetIndex--;
        }
        if (targetIndex < 0)
        {
            targetIndex = 0;
        }
        // The clamp keeps the index valid for Move; after the shift above, an end-of-list drop of
        // a non-last item lands at Count - 1.
        if (targetIndex > vm.AdvancedHuntingVm.RuleLevelOrder.Count - 1)
        {
            targetIndex = vm.AdvancedHuntingVm.RuleLevelOrder.Count - 1;
        }

        vm.AdvancedHuntingVm.RuleLevelOrder.Move(oldIndex, targetIndex);
        // Reselecting the moved entry keeps the same rule level selected at its new position.
        vm.AdvancedHuntingVm.SelectedRuleLevel = source;
        e.Handled = true;
    }

    private bool HasMovedPastDragThreshold(System.Windows.Input.MouseEventArgs e)
    {
        var current = e.GetPosition(null);
        // Movement on either axis past the system minimum drag distance counts, so small jitters
        // during a click do not start a drag.
        return Math.Abs(current.X - _ahRuleLevelDragOrigin.X) > System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(current.Y - _ahRuleLevelDragOrigin.Y) > System.Windows.SystemParameters.MinimumVerticalDragDistance;
    }

    // --- Query save/load ---
    private void AhSaveQuery_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }

        // The suggested name carries a timestamp to the minute; the dialog's chosen path is passed
        // to the view model's save command.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save KQL query",
            Filter = "KQL files (*.kql)|*.kql|Text files (*.txt)|*.txt|All Files|*.*",
            FileName = $"WDAC-AH-Query-{DateTime.Now:yyyyMMdd-HHmm}.kql",
            DefaultExt = ".kql"
        };
        if (dlg.ShowDialog(this) == true)
        {
            vm.AdvancedHuntingVm.SaveQueryCommand.Execute(dlg.FileName);
        }
    }

    private void AhLoadQuery_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.AdvancedHuntingVm == null)
        {
            return;
        }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load KQL query",
            Filter = "KQL files (*.kql)|*.kql|Text files (*.txt)|*.txt|All Files|*.*",
            DefaultExt = ".kql"
        };
        // Only a confirmed dialog runs the load command, which receives the chosen file path.
        if (dlg.ShowDialog(this) == true)
        {
            vm.AdvancedHuntingVm.LoadQueryCommand.Execute(dlg.FileName);
        }
    }

    private async void CiToolRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The policy list is reloaded only after the ci.exe refresh call has finished, with
        // forceRefresh set.
        await RunCiToolAsync("--refresh");
        // Also refresh the WDAC policy list
        if (DataContext is MainViewModel vm)
        {
            vm.LoadWdacPolicies(forceRefresh: true);
        }
    }

    private async void CiToolCommand_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Preset command buttons carry a known ci.exe sub-command in their Tag.
        if (sender is not System.Windows.FrameworkElement btn) return;
        // A button without a string Tag does nothing.
        if (btn.Tag is not string argline) return;
        await RunCiToolAsync(argline);
    }

    private void CiToolCancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no run in progress the token source may be null, and cancelling is then a no-op.
        _ciToolCts?.Cancel();
    }

    private void CiToolClearOutput_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.CiToolOutput = "";
    }

    private void CopyKqlQuery_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm &&
            vm.SelectedKqlQuery != null)
        {
            // Leading and trailing whitespace is trimmed from the query before it is copied.
            System.Windows.Clipboard.SetText(vm.SelectedKqlQuery.Query.Trim());
        }
    }

    // WDAC XML export handlers defined below
    // Bundle file detail handlers defined below
    private void WdacFileRules_Expanded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Expander exp &&
            exp.DataContext is Dalvoza.Services.WdacPolicyConversionResult pol)
        {
            // File rules are already parsed from the XML.
        }
    }

    // Detect if a click originated from inside the details panel (so we don't collapse)
    private bool IsInRowDetails(object source)
    {
        // The walk goes up the visual tree and returns true at the first Expander, ScrollViewer or
        // Border with a left border thickness of 1, which are treated as part of the details
        // panel.
        var dep = source as System.Windows.DependencyObject;
        while (dep != null)
        {
            if (dep is System.Windows.Controls.Expander ||
                dep is System.Windows.Controls.ScrollViewer ||
                dep is System.Windows.Controls.Border b && b.BorderThickness.Left == 1)
                return true;
            // Reaching the DataGridRow itself first means the click was on the row, not inside its
            // details, and the walk stops there.
            if (dep is System.Windows.Controls.DataGridRow)
                return false;
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        }
        return false;
    }

    private void FileRulesExpander_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks inside the expanded content (the Show all button, the rules grid) are left to it.
        if (sender is System.Windows.Controls.Expander { Content: System.Windows.Media.Visual content }
            && e.OriginalSource is System.Windows.Media.Visual source && content.IsAncestorOf(source))
            return;
        // Marking the preview event handled keeps the expander's own header toggle from also
        // acting on the click, so the flip below is the only toggle.
        e.Handled = true;
        if (sender is System.Windows.Controls.Expander exp)
            exp.IsExpanded = !exp.IsExpanded;
    }

    private void WdacPoliciesGrid_RowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.DataGridRow row)
        {
            // Each double-click on a policy row toggles its details between visible and collapsed.
            row.DetailsVisibility = row.DetailsVisibility == System.Windows.Visibility.Visible
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
    }

    private void BundleContentsGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid dg) return;
        if (dg.SelectedItem is not Dalvoza.Services.MpSupportFileEntry fileEntry) return;

        // Files can only be opened after the bundle has been extracted to a root path.
        var mp = (DataContext as MainViewModel)?.CurrentMpSupport;
        if (mp?.ExtractedRootPath == null) return;

        // Path.Combine returns RelativePath unchanged if it is itself rooted; a path that does not
        // exist ends the handler silently.
        var fullPath = System.IO.Path.Combine(mp.ExtractedRootPath, fileEntry.RelativePath);
        if (!File.Exists(fullPath)) return;

        // Open the file with its default handler
        try
        {
            // UseShellExecute hands the file to its associated application; any failure to launch
            // is swallowed, so the double-click simply does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fullPath,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void FileRulesExpander_Expanded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Expander exp &&
            exp.DataContext is Dalvoza.Services.WdacPolicyConversionResult pol)
        {
            // Populate grid on expand
            var topRules = pol.FileRules.Take(200).ToList();
            var fileRulesGrid = FindDescendant<System.Windows.Controls.DataGrid>(exp, "FileRulesGrid");
            if (fileRulesGrid != null)
                fileRulesGrid.ItemsSource = topRules;
            // The number actually bound, not the total, is passed to SetDisplayedCount.
            SetDisplayedCount(exp, topRules.Count);
        }
    }

    private void FileRulesExpander_Collapsed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Expander exp)
        {
            // Clear grid to free memory when collapsed
            var fileRulesGrid = FindDescendant<System.Windows.Controls.DataGrid>(exp, "FileRulesGrid");
            // Setting ItemsSource to null drops the grid's reference to the list; expanding again
            // rebuilds the first 200.
            if (fileRulesGrid != null)
                fileRulesGrid.ItemsSource = null;
        }
    }

    private void FileRulesShowAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Show all button sits inside the expander, so its ancestor Expander supplies the
        // policy and the grid to refill.
        var expander = FindAncestor<System.Windows.Controls.Expander>(sender as System.Windows.DependencyObject);
        if (expander?.DataContext is Dalvoza.Services.WdacPolicyConversionResult pol)
        {
            var fileRulesGrid = FindDescendant<System.Windows.Controls.DataGrid>(expander, "FileRulesGrid");
            if (fileRulesGrid != null)
                fileRulesGrid.ItemsSource = pol.FileRules.ToList();
            // The total rule count is passed here so the displayed count matches the full list now
            // bound.
            SetDisplayedCount(expander, pol.FileRules.Count());
        }
    }

    /// <summary>
    /// Starts with the element itself and walks parents until a T is found; a null start, or
    /// reaching the root with no match, returns null.
    /// </summary>
    private static T? FindAncestor<T>(System.Windows.DependencyObject? start) where T : System.Windows.DependencyObject
    {
        while (start != null)
        {
            if (start is T cast) return cast;
            start = System.Windows.Media.VisualTreeHelper.GetParent(start);
        }
        return null;
    }

    private bool ClickOriginInsideInteractive(System.Windows.DependencyObject origin)
    {
        // Don't hijack clicks that land on a Button, TextBox, or ComboBox
        if (FindAncestor<System.Windows.Controls.Button>(origin) != null) return true;
        // A click inside a Button, TextBox or ComboBox at any depth counts as interactive.
        if (FindAncestor<System.Windows.Controls.TextBox>(origin) != null) return true;
        if (FindAncestor<System.Windows.Controls.ComboBox>(origin) != null) return true;
        return false;
    }

    private T? FindDescendant<T>(System.Windows.DependencyObject parent, string? name = null) where T : System.Windows.FrameworkElement
    {
        // Searches depth-first in visual-tree order and returns the first T whose Name matches, or
        // any T when name is null; elements not yet in the visual tree are not found.
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match && (name == null || match.Name == name))
                return match;
            var found = FindDescendant<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // ── WDAC XML Export ────────────────────────────────────────────────
    private void ExportWdacXmlSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The export gate runs before any selection check, so a refused export shows nothing
        // further here.
        if (!Dalvoza.Services.EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        if (DataContext is not MainViewModel vm || vm.SelectedWdacPolicy == null)
        {
            System.Windows.MessageBox.Show(this, "No WDAC policy selected.", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var policy = vm.SelectedWdacPolicy;
        var xml = policy.Xml;
        if (string.IsNullOrWhiteSpace(xml))
        {
            System.Windows.MessageBox.Show(this, "Selected policy has no XML content.", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The output folder comes from EnsureWritableDirectory with the Windows temp folder as the
        // requested path.
        var dir = EnsureWritableDirectory(@"C:\Windows\Temp");
        // The policy id is passed through SanitizeFileName before use in the name, which also
        // carries a timestamp to the second.
        var name = SanitizeFileName(policy.PolicyId);
        var file = Path.Combine(dir, $"WDAC_{name}_{DateTime.Now:yyyyMMdd_HHmmss}.xml");
        try { File.WriteAllText(file, xml); System.Windows.MessageBox.Show(this, $"Exported XML to:\n{file}", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, $"Export failed: {ex.Message}", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    private async void ExportWdacXmlAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!Dalvoza.Services.EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        // A null view model, a null list and an empty list all give the same message.
        var vm = DataContext as MainViewModel;
        if (vm == null || vm.WdacPolicies == null || vm.WdacPolicies.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "No WDAC policies loaded.", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var dir = EnsureWritableDirectory(@"C:\Windows\Temp");
        // The wait cursor is set before the background work and always reset in the finally block.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        int success = 0;
        try
        {
            // Files are written on a thread-pool thread so the window stays responsive while the
            // handler awaits.
            await Task.Run(() =>
            {
                foreach (var p in vm.WdacPolicies)
                {
                    try
                    {
                        // Policies with blank XML and any write that throws are skipped without
                        // stopping the loop; neither adds to success.
                        if (string.IsNullOrWhiteSpace(p.Xml)) continue;
                        var name = SanitizeFileName(p.PolicyId);
                        File.WriteAllText(Path.Combine(dir, $"WDAC_{name}_{DateTime.Now:yyyyMMdd_HHmms}.xml"), p.Xml);
                        success++;
                    }
                    catch { }
                }
            });
            // The message reports files written out of all loaded policies, so skipped and failed
            // ones show up as the difference.
            System.Windows.MessageBox.Show(this, $"Export complete. {success} of {vm.WdacPolicies.Count} policies written to:\n{dir}", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, $"Export failed: {ex.Message}", "Export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }
}
