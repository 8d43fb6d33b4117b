using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The App Control operations: installed applications, local App Control events and the retained
/// policies under the reporting switch, one application's files under the file-scan switch.
/// </summary>
internal static partial class AppControlEvidenceOperationHandlers
{
    internal static IEnumerable<IFleetOperationHandler> Create(bool reporting, bool fileScans)
    {
        if (reporting)
        {
            yield return new InstalledApplications();
            yield return AppControlEvents.Create();
            yield return new PolicyContent(Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "CiPolicies", "Active"));
        }

        if (fileScans) yield return new ApplicationFiles();
    }

    /// <summary>
    /// GetInstalledApplications: the Uninstall entries of the machine (both registry views) and of
    /// each loaded user, and each user's Store packages, top-level programs only, de-duplicated
    /// and sorted by name.
    /// </summary>
    internal sealed class InstalledApplications : IFleetOperationHandler
    {
        internal const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Packages = @"_Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        public string Operation => FleetOperations.GetInstalledApplications;

        public Task<string> ExecuteAsync(CancellationToken cancellationToken) =>
            Task.Run(() => JsonSerializer.Serialize(Collect(), FleetJson.Options), cancellationToken);

        private static InstalledApplicationsResult Collect()
        {
            var entries = new List<InstalledApplicationEntry>();
            var available = false;
            var machine = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                available |= Try(() =>
                {
                    using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    Read(hive, "Machine", view == RegistryView.Registry32 ? "x86" : machine, entries);
                });
            }

            available |= Try(() =>
            {
                using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
                foreach (var sid in users.GetSubKeyNames().Where(s => s.StartsWith("S-1-5-21-", StringComparison.Ordinal) && !s.EndsWith("_Classes", StringComparison.Ordinal)))
                {
                    using (var hive = users.OpenSubKey(sid))
                        if (hive is not null) Read(hive, "User:" + sid, null, entries);
                    using var packages = users.OpenSubKey(sid + Packages);
                    entries.AddRange((packages?.GetSubKeyNames() ?? []).Select(p => FromPackage(p, "User:" + sid)).OfType<InstalledApplicationEntry>());
                }
            });
            return Build(entries, available);
        }

        private static bool Try(Action read)
        {
            try { read(); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException) { return false; }
        }

        private static void Read(RegistryKey hive, string scope, string? architecture, List<InstalledApplicationEntry> entries)
        {
            using var uninstall = hive.OpenSubKey(Uninstall);
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            {
                using var key = uninstall!.OpenSubKey(name);
                if (key is not null && FromUninstallKey(name, key.GetValue, scope, architecture) is { } entry) entries.Add(entry);
            }
        }

        /// <summary>A top-level program's Uninstall entry; null for hidden components, updates and nameless entries.</summary>
        internal static InstalledApplicationEntry? FromUninstallKey(string keyName, Func<string, object?> value, string scope, string? architecture)
        {
            if (value("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) return null;
            if (value("SystemComponent") is int hidden && hidden == 1) return null;
            if (value("ParentKeyName") is string parent && parent.Length > 0) return null;
            // A Windows Installer product's key is its braced product code.
            var msi = value("WindowsInstaller") is int installer && installer == 1 && Guid.TryParseExact(keyName, "B", out _);
            return new InstalledApplicationEntry
            {
                Name = Clip(name.Trim(), 128)!,
                Publisher = Clip((value("Publisher") as string)?.Trim(), 128),
                Version = Clip((value("DisplayVersion") as string)?.Trim(), 64),
                Scope = scope,
                Source = msi ? "Msi" : "Exe",
                Architecture = architecture,
                ProductCode = msi ? keyName.ToUpperInvariant() : null
            };
        }

        /// <summary>
        /// A Store package from its full name, Name_Version_Architecture_ResourceId_PublisherId;
        /// null for a resource package, which is part of another.
        /// </summary>
        internal static InstalledApplicationEntry? FromPackage(string fullName, string scope)
        {
            var parts = fullName.Split('_');
            if (parts.Length != 5 || parts[0].Length == 0 || parts[3] is not ("" or "~")) return null;
            return new InstalledApplicationEntry
            {
                Name = parts[0],
                Version = parts[1],
                Scope = scope,
                Source = "Msix",
                Architecture = parts[2] == "neutral" ? null : parts[2],
                PackageFamilyName = parts[0] + "_" + parts[4]
            };
        }

        internal static InstalledApplicationsResult Build(IEnumerable<InstalledApplicationEntry> entries, bool available)
        {
            var all = entries.DistinctBy(e => (e.Name.ToUpperInvariant(), e.Version, e.Scope, e.Source))
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Scope, StringComparer.Ordinal).ToList();
            var kept = Fit(all.Take(InstalledApplicationsResult.MaxEntries).ToList(),
                list => new InstalledApplicationsResult { Available = available, Applications = list });
            return new InstalledApplicationsResult { Available = available, Total = all.Count, Truncated = kept.Count < all.Count, Applications = kept };
        }
    }

    /// <summary>
    /// GetAppControlPolicyContent: one chunk of an active App Control policy file, named by the
    /// SHA-256 GetWdacStatus reports for it (activePolicyHash). The request holds no path.
    /// </summary>
    internal sealed class PolicyContent(string folder) : IFleetParameterizedOperationHandler
    {
        public string Operation => FleetOperations.GetAppControlPolicyContent;

        public Task<string> ExecuteAsync(CancellationToken cancellationToken) => ExecuteAsync(null, cancellationToken);

        public Task<string> ExecuteAsync(string? parameters, CancellationToken cancellationToken) =>
            Task.Run(() => JsonSerializer.Serialize(Read(Parse<AppControlPolicyContentRequest>(parameters), folder), FleetJson.Options), cancellationToken);

        internal static AppControlPolicyContentResult Read(AppControlPolicyContentRequest? request, string folder)
        {
            if (request is null || !AppControlPolicyContentRequest.IsSha256(request.Sha256) || request.Offset < 0)
                return new AppControlPolicyContentResult { Reason = "The request does not name a policy by its SHA-256 and an offset." };
            var sha256 = request.Sha256.ToLowerInvariant();
            try
            {
                foreach (var path in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.cip") : [])
                {
                    if (new FileInfo(path).Length > AppControlPolicyContentRequest.MaxPolicyBytes) continue;
                    var bytes = File.ReadAllBytes(path);
                    if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != sha256) continue;
                    if (request.Offset > bytes.Length)
                        return new AppControlPolicyContentResult { Reason = "The offset is past the end of the policy.", Sha256 = sha256, TotalBytes = bytes.Length };
                    var length = (int)Math.Min(AppControlPolicyContentRequest.MaxChunkBytes, bytes.Length - request.Offset);
                    return new AppControlPolicyContentResult
                    {
                        Available = true,
                        PolicyId = Path.GetFileNameWithoutExtension(path),
                        Sha256 = sha256,
                        TotalBytes = bytes.Length,
                        Offset = request.Offset,
                        ChunkBase64 = Convert.ToBase64String(bytes, (int)request.Offset, length)
                    };
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new AppControlPolicyContentResult { Reason = $"The policies could not be read: {ex.GetType().Name}.", Sha256 = sha256 };
            }

            return new AppControlPolicyContentResult { Reason = "No active policy on this device has that SHA-256.", Sha256 = sha256 };
        }
    }

    /// <summary>A request's parameters; null when they are missing, oversized or not the request.</summary>
    internal static T? Parse<T>(string? parameters) where T : class
    {
        if (string.IsNullOrWhiteSpace(parameters) || parameters.Length > 2_000) return null;
        try { return JsonSerializer.Deserialize<T>(parameters, FleetJson.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>Trimmed text cut to <paramref name="max"/>; null when blank.</summary>
    private static string? Clip(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Length <= max ? value : value[..max];
}
