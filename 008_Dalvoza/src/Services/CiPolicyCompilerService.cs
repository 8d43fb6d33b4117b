using System.Diagnostics;

namespace Dalvoza.Services;

/// <summary>
/// Compiles an App Control policy XML into its binary .cip form beside it with Windows'
/// ConvertFrom-CIPolicy (ConfigCI module), run in a short-lived powershell.exe.
/// </summary>
public static class CiPolicyCompilerService
{
    public sealed record CompileResult(bool Success, string CipFilePath, string ErrorMessage, string Output);

    public static async Task<CompileResult> CompileAsync(string xmlPath, string? cipPath = null, CancellationToken ct = default)
    {
        var target = string.IsNullOrWhiteSpace(cipPath) ? Path.ChangeExtension(xmlPath, ".cip") : cipPath;
        if (!File.Exists(xmlPath))
            return new CompileResult(false, "", $"Policy XML not found: {xmlPath}", "");

        var script = $"$ErrorActionPreference='Stop'; ConvertFrom-CIPolicy -XmlFilePath '{xmlPath.Replace("'", "''")}' -BinaryFilePath '{target.Replace("'", "''")}'";
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{script.Replace("\"", "\\\"")}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null) return new CompileResult(false, "", "powershell.exe did not start.", "");
            var stdout = proc.StandardOutput.ReadToEndAsync(ct);
            var stderr = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            var output = (await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false)).Trim();
            if (proc.ExitCode == 0 && File.Exists(target))
                return new CompileResult(true, target, "", output);
            return new CompileResult(false, "", $"ConvertFrom-CIPolicy exited with code {proc.ExitCode}.", output);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new CompileResult(false, "", "ConvertFrom-CIPolicy could not be run: " + ex.Message, "");
        }
    }
}
