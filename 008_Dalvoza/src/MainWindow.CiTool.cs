using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Dalvoza.ViewModels;

namespace Dalvoza;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// async void is needed for a WPF event handler, so an exception thrown by either refresh call
    /// will not reach a caller.
    /// </summary>
    private async void ActionScan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        string tag = (sender as FrameworkElement)?.Tag as string;
        if (tag == "RefreshAll")
        {
            await vm.RefreshDataAsync();
            vm.IsDeviceEditorOpen = false;
        }
        else
        {
            await vm.RefreshPageAsync(vm.CurrentPageTag);
        }
    }

    /// <summary>
    /// Runs CiTool.exe (the built-in Windows 11 22H2+ / Server 2025+ policy management tool)
    /// and streams its output into the CiTool Console page.
    /// Examples: <c>-lp</c>, <c>-rp "{GUID}"</c>.
    /// The process is cancelled automatically after a timeout.
    /// </summary>
    private async Task RunCiToolAsync(string arguments)
    {
        if (DataContext is not MainViewModel vm) return;
        // Only one CiTool run at a time; a second click while one is running is ignored silently.
        if (vm.CiToolRunning) return;

        // CiTool.exe lives in the Windows system folder
        string ciToolPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "CiTool.exe");

        if (!System.IO.File.Exists(ciToolPath))
        {
            vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] ERROR: CiTool.exe not found at {ciToolPath}\n" +
                               "CiTool.exe is available on Windows 11 22H2+ and Windows Server 2025+.\n\n";
            return;
        }

        vm.CiToolRunning = true;
        // CiTool can wait indefinitely (e.g. licensing prompts); cancel + kill the process if it exceeds this.
        _ciToolCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
        var ct = _ciToolCts.Token;

        // Always request JSON formatted output (except for list/help modes which reject it)
        string toRun = arguments;
        // Substring checks, so "-h" also matches inside longer arguments such as a "-h..." switch
        // or a path containing it, which suppresses --json for those too.
        bool isListOrHelp = arguments.Contains("--list-policies", StringComparison.OrdinalIgnoreCase)
                         || arguments.Contains("-lp", StringComparison.OrdinalIgnoreCase)
                         || arguments.Contains("--help", StringComparison.OrdinalIgnoreCase)
                         || arguments.Contains("-h", StringComparison.OrdinalIgnoreCase);
        if (!isListOrHelp &&
            !arguments.Contains("--json", StringComparison.OrdinalIgnoreCase) &&
            !arguments.Contains("-j", StringComparison.OrdinalIgnoreCase))
        {
            toRun = arguments + " --json";
        }

        vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] > CiTool.exe {toRun}\n";

        Process proc = null;
        try
        {
            var psi = new ProcessStartInfo(ciToolPath, toRun)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // Redirected stdin (closed immediately) stops CiTool.exe from blocking on
                // interactive licensing/confirmation prompts that no one can see or answer.
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            proc = Process.Start(psi);
            if (proc is null)
            {
                vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] ERROR: Failed to start CiTool.exe\n\n";
                return;
            }

            // Closing stdin right after start gives CiTool an immediate end-of-input instead of a
            // prompt it could wait on.
            proc.StandardInput.Close();

            // Drain stdout and stderr concurrently so a noisy stderr stream can never fill its
            // pipe and deadlock the process.
            var stdoutDone = new TaskCompletionSource<bool>();
            var stderrDone = new TaskCompletionSource<bool>();

            // Each chunk is posted to the UI thread with Send priority; chunks from stdout and
            // stderr may interleave in arrival order, not in the order CiTool wrote them.
            async Task PumpAsync(StreamReader reader, string prefix, TaskCompletionSource<bool> done)
            {
                var buffer = new char[4096];
                try
                {
                    int read;
                    while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        var chunk = new string(buffer, 0, read);
                        _ = Dispatcher.InvokeAsync(
                            () => vm.CiToolOutput += prefix + chunk,
                            System.Windows.Threading.DispatcherPriority.Send);
                    }
                }
                catch { /* stream closed / killed process */ }
                finally { done.TrySetResult(true); }
            }

            _ = Task.Run(() => PumpAsync(proc.StandardOutput, "", stdoutDone));
            _ = Task.Run(() => PumpAsync(proc.StandardError, "ERR: ", stderrDone));

            try
            {
                // The token carries the 120-second timeout, so cancellation here means the timeout
                // elapsed and the process is killed below.
                await proc.WaitForExitAsync(ct);

                // Give the stream pumps a brief window to flush final output.
                await Task.WhenAll(
                    Task.WhenAny(stdoutDone.Task, Task.Delay(2000)),
                    Task.WhenAny(stderrDone.Task, Task.Delay(2000)));

                // ExitCode is read only after WaitForExitAsync completed, when it is guaranteed to
                // be available.
                vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] Exit code: {proc.ExitCode}" +
                                   (proc.ExitCode != 0 ? " (may require Administrator privileges)" : " (success)") + "\n\n";
                return;
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] CANCELLED / TIMEOUT: Process killed. " +
                                   "Any partial output is shown above.\n\n";
                return;
            }
        }
        catch (Exception ex)
        {
            vm.CiToolOutput += $"[{DateTime.Now:HH:mm:ss}] ERROR: {ex.Message}\n\n";
            try { proc?.Kill(entireProcessTree: true); } catch { }
        }
        finally
        {
            // The timeout source is disposed and cleared on every exit path, including the early
            // returns inside try.
            _ciToolCts?.Dispose();
            _ciToolCts = null;
            vm.CiToolRunning = false;
        }
    }
}
