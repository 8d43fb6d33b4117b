using System.IO;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Keeps what the watch found where a shell that starts later can read it.
///
/// <para>
/// A finding stays in the file until it is dismissed, cleared, or older
/// than the retention bound.
/// </para>
/// </summary>
public static class SecurityWatchInbox
{
    /// <summary>
    /// How many findings are offered at once.
    /// </summary>
    public const int MaxOffered = 2;

    private static readonly object Gate = new();
    private static readonly TimeSpan Keep = TimeSpan.FromDays(30);

    // Set by Load when the file exists but could not be read; guarded by Gate like every Load.
    private static bool LoadFailed;

    private static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dalvoza", "dalvoza-watch-pending.json");

    /// <summary>
    /// File what the watch found.
    /// </summary>
    /// <param name="observations">
    /// The observations of a watch report. A finding whose key is already
    /// filed is skipped.
    /// </param>
    public static void Add(IEnumerable<SecurityWatch.Observation>? observations)
    {
        if (observations is null) return;
        lock (Gate)
        {
            // Loading, adding and saving happen under one lock, so two concurrent adds cannot both
            // miss a key and file it twice.
            var all = Load();
            foreach (var o in observations)
            {
                // Items added earlier in this same call are in the list, so a key repeated within
                // one report is filed only once.
                if (all.Any(p => p.Key == o.Key)) continue;
                all.Add(new Item
                {
                    Key = o.Key,
                    Headline = o.Headline,
                    Question = o.Question,
                    WhenUtc = o.WhenUtc,
                    FoundUtc = DateTime.UtcNow,
                });
            }
            // Saves even when nothing was new, unless the file could not be read; this also rewrites
            // the file without the entries the load dropped as expired.
            if (!LoadFailed) Save(all);
        }
    }

    /// <summary>Up to <see cref="MaxOffered"/>, newest first.</summary>
    public static IReadOnlyList<Item> Offer()
    {
        lock (Gate)
        {
            // Ordered by the event time, not by when it was filed, so an old event found late
            // sorts behind recent ones.
            return Load().OrderByDescending(i => i.WhenUtc)
                         .Take(MaxOffered)
                         .ToList();
        }
    }

    /// <summary>
    /// Remove the ones acted on or refused.
    ///
    /// <para>Matches on the question, compared ordinally.</para>
    /// </summary>
    public static void Dismiss(string? question)
    {
        // A blank question would match nothing meaningful, so it is ignored rather than treated as
        // a match.
        if (string.IsNullOrWhiteSpace(question)) return;
        lock (Gate)
        {
            var all = Load();
            var kept = all
                .Where(i => !string.Equals(i.Question, question, StringComparison.Ordinal))
                .ToList();
            // Every item with the same question goes, not just the first; the file is untouched
            // when none matched.
            if (kept.Count != all.Count) Save(kept);
        }
    }

    /// <summary>Remove everything. For reset.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            Save(new List<Item>());
        }
    }

    private static List<Item> Load()
    {
        LoadFailed = false;
        try
        {
            if (!File.Exists(PathOnDisk))
                return new List<Item>();

            var parsed = JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(PathOnDisk))
                         ?? new List<Item>();

            // Findings older than the retention bound are dropped, so the
            // inbox cannot grow without limit.
            var cutoff = DateTime.UtcNow - Keep;
            // Age is measured from WhenUtc, so an event already over 30 days old at filing
            // disappears on the next load.
            return parsed.Where(i => i.WhenUtc > cutoff).ToList();
        }
        catch (JsonException)
        {
            // Content that does not parse reads as empty, and the next save then replaces it with
            // only what was added after.
            return new List<Item>();
        }
        catch
        {
            // A file that could not be read reads as empty, and Add leaves it untouched.
            LoadFailed = true;
            return new List<Item>();
        }
    }

    private static void Save(List<Item> items)
    {
        try
        {
            var path = PathOnDisk;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(
                items, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort.
        }
    }

    public sealed class Item
    {
        /// <summary>The finding's stable identity. The dedup key.</summary>
        public string Key { get; set; } = string.Empty;

        public string Headline { get; set; } = string.Empty;

        /// <summary>
        /// The question presented. <see cref="Dismiss"/> matches on it.
        /// </summary>
        public string Question { get; set; } = string.Empty;

        /// <summary>When the event happened, not when the watch saw it.</summary>
        public DateTime WhenUtc { get; set; }

        /// <summary>
        /// When the watch filed it.
        /// </summary>
        public DateTime FoundUtc { get; set; }
    }
}
