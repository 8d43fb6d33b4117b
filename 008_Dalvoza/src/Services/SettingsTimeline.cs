using System.Globalization;
using System.Text.Json;

namespace Dalvoza.Services;

/// <summary>
/// Reads the snapshot_*.json files the background recorder writes (SettingsSnapshotRecorder on the
/// desktop, SettingsSnapshotWriter on the fleet agent) and turns consecutive snapshots of this
/// machine into a list of setting changes: what changed, from what to what, when, who set it, and
/// whether the change weakened the machine or took a setting out of policy.
/// </summary>
public static class SettingsTimeline
{
    /// <summary>Settings where any non-zero value is the protective state.</summary>
    private static readonly string[] ProtectiveWhenSet =
    {
        "TamperProtection", "PUAProtection", "EnableNetworkProtection", "EnableControlledFolderAccess",
        "SpyNetReporting", "SubmitSamplesConsent", "MAPSReporting", "EnableFirewall",
    };

    /// <summary>The per-machine cache folder, the same one the fleet agent's writer drops into.</summary>
    public static string DefaultCacheFolder() => SettingsSnapshotWriter.MachineFolder();

    /// <summary>
    /// The newest <paramref name="maxSnapshots"/> snapshots of this machine from
    /// <paramref name="folder"/>, or from the machine and user cache folders when it is null.
    /// A missing or unreadable folder or file is skipped, never thrown.
    /// </summary>
    public static Timeline Read(string? folder, int maxSnapshots)
    {
        var folders = folder is not null
            ? new[] { folder }
            : new[] { DefaultCacheFolder(), SettingsSnapshotWriter.UserFolder() };

        var snapshots = new List<(DateTime WhenUtc, Dictionary<string, string> Values)>();
        foreach (var f in folders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IEnumerable<string> files;
            try { if (!Directory.Exists(f)) continue; files = Directory.EnumerateFiles(f, "snapshot_*.json"); }
            catch { continue; }
            foreach (var file in files)
            {
                var snap = Load(file);
                if (snap is not null) snapshots.Add(snap.Value);
            }
        }

        // Oldest first, so each change compares a snapshot with the one before it.
        var window = snapshots.OrderBy(s => s.WhenUtc).TakeLast(Math.Max(0, maxSnapshots)).ToList();
        var changes = new List<SettingChange>();
        for (int i = 1; i < window.Count; i++)
            changes.AddRange(Diff(window[i - 1].Values, window[i].Values, window[i].WhenUtc));

        return new Timeline
        {
            SnapshotsRead = window.Count,
            SpanDays = window.Count < 2 ? 0 : (int)Math.Ceiling((window[^1].WhenUtc - window[0].WhenUtc).TotalDays),
            Changes = changes,
        };
    }

    private static (DateTime, Dictionary<string, string>)? Load(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Only this machine's own snapshots: a shared cache may hold other devices' files.
            if (root.TryGetProperty("MachineName", out var m) && m.ValueKind == JsonValueKind.String
                && !string.Equals(m.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return null;
            var when = root.TryGetProperty("CollectedUtc", out var c) && c.TryGetDateTime(out var t)
                ? t.ToUniversalTime() : File.GetLastWriteTimeUtc(path);

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("Summary", out var summary) && summary.ValueKind == JsonValueKind.Object)
                foreach (var p in summary.EnumerateObject())
                    if (p.Name is not ("Hostname" or "OsVersion")) values[p.Name] = Render(p.Value);
            if (root.TryGetProperty("PolicyInventory", out var inv) && inv.ValueKind == JsonValueKind.Object)
                foreach (var p in inv.EnumerateObject())
                    values[p.Name] = Render(p.Value);
            return (when, values);
        }
        catch { return null; }
    }

    private static string Render(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.True => "True",
        JsonValueKind.False => "False",
        JsonValueKind.Null => "",
        _ => v.ToString(),
    };

    private static IEnumerable<SettingChange> Diff(Dictionary<string, string> before, Dictionary<string, string> after, DateTime whenUtc)
    {
        foreach (var field in before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            before.TryGetValue(field, out var from);
            after.TryGetValue(field, out var to);
            if (string.Equals(from, to, StringComparison.Ordinal)) continue;

            string source = SourceOf(field);
            yield return new SettingChange
            {
                Field = field,
                Name = Leaf(field),
                Source = source,
                From = from,
                To = to,
                WhenUtc = whenUtc,
                Weakened = IsWeakening(field, from, to),
                // Gone from a policy store: nothing holds the value any more.
                Removed = from is not null && to is null && source is "GPO" or "Intune",
            };
        }
    }

    /// <summary>Who sets a value, read from where it lives.</summary>
    private static string SourceOf(string field)
    {
        if (!field.Contains('\\')) return "Summary";
        if (field.Contains(@"\PolicyManager\", StringComparison.OrdinalIgnoreCase)) return "Intune";
        if (field.Contains(@"\Policies\", StringComparison.OrdinalIgnoreCase)) return "GPO";
        if (field.Contains("Advanced Threat Protection", StringComparison.OrdinalIgnoreCase)) return "MDE";
        if (field.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase)) return "Defender";
        return "Local";
    }

    private static string Leaf(string field)
    {
        int slash = field.LastIndexOf('\\');
        return slash >= 0 ? field[(slash + 1)..] : field;
    }

    private static bool IsWeakening(string field, string? from, string? to)
    {
        string leaf = Leaf(field);
        // An exclusion that appeared stops Defender scanning that path.
        if (field.Contains(@"\Exclusions\", StringComparison.OrdinalIgnoreCase))
            return from is null && to is not null;
        // The recorder's own yes/no readings, such as RealTimeProtectionEnabled.
        if (leaf.EndsWith("Enabled", StringComparison.OrdinalIgnoreCase) && !field.Contains('\\'))
            return from == "True" && to == "False";
        if (leaf.Equals("AsrBlockModeRules", StringComparison.OrdinalIgnoreCase))
            return Number(to) < Number(from);
        if (leaf.Equals("AppControlEnforcementMode", StringComparison.OrdinalIgnoreCase))
            return from == "Enforced" && to != "Enforced";
        if (field.Contains(@"ASR\Rules", StringComparison.OrdinalIgnoreCase))
            return AsrStrength(to) < AsrStrength(from);
        if (leaf.StartsWith("Disable", StringComparison.OrdinalIgnoreCase))
            return (Number(from) ?? 0) == 0 && (Number(to) ?? 0) != 0;
        // A protective value that disappeared left policy (Removed); only one set to 0 weakened.
        if (ProtectiveWhenSet.Contains(leaf, StringComparer.OrdinalIgnoreCase))
            return (Number(from) ?? 0) != 0 && to is not null && (Number(to) ?? 0) == 0;
        return false;
    }

    /// <summary>0=off, 2=audit, 6=warn, 1=block, in rising strength; absent counts as off.</summary>
    private static int AsrStrength(string? v) => Number(v) switch { 1 => 3, 6 => 2, 2 => 1, _ => 0 };

    private static long? Number(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();
        if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(v[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)) return hex;
        return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>The changes across a run of snapshots, oldest first.</summary>
    public sealed class Timeline
    {
        public int SnapshotsRead { get; init; }

        /// <summary>A window needs two ends: nothing is concluded from a single snapshot.</summary>
        public bool HasWindow => SnapshotsRead >= 2;

        /// <summary>Days from the first snapshot to the last, rounded up.</summary>
        public int SpanDays { get; init; }

        public IReadOnlyList<SettingChange> Changes { get; init; } = Array.Empty<SettingChange>();
    }

    /// <summary>One setting that differed between two consecutive snapshots.</summary>
    public sealed class SettingChange
    {
        /// <summary>The full registry path and value name, or the summary key.</summary>
        public string Field { get; init; } = "";
        public string Name { get; init; } = "";

        /// <summary>GPO, Intune, MDE, Defender, Local, or Summary for the recorder's own readings.</summary>
        public string Source { get; init; } = "";

        /// <summary>Null when the setting was not present before.</summary>
        public string? From { get; init; }

        /// <summary>Null when the setting is no longer present.</summary>
        public string? To { get; init; }
        public DateTime WhenUtc { get; init; }
        public bool Weakened { get; init; }
        public bool Removed { get; init; }
    }
}
