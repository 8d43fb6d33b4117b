using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Services;
using Dalvoza.ViewModels;
using Microsoft.Win32;

namespace Dalvoza;

/// <summary>
/// The window's start and end: the constructor (XAML, view model, panel map, saved geometry,
/// settings snapshots), the fields the other MainWindow parts share, and the few members they call.
/// </summary>
public partial class MainWindow
{
    private const string AhRuleLevelDragFormat = "Dalvoza.AppControlFileRuleLevelInfo";
    private const string BulkVerifyCaption = "Check files on this machine";
    private const string DcEventCopyHeader = "Timestamp\tDevice Instance\tVID\tPID\tGranted\tDenied";

    /// <summary>Page tag (the NavTree item's Tag) → the name of the panel element that shows it.</summary>
    private readonly IReadOnlyDictionary<string, string> _panelMap = MainWindowPanels.BuildPanelMap();
    private readonly WindowStatePreferences _windowState;
    private readonly SettingsSnapshotRecorder _snapshotRecorder;

    private FirewallMigrationViewModel? _fwMigrationVm;
    private AgentChatViewModel? _agentChatVm;
    private AgentChatWindow? _agentWindow;
    private CancellationTokenSource? _netTraceCts;
    private CancellationTokenSource? _ciToolCts;
    private Point _ahRuleLevelDragOrigin;
    private object? _ahRuleLevelDragPayload;
    private string? _networkingTargetMachine;
    private bool _networkingUsePsExec;
    private string? _networkingPsExecPath;

    public MainWindow()
    {
        InitializeComponent();

        var vm = new MainViewModel();
        DataContext = vm;

        _windowState = WindowStatePreferences.Load();
        WindowStateManager.Restore(this, _windowState);

        _snapshotRecorder = new SettingsSnapshotRecorder(() => DataContext as MainViewModel);
        _snapshotRecorder.Start();

        // The hosted views read the page data through these hooks.
        PolicyAnalyzerPanel.EventsProvider = () => (DataContext as MainViewModel)?.AdvancedHuntingVm?.Events;
        PolicyAnalyzerPanel.AskAiRequested += AskSecurityAgent;
        AppControlRuleRecommendationsPanel.FleetDeviceCountSource = () =>
            (DataContext as MainViewModel)?.AdvancedHuntingVm is { Events.Count: > 0 } hunting ? hunting.UniqueDevices : null;

        // The SharePoint decision store is a preview feature, off unless policy turns it on.
        SharePointSettingsButton.Visibility = PreviewFeaturesService.Instance.SharePointDecisionStoreEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;

        Loaded += (_, _) => ApplyPageVisibilityPolicy();
        Closing += MainWindow_Closing;
    }

    /// <summary>"Ask AI" from a page: opens the Security Agent window and sends it the question.</summary>
    private void AskSecurityAgent(string prompt)
    {
        OpenSecurityAgent_Click(this, new RoutedEventArgs());
        if (_agentChatVm is not { } chat) return;
        chat.InputText = prompt;
        if (chat.SendCommand.CanExecute(null)) chat.SendCommand.Execute(null);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        WindowStateManager.Capture(this, _windowState);
        _snapshotRecorder.Dispose();
        _netTraceCts?.Cancel();
        _ciToolCts?.Cancel();
    }

    /// <summary>
    /// Lets the Advanced Hunting view model ask, before it syncs decisions, for the quiet local
    /// check of the unsigned files its query found.
    /// </summary>
    private void AttachDecisionSyncPrompt(AdvancedHuntingViewModel ah)
    {
        ah.OfferLocalVerificationBeforeSync = _ => RunBulkVerifyAsync(askFirst: false, quiet: true);
    }

    /// <summary>
    /// The App Updates page: shows the update service's status, offers the install when a newer
    /// release is available, and starts one check when policy allows it.
    /// </summary>
    private void InitializeUpdates()
    {
        var updates = UpdateService.Instance;
        void Show()
        {
            AppUpdatesStatusText.Text = updates.Status ?? $"Version {updates.CurrentVersion}.";
            AppUpdatesInstallButton.Visibility = updates.Available is not null && UpdateService.InstallAllowed
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        updates.Changed += () => Dispatcher.BeginInvoke(new Action(Show));
        AppUpdatesInstallButton.Click += async (_, _) =>
        {
            if (updates.Available is not { } manifest) return;
            AppUpdatesInstallButton.IsEnabled = false;
            try
            {
                var msi = await updates.DownloadAsync(manifest, new Progress<int>(p => AppUpdatesStatusText.Text = $"Downloading… {p}%"));
                if (updates.StartInstall(msi))
                {
                    Application.Current.Shutdown();
                }
            }
            catch (UpdateException ex)
            {
                AppUpdatesStatusText.Text = ex.Message;
            }
            finally
            {
                AppUpdatesInstallButton.IsEnabled = true;
            }
        };
        Show();

        if (UpdateService.CheckAllowed)
        {
            _ = updates.CheckAsync();
        }
    }

    /// <summary>
    /// On an installed-application row: shows that application's rules, to copy, export, or
    /// export as a base policy. From "Create policy from scan" on the Installed apps tab: writes a
    /// policy for the ticked applications and compiles it when asked.
    /// </summary>
    private async void InstalledAppsRules_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledApps is not { } installed) return;

        if ((sender as FrameworkElement)?.DataContext is InstalledApplicationRow row)
        {
            var handlers = new RulesDialogHandlers { text = row.RulesText(), vm = installed, row = row, owner = this };
            var text = new TextBox
            {
                Text = handlers.text,
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                TextWrapping = TextWrapping.NoWrap,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            var copy = new System.Windows.Controls.Button { Content = "Copy", Margin = new Thickness(0, 0, 8, 0), MinWidth = 90 };
            var export = new System.Windows.Controls.Button { Content = "Export…", Margin = new Thickness(0, 0, 8, 0), MinWidth = 90 };
            var exportBase = new System.Windows.Controls.Button { Content = "Export base policy…", MinWidth = 90 };
            handlers.copy = copy;
            copy.Click += handlers.CopyRules_Click;
            export.Click += handlers.ExportRules_Click;
            exportBase.Click += handlers.ExportBasePolicy_Click;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(copy);
            buttons.Children.Add(export);
            buttons.Children.Add(exportBase);
            var layout = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            layout.Children.Add(text);

            var win = new Window
            {
                Title = "Rules for " + row.Name,
                Owner = this,
                Width = 760,
                Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = layout,
            };
            handlers.win = win;
            win.ShowDialog();
            return;
        }

        if (DataContext is not MainViewModel vm) return;
        var template = vm.SelectedScannerTemplate;
        var save = new SaveFileDialog
        {
            Title = "Create App Control policy for the selected applications",
            Filter = "App Control policy XML (*.xml)|*.xml",
            FileName = $"WDAC-InstalledApps-{DateTime.Now:yyyyMMdd-HHmm}.xml",
            DefaultExt = ".xml",
        };
        if (save.ShowDialog(this) != true) return;

        var status = installed.WritePolicy(save.FileName, appendToExisting: false, template, vm.ScannerBasePolicyId);
        installed.Status = File.Exists(save.FileName)
            ? status + await installed.CompileIfRequestedAsync(save.FileName)
            : status;
    }

    /// <summary>The Advanced Hunting page's SharePoint decision store settings.</summary>
    private void SharePointSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.AdvancedHuntingVm ??= new AdvancedHuntingViewModel();
        AttachDecisionSyncPrompt(vm.AdvancedHuntingVm);
        new SharePointSettingsWindow(vm.AdvancedHuntingVm.SharePoint) { Owner = this }.ShowDialog();
    }

    /// <summary>The compliance settings page in a window of its own, over the same view model.</summary>
    private void ComplianceManagerWindow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.ComplianceManagerVm ??= new ComplianceManagerViewModel(vm);
        new ComplianceManagerWindow { Owner = this, DataContext = vm.ComplianceManagerVm }.Show();
    }
}
