using System.Text.RegularExpressions;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

// Notices changes to policy-related Windows settings instead of rereading
// them all. The point is to answer "what changed the last time this went
// wrong".
//
// Each root gets its own signal and is re-armed after every notification.
// A notified root is reread after a short debounce and diffed against the
// values held from the previous read.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RegistryWatcher : IDisposable
{
    private const int DebounceMilliseconds = 1500;
    private const int RetryMilliseconds = 300000;
    private const int ActorRetryMilliseconds = 2000;
    private const int ActorQueryCap = 500;

    // Name covers subkeys being added or deleted; LastSet covers value writes.
    private const uint NotifyName = 1;
    private const uint NotifyLastSet = 4;

    /// <summary>
    /// Volatile so a watcher published on one thread is seen whole on others.
    /// </summary>
    private static volatile RegistryWatcher? s_current;

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle key, bool watchSubtree,
        uint filter, Microsoft.Win32.SafeHandles.SafeWaitHandle waitEvent, bool asynchronous);

    // The process-wide watcher, if one is running.
    internal static RegistryWatcher? Current
    {
        get => s_current;
        set => s_current = value;
    }

    // What a fresh install watches: two policy roots sized for whole trees,
    // the local policy roots, the app-control policy, firewall rules, and
    // the system policies key.
    internal static IReadOnlyList<(string Path, int Budget)> DefaultRoots { get; } =
    [
        (@"SOFTWARE\Policies", 2500),
        (@"SOFTWARE\Microsoft\PolicyManager\current\device", 2500),
        .. PolicySettingsHandler.LocalRoots.Select(r => (r.Item1, r.Item3)),
        (@"SYSTEM\CurrentControlSet\Control\CI\Policy", 100),
        (@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy", 1000),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", 100)
    ];

    // Budget for each root an operator adds.
    internal const int CustomBudget = 500;

    // What an operator asked to watch beyond DefaultRoots. Only registry
    // entries are taken here.
    internal static IReadOnlyList<(string Path, int Budget)> CustomRoots(IEnumerable<WatchEntry> entries)
    {
        var roots = new List<(string, int)>();
        roots.AddRange(WatchRules.Valid(entries)
            .Where(e => WatchRules.IsRegistry(e.Kind))
            .Select(e => (e.Location, CustomBudget)));
        return roots;
    }

    private readonly IFleetLog _log;
    private readonly RegistryKey _baseKey;
    private readonly bool _auditRequested;
    private readonly RegistryChangeRing _ring = new(1000);
    private readonly List<Root> _roots;
    private readonly ManualResetEvent _stop = new(false);
    private readonly Func<List<GroupPolicyWindow>> _groupPolicyWindows;

    // This process's own path, passed along when naming the writer of a change.
    private readonly string _self = Environment.ProcessPath!;
    private Thread? _thread;
    private readonly FileChangeWatcher? _files;
    private volatile bool _auditing;
    private DateTimeOffset _since;

    internal RegistryWatcher(IFleetLog log, bool audit,
        IReadOnlyList<(string Path, int Budget)>? roots = null, RegistryKey? baseKey = null,
        Func<List<GroupPolicyWindow>>? groupPolicyWindows = null, bool fileWatch = false,
        IReadOnlyList<FileTarget>? fileTargets = null)
    {
        _log = log;
        _auditRequested = audit;
        _baseKey = baseKey ?? Registry.LocalMachine;
        _roots = (roots ?? DefaultRoots).Select(r => new Root(r.Path, r.Budget)).ToList();
        _groupPolicyWindows = groupPolicyWindows ?? RegistryChangeLogic.ReadGroupPolicyWindows;
        // The file watcher feeds the same ring through RecordFileEvents and shares the group
        // policy windows.
        _files = fileWatch ? new FileChangeWatcher(log, audit, RecordFileEvents, fileTargets, _groupPolicyWindows, 60000) : null;
    }

    internal void Start()
    {
        // A second Start does nothing; one thread serves all roots.
        if (_thread is not null)
        {
            return;
        }

        _since = DateTimeOffset.UtcNow;
        _thread = new Thread(Run) { IsBackground = true, Name = "Dalvoza registry watcher" };
        _thread.Start();
        _files?.Start();
    }

    public void Dispose()
    {
        // The file watcher is disposed first, before the stop event is set.
        _files?.Dispose();
        _stop.Set();
        var thread = _thread;
        // Dispose on the watcher thread itself skips the join, since a thread cannot wait on
        // itself.
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            // After at most ten seconds, keys, events and the stop event are disposed whether or
            // not the thread has ended.
            thread.Join(TimeSpan.FromSeconds(10));
        }

        foreach (var root in _roots)
        {
            root.Key?.Dispose();
            root.Event.Dispose();
        }

        _stop.Dispose();
    }

    internal RegistryChangesResult Report()
    {
        // Only the newest 300 of the up to 1000 ring entries are reported; truncated says whether
        // older ones were left out.
        var (events, truncated) = _ring.Newest(300);
        return new RegistryChangesResult
        {
            Available = _thread is not null && !_stop.WaitOne(0),
            Auditing = _auditing || (_files?.Auditing ?? false),
            Elevated = PolicySettingsHandler.IsElevated(),
            WatchingSinceUtc = _since == default ? null : _since,
            WatchedKeys = _roots.Count(r => r.Armed),
            WatchedFiles = _files?.Armed ?? 0,
            Truncated = truncated,
            Events = events
        };
    }

    private void Run()
    {
        try
        {
            if (_auditRequested)
            {
                _auditing = RegistryAuditSetup.TryEnable(_roots.Select(r => r.Path).ToList(), _log);
            }

            foreach (var root in _roots)
            {
                // A failed arm is retried once its retry time comes due. The
                // baseline is taken either way.
                if (!TryArm(root))
                {
                    // Unarmed roots come back every five minutes (300000 ms), with no limit on the
                    // number of tries.
                    root.RetryAt = Environment.TickCount64 + RetryMilliseconds;
                }

                // Taken after arming, so a write that lands between the read and the arm still
                // signals the event and is diffed later.
                root.Snapshot = Take(root);
            }

            _log.Write(FleetLogLevel.Info,
                $"Registry watcher is running on {_roots.Count(r => r.Armed)} of {_roots.Count} keys.");

            var handles = new WaitHandle[_roots.Count + 1];
            handles[0] = _stop;
            for (var i = 0; i < _roots.Count; i++)
            {
                handles[i + 1] = _roots[i].Event;
            }

            while (true)
            {
                try
                {
                    var timeout = NextTimeout();
                    // Index 0 is the stop event, so a stop wins over any root signalled at the
                    // same time; a root at index i is signalled as i + 1.
                    var which = WaitHandle.WaitAny(handles, timeout);
                    if (which == 0)
                    {
                        return;
                    }

                    // One clock reading serves the whole pass, so every deadline in ProcessDue is
                    // compared against the same moment.
                    var notified = Environment.TickCount64;
                    if (which != WaitHandle.WaitTimeout)
                    {
                        var root = _roots[which - 1];
                        // A manual-reset event stays signalled until reset, so it is cleared
                        // before re-arming; resetting after the arm could swallow a notification
                        // that arrived in between.
                        root.Event.Reset();

                        // Each notification consumes the registration, so the root is re-armed at
                        // once to keep catching writes made during the debounce.
                        if (!TryArm(root))
                        {
                            root.RetryAt = notified + RetryMilliseconds;
                        }

                        // Keep the first deadline rather than restart it - a key written
                        // steadily would otherwise never be diffed until it quit.
                        root.DirtyAt ??= notified + DebounceMilliseconds;
                    }

                    ProcessDue(notified);
                }
                catch (Exception error)
                {
                    // One bad pass must not end the watcher.
                    _log.Write(FleetLogLevel.Warning, "Registry watcher hit an error and will continue.", error);
                    // Waits five seconds after an error, so a failure that repeats every pass does
                    // not spin the thread, and still exits promptly on stop.
                    if (_stop.WaitOne(5000))
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Reached only when setup or the outer loop throws; the watcher thread then ends.
            _log.Write(FleetLogLevel.Error, "Registry watcher stopped.", error);
        }
    }

    private int NextTimeout()
    {
        long? next = null;
        foreach (var root in _roots)
        {
            foreach (var due in new[] { root.DirtyAt, root.RetryAt })
            {
                if (due is { } at && (next is null || at < next))
                {
                    next = at;
                }
            }
        }

        // Returns -1 (wait forever) when nothing is pending. Deadlines already past clamp to 0, so
        // WaitAny returns at once and ProcessDue handles them.
        return next is { } moment
            ? (int)Math.Clamp(moment - Environment.TickCount64, 0, int.MaxValue)
            : -1;
    }

    private void ProcessDue(long now)
    {
        var changes = new List<RegistryValueChange>();
        foreach (var root in _roots)
        {
            if (root.RetryAt is { } retry && retry <= now)
            {
                root.RetryAt = null;
                if (TryArm(root))
                {
                    // A root that comes back after a failed arm may have changed unseen, so it is
                    // diffed on this same pass rather than waiting for the next notification.
                    root.DirtyAt = now;
                }
                else
                {
                    root.RetryAt = now + RetryMilliseconds;
                }
            }

            if (root.DirtyAt is { } dirty && dirty <= now)
            {
                root.DirtyAt = null;
                // The diff runs against the snapshot from the previous read, so changes made while
                // the root was unarmed still show up once it is read again.
                var after = Take(root);
                changes.AddRange(RegistryChangeLogic.Diff(root.Snapshot, after));
                root.Snapshot = after;
            }
        }

        if (changes.Count > 0)
        {
            Record(changes);
        }
    }

    private void Record(List<RegistryValueChange> batch)
    {
        var at = DateTimeOffset.UtcNow;

        // Read per batch, not once at start, so the windows are current.
        var windows = _groupPolicyWindows();

        var events = batch.Select(c =>
        {
            // All events of one batch share one timestamp, so they are all attributed against the
            // same windows.
            var (origin, detail) = RegistryChangeLogic.Attribute(c.Key, at, windows);
            return new RegistryChangeEvent
            {
                AtUtc = at,
                Key = c.Key,
                Name = c.Name,
                Kind = c.Kind,
                Before = c.Before,
                After = c.After,
                Origin = origin,
                OriginDetail = detail
            };
        }).ToList();

        // With auditing on, name the process behind each change.
        if (_auditing)
        {
            events = NameActors(events, at);
        }

        foreach (var change in events)
        {
            _ring.Add(change);
        }
        // The count is reported even when auditing named no actors.
        FleetChangeHint.Record(events.Count);
    }

    private void RecordFileEvents(List<RegistryChangeEvent> events)
    {
        foreach (var change in events) _ring.Add(change);
        FleetChangeHint.Record(events.Count);
    }

    private List<RegistryChangeEvent> NameActors(List<RegistryChangeEvent> events, DateTimeOffset at)
    {
        // Queries writes from RegistryActorResolver.Since(at), capped at 500 records
        // (ActorQueryCap), and matches each event by key and value name.
        var writes = RegistryActorResolver.Query(RegistryActorResolver.Since(at), ActorQueryCap, _log);
        var named = events.Select(e => Name(e, writes, at)).ToList();

        // The audit record of a write can lag behind the change itself, so
        // unnamed events get one more query after a short wait.
        if (named.Any(e => e.Actor.Length == 0) && !_stop.WaitOne(ActorRetryMilliseconds))
        {
            writes = RegistryActorResolver.Query(RegistryActorResolver.Since(at), ActorQueryCap, _log);
            named = named.Select(e => e.Actor.Length == 0 ? Name(e, writes, at) : e).ToList();
        }

        return named;
    }

    private RegistryChangeEvent Name(RegistryChangeEvent e, List<RegistryAuditWrite> writes, DateTimeOffset at)
    {
        // This process's own path is passed to the matcher along with the writes.
        var actor = RegistryActorResolver.Match(writes, e.Key, e.Name, at, _self);
        return actor is null ? e : e with { Actor = actor.Actor, ActorProcess = actor.Process };
    }

    private Dictionary<string, string> Take(Root root)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var key = _baseKey.OpenSubKey(root.Path);
            if (key is not null)
            {
                // Collection stops at the root's budget, so a large tree is read only in part.
                RegistryChangeLogic.Collect(key, root.Path, values, root.Budget, 0);
            }
        }
        catch (Exception)
        {
            // A missing or unreadable root reads as empty on both sides of the
            // diff, so it produces no events and no noise.
        }

        return values;
    }

    private bool TryArm(Root root)
    {
        // Cleared first, so Report counts a root as watched only while its current registration
        // stands.
        root.Armed = false;
        try
        {
            root.Key ??= _baseKey.OpenSubKey(root.Path);
            if (root.Key is null)
            {
                return false;
            }

            // The whole subtree, asynchronously: the root's event is signalled
            // on the next change and waited on in Run.
            if (RegNotifyChangeKeyValue(
                    root.Key.Handle,
                    watchSubtree: true,
                    NotifyName | NotifyLastSet,
                    root.Event.SafeWaitHandle,
                    asynchronous: true) != 0)
            {
                // A key whose registration failed is closed and cleared, so the next try opens it
                // afresh instead of reusing the handle.
                root.Key.Dispose();
                root.Key = null;
                return false;
            }

            root.Armed = true;
            return true;
        }
        catch (Exception)
        {
            root.Key?.Dispose();
            root.Key = null;
            return false;
        }
    }

    private sealed class Root(string path, int budget)
    {
        internal string Path { get; } = path;
        internal int Budget { get; } = budget;
        internal ManualResetEvent Event { get; } = new(false);
        internal RegistryKey? Key { get; set; }
        /// <summary>
        /// Volatile because Report reads it from another thread while the watcher thread sets it.
        /// </summary>
        internal volatile bool Armed;
        internal Dictionary<string, string> Snapshot { get; set; } = new(StringComparer.Ordinal);
        internal long? DirtyAt { get; set; }
        internal long? RetryAt { get; set; }
    }
}
