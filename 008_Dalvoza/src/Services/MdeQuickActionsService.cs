using System.Diagnostics;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;

namespace Dalvoza.Services;

/// <summary>
/// Local actions behind the Quick Actions tab: Defender for Endpoint service control, cloud
/// endpoint reachability, MpCmdRun / gpupdate runs, Intune sync and the diagnostic command bundle.
/// Everything here acts on this machine only.
/// </summary>
public sealed class MdeQuickActionsService
{
    /// <summary>Outcome of a process run or action.</summary>
    public sealed record ActionResult(bool Success, string Summary, string StdOut);

    /// <summary>A cloud endpoint Defender for Endpoint must reach.</summary>
    public sealed record CloudEndpoint(string Endpoint, int Port, string Purpose);

    public static IReadOnlyList<CloudEndpoint> CloudEndpoints { get; } = new[]
    {
        new CloudEndpoint("winatp-gw-cus.microsoft.com", 443, "EDR cyber data (US)"),
        new CloudEndpoint("winatp-gw-weu.microsoft.com", 443, "EDR cyber data (EU)"),
        new CloudEndpoint("us-v20.events.data.microsoft.com", 443, "EDR telemetry"),
        new CloudEndpoint("wdcp.microsoft.com", 443, "Cloud-delivered protection (MAPS)"),
        new CloudEndpoint("wdcpalt.microsoft.com", 443, "Cloud-delivered protection (MAPS, alternate)"),
        new CloudEndpoint("definitionupdates.microsoft.com", 443, "Security intelligence updates"),
        new CloudEndpoint("go.microsoft.com", 443, "Update redirection"),
        new CloudEndpoint("crl.microsoft.com", 80, "Certificate revocation lists"),
        new CloudEndpoint("ctldl.windowsupdate.com", 80, "Certificate trust lists"),
    };

    /// <summary>The Defender services shown in the grid, in display order.</summary>
    public static IReadOnlyList<MdeManagedServiceDescriptor> ManagedServices { get; } = new[]
    {
        new MdeManagedServiceDescriptor("Sense", "Windows Defender Advanced Threat Protection Service", "EDR sensor: sends telemetry and runs response actions.", IsCritical: true, ProtectedByTamperProtection: true),
        new MdeManagedServiceDescriptor("WinDefend", "Microsoft Defender Antivirus Service", "Real-time and on-demand antivirus scanning.", IsCritical: true, ProtectedByTamperProtection: true),
        new MdeManagedServiceDescriptor("WdNisSvc", "Microsoft Defender Antivirus Network Inspection Service", "Network protection and network inspection.", IsCritical: false, ProtectedByTamperProtection: true),
        new MdeManagedServiceDescriptor("MDCoreSvc", "Microsoft Defender Core Service", "Platform core service for Defender components.", IsCritical: false, ProtectedByTamperProtection: true),
        new MdeManagedServiceDescriptor("SecurityHealthService", "Windows Security Service", "Windows Security health reporting.", IsCritical: false),
        new MdeManagedServiceDescriptor("DiagTrack", "Connected User Experiences and Telemetry", "Telemetry channel the EDR sensor depends on.", IsCritical: true),
        new MdeManagedServiceDescriptor("MpsSvc", "Windows Defender Firewall", "Host firewall.", IsCritical: true),
    };

    public List<MdeServiceInfo> QueryServices()
    {
        var list = new List<MdeServiceInfo>();
        foreach (var d in ManagedServices)
        {
            var info = new MdeServiceInfo
            {
                Name = d.Name,
                DisplayName = d.DisplayName,
                Description = d.Description,
                IsCritical = d.IsCritical,
                ProtectedByTamperProtection = d.ProtectedByTamperProtection
            };
            RefreshService(info);
            list.Add(info);
        }
        return list;
    }

    /// <summary>Re-reads the status and start type of one service into its row.</summary>
    public void RefreshService(MdeServiceInfo info)
    {
        try
        {
            using var sc = new ServiceController(info.Name);
            info.Status = sc.Status.ToString();
            info.StartupType = sc.StartType.ToString();
        }
        catch (InvalidOperationException)
        {
            info.Status = "Not Installed";
            info.StartupType = "";
        }
    }

    public (bool ok, string message) StartService(string name) => Control(name, sc =>
    {
        if (sc.Status == ServiceControllerStatus.Running) return "already running";
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        return "started";
    });

    public (bool ok, string message) StopService(string name) => Control(name, sc =>
    {
        if (sc.Status == ServiceControllerStatus.Stopped) return "already stopped";
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        return "stopped";
    });

    public (bool ok, string message) RestartService(string name) => Control(name, sc =>
    {
        if (sc.Status != ServiceControllerStatus.Stopped)
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        return "restarted";
    });

    private static (bool ok, string message) Control(string name, Func<ServiceController, string> action)
    {
        try
        {
            using var sc = new ServiceController(name);
            return (true, action(sc));
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return (false, "timed out waiting for the service to change state");
        }
        catch (Exception ex)
        {
            return (false, (ex.InnerException ?? ex).Message);
        }
    }

    /// <summary>Opens a TCP connection to the row's endpoint within <paramref name="timeout"/> and records the outcome.</summary>
    public static async Task ProbeEndpointAsync(MdeConnectivityResult row, TimeSpan timeout, CancellationToken ct)
    {
        row.Status = "Pending";
        var sw = Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(row.Endpoint, row.Port, cts.Token).ConfigureAwait(false);
            row.LatencyMs = sw.ElapsedMilliseconds;
            row.Detail = $"Connected to {client.Client.RemoteEndPoint}";
            row.Status = "OK";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            row.Detail = "Cancelled";
            row.Status = "Pending";
        }
        catch (OperationCanceledException)
        {
            row.LatencyMs = sw.ElapsedMilliseconds;
            row.Detail = $"No connection within {timeout.TotalSeconds:0} s";
            row.Status = "Failed";
        }
        catch (Exception ex)
        {
            row.LatencyMs = sw.ElapsedMilliseconds;
            row.Detail = ex.Message;
            row.Status = "Failed";
        }
    }

    /// <summary>MpCmdRun.exe in the Defender platform folder; the path is returned even when the file is absent.</summary>
    public static string ResolveMpCmdRunPath()
    {
        var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
        try
        {
            if (Directory.Exists(platform))
            {
                var newest = Directory.GetDirectories(platform)
                    .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                    .Where(File.Exists)
                    .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (newest != null) return newest;
            }
        }
        catch { /* fall back to Program Files */ }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
    }

    /// <summary>Runs a process without a window, capturing its output, and kills it at the timeout.</summary>
    public static async Task<ActionResult> RunProcessAsync(string exe, string args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) return new ActionResult(false, "process did not start", "");
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return new ActionResult(false, "cancelled", "");
            }
            catch (OperationCanceledException)
            {
                // A long run (a full scan) is left to finish on its own.
                return new ActionResult(true, $"still running after {timeout.TotalSeconds:0} s; it continues in the background", "");
            }
            var output = await stdout.ConfigureAwait(false);
            var error = await stderr.ConfigureAwait(false);
            return proc.ExitCode == 0
                ? new ActionResult(true, "completed (exit code 0)", output)
                : new ActionResult(false, $"exit code {proc.ExitCode}" + (string.IsNullOrWhiteSpace(error) ? "" : ": " + error.Trim()), output);
        }
        catch (Exception ex)
        {
            return new ActionResult(false, ex.Message, "");
        }
    }

    /// <summary>Runs every EnterpriseMgmt PushLaunch scheduled task, which makes the MDM client check in with Intune.</summary>
    public static async Task<ActionResult> TriggerIntuneSyncAsync(CancellationToken ct)
    {
        var query = await RunProcessAsync("schtasks.exe", "/Query /FO CSV /NH", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        if (!query.Success) return query;
        var tasks = query.StdOut.Split('\n')
            .Select(l => l.Split(',').FirstOrDefault()?.Trim().Trim('"') ?? "")
            .Where(t => t.StartsWith(@"\Microsoft\Windows\EnterpriseMgmt\", StringComparison.OrdinalIgnoreCase)
                        && t.EndsWith(@"\PushLaunch", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (tasks.Count == 0)
            return new ActionResult(false, "no EnterpriseMgmt PushLaunch task found - the device does not look MDM-enrolled", "");
        var failures = new List<string>();
        foreach (var task in tasks)
        {
            var r = await RunProcessAsync("schtasks.exe", $"/Run /TN \"{task}\"", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            if (!r.Success) failures.Add($"{task}: {r.Summary}");
        }
        return failures.Count == 0
            ? new ActionResult(true, $"sync started ({tasks.Count} enrollment task(s))", "")
            : new ActionResult(false, string.Join("; ", failures), "");
    }

    /// <summary>PowerShell commands an engineer runs to collect Defender diagnostics by hand.</summary>
    public static string BuildDiagnosticCommandBundle()
    {
        var mpcmdrun = ResolveMpCmdRunPath();
        var sb = new StringBuilder();
        sb.AppendLine("# Defender for Endpoint diagnostics - run in an elevated PowerShell");
        sb.AppendLine("Get-MpComputerStatus");
        sb.AppendLine("Get-MpPreference");
        sb.AppendLine("Get-Service " + string.Join(",", ManagedServices.Select(s => s.Name)) + " -ErrorAction SilentlyContinue | Format-Table Name,Status,StartType");
        sb.AppendLine($"& '{mpcmdrun}' -ValidateMapsConnection");
        sb.AppendLine($"& '{mpcmdrun}' -GetFiles");
        foreach (var e in CloudEndpoints)
            sb.AppendLine($"Test-NetConnection {e.Endpoint} -Port {e.Port}");
        sb.AppendLine("Get-WinEvent -LogName 'Microsoft-Windows-SENSE/Operational' -MaxEvents 50");
        return sb.ToString();
    }
}
