using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvoza.Services;

/// <summary>
/// Builds and runs a PsExec command line against one host and turns its exit code and output into a
/// Result that callers can show directly.
/// </summary>
public static class PsExecRunner
{
    /// <summary>
    /// Search order is the custom path, then fixed locations beside the app, then the provisioned
    /// folder. Only the provisioned copies must pass the Microsoft signature check.
    /// </summary>
    public static string? ResolvePath(string customPath)
    {
        if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath))
            return customPath;
        // Environment.ProcessPath can be null, so the app base directory stands in for it.
        string dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        foreach (string cand in new[]
                 {
                     Path.Combine(dir, "PsExec.exe"), Path.Combine(dir, "PsExec64.exe"),
                     @"C:\Sysinternals\PsExec.exe",
                     Path.Combine(dir, "Tools", "PsExec", "PsExec.exe"),
                 })
        {
            if (File.Exists(cand))
                return cand;
        }
        string provisionedDir = PsExecProvisioningService.DefaultInstallFolder;
        foreach (string candidate in new[]
                 {
                     Path.Combine(provisionedDir, "PsExec64.exe"),
                     Path.Combine(provisionedDir, "PsExec.exe"),
                 })
        {
            // A file sitting in the provisioned folder is not enough; it must also verify as
            // Microsoft-signed before it is returned.
            if (File.Exists(candidate) && PsExecProvisioningService.VerifyMicrosoftSignature(candidate).Success)
                return candidate;
        }
        return null;
    }

    public record Result(bool Success, int ExitCode, string StdOut, string StdErr, string Command, string? Error);

    public static async Task<Result> RunAsync(
        string? customPsExecPath, string host, string innerCommand,
        TimeSpan timeout, CancellationToken ct, bool elevated = true)
    {
        string? path = ResolvePath(customPsExecPath);
        if (path is null)
            return new Result(false, -1, "", "",
                "", "PsExec.exe was not found. Set its path in the toolbar, or place it next to the app or in C:\\Sysinternals.");
        // Elevation is read before the run so that access-denied results can be blamed on the
        // local token.
        bool elevatedLocally = IsProcessElevated();
        // The inner command is appended unquoted after cmd /c, so everything after it reaches the
        // remote shell as written. With elevated set, -h -s runs it as SYSTEM with an elevated
        // token.
        string arguments = $"\\\\{host} -accepteula -n 10 {(elevated ? "-h -s " : "")}cmd /c {innerCommand}";
        var psi = new ProcessStartInfo
        {
            FileName = path,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
        };
        Process? proc = null;
        try
        {
            proc = Process.Start(psi);
            if (proc is null)
                return new Result(false, -1, "", "", arguments, "Could not start PsExec.");
            // Closing stdin stops PsExec waiting on console input, which would otherwise hold the
            // process open until the timeout.
            try { proc.StandardInput.Close(); }
            catch { }
            // Both streams are drained before waiting for exit. If either pipe fills, the child
            // blocks and WaitForExitAsync never returns.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();
            // One token covers both caller cancellation and the timeout, so both take the same
            // kill path and report as a timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A timed-out PsExec is killed with its process tree so that no orphaned console
                // or child stays behind.
                TryKill(proc);
                return new Result(false, -1, "", "", arguments, $"PsExec did not complete within {timeout.TotalSeconds:0}s against {host}.");
            }
            string stdOut = (await outTask.ConfigureAwait(false)).Trim();
            string stdErr = (await errTask.ConfigureAwait(false)).Trim();
            int exit = proc.ExitCode;
            // Only non-zero exits get an error text. A successful run returns a null Error.
            string? error = exit == 0 ? null : DescribeExitCode(exit, stdErr);
            // PsExec exit 5 "Access denied" reported by a machine whose own token is not
            // elevated is often the tool's own privileges, not the remote account. Say which.
            if (error is not null && !elevatedLocally && (exit == 5 || exit == -1))
                error += " The toolkit is not running elevated, which is a common cause.";
            return new Result(exit == 0, exit, stdOut, stdErr, arguments, error);
        }
        catch (Exception ex)
        {
            // A start or read failure can leave a half-started process, so it is killed before
            // disposal.
            TryKill(proc);
            return new Result(false, -1, "", "", arguments, ex.Message);
        }
        finally
        {
            proc?.Dispose();
        }
    }

    private static void TryKill(Process? proc)
    {
        if (proc is null)
            return;
        try
        {
            if (!proc.HasExited)
                proc.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    // PsExec returns Windows error codes that are meaningful on their own; surface them
    // rather than letting the operator guess.
    private static string DescribeExitCode(int exitCode, string stdErr)
    {
        return exitCode switch
        {
            2 => "The system cannot find the file specified (PsExec exit 2).",
            3 => "The system cannot find the path specified (PsExec exit 3).",
            5 => "Access denied (PsExec exit 5) - the account needs local administrator rights on the target, and the ADMIN$ share must be reachable.",
            53 => "Network path not found (PsExec exit 53) - check the host name and that TCP 445 is reachable.",
            1326 => "Logon failure (PsExec exit 1326) - bad user name or password.",
            1653 => "Could not connect to the target (PsExec exit 1653).",
            _ => string.IsNullOrWhiteSpace(stdErr) ? $"PsExec exit code {exitCode}." : $"PsExec exit code {exitCode}: {stdErr}",
        };
    }

    /// <summary>
    /// A failed identity lookup counts as not elevated, which only adds the elevation hint to
    /// errors.
    /// </summary>
    private static bool IsProcessElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
