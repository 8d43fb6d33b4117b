using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// RunSelfTests: the checks of <see cref="SelfTests.All"/>, run in that order, each within
/// 15 seconds. A check whose source this device does not have is Skipped, never failed.
/// </summary>
internal sealed class SelfTestsHandler : IFleetOperationHandler
{
    private static readonly TimeSpan PerTest = TimeSpan.FromSeconds(15);

    // The services the rest of Windows, and this agent's reads, stand on.
    private static readonly string[] CoreServices = ["RpcSs", "EventLog", "Winmgmt", "Dnscache"];

    private readonly IReadOnlyList<(string Test, Func<(string Status, string Detail)> Check)> _checks;

    internal SelfTestsHandler(IReadOnlyList<(string Test, Func<(string Status, string Detail)> Check)> checks) => _checks = checks;

    /// <param name="server">The management service, whose name the network check resolves.</param>
    public static SelfTestsHandler Create(Uri? server) => new(
    [
        (SelfTests.Services, Services),
        (SelfTests.Devices, Devices),
        (SelfTests.Network, () => Network(server)),
        (SelfTests.Launch, Launch),
        (SelfTests.Protection, Protection),
        (SelfTests.Performance, Performance)
    ]);

    public string Operation => FleetOperations.RunSelfTests;

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
        JsonSerializer.Serialize(await Run(_checks, PerTest, cancellationToken).ConfigureAwait(false), FleetJson.Options);

    internal static async Task<SelfTestsResult> Run(IReadOnlyList<(string Test, Func<(string Status, string Detail)> Check)> checks,
        TimeSpan perTest, CancellationToken cancellationToken)
    {
        var ran = DateTimeOffset.UtcNow;
        var outcomes = new List<SelfTestOutcome>();
        foreach (var (test, check) in checks)
        {
            var watch = Stopwatch.StartNew();
            (string Status, string Detail) outcome;
            try
            {
                outcome = await Task.Run(check, cancellationToken).WaitAsync(perTest, cancellationToken).ConfigureAwait(false);
            }
            catch (System.TimeoutException)
            {
                outcome = ("Fail", $"It did not finish within {perTest.TotalSeconds:0} seconds.");
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or DllNotFoundException)
            {
                outcome = ("Skipped", "This device does not have what the test reads.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                outcome = ("Fail", $"The test could not run: {ex.GetType().Name}.");
            }

            outcomes.Add(new SelfTestOutcome { Test = test, Status = outcome.Status, Detail = outcome.Detail, Milliseconds = (int)watch.ElapsedMilliseconds });
        }

        return new SelfTestsResult { RanUtc = ran, Tests = outcomes };
    }

    private static (string, string) Services()
    {
        var stopped = CoreServices.Where(name =>
        {
            using var service = new ServiceController(name);
            return service.Status != ServiceControllerStatus.Running;
        }).ToList();
        return stopped.Count == 0 ? ("Pass", "The core services are running.") : ("Fail", "Not running: " + string.Join(", ", stopped) + ".");
    }

    private static (string, string) Devices()
    {
        // 22 is a device someone disabled, which is a choice, not a fault.
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0 AND ConfigManagerErrorCode <> 22");
        using var results = searcher.Get();
        var names = results.Cast<ManagementBaseObject>().Select(o => { using (o) return o["Name"] as string ?? "unnamed"; }).ToList();
        return names.Count == 0
            ? ("Pass", "No device reports a problem.")
            : ("Warn", $"{names.Count} device(s) report a problem: {string.Join(", ", names.Take(3))}.");
    }

    private static (string, string) Network(Uri? server)
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) return ("Fail", "No network connection is up.");
        if (server is null) return ("Pass", "A network connection is up.");
        return Dns.GetHostAddresses(server.DnsSafeHost).Length > 0
            ? ("Pass", "The management service's name resolves.")
            : ("Fail", "The management service's name does not resolve.");
    }

    private static (string, string) Launch()
    {
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        if (!File.Exists(cmd)) return ("Skipped", "cmd.exe is not on this device.");
        using var process = Process.Start(new ProcessStartInfo(cmd, "/d /c exit 0") { UseShellExecute = false, CreateNoWindow = true })!;
        if (!process.WaitForExit(10_000))
        {
            process.Kill();
            return ("Fail", "cmd.exe started but did not end.");
        }

        return process.ExitCode == 0 ? ("Pass", "cmd.exe started and ended.") : ("Fail", $"cmd.exe ended with {process.ExitCode}.");
    }

    private static (string, string) Protection()
    {
        var defender = JsonSerializer.SerializeToElement(WindowsSecurityOperationHandlers.CollectDefenderStatus(), FleetJson.Options);
        var firewall = JsonSerializer.SerializeToElement(WindowsSecurityOperationHandlers.CollectFirewallStatus(), FleetJson.Options);
        bool On(JsonElement status, string name) => status.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        if (!On(defender, "available") && !On(firewall, "available")) return ("Skipped", "Neither Defender nor the firewall reports its state.");
        var off = new[] { On(defender, "realTimeProtectionEnabled") ? null : "Defender real-time protection", On(firewall, "allProfilesEnabled") ? null : "the firewall" }
            .Where(o => o is not null).ToList();
        return off.Count == 0 ? ("Pass", "Defender and the firewall are on.") : ("Fail", "Off: " + string.Join(" and ", off) + ".");
    }

    private static (string, string) Performance()
    {
        if (HealthSignalsHandler.Memory() is not { } memory) return ("Skipped", "Windows did not say how much memory is free.");
        var text = $"{memory.Available / (1L << 20):N0} MB of {memory.Total / (1L << 20):N0} MB available.";
        return DeviceVitals.IsLowMemoryValue(memory.Available, memory.Total) ? ("Fail", text) : ("Pass", text);
    }
}
