/*
 * Code-behind for the main window that turns sidebar selections into panel visibility switches and
 * lazily creates each page's view model on MainViewModel the first time that page is shown. Panels
 * get their data through lambdas that re-read DataContext on each call, so they always see the
 * current view model. Navigation started in code (ASR dashboard clicks, knowledge-base links, .cip
 * files) goes through SelectNavItemByTag or NavigateToPanel so the sidebar and the visible panel
 * agree. A page-visibility policy collapses tree items and buttons by tag and admin status, then
 * re-selects a visible page. The firewall-migration wizard keeps one view model in _fwMigrationVm,
 * created by EnsureFwMigrationVm on first use.
 */
using Dalvoza.Models;
using Dalvoza.Services;
using System.Text.Json;
using Dalvoza.ViewModels;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalvoza;

/// <summary>
/// Main application window hosting the nav tree and all feature panels.
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Points the WDAC panel at the folder that contains the given .cip file,
    /// navigates to the WDAC panel and reloads its policies.
    /// </summary>
    public void OpenCipFile(string cipFilePath)
    {
        // A blank or non-existent path returns silently: no navigation happens and the caller gets
        // no error.
        if (string.IsNullOrWhiteSpace(cipFilePath) || !File.Exists(cipFilePath))
            return;

        // A bare file name such as "policy.cip" gives an empty directory, which stops here instead
        // of pointing the panel at an empty path.
        string? dir = Path.GetDirectoryName(cipFilePath);
        if (string.IsNullOrEmpty(dir)) return;

        // Navigate to WDAC panel first
        NavigateToPanel("WdacPolicies");

        // Set directory and reload if this is a MainViewModel
        if (DataContext is MainViewModel vm)
        {
            // The directory is set before the load so the load reads the folder of the chosen
            // file.
            vm.WdacCipDirectory = dir;
            vm.LoadWdacPolicies(fullScan: true);
        }
    }

    /// <summary>
    /// Handles every sidebar selection. It creates the view models the chosen page needs, wires
    /// panel data sources, shows the page, then does post-navigation work for a few tags. A
    /// selection that is not a TreeViewItem, or an item with no tag, does nothing.
    /// </summary>
    private void NavTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not TreeViewItem tvi) return;
        string? tag = tvi.Tag?.ToString();
        if (string.IsNullOrEmpty(tag)) return;

        // One-time lazy init for hub VMs and per-page wiring
        if (DataContext is MainViewModel vm)
        {
            // Each creation below is guarded by a null check or ??=, so revisiting a page keeps
            // its existing view model and state.
            if (tag == "QuickActions" && vm.QuickActionsVm == null)
                vm.QuickActionsVm = new Dalvoza.ViewModels.QuickActionsViewModel();

            // Both diagnostics pages share one hub VM. Its navigation requests are routed back
            // through NavigateToPanel, and the handler is subscribed only when the VM is created.
            if (tag is "HealthSnapshot" or "LiveEvents")
            {
                if (vm.DiagnosticsHubVm == null)
                {
                    vm.DiagnosticsHubVm = new Dalvoza.ViewModels.DiagnosticsHubViewModel(vm);
                    vm.DiagnosticsHubVm.NavigationRequested += t => NavigateToPanel(t);
                }
            }

            // Advanced Hunting — lazy init
            if (tag == "AppControlAdvancedHunting")
            {
                // The hunting VM may already exist, because the Machine Investigator branch below
                // also creates it.
                vm.AdvancedHuntingVm ??= new Dalvoza.ViewModels.AdvancedHuntingViewModel();
                AttachDecisionSyncPrompt(vm.AdvancedHuntingVm);
            }

            if (tag == "AppControlBlock")
            {
                // The source is a lambda, not a captured list, so each refresh reads the current
                // DataContext and its latest events. If DataContext is no longer a MainViewModel,
                // the lambda yields null.
                AppControlBlockPanel.EventSource = () => (DataContext as MainViewModel)?.WorkbenchEvents();
                AppControlBlockPanel.RefreshIfDataAvailable();
            }

            if (tag == "AppControlAllow")
            {
                AppControlAllowPanel.EventSource = () => (DataContext as MainViewModel)?.WorkbenchEvents();
                AppControlAllowPanel.RefreshIfDataAvailable();
            }

            if (tag == "AppControlRuleRecommendations")
            {
                // Source from AdvancedHuntingVm.Events directly (null-safe).
                AppControlRuleRecommendationsPanel.EventSource = () => (DataContext as MainViewModel)?.AdvancedHuntingVm?.Events;
                AppControlRuleRecommendationsPanel.RefreshIfDataAvailable();
            }

            if (tag == "AppControlReadiness")
            {
                // These sources depend on AdvancedHuntingVm, which stays null until the Advanced
                // Hunting or Machine Investigator page creates it. Until then the ?. chain hands
                // the panel null.
                AppControlReadinessPanel.EvaluationSource = () => (DataContext as MainViewModel)?.AdvancedHuntingVm?.Evaluations;
                AppControlReadinessPanel.EventSource      = () => (DataContext as MainViewModel)?.AdvancedHuntingVm?.Events;
                AppControlReadinessPanel.RefreshIfDataAvailable();
            }

            // Unlike the panels above, this one gets no data source and is only asked to load when
            // visited.
            if (tag == "WfpEvents")
                WfpEventsPanel.EnsureLoaded();

            if (tag == "AppControlImpact")
            {
                AppControlImpactPanel.EvaluationSource = () => (DataContext as MainViewModel)?.AdvancedHuntingVm?.Evaluations;
                AppControlImpactPanel.RefreshIfDataAvailable();
            }

            // AI Analysis — lazy init on first nav
            if (tag == "AiAnalysis")
                vm.AiAnalysisVm ??= new AiAnalysisViewModel(vm);

            // Networking and Compliance Settings — created as their buttons create them
            if (tag == "Networking")
                vm.NetworkingVm ??= new AdvancedNetworkingViewModel();
            if (tag == "ComplianceSettings")
                vm.ComplianceManagerVm ??= new ComplianceManagerViewModel(vm);

            // ASR events page — lazy init
            if (tag == "AsrEvents" && vm.AsrEventsVm == null)
            {
                // The VM gets the admin flag, and LoadAsync is called without awaiting, so the
                // navigation below is not held up. EnsureAsrEventsVm repeats this same creation
                // for the dashboard paths.
                vm.AsrEventsVm = new AsrEventsViewModel(vm.IsRunningAsAdmin);
                vm.AsrEventsVm.LoadAsync();
            }

            // Machine Investigator — lazy init
            if (tag == "MachineInvestigator" && vm.MachineInvestigatorVm == null)
            {
                // The investigator relies on the hunting VM, so that VM is ensured first. This
                // block runs only while MachineInvestigatorVm is null.
                vm.AdvancedHuntingVm ??= new AdvancedHuntingViewModel();
                AttachDecisionSyncPrompt(vm.AdvancedHuntingVm);
                vm.MachineInvestigatorVm = new Dalvoza.ViewModels.MachineInvestigatorViewModel(vm);
            }
        }

        // The panel is shown after the lazy init above, so its view models are already set when it
        // becomes visible.
        NavigateToPanel(tag);

        // Scanner policy state reloads on every visit, not only the first, and the call is not
        // awaited.
        if (tag == "FileScanner" && DataContext is MainViewModel vm2)
            vm2.LoadScannerPolicyStateAsync();

        // FwMigration — bind the panel to its view model
        if (tag == "FwMigration")
        {
            // EnsureFwMigrationVm also refreshes the VM's TargetMachine, and the panel's
            // DataContext is assigned again on each visit.
            var fwVm = EnsureFwMigrationVm();
            var panel = FindName("FwMigrationPanel2") as System.Windows.FrameworkElement;
            if (panel is not null) panel.DataContext = fwVm;
        }
    }

    /// <summary>
    /// Switches pages by visibility only. Every element named in _panelMap is collapsed except the
    /// one whose key equals the tag, using case-sensitive string equality. A tag with no entry
    /// collapses every panel, and names FindName can't resolve are skipped.
    /// </summary>
    private void NavigateToPanel(string tag)
    {
        // Hide every panel; show only the one whose tag we matched
        foreach (var kvp in _panelMap)
        {
            if (FindName(kvp.Value) is UIElement el)
                el.Visibility = kvp.Key == tag ? Visibility.Visible : Visibility.Collapsed;
        }
        // CurrentPageTag is updated even when no panel matched.
        if (DataContext is MainViewModel vm)
            vm.CurrentPageTag = tag;
    }

    /// <summary>
    /// View-side counterpart to <see cref="NavigateToPanel"/>: selects the sidebar's
    /// tree item for the tag so the visible panel and the sidebar stay in sync.
    /// Falls back to NavigateToPanelAndClearSelection when the item is missing or hidden.
    /// </summary>
    private bool SelectNavItemByTag(string tag)
    {
        // Searches the logical Items collections, so a nested item is found even while its group
        // is collapsed. The match is case-insensitive.
        var target = FindNavItemByTag(NavTree, tag);

        // Respect page visibility policy. Hidden pages have collapsed TreeViewItems.
        if (target is null || target.Visibility != Visibility.Visible)
        {
            NavigateToPanelAndClearSelection(tag);
            return false;
        }

        // Expand every ancestor so the target is actually in the visual tree.
        DependencyObject? parent = VisualTreeHelper.GetParent(target);
        // Walks visual parents up to the root and expands each TreeViewItem on the way. Other
        // element types between them are passed over.
        while (parent is not null)
        {
            if (parent is TreeViewItem parentItem)
                parentItem.IsExpanded = true;
            parent = VisualTreeHelper.GetParent(parent);
        }

        // Selecting the TreeView item fires the SelectedItemChanged handler
        // which already does NavigateToPanel + per-tag lazy init, so we don't
        // need to duplicate that work here.
        target.IsSelected = true;
        // Returns true only when the item was found and visible; the false path has already
        // navigated.
        target.BringIntoView();
        return true;
    }

    /// <summary>
    /// Pre-order depth-first search: a matching parent wins over its descendants, and the first
    /// match in item order is returned. Entries that are not TreeViewItems are skipped without
    /// looking below them.
    /// </summary>
    private static TreeViewItem? FindNavItemByTag(ItemsControl parent, string tag)
    {
        foreach (var item in parent.Items)
        {
            if (item is not TreeViewItem tvi) continue;
            if (string.Equals(tvi.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                return tvi;

            var nested = FindNavItemByTag(tvi, tag);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Creates the ASR VM the same way the nav handler does, so a dashboard click before any visit
    /// still has a VM. It returns null only when DataContext isn't a MainViewModel.
    /// </summary>
    private AsrEventsViewModel? EnsureAsrEventsVm()
    {
        if (DataContext is not MainViewModel vm) return null;
        if (vm.AsrEventsVm == null)
        {
            vm.AsrEventsVm = new AsrEventsViewModel(vm.IsRunningAsAdmin);
            vm.AsrEventsVm.LoadAsync();
        }
        return vm.AsrEventsVm;
    }

    private void AsrRecentEvent_Click(object sender, MouseButtonEventArgs e)
    {
        // If the clicked row isn't bound to an AsrEventEntry, clicked is null and only the
        // navigation below happens.
        var clicked = (sender as FrameworkElement)?.DataContext as AsrEventEntry;
        var asrVm   = EnsureAsrEventsVm();

        // Selecting the nav item swaps the ASR events panel in and keeps the
        // sidebar in sync.
        SelectNavItemByTag("AsrEvents");

        if (asrVm == null || clicked == null) return;

        // Restore the dashboard's highlighted row in the full-history view.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs at Background priority, after the pending navigation work. The dashboard entry
            // and the full list can hold different instances, so the match uses timestamp, event
            // id and target path. If nothing matches yet, the dashboard entry itself is selected.
            var match = asrVm.Events.FirstOrDefault(x =>
                x.Timestamp == clicked.Timestamp &&
                x.EventId   == clicked.EventId   &&
                x.TargetPath == clicked.TargetPath);
            asrVm.SelectedEvent = match ?? clicked;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void AsrViewAllEvents_Click(object sender, RoutedEventArgs e)
    {
        // Just navigates to the full ASR events panel.
        EnsureAsrEventsVm();
        SelectNavItemByTag("AsrEvents");
    }

    /// <summary>
    /// Does nothing when DataContext isn't a MainViewModel.
    /// </summary>
    private void AsrClearRuleFilters_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as MainViewModel)?.ClearAsrRuleFilters();
    }


    // ── Knowledge Base ─────────────────────────────────────────────────────

    private void KbSearch_Click(object sender, RoutedEventArgs e)
    {
        RunKbSearch();
    }

    private void KbSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter searches. Marking the key handled stops the press from bubbling further.
        if (e.Key != Key.Enter) return;

        RunKbSearch();
        e.Handled = true;
    }

    /// <summary>
    /// Shared by the button and Enter. The search command runs only when it exists and CanExecute
    /// allows it, but the results tab is selected either way.
    /// </summary>
    private void RunKbSearch()
    {
        if (DataContext is not MainViewModel vm)
            return;

        if (vm.KbSearchCommand is { } cmd && cmd.CanExecute(null))
            cmd.Execute(null);

        if (KbSearchResultsTab is not null)
        {
            KbSearchResultsTab.IsSelected = true;
            KbSearchResultsTab.BringIntoView();
        }
    }

    private void KbResultOpen_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext must be a KnowledgeBaseArticle with a non-blank
        // NavigateTo; otherwise the click is ignored.
        if (sender is not FrameworkElement fe ||
            fe.DataContext is not Dalvoza.Services.KnowledgeBaseArticle article)
            return;

        if (string.IsNullOrWhiteSpace(article.NavigateTo))
            return;

        NavigateToKbTab(article.NavigateTo);
    }

    private void NavigateToKbTab(string target)
    {
        // The target is "Top" or "Top/Inner", matched against tab headers. For "Setup / Network",
        // Split with a count of 2 and TrimEntries gives ["Setup","Network"]. Extra slashes stay in
        // the second part, so "A/B/C" gives ["A","B/C"].
        var parts = target.Split('/', 2, StringSplitOptions.TrimEntries);
        var top = FindTabByHeader(KbTabControl, parts[0]);
        if (top is null)
            return;

        top.IsSelected = true;
        if (parts.Length < 2)
            return;

        // The inner lookup is deferred to Loaded priority because the top tab that was just
        // selected may not have its content in the visual tree yet, and FindVisualChild walks that
        // tree.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Content is used directly when it is a TabControl; otherwise the first TabControl in
            // its visual subtree is used. If neither exists, FindTabByHeader gets null and nothing
            // is selected.
            var innerTabs = top.Content as TabControl ?? FindVisualChild<TabControl>(top.Content as DependencyObject);
            var selected = FindTabByHeader(innerTabs, parts[1]);
            if (selected is not null)
            {
                selected.IsSelected = true;
                selected.BringIntoView();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Compares each TabItem's Header by its ToString text, case-insensitively. It returns null for
    /// a null control or a blank header.
    /// </summary>
    private static TabItem? FindTabByHeader(TabControl? tabs, string header)
    {
        if (tabs is null || string.IsNullOrWhiteSpace(header))
            return null;

        foreach (var item in tabs.Items)
        {
            if (item is not TabItem tab)
                continue;

            if (string.Equals(tab.Header?.ToString(), header, StringComparison.OrdinalIgnoreCase))
                return tab;
        }

        return null;
    }

    /// <summary>
    /// Checks each child before descending into it, so it returns the first T in that depth-first
    /// order. That can be a deep descendant of an earlier child rather than a later sibling that is
    /// itself a T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
            return null;

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
                return descendant;
        }

        return null;
    }

    // ── Machine Investigator — whole-row click-to-expand ──────────────────
    // Treats any click on a row (outside an actual link/button) as the user
    // wanting to expand/collapse the sub-row. Stops the click from
    // bubbling so the inner DataGrid selection isn't disturbed.

    private void MiDetailsRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row) return;

        // Don't hijack clicks on real interactive elements — let them do
        // their normal thing.
        var src = e.OriginalSource as DependencyObject;
        if (src is not null)
        {
            // Walks from the clicked element up to the row. A hit inside a Hyperlink, any
            // ButtonBase-derived control (buttons, check boxes, toggle buttons) or a TextBox
            // leaves the click alone.
            for (var cur = src; cur is not null && cur != row; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is System.Windows.Documents.Hyperlink ||
                    cur is System.Windows.Controls.Primitives.ButtonBase ||
                    cur is TextBox)
                    return;
            }
        }

        // Manual toggle
        row.DetailsVisibility = row.DetailsVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        e.Handled = true;
    }

    // ── Page visibility ───────────────────────────────────────────────────

    /// <summary>
    /// Applies page visibility policy to the navigation tree and the standalone nav buttons.
    /// </summary>
    private void ApplyPageVisibilityPolicy()
    {
        // All steps, including the policy load, sit in a catch-all. On any failure the tree keeps
        // its current visibility and startup continues.
        try
        {
            var policy  = PageVisibilityService.Load();
            var vm      = DataContext as MainViewModel;
            // The view model's admin flag is preferred. Only without a MainViewModel does this
            // query the current Windows token for Administrators membership.
            bool isAdmin = vm?.IsRunningAsAdmin
                ?? new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator);

            // TreeView items
            ApplyVisibilityToTreeItems(NavTree, policy, isAdmin);
            // Standalone nav buttons
            if (AiAnalysisNavButton is not null && !policy.IsVisible("AiAnalysis", isAdmin))
                AiAnalysisNavButton.Visibility = Visibility.Collapsed;

            if (NetworkingNavButton is not null && !policy.IsVisible("Networking", isAdmin))
                NetworkingNavButton.Visibility = Visibility.Collapsed;

            // After hiding, select the first visible item so the startup page is valid
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred to Loaded priority so the check sees the tree's startup selection. Only
                // when the selected item was just hidden does it select the first visible tagged
                // item, which then fires NavTree_SelectedItemChanged.
                if (NavTree.SelectedItem is TreeViewItem tvi &&
                    tvi.Visibility != Visibility.Visible)
                {
                    var fallback = FindFirstVisibleLeaf(NavTree);
                    if (fallback is not null)
                        fallback.IsSelected = true;
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch { /* policy load is non-fatal */ }
    }

    /// <summary>
    /// A tagged item hidden by policy is collapsed with its whole subtree and not visited further.
    /// Children are processed before the group check, so a group whose children were all hidden is
    /// collapsed too, and this rolls up through nested groups. This method only ever collapses; it
    /// never makes anything visible again.
    /// </summary>
    private static void ApplyVisibilityToTreeItems(
        ItemsControl parent, PageVisibilityService policy, bool isAdmin)
    {
        if (parent is null) return;
        foreach (var item in parent.Items)
        {
            if (item is not TreeViewItem tvi) continue;
            string? tag = tvi.Tag?.ToString();

            if (!string.IsNullOrEmpty(tag) && !policy.IsVisible(tag, isAdmin))
            {
                tvi.Visibility = Visibility.Collapsed;
                continue;
            }

            // Recurse into children
            ApplyVisibilityToTreeItems(tvi, policy, isAdmin);

            // Hide group nodes (no tag) that have no visible children
            if (string.IsNullOrEmpty(tag) && tvi.Items.Count > 0 && !HasVisibleChild(tvi))
                tvi.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Looks one level down only, which is enough because nested groups have already been collapsed
    /// by the time their parent is checked.
    /// </summary>
    private static bool HasVisibleChild(ItemsControl parent)
    {
        foreach (var item in parent.Items)
            if (item is TreeViewItem tvi && tvi.Visibility == Visibility.Visible)
                return true;
        return false;
    }

    /// <summary>
    /// Returns the first visible tagged item in depth-first order, descending only into visible
    /// untagged groups. A visible tagged item is returned even if it has children.
    /// </summary>
    private static TreeViewItem? FindFirstVisibleLeaf(ItemsControl parent)
    {
        if (parent is null) return null;
        foreach (var item in parent.Items)
        {
            if (item is not TreeViewItem tvi || tvi.Visibility != Visibility.Visible) continue;
            string? tag = tvi.Tag?.ToString();
            if (!string.IsNullOrEmpty(tag)) return tvi;
            var found = FindFirstVisibleLeaf(tvi);
            if (found is not null) return found;
        }
        return null;
    }

    // ── Batch Compare ──────────────────────────────────────────────────────

    private void BatchReport_Click(object sender, RoutedEventArgs e)
    {
        // The export policy is checked first, so a blocked export returns even without a view
        // model. The report window is modal and owned by this window.
        if (!Dalvoza.Services.EnterpriseUiPolicy.EnsureExportAllowed(this))
            return;

        if (DataContext is not MainViewModel vm) return;
        var win = new BatchReportWindow(vm) { Owner = this };
        win.ShowDialog();
    }

    private async void DemoData_Toggled(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Reads IsDemoDataLoaded as it stands when the toggle event fires: true loads demo data,
        // false refreshes real data.
        if (vm.IsDemoDataLoaded) vm.LoadDemoData();
        else await vm.RefreshDataAsync();
    }

    private void TargetMachineBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.ApplyTargetMachineDefault();
    }

    private void RemotePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not PasswordBox box) return;

        // PasswordBox.SecurePassword returns a new SecureString on each read. An empty one is
        // disposed here and passed on as null, so the view model receives either null or a
        // non-empty secret.
        var secure = box.SecurePassword;
        if (secure.Length == 0)
        {
            secure.Dispose();
            vm.SetRemotePassword(null);
            return;
        }

        vm.SetRemotePassword(secure);
    }

    private async Task RefreshDeviceControlPoliciesAsync()
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Reads DeviceControlPolicyStatus on a thread-pool thread and discards the value, so
        // whatever its getter does runs off the UI thread.
        await Task.Run(() => _ = vm.DeviceControlPolicyStatus);
    }

    private void ClearFirewallFilter_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.FirewallFilterText = string.Empty;
    }

    private async void BrowseSupportCab_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title      = "Select Support Bundle (CAB or MDEClientAnalyzer ZIP)",
            Filter     = "Support files (*.cab;*.zip)|*.cab;*.zip|Cabinet files (*.cab)|*.cab|ZIP files (*.zip)|*.zip|All files (*.*)|*.*",
            DefaultExt = ".cab"
        };
        // Cancelling the dialog, or having no MainViewModel, does nothing.
        if (dlg.ShowDialog() == true && DataContext is MainViewModel vm)
        {
            var path = dlg.FileName;
            // ZIPs that are MDEClientAnalyzer bundles go through the analyzer pipeline.
            // Any other ZIP or a .cab goes through the standard support-bundle parser.
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && MdeAnalyzerService.IsAnalyzerZip(path))
            {
                await vm.LoadMdeAnalyzerZipAsync(path);
            }
            else
            {
                await vm.AcquireSupportBundleAsync(interactive: false, knownCabPath: path);
            }
        }
    }

    private void ClearFirewallRuleFilter_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.FirewallRuleFilterText      = string.Empty;
            vm.FirewallRuleDirectionFilter = "All";
            vm.FirewallRuleActionFilter    = "All";
        }
    }

    /// <summary>
    /// One VM per window, held in _fwMigrationVm; the panel's DataContext is set when it is
    /// created. TargetMachine is copied from EffectiveTargetMachine on every call, so a changed
    /// target takes effect on the next button press.
    /// </summary>
    private FirewallMigrationViewModel EnsureFwMigrationVm()
    {
        if (_fwMigrationVm == null)
        {
            _fwMigrationVm = new FirewallMigrationViewModel();
            if (FindName("FwMigrationPanel2") is FrameworkElement panel)
                panel.DataContext = _fwMigrationVm;
        }
        if (DataContext is MainViewModel vm)
            _fwMigrationVm.TargetMachine = vm.EffectiveTargetMachine;
        return _fwMigrationVm;
    }

    private async void FwMigrationLoadRules_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the main VM's FirewallRules when any are loaded, which avoids a second fetch. An
        // empty list triggers a live load.
        var vm = EnsureFwMigrationVm();
        // Use already-loaded firewall rules if available, otherwise fetch live
        if (DataContext is MainViewModel mainVm && mainVm.FirewallRules.Count > 0)
            vm.LoadRulesFromExisting(mainVm.FirewallRules);
        else
            await vm.LoadRulesAsync();
    }

    private async void FwMigrationSignIn_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        await vm.AuthenticateAsync();
    }

    private async void FwMigrationSignOut_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        await vm.SignOutAsync();
    }

    private async void FwMigrationExportJson_Click(object sender, RoutedEventArgs e)
    {
        if (!Dalvoza.Services.EnterpriseUiPolicy.EnsureExportAllowed(this))
            return;

        var vm   = EnsureFwMigrationVm();
        var sfd  = new SaveFileDialog
        {
            Title    = "Select output folder (enter any filename)",
            FileName = "IntuneFwPolicies",
            Filter   = "All Files|*.*"
        };
        if (sfd.ShowDialog(this) != true) return;
        // The save dialog acts as a folder picker: only the chosen path's directory is kept, and
        // the whole name is used if GetDirectoryName returns null.
        var dir  = System.IO.Path.GetDirectoryName(sfd.FileName) ?? sfd.FileName;
        await vm.ExportToJsonAsync(dir);
    }

    private void FwMigrationSelectAll_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        foreach (var g in vm.SourceGroups) g.IsSelected = true;
    }

    private void FwMigrationDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        foreach (var g in vm.SourceGroups) g.IsSelected = false;
    }

    private void FwMigGroupSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // The group arrives through the button's Tag. After the flags change, RefreshSelectedCount
        // and OnSelectionChanged bring the group count and the wizard totals in line.
        if (sender is FrameworkElement btn && btn.Tag is FirewallRuleSourceGroup group)
        {
            foreach (var rule in group.Rules) rule.IsSelected = true;
            group.RefreshSelectedCount();
            EnsureFwMigrationVm().OnSelectionChanged();
        }
    }

    private void FwMigGroupDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement btn && btn.Tag is FirewallRuleSourceGroup group)
        {
            foreach (var rule in group.Rules) rule.IsSelected = false;
            group.RefreshSelectedCount();
            EnsureFwMigrationVm().OnSelectionChanged();
        }
    }

    /// <summary>
    /// Clicking a step header jumps straight to that step, without the rule auto-load that
    /// FwMigWizardNext_Click performs.
    /// </summary>
    private void FwMigStep0_Click(object sender, MouseButtonEventArgs e) => EnsureFwMigrationVm().WizardStep = 0;
    private void FwMigStep1_Click(object sender, MouseButtonEventArgs e) => EnsureFwMigrationVm().WizardStep = 1;
    private void FwMigStep2_Click(object sender, MouseButtonEventArgs e) => EnsureFwMigrationVm().WizardStep = 2;

    private async void FwMigWizardNext_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        // Steps run 0, 1, 2. Leaving step 0 first loads rules if none are loaded, the same way the
        // load button does. At step 2, Next does nothing.
        if (vm.WizardStep == 0)
        {
            // Auto-load rules when entering the Select step
            if (vm.SourceGroups.Count == 0)
            {
                if (DataContext is MainViewModel mainVm && mainVm.FirewallRules.Count > 0)
                    vm.LoadRulesFromExisting(mainVm.FirewallRules);
                else
                    await vm.LoadRulesAsync();
            }
            vm.WizardStep = 1;
        }
        else if (vm.WizardStep == 1)
        {
            vm.WizardStep = 2;
        }
    }

    private void FwMigWizardBack_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        // Never goes below step 0.
        if (vm.WizardStep > 0) vm.WizardStep--;
    }

    private void FwMigCopyLog_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        if (!string.IsNullOrWhiteSpace(vm.OutputLog))
            Clipboard.SetText(vm.OutputLog);
    }

    private async void FwMigrationPushToIntune_Click(object sender, RoutedEventArgs e)
    {
        var vm = EnsureFwMigrationVm();
        // Requires sign-in first, then a Yes/No confirmation that shows TotalSelectedRules; any
        // answer but Yes cancels the push.
        if (!vm.IsAuthenticated)
        {
            MessageBox.Show(this, "Please sign in to Intune first.", "Authentication Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var result = MessageBox.Show(this,
            $"Push {vm.TotalSelectedRules} selected firewall rules to Intune?\n\n" +
            "This will create new Settings Catalog firewall rule policies in your tenant.",
            "Confirm Push to Intune", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        await vm.PushToIntuneAsync();
    }
}
