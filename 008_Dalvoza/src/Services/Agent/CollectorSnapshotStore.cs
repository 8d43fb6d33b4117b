/*
 * Locates and loads JSON collector snapshots for a device. SearchFolders builds a folder list from
 * the environment variable, the CacheFolder from EnterpriseConfig.Load() and two application-data
 * folders. Find scans each folder's .json files, loads the likely ones through Load, and keeps the
 * one with the latest CollectedUtc. Load accepts a summary nested under "summary" or laid out at
 * the root. Device names are compared only by the part before the first dot, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Discovers collector snapshots. Default source is the enterprise cache;
/// DALVOZA_COLLECTOR_SNAPSHOTS can supply one or more semicolon-separated folders.
/// </summary>
public static class CollectorSnapshotStore
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<string> SearchFolders()
    {
        var folders = new List<string>();
        var configured = Environment.GetEnvironmentVariable("DALVOZA_COLLECTOR_SNAPSHOTS");
        if (!string.IsNullOrWhiteSpace(configured))
            folders.AddRange(configured.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()));

        // If loading the config throws, the error is swallowed and the search goes on with the
        // other folders.
        try { folders.Add(EnterpriseConfig.Load().CacheFolder); }
        catch { }

        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "cache"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "snapshots"));
        // Blank entries are dropped and case-insensitive duplicates removed, keeping first-seen
        // order, so configured folders are searched first.
        return folders.Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static Snapshot? Find(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return null;
        var hostName = ShortName(deviceName);
        Snapshot? newest = null;
        foreach (var folder in SearchFolders())
        {
            IEnumerable<string> files;
            // A missing folder, or one whose listing throws here, is skipped instead of failing
            // the whole search.
            try { if (!Directory.Exists(folder)) continue; files = Directory.EnumerateFiles(folder, "*.json"); }
            catch { continue; }
            foreach (var file in files)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                // The file name is only a prefilter: for "web01.corp.local" the host is "web01",
                // so "snap-web01.json" and any "latest.json" are loaded, and SameDevice on the
                // parsed name decides.
                if (!fileName.Contains(hostName, StringComparison.OrdinalIgnoreCase)
                    && !fileName.Equals("latest", StringComparison.OrdinalIgnoreCase)) continue;
                var snapshot = Load(file);
                if (snapshot is null || !SameDevice(snapshot.DeviceName, deviceName)) continue;
                // The strict comparison keeps the first snapshot found when two share a timestamp,
                // so earlier folders win ties.
                if (newest is null || snapshot.CollectedUtc > newest.CollectedUtc) newest = snapshot;
            }
        }
        return newest;
    }

    public static bool SameDevice(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && ShortName(a).Equals(ShortName(b), StringComparison.OrdinalIgnoreCase);

    public static Snapshot? Load(string path)
    {
        // Any read or parse error returns null, which Find treats as a file to skip.
        try
        {
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // When "summary" is absent or is not an object, the root itself is read as the
            // summary.
            var summaryNode = root.TryGetProperty("summary", out var embedded) && embedded.ValueKind == JsonValueKind.Object
                ? embedded : root;
            var summary = JsonSerializer.Deserialize<SnapshotSummary>(summaryNode, Options);
            if (summary is null) return null;
            // The summary's Hostname takes precedence over the root "machineName", and a file with
            // neither is rejected.
            var machine = !string.IsNullOrWhiteSpace(summary.Hostname) ? summary.Hostname : Text(root, "machineName");
            if (string.IsNullOrWhiteSpace(machine)) return null;
            // With no parsable "collectedUtc", the file's last write time in UTC stands in.
            return new Snapshot(machine,
                Time(root, "collectedUtc") ?? File.GetLastWriteTimeUtc(path),
                Text(root, "collectorVersion"), summary, path);
        }
        catch { return null; }
    }

    private static string ShortName(string device)
    {
        // The dot > 0 test keeps a name that starts with a dot whole; "web01.corp" gives "web01".
        var dot = device.IndexOf('.');
        return (dot > 0 ? device[..dot] : device).Trim();
    }

    /// <summary>
    /// A missing or non-string property yields an empty string rather than null.
    /// </summary>
    private static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    private static DateTime? Time(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return null;
        // A timestamp with no zone parses as Kind Unspecified and is taken as UTC rather than
        // shifted by the local offset.
        if (value.ValueKind == JsonValueKind.String && value.TryGetDateTime(out var direct))
            return direct.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(direct, DateTimeKind.Utc) : direct.ToUniversalTime();
        // Fallback for strings TryGetDateTime rejects; a value with no zone is taken as UTC here,
        // as in the branch above.
        return value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed : null;
    }

    public sealed record Snapshot(string DeviceName, DateTime CollectedUtc, string CollectorVersion,
        SnapshotSummary Summary, string Path)
    {
        public TimeSpan Age => DateTime.UtcNow - CollectedUtc;
        /// <summary>
        /// A snapshot counts as stale when more than two days have passed since CollectedUtc.
        /// </summary>
        public bool IsStale => Age > TimeSpan.FromDays(2);
    }
}
