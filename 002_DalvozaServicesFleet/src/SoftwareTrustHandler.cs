using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// GetSoftwareTrust: each program file the running processes were started from, once, with its
/// hash, version information and signing evidence (<see cref="SigningEvidenceReader"/>). Paths
/// name no account; the list is cut to <see cref="SoftwareTrustResult.MaxItems"/> and the wire budget.
/// </summary>
internal sealed class SoftwareTrustHandler : IFleetOperationHandler
{
    private const long MaxHashedBytes = 64L * 1024 * 1024;

    public static SoftwareTrustHandler Create() => new();

    public string Operation => FleetOperations.GetSoftwareTrust;

    // Only Windows programs carry the signing evidence this reports.
    public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() => JsonSerializer.Serialize(
        OperatingSystem.IsWindows() ? Collect(RunningPrograms(), cancellationToken) : new SoftwareTrustResult(), FleetJson.Options),
        cancellationToken);

    private static List<string> RunningPrograms()
    {
        var paths = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Protected and already ended processes do not say where they came from.
                try { if (process.MainModule?.FileName is { } path) paths.Add(path); }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }

        return paths;
    }

    /// <summary>One item per distinct program path, counting the processes started from it.</summary>
    internal static SoftwareTrustResult Collect(IEnumerable<string> processPaths, CancellationToken cancellationToken)
    {
        var programs = processPaths.GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var items = new List<SoftwareTrustItem>();
        foreach (var program in programs.Take(SoftwareTrustResult.MaxItems))
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(Inspect(program.Key) with { Processes = program.Count() });
        }

        var kept = AppControlEvidenceOperationHandlers.Fit(items, list => new SoftwareTrustResult { Available = true, Items = list });
        return new SoftwareTrustResult { Available = true, Found = programs.Count, Truncated = kept.Count < programs.Count, Items = kept };
    }

    private static SoftwareTrustItem Inspect(string path)
    {
        var shown = AppControlEvidenceOperationHandlers.RedactPath(path)!;
        var file = new FileInfo(path);
        if (!file.Exists) return new SoftwareTrustItem { Path = shown };
        try
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            var evidence = SigningEvidenceReader.Read(path);
            string? sha256 = null;
            if (file.Length <= MaxHashedBytes)
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
            }

            return new SoftwareTrustItem
            {
                Path = shown,
                Sha256 = sha256,
                FileVersion = version.FileVersion,
                Product = version.ProductName,
                Company = version.CompanyName,
                Signature = evidence.Signature,
                SignatureSource = evidence.Source,
                Chain = evidence.Chain
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SoftwareTrustItem { Path = shown };
        }
    }
}
