using System.Reflection;
using System.ServiceProcess;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services;
using Dalvoza.Services.Fleet;

namespace Dalvoza.FleetAgent;

/// <summary>
/// The DalvozaFleetAgent program: reads the fleet options from policy, builds the agent for the
/// configured authentication mode and runs the fleet runner (registration, heartbeat, poll, the
/// dispatcher over every operation handler) until stopped: Ctrl+C, or the service's stop.
/// </summary>
/// <remarks>
/// Arguments: <c>--policy FILE</c> reads fleet policy from a JSON file instead of the registry
/// policy key (how a device without that key, or not running Windows, is pointed at its management
/// service); <c>--data DIR</c> keeps the agent's files there instead of the machine-wide fleet folder.
/// </remarks>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new FleetAgentService(args));
            return 0;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        return await RunAsync(args, new ConsoleFleetLog(), stop.Token).ConfigureAwait(false);
    }

    /// <summary>Where fleet policy is read from with <c>--policy</c> and no file named.</summary>
    public static string DefaultPolicyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "policy.json");

    internal static async Task<int> RunAsync(string[] args, IFleetLog log, CancellationToken cancellationToken)
    {
        string agentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        string? dataDirectory = Argument(args, "--data");
        bool policyFromFile = args.Contains("--policy") || !OperatingSystem.IsWindows();

        var portal = new PortalConfigurationStore(dataDirectory is null ? null : Path.Combine(dataDirectory, "portal-configuration.json"), log);
        IFleetPolicyReader policy = policyFromFile
            ? new JsonFleetPolicyReader(Argument(args, "--policy") ?? DefaultPolicyFile, log)
            : new DalvozaFleetPolicyReader();
        try
        {
            AgentStatus? stopped = await FleetAgentHost.RunAsync(policy, portal, dataDirectory, log, agentVersion, cancellationToken).ConfigureAwait(false);
            log.Write(FleetLogLevel.Info, stopped is null ? "Dalvoza fleet agent stopped." : $"Dalvoza fleet agent stopped: the agent is {stopped}.");
            return 0;
        }
        finally
        {
            (policy as IDisposable)?.Dispose();
        }
    }

    private static string? Argument(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) ? args[index + 1] : null;
    }
}

/// <summary>The DalvozaFleetAgent Windows service: runs the agent from start until the service manager stops it.</summary>
internal sealed class FleetAgentService : ServiceBase
{
    private readonly string[] _args;
    private readonly CancellationTokenSource _stop = new();
    private Task? _running;

    public FleetAgentService(string[] args)
    {
        _args = args;
        ServiceName = FleetAgentHostArbitration.ServiceName;
    }

    protected override void OnStart(string[] args) =>
        _running = Task.Run(() => Program.RunAsync(_args, new ConsoleFleetLog(), _stop.Token));

    protected override void OnStop()
    {
        _stop.Cancel();
        _running?.Wait(TimeSpan.FromSeconds(30));
    }
}

/// <summary>Writes the agent's log to standard error.</summary>
internal sealed class ConsoleFleetLog : IFleetLog
{
    private readonly Lock _gate = new();

    public void Write(FleetLogLevel level, string message, Exception? exception = null)
    {
        lock (_gate)
        {
            Console.Error.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {level,-7} {message}{(exception is null ? "" : " " + exception.GetType().Name + ": " + exception.Message)}");
        }
    }
}
