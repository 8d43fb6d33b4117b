using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Intelligence;

/// <summary>
/// Persists local readiness history so future reports can show policy progress.
///
/// History is stored as a JSON file under ApplicationData/Dalvoza.
/// </summary>
public sealed class ReadinessHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;

    public ReadinessHistoryStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A history file path is required.", nameof(path));
        }

        _path = path;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dalvoza",
        "appcontrol-readiness-history.json");

    /// <summary>
    /// Loads the saved snapshots; older first. A missing or corrupt file yields
    /// an empty history.
    /// </summary>
    public IReadOnlyList<ReadinessSnapshot> Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<ReadinessSnapshot>();
            }

            var json = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return Array.Empty<ReadinessSnapshot>();
            }

            var snapshots = JsonSerializer.Deserialize<List<ReadinessSnapshot>>(json, JsonOptions);
            // Snapshots are re-sorted by TakenUtc on load, so callers get oldest first even if the
            // file was edited out of order. A JSON literal null deserializes to null and yields an
            // empty history.
            return snapshots?.OrderBy(s => s.TakenUtc).ToList() ?? (IReadOnlyList<ReadinessSnapshot>)Array.Empty<ReadinessSnapshot>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return Array.Empty<ReadinessSnapshot>();
        }
    }

    /// <summary>Appends one snapshot and rewrites the file. Returns the updated history.</summary>
    public IReadOnlyList<ReadinessSnapshot> Append(ReadinessSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Append rides on Load, so a corrupt or unreadable file is silently replaced by a history
        // holding only the new snapshot.
        var history = Load().ToList();
        history.Add(snapshot);
        // Sorting again after the add keeps the file ordered even when the new snapshot is older
        // than saved ones.
        history = history.OrderBy(s => s.TakenUtc).ToList();

        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and the file is then written relative to the
        // working directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(history, JsonOptions));
        return history;
    }

    /// <summary>Builds the first-to-latest trend over the snapshots that knew their coverage.</summary>
    public static ReadinessTrend BuildTrend(IEnumerable<ReadinessSnapshot>? snapshots)
    {
        // Snapshots without known coverage are dropped, so First and Latest are both null when
        // none qualify, and equal when one does.
        var points = (snapshots ?? Array.Empty<ReadinessSnapshot>())
            .Where(s => s.CoverageKnown)
            .OrderBy(s => s.TakenUtc)
            .ToList();

        return new ReadinessTrend
        {
            Points = points,
            First = points.FirstOrDefault(),
            Latest = points.LastOrDefault(),
        };
    }
}
