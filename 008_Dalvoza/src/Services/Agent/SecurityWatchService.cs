using System.IO;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Runs the security watch on a timer, with nobody asking.
///
/// <para>
/// Each cycle reads the settings timeline, lets <see cref="SecurityWatch"/>
/// decide what is worth being told, remembers what has been announced so it
/// is said only once, and files new findings in <see cref="SecurityWatchInbox"/>.
/// </para>
/// </summary>
public sealed class SecurityWatchService : IDisposable
{
    /// <summary>
    /// How many announced keys the watch remembers; the oldest are dropped
    /// beyond this bound.
    /// </summary>
    public const int MaxAnnounced = 500;

    // First run shortly after start, then every two hours.
    // If a cycle is still running when the next event
    // arrives, the next event DROPS, not queues.
    private static readonly TimeSpan FirstRun = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(2);

    private readonly object _gate = new();
    private Timer? _timer;
    private bool _disposed;
    private int _running;

    /// <summary>
    /// Raised with a report that HAS something to say, on a thread-pool
    /// thread.
    /// </summary>
    public event Action<SecurityWatch.WatchReport>? Observed;

    /// <summary>
    /// Raised after every cycle, whether or not it has something to say.
    /// </summary>
    public event Action<SecurityWatch.WatchReport>? CycleCompleted;

    /// <summary>
    /// Start the recurring watch. Idempotent.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer is not null) return;

            // The report returned to the timer is discarded; listeners see it only through the
            // events.
            _timer = new Timer(
                _ => RunCycle(),
                null,
                FirstRun,
                Interval);
        }
    }

    /// <summary>
    /// One pass. Runs on a timer thread, and is also safe to call directly.
    ///
    /// <para>
    /// A cycle requested while another is still running returns at once
    /// rather than queueing.
    /// </para>
    /// </summary>
    public SecurityWatch.WatchReport RunCycle()
    {
        // Takes the flag only if it was 0, so exactly one caller runs a cycle; the others get a
        // silence report, not a wait.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return new SecurityWatch.WatchReport { Silence = "A watch cycle is already running." };

        try
        {
            return RunCycleCore();
        }
        finally
        {
            // Cleared in finally so a failed cycle cannot leave the watch permanently marked as
            // running.
            Volatile.Write(ref _running, 0);
        }
    }

    private SecurityWatch.WatchReport RunCycleCore()
    {
        SecurityWatch.WatchReport report;
        try
        {
            var (state, order) = LoadState();

            // Only the latest 200 timeline entries are read each cycle.
            report = SecurityWatch.Observe(SettingsTimeline.Read(null, 200), state, DateTime.UtcNow);

            if (report.HasSomethingToSay)
            {
                // Bounded record in announcement order; a key dropped from
                // the bound may be reported again.
                RecordAnnounced(order, state.Announced,
                    report.Observations.Select(o => o.Key), MaxAnnounced);

                // State is saved before filing, so if filing fails the finding is still marked
                // announced and is not offered again.
                SaveState(state, order);
                // File what is new so it can still be read after the
                // balloon is gone.
                SecurityWatchInbox.Add(report.Observations);
            }
        }
        catch (Exception ex)
        {
            // A failed check is reported as silence, and the reason is kept.
            report = new SecurityWatch.WatchReport { Silence = "The watch cycle failed: " + ex.Message };
        }

        try
        {
            // Both events share one try: if a CycleCompleted listener throws, Observed is not
            // raised for this report.
            CycleCompleted?.Invoke(report);
            if (report.HasSomethingToSay) Observed?.Invoke(report);
        }
        catch
        {
            // A listener threw. The watch keeps running.
        }

        return report;
    }

    private static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dalvoza", "dalvoza-watch.json");

    /// <summary>
    /// Record keys in observation order and keep the newest within the
    /// bound, removing exactly the removed keys' members from the set.
    /// </summary>
    public static void RecordAnnounced(
        List<string> order, HashSet<string> announced, IEnumerable<string> keys, int max)
    {
        foreach (var key in keys)
        {
            // Keys already in the set are skipped, so a repeated key keeps its original, older
            // position in the order.
            if (announced.Add(key)) order.Add(key);
        }
        if (order.Count <= max) return;

        // For example, 499 stored keys plus 3 new gives 502 with max 500, so the 2 oldest leave
        // both the list and the set.
        var removed = order.Count - max;
        for (var i = 0; i < removed; i++) announced.Remove(order[i]);
        order.RemoveRange(0, removed);
    }

    /// <summary>
    /// Read the watch's state: what it has already reported, and since when.
    /// </summary>
    private static (SecurityWatch.WatchState State, List<string> Order) LoadState()
    {
        try
        {
            if (File.Exists(PathOnDisk))
            {
                var parsed = JsonSerializer.Deserialize<Stored>(File.ReadAllText(PathOnDisk));
                if (parsed is not null)
                {
                    // The order is kept too, so the next trim is by age and
                    // not by whatever a set happens to enumerate. The set is
                    // rebuilt from the stored list, and the two agree afterwards.
                    var list = new List<string>();
                    var announced = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var key in parsed.Announced ?? new List<string>())
                    {
                        // Duplicates in the stored list are collapsed to their first position so
                        // the list and set hold the same keys.
                        if (announced.Add(key)) list.Add(key);
                    }
                    return (new SecurityWatch.WatchState { Announced = announced, SinceUtc = parsed.SinceUtc }, list);
                }
            }
        }
        catch
        {
            // A missing or unreadable file is the watch having nothing yet.
        }

        // With no usable state the watch starts counting from now, with nothing announced.
        return (new SecurityWatch.WatchState { SinceUtc = DateTime.UtcNow }, new List<string>());
    }

    private static void SaveState(
        SecurityWatch.WatchState state, List<string> order)
    {
        try
        {
            var path = PathOnDisk;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(
                new Stored { Announced = order, SinceUtc = state.SinceUtc },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort: a watch that cannot write its state will say the
            // same things again next time rather than not say them.
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Marked disposed under the lock so a later Start cannot create a new timer.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// The watch's state on disk.
    /// </summary>
    private sealed class Stored
    {
        /// <summary>
        /// In announcement order, oldest first, so a trim can be oldest-first.
        /// </summary>
        public List<string>? Announced { get; set; }
        public DateTime SinceUtc { get; set; }
    }
}
