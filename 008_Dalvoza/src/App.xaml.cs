using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dalvoza.Behaviors;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services;
using Dalvoza.Services.Fleet;
using Wpf.Ui.Appearance;

namespace Dalvoza;

/// <summary>
/// The desktop program's start: process-wide diagnostics, the one-time data-folder move, the
/// mouse-wheel behaviour, then the main window (on a .cip argument's folder when one is given), and
/// the fleet loops when no fleet agent service is running on this machine.
/// </summary>
public partial class App : Application
{
    private CancellationTokenSource? _fleetCts;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppDiagnostics.Install(this);
        LocalDataMigration.Run();
        MouseWheelScrollHelper.EnsureRegistered();
        ApplicationThemeManager.ApplySystemTheme(updateAccent: true);

        var options = CommandLineOptions.Parse(e.Args);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (options.CipFilePath is not null)
        {
            window.OpenCipFile(options.CipFilePath);
        }

        StartFleetAgent();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _fleetCts?.Cancel();
        base.OnExit(e);
    }

    /// <summary>
    /// The desktop is the fleet agent only while the DalvozaFleetAgent service is not running; it
    /// then runs the same loops as the service, until the program exits.
    /// </summary>
    private void StartFleetAgent()
    {
        if (!FleetAgentHostArbitration.ShouldDesktopHostRunAgent(FleetDiagnosticsLog.Instance))
        {
            return;
        }

        _fleetCts = new CancellationTokenSource();
        string version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var policy = new DalvozaFleetPolicyReader();
        _ = FleetAgentHost.RunAsync(policy, new PortalConfigurationStore(null, FleetDiagnosticsLog.Instance), null,
            FleetDiagnosticsLog.Instance, version, _fleetCts.Token).ContinueWith(_ => policy.Dispose(), TaskScheduler.Default);
    }
}
