using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Runs Windows PowerShell scripts for the Defender readers, either locally or
/// on a remote machine through Invoke-Command.
/// </summary>
internal static class DefenderPowerShell
{
    /// <summary>
    /// Exit code the remote wrapper returns when Invoke-Command throws, so the failure reaches
    /// RunRawAsync as a nonzero exit with the message on standard error.
    /// </summary>
    private const int RemoteFailureExitCode = 92;

    /// <summary>
    /// Wraps the script so it runs on <paramref name="machine"/>. Returns the script
    /// unchanged when no machine is given.
    /// </summary>
    public static string ForMachine(string script, string? machine)
    {
        if (string.IsNullOrWhiteSpace(machine))
            return script;

        // The script goes over as Base64 of UTF-16LE text, so quotes, newlines and braces in it
        // never need escaping inside the outer command string.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // PowerShell also closes single-quoted strings on the typographic quotes.
        var target = Regex.Replace(machine.Trim(), "['\u2018\u2019\u201A\u201B]", "$0$0");
        // -ErrorAction Stop turns connection and remoting errors into exceptions the catch block
        // can report; otherwise they would be non-terminating and the exit code would stay zero.
        return "try { Invoke-Command -ErrorAction Stop -ComputerName '" + target +
               "' -ScriptBlock ([ScriptBlock]::Create([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + encoded +
               "')))) } catch { [Console]::Error.WriteLine('Could not run PowerShell on ''" + target +
               "'': ' + $_.Exception.Message); " +
               $"exit {RemoteFailureExitCode} }}";
    }

    /// <summary>
    /// Runs the script, serializes everything it emits as a JSON array and
    /// deserializes that into <typeparamref name="T"/>.
    /// </summary>
    public static async Task<(bool ok, T? value, string? error)> RunJsonAsync<T>(
        string script, TimeSpan timeout, CancellationToken ct = default)
    {
        // Wrapping in @( ) makes a single object or nothing into an array, so the output is always
        // a JSON array and one row never deserializes as a bare object.
        var (ok, output) = await RunRawAsync(
            "$ErrorActionPreference='SilentlyContinue'; $ProgressPreference='SilentlyContinue'; $r = @( " + script +
            " ); if ($null -eq $r -or $r.Count -eq 0) { '[]' } else { '[' + (($r | ForEach-Object { $_ | ConvertTo-Json -Depth 4 -Compress }) -join ',') + ']' }",
            timeout, ct).ConfigureAwait(false);

        if (!ok) return (false, default, output);

        var json = output.Trim();
        // Empty output with success yields a null value, which callers treat as "no rows" rather
        // than as an error.
        if (json.Length == 0) return (true, default, null);

        try
        {
            // Numbers may arrive quoted from ConvertTo-Json, so reading numbers from strings is
            // allowed; property names match case-insensitively.
            var value = JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            });
            return (true, value, null);
        }
        catch (JsonException ex)
        {
            return (false, default, "Could not parse PowerShell output: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the script with powershell.exe and returns its standard output, or the
    /// error text when it fails, times out or cannot be started.
    /// </summary>
    public static async Task<(bool ok, string output)> RunRawAsync(
        string script, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add(script);

            using var proc = Process.Start(psi);
            if (proc is null)
                return (false, "Could not start powershell.exe.");

            // Both streams are drained before waiting for exit; reading them only afterwards could
            // deadlock once a pipe buffer fills.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout and the caller's token share one source, so either one ends the wait and
            // kills the process tree.
            cts.CancelAfter(timeout);
            try
            {
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!proc.HasExited) proc.Kill(true);
                }
                catch { /* already gone */ }
                return (false, $"Timed out after {timeout.TotalSeconds:F0}s.");
            }

            var stdout = await stdoutTask.ConfigureAwait(false) ?? "";
            var stderr = await stderrTask.ConfigureAwait(false) ?? "";
            // A nonzero exit counts as failure only when nothing was written to standard output;
            // partial output with a nonzero exit is still returned as success.
            if (proc.ExitCode != 0 && stdout.Trim().Length == 0)
                return (false, stderr.Trim().Length > 0 ? stderr.Trim() : $"powershell exited {proc.ExitCode}.");

            return (true, stdout);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
