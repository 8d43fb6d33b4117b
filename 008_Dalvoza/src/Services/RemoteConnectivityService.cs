/*
 * Runs an ordered set of reachability checks against one remote host and gathers each outcome as a
 * RemoteCheckResult in a report. TestAsync resolves the name first and stops if that fails.
 * Otherwise it tries ping and three TCP ports, then opens an authentication scope. Under that
 * scope it checks the credentials, runs the registry and C$ probes only when authentication
 * succeeded, and probes WMI. Every probe gets the same time budget. ResolveAsync, PingAsync,
 * PortAsync and RunBoundedAsync turn timeouts and exceptions into failed results, so a failing
 * check among them does not end the run.
 */
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// Pre-flight checks for a remote enrollment verification, so that "this host holds no
/// enrollment" can be told apart from "this host could not be reached at all".
/// </summary>
public sealed class RemoteConnectivityService
{
    private const int SmbPort = 445;     // remote registry, C$
    private const int RpcPort = 135;     // WMI / DCOM endpoint mapper
    private const int WinRmHttpPort = 5985;

    /// <param name="perCheckTimeout">Bound on every check, so the verdict always arrives.</param>
    public async Task<RemoteConnectivityReport> TestAsync(
        string host, string? domain, string? user, SecureString? password,
        TimeSpan perCheckTimeout, CancellationToken ct = default)
    {
        // Host keeps the text exactly as passed in; the checks below use the cleaned form.
        var report = new RemoteConnectivityReport { Host = host };

        // An empty or blank target gives a report with one critical "Target" failure and touches
        // no network.
        if (string.IsNullOrWhiteSpace(host))
        {
            report.Checks.Add(new RemoteCheckResult("Target", false, "No target machine specified.", Critical: true));
            return report;
        }

        // A zero or negative timeout falls back to 5 s, so TimeSpan.Zero becomes 5 s while 2 s
        // stays 2 s.
        var budget = perCheckTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : perCheckTimeout;
        // Trims, then strips leading backslashes, so " \\pc01" becomes "pc01".
        string cleanHost = host.Trim().TrimStart('\\');

        // The resolution result is always at index 0, which the next line relies on.
        report.Checks.Add(await ResolveAsync(cleanHost, budget, ct).ConfigureAwait(false));
        if (!report.Checks[0].Ok)
            return report;  // a name that does not resolve makes every later check noise

        report.Checks.Add(await PingAsync(cleanHost, budget, ct).ConfigureAwait(false));
        // Kept in a local because the credential check's message depends on whether TCP 445
        // answered.
        var smb = await PortAsync(cleanHost, SmbPort, "SMB (445)", budget, critical: true, ct).ConfigureAwait(false);
        report.Checks.Add(smb);
        report.Checks.Add(await PortAsync(cleanHost, RpcPort, "RPC/DCOM (135)", budget, critical: false, ct).ConfigureAwait(false));
        report.Checks.Add(await PortAsync(cleanHost, WinRmHttpPort, "WinRM (5985)", budget, critical: false, ct).ConfigureAwait(false));

        // These three authenticate, so they share one IPC$ session and run inside its scope.
        RemoteAuthScope? scope = null;
        try
        {
            // Create is synchronous, so it runs on the thread pool; the token only stops it from
            // starting, not once it is running.
            scope = await Task.Run(() => RemoteAuthScope.Create(cleanHost, domain, user, password), ct)
                              .ConfigureAwait(false);

            // It reports Ok whenever no *explicit* account was configured, because in that
            // case the calling user is the intended identity.
            bool authed = scope.Connected || string.IsNullOrWhiteSpace(user);
            // The detail is the scope status, plus a note when SMB was closed, plus a tip only
            // when authentication failed while SMB was open. The result is critical only when an
            // explicit user was given.
            report.Checks.Add(new RemoteCheckResult(
                "Credentials (IPC$)",
                authed,
                scope.Status
                    + (smb.Ok ? "" : "  Note: TCP 445 did not answer, so this was never going to succeed - fix SMB reachability first.")
                    + (!authed && smb.Ok
                        ? "  Tip: clearing the Domain/User/Password fields uses your current sign-in instead, which often already has access."
                        : ""),
                Critical: !string.IsNullOrWhiteSpace(user)));

            if (!authed)
            {
                // Running them anyway would only confirm what the scope already established,
                // and report it as a second failure mode.
                report.Checks.Add(new RemoteCheckResult("Remote registry", false,
                    "Not attempted - depends on the SMB session above.", Critical: false));
                // Both branches add exactly two entries, so the report has the same rows either
                // way.
                report.Checks.Add(new RemoteCheckResult("Admin share (C$)", false,
                    "Not attempted - depends on the SMB session above.", Critical: false));
            }
            else
            {
                // These run one after another, after the scope is open and before the finally
                // block disposes it.
                report.Checks.Add(await RegistryAsync(cleanHost, domain, user, password, budget, ct).ConfigureAwait(false));
                report.Checks.Add(await AdminShareAsync(cleanHost, budget, ct).ConfigureAwait(false));
            }
            // Runs whatever the authentication outcome, passing the credentials itself.
            report.Checks.Add(await WmiAsync(cleanHost, domain, user, password, budget, ct).ConfigureAwait(false));
        }
        finally
        {
            // The scope is null if Create threw or never started; disposing here ends it even when
            // a later check throws.
            scope?.Dispose();
        }

        return report;
    }

    private static async Task<RemoteCheckResult> ResolveAsync(string host, TimeSpan budget, CancellationToken ct)
    {
        try
        {
            if (IPAddress.TryParse(host, out var literal))
                return new RemoteCheckResult("Name resolution", true, $"Literal address {literal}.");

            // The linked source fires on either caller cancellation or budget expiry, and both
            // land in the OperationCanceledException handler, so caller cancellation is reported
            // as a timeout too.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(budget);
            var addresses = await Dns.GetHostAddressesAsync(host, timeoutCts.Token).ConfigureAwait(false);
            return addresses.Length > 0
                ? new RemoteCheckResult("Name resolution", true, string.Join(", ", addresses.Select(a => a.ToString())))
                : new RemoteCheckResult("Name resolution", false, "No addresses returned.", Critical: true);
        }
        catch (OperationCanceledException)
        {
            // "0.#" prints 5 s as "5" and 1.2345 s as "1.2".
            return new RemoteCheckResult("Name resolution", false, $"Timed out after {budget.TotalSeconds:0.#}s.", Critical: true);
        }
        catch (Exception ex)
        {
            // Any other failure, such as an unknown host, reports the exception message as the
            // detail.
            return new RemoteCheckResult("Name resolution", false, ex.Message, Critical: true);
        }
    }

    /// <summary>
    /// A failed ping is never critical, because ICMP is often filtered while the other ports still
    /// work.
    /// </summary>
    private static async Task<RemoteCheckResult> PingAsync(string host, TimeSpan budget, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            // The token is not passed here, so the budget in milliseconds is the only bound; 5 s
            // becomes 5000.
            var reply = await ping.SendPingAsync(host, (int)budget.TotalMilliseconds).ConfigureAwait(false);
            return reply.Status == IPStatus.Success
                ? new RemoteCheckResult("ICMP ping", true, $"{reply.RoundtripTime} ms.")
                : new RemoteCheckResult("ICMP ping", false, $"{reply.Status} (often blocked by firewall; not fatal).");
        }
        catch (Exception ex)
        {
            return new RemoteCheckResult("ICMP ping", false, ex.Message);
        }
    }

    /// <summary>
    /// Success means the TCP handshake completed; disposing the client closes the connection right
    /// away. The critical flag only matters on failure.
    /// </summary>
    private static async Task<RemoteCheckResult> PortAsync(string host, int port, string name,
        TimeSpan budget, bool critical, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(budget);
            await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            return new RemoteCheckResult(name, true, "Open.");
        }
        catch (OperationCanceledException)
        {
            return new RemoteCheckResult(name, false, $"No response within {budget.TotalSeconds:0.#}s.", critical);
        }
        catch (Exception ex)
        {
            return new RemoteCheckResult(name, false, ex.Message, critical);
        }
    }

    private static async Task<RemoteCheckResult> RegistryAsync(string host, string? domain, string? user,
        SecureString? password, TimeSpan budget, CancellationToken ct)
    {
        // Opening HKLM remotely and reading ProductName proves registry read access; a missing
        // subkey or value still counts as connected.
        var r = await RunBoundedAsync("Remote registry", budget, critical: true, ct,
            () =>
            {
                using var baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host);
                using var cls = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var product = cls?.GetValue("ProductName")?.ToString();
                return !string.IsNullOrWhiteSpace(product) ? "Connected. " + product : "Connected (product name unavailable).";
            }).ConfigureAwait(false);

        // RunBoundedAsync collapses every failure to its bare exception message, which for a
        // refused attempt is usually "Access is denied." - true, but pointing at the wrong
        // thing. Ask *why* only when the check failed.
        if (r.Ok)
            return r;

        // A refusal here is often the Remote Registry service being off rather than a
        // network problem, so look up the service state and append it.
        var svc = await RunBoundedAsync("RemoteRegistry service", budget, critical: false, ct,
            () => QueryRemoteRegistryService(host, domain, user, password, budget, ct)).ConfigureAwait(false);

        // Appends the service detail only when the lookup finished and produced text; an empty
        // string, returned when WMI could not connect, leaves r as it was.
        return svc.Ok && !string.IsNullOrEmpty(svc.Detail) ? r with { Detail = r.Detail + "  " + svc.Detail } : r;
    }

    /// <summary>
    /// Runs inside RunBoundedAsync, so its blocking WMI calls are bounded by the budget there as
    /// well as by the query timeout.
    /// </summary>
    private static string QueryRemoteRegistryService(string host, string? domain, string? user,
        SecureString? password, TimeSpan budget, CancellationToken ct)
    {
        if (!WmiConnection.TryConnect(host, @"root\cimv2", budget, out var scope, out var _,
                domain, user, password, ct) || scope == null)
        {
            return "";
        }

        // ReturnImmediately with Rewindable off gives a forward-only enumeration, and Timeout
        // bounds the WMI operation by the same budget.
        var q = new System.Management.EnumerationOptions { Timeout = budget, ReturnImmediately = true, Rewindable = false };
        using var srv = new ManagementObjectSearcher(
            scope, new ObjectQuery("SELECT State, StartMode FROM Win32_Service WHERE Name = 'RemoteRegistry'"), q);
        using var coll = srv.Get();
        // Only the first matching service is read; returning inside the using block still disposes
        // it.
        foreach (ManagementObject obj in coll)
        {
            using (obj)
            {
                string state = obj["State"]?.ToString() ?? "Unknown";
                string mode = obj["StartMode"]?.ToString() ?? "Unknown";

                return string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase)
                    ? $"The Remote Registry service is Running (start mode {mode}), so this is a permissions or firewall issue rather than the service being off."
                    : $"Cause: the Remote Registry service on {host} is {state} (start mode {mode}). "
                        + "It ships Disabled on Windows client. Set it to Manual or Automatic and start it to enable registry-backed pages (Defender policies, Device Control policy, Intune enrollment, ASR rule state).";
            }
        }

        // Reached when the query yields no rows.
        return $"The Remote Registry service was not found on {host}.";
    }

    /// <summary>
    /// For host "pc01" this probes \\pc01\c$\Windows. Directory.Exists returns false instead of
    /// throwing on denial, so the throw turns false into a failed result that names the path.
    /// </summary>
    private static Task<RemoteCheckResult> AdminShareAsync(string host, TimeSpan budget, CancellationToken ct) =>
        RunBoundedAsync("Admin share (C$)", budget, critical: false, ct, () =>
        {
            string unc = @"\\" + host + @"\c$\Windows";
            if (!System.IO.Directory.Exists(unc))
                throw new System.IO.IOException(unc + " is not accessible.");
            return "Readable.";
        });

    /// <summary>
    /// TryConnect is synchronous, so it runs on the thread pool, and its failure detail becomes a
    /// critical result.
    /// </summary>
    private static async Task<RemoteCheckResult> WmiAsync(string host, string? domain, string? user,
        SecureString? password, TimeSpan budget, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            if (!WmiConnection.TryConnect(host, @"root\cimv2", budget,
                    out _, out var detail, domain, user, password, ct))
            {
                return new RemoteCheckResult("WMI (root\\cimv2)", false, detail, Critical: true);
            }

            return new RemoteCheckResult("WMI (root\\cimv2)", true, "Connected.");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Races the work against a delay. If ct fires, the delay completes first, so caller
    /// cancellation is also reported as "Timed out". The work itself is never cancelled and may
    /// keep running after the result is returned.
    /// </summary>
    private static async Task<RemoteCheckResult> RunBoundedAsync(string name, TimeSpan budget, bool critical,
        CancellationToken ct, Func<string> work)
    {
        var task = Task.Run(work);
        var finished = await Task.WhenAny(task, Task.Delay(budget, ct)).ConfigureAwait(false);
        if (finished != task)
        {
            // The detached work may still fail later; observe that fault so it is not
            // reported as an unobserved task exception.
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

            return new RemoteCheckResult(name, false, $"Timed out after {budget.TotalSeconds:0.#}s.", critical);
        }

        try
        {
            // On success the detail is the string that the work returned.
            return new RemoteCheckResult(name, true, await task.ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            // Awaiting unwraps the task's exception, so the detail is that exception's own
            // message.
            return new RemoteCheckResult(name, false, ex.Message, critical);
        }
    }
}
