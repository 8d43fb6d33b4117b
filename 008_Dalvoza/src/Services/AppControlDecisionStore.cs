using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Persists Wait-For-Usage decisions per named ledger profile under the user's local
/// application data directory (<c>LocalAppData\Dalvoza\AppControl</c>). Ledgers are JSON files
/// <c>&lt;Name&gt;.decisions.json</c>. Each save writes a per-process+random-suffix temp then
/// atomically replaces (never publishes a torn file for a concurrent reader, and two
/// processes saving the same ledger can't collide on a shared temp name). A missing/unreadable/
/// malformed ledger loads as an empty one (a corrupt file is copied aside for inspection);
/// Export/Import/SyncWithShared cover sharing through any path the caller chooses, such as a UNC share.
/// </summary>
public static class AppControlDecisionStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, Converters = { new JsonStringEnumConverter() }
    };

    private const int CurrentVersion = 1;
    public const string DefaultLedgerName = "default";

    /// <summary>Per-user local data directory holding the ledgers.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "AppControl");

    public static string PathFor(string ledgerName) =>
        Path.Combine(DataDirectory, SafeFileName(ledgerName) + ".decisions.json");

    public static AppControlDecisionLedger Load(string ledgerName = DefaultLedgerName)
    {
        lock (Gate)
        {
            var path = PathFor(ledgerName);
            if (!File.Exists(path)) return new AppControlDecisionLedger { Name = ledgerName };
            try
            {
                var l = JsonSerializer.Deserialize<AppControlDecisionLedger>(File.ReadAllText(path), JsonOptions);
                if (l is null) return new AppControlDecisionLedger { Name = ledgerName };
                l.Name = ledgerName;
                return l;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Never overwrite a ledger we could not read -- quarantine it for
                // inspection and return an empty ledger for this session only,
                // without persisting one over the corrupt file.
                TryQuarantineCorrupt(path);
                // LoadError tells the UI the ledger is an empty placeholder. Saving it would
                // replace the unreadable file, which survives only in the .corrupt copy.
                return new AppControlDecisionLedger { Name = ledgerName, LoadError = $"Existing ledger could not be read and was moved aside: {ex.Message}" };
            }
        }
    }

    /// <summary>Atomic publish: temp file + move-replace, stamped with the current schema version.
    /// The temp name is per-process AND a random per-call salt, so two Dalvoza processes
    /// saving the same ledger at once can't clobber each other's temp (the lock only
    /// covers one process's internal callers -- not cross-process).</summary>
    public static void Save(AppControlDecisionLedger ledger)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        lock (Gate)
        {
            Directory.CreateDirectory(DataDirectory);
            // The schema version is always stamped with the writer's version, whatever was loaded.
            ledger.Version = CurrentVersion;
            ledger.UpdatedUtc = DateTime.UtcNow;
            var path = PathFor(ledger.Name);
            // The temp file name sits beside the target so that File.Move stays on one volume and
            // replaces the file in place. The process id plus an 8-hex salt keeps concurrent
            // writers' temp files apart.
            var tmp = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(ledger, JsonOptions), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
    }

    private static void TryQuarantineCorrupt(string path)
    {
        try
        {
            // Second-resolution timestamp: two quarantines in the same second overwrite the same
            // copy.
            var dest = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Copy(path, dest, overwrite: true); // keep a copy; original left in place for support
        }
        catch { /* best-effort */ }
    }

    public static IReadOnlyList<string> ListLedgers()
    {
        try
        {
            if (!Directory.Exists(DataDirectory)) return Array.Empty<string>();
            return Directory.GetFiles(DataDirectory, "*.decisions.json")
                .Select(Path.GetFileName)
                .Where(f => !string.IsNullOrEmpty(f))
                .Select(f => f!.Substring(0, f.Length - ".decisions.json".Length))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    private static string SafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return DefaultLedgerName;
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_', so "a/b" and "a:b" map to the same file
        // "a_b".
        var safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Length == 0 ? DefaultLedgerName : safe;
    }

    /// <summary>Write the ledger to an arbitrary file path, even outside
    /// <see cref="DataDirectory"/> -- the export half of sharing (a UNC or
    /// removable media path). Atomic: temp file + move, the
    /// same torn-file protection as <see cref="Save"/>.</summary>
    public static void ExportTo(string path, AppControlDecisionLedger ledger)
    {
        if (ledger is null) throw new ArgumentNullException(nameof(ledger));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path is required.", nameof(path));
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        ledger.Version = CurrentVersion;
        ledger.UpdatedUtc = DateTime.UtcNow;
        // Temp file beside the export target, which keeps the move on the same share or volume as
        // the target.
        var tmp = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(ledger, JsonOptions), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Read a ledger from an arbitrary file path -- the import half of
    /// cross-machine sharing. Doesn't persist or remember the path; the caller decides
    /// whether to merge (<see cref="AppControlDecisionLedger.MergeFrom"/>) and save.</summary>
    public static AppControlDecisionLedger ImportFrom(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Ledger file not found.", path);
        var l = JsonSerializer.Deserialize<AppControlDecisionLedger>(File.ReadAllText(path), JsonOptions)
                 ?? throw new InvalidDataException("File did not contain a decision ledger.");
        // Imported ledgers are reindexed so that their lookup structures match the deserialised
        // entries before any merge.
        l.Reindex();
        return l;
    }

    public static (AppControlDecisionLedger Ledger, AppControlDecisionMergeResult Result) SyncWithShared(string sharedPath, AppControlDecisionLedger local)
    {
        if (local is null) throw new ArgumentNullException(nameof(local));
        if (string.IsNullOrWhiteSpace(sharedPath)) throw new ArgumentException("Shared path is required.", nameof(sharedPath));
        lock (Gate)
        {
            // The shared copy is the merge base and local decisions are merged into it. A missing
            // shared file starts from an empty ledger named after the local one.
            var shared = File.Exists(sharedPath) ? ImportFrom(sharedPath) : new AppControlDecisionLedger { Name = local.Name, Description = local.Description };
            var merged = shared;
            var result = merged.MergeFrom(local);
            // Gate serialises only this process, so another machine syncing the same path between
            // the read and this export can have its changes overwritten.
            ExportTo(sharedPath, merged);
            return (merged, result);
        }
    }
}

/// <summary>What a shared-ledger sync actually did -- counts plus any genuine
/// cross-user conflicts it resolved (most recent author won). Conflicts are surfaced,
/// not silently swallowed.</summary>
public sealed class AppControlDecisionMergeResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public List<string> Conflicts { get; } = new();
    public int ConflictCount => Conflicts.Count;
    public string Summary =>
        $"{Added:N0} added · {Updated:N0} updated · {Unchanged:N0} unchanged"
        + (ConflictCount > 0 ? $" · {ConflictCount:N0} conflict(s) resolved by most recent decision" : "");
}
