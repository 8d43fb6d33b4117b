using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>Turns file system notifications into the shared protection event shape.</summary>
[SupportedOSPlatform("windows")]
internal sealed class FileChangeWatcher : IDisposable
{
    private const int DebounceMilliseconds = 1500;
    private const int ActorRetryMilliseconds = 2000;
    private const int ActorQueryCap = 500;
    private const int MaxAttempts = 3;
    private const int MaxDirtyNames = 500;
    private const int BufferSize = 16 * 1024;

    private readonly IFleetLog _log;
    private readonly bool _auditRequested;
    private readonly Action<List<RegistryChangeEvent>> _sink;
    private readonly List<Target> _targets;
    private readonly Func<List<GroupPolicyWindow>> _groupPolicyWindows;
    private readonly int _retryMilliseconds;
    private readonly ManualResetEvent _stop = new(false);
    private readonly AutoResetEvent _wake = new(false);
    private readonly string _self = Environment.ProcessPath;

    private Thread _thread;
    private volatile bool _auditing;

    /// <summary>Watches the given targets, or the default ones when none are passed.</summary>
    internal FileChangeWatcher(IFleetLog log, bool audit, Action<List<RegistryChangeEvent>> sink,
        IReadOnlyList<FileTarget> targets = null, Func<List<GroupPolicyWindow>> groupPolicyWindows = null,
        int retryMilliseconds = 60_000)
    {
        _log = log;
        _auditRequested = audit;
        _sink = sink;
        _targets = (targets ?? FileChangeLogic.DefaultTargets()).Select(t => new Target(t)).ToList();
        _groupPolicyWindows = groupPolicyWindows ?? RegistryChangeLogic.ReadGroupPolicyWindows;
        // A floor of 50 ms keeps a zero or negative setting from turning retries into a busy loop.
        _retryMilliseconds = Math.Max(50, retryMilliseconds);
    }

    internal int Armed => _targets.Count(t => t.Armed);
    internal bool Auditing => _auditing;

    /// <summary>Arms the native watchers, takes an initial snapshot, then processes changes.</summary>
    internal void Start()
    {
        if (_thread is not null)
        {
            return;
        }

        _thread = new Thread(Run) { IsBackground = true, Name = "Dalvoza file watcher" };
        _thread.Start();
    }

    /// <summary>Stops the watcher.</summary>
    public void Dispose()
    {
        _stop.Set();
        var thread = _thread;
        // A Dispose called from the watcher thread itself must not join that thread, or it would
        // wait on itself.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            // The join is bounded so Dispose returns even if a pass is stuck, for example in an
            // actor query.
            thread.Join(TimeSpan.FromSeconds(10));
        }

        foreach (var target in _targets)
        {
            target.Disarm();
        }

        _stop.Dispose();
        _wake.Dispose();
    }

    private void Run()
    {
        try
        {
            if (_auditRequested)
            {
                _auditing = FileAuditSetup.TryEnable(_targets.Select(t => t.Spec).ToList(), _log);
            }

            // Arm before snapshotting: an event occurring while the snapshot scan runs must bank up in the
            // buffer rather than fall between the snapshot and the first processing pass.
            foreach (var target in _targets)
            {
                if (TryArm(target))
                {
                    // The initial scan uses all so existing files form the baseline, and its
                    // locked names are dropped rather than queued.
                    target.Snapshot = Scan(target, all: true, new HashSet<string>(), out _);
                }
                else
                {
                    // Targets whose directory is missing or cannot be watched start with an empty
                    // snapshot and are retried later.
                    target.RetryAt = Environment.TickCount64 + _retryMilliseconds;
                }
            }

            _log.Write(FleetLogLevel.Info,
                $"File watcher is running on {Armed} of {_targets.Count} targets.");

            var handles = new WaitHandle[] { _stop, _wake };
            while (true)
            {
                try
                {
                    // Index 0 is the stop handle. A wake or a timeout both fall through to
                    // processing.
                    if (WaitHandle.WaitAny(handles, NextTimeout()) == 0)
                    {
                        break;
                    }

                    ProcessDue(Environment.TickCount64);
                }
                catch (Exception ex)
                {
                    _log.Write(FleetLogLevel.Warning, "File watcher hit an error and will continue.", ex);
                    // Prevent a tight failure loop from spinning against a permanent condition.
                    if (_stop.WaitOne(5000))
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Write(FleetLogLevel.Error, "File watcher stopped.", ex);
        }
    }

    private int NextTimeout()
    {
        long? due = null;
        foreach (var target in _targets)
        {
            // The earliest of all pending debounce deadlines and re-arm times decides how long the
            // loop may sleep. With none pending, the wait is infinite (-1) until a signal or stop
            // arrives.
            foreach (var candidate in new[] { target.DueAt(), target.RetryAt })
            {
                if (candidate is long at && (due is null || at < due))
                {
                    due = at;
                }
            }
        }

        return due is long value
            ? (int)Math.Clamp(value - Environment.TickCount64, 0, int.MaxValue)
            : -1;
    }

    private void ProcessDue(long now)
    {
        var batch = new List<(Target Target, FileChange Change)>();

        foreach (var target in _targets)
        {
            // A watcher error may queue events the dead watcher never delivers.
            if (target.RearmNeeded)
            {
                target.RearmNeeded = false;
                if (!TryArm(target))
                {
                    target.RetryAt = now + _retryMilliseconds;
                }
            }

            if (target.RetryAt is long retryAt && retryAt <= now)
            {
                target.RetryAt = null;
                if (TryArm(target))
                {
                    // Rescan everything: files may have appeared while the directory could not be watched.
                    target.Mark(null, now);
                }
                else
                {
                    target.RetryAt = now + _retryMilliseconds;
                }
            }

            if (!target.TakeDue(now, out var all, out var names))
            {
                continue;
            }

            var current = Scan(target, all, names, out var locked);
            // The diff runs only on the names scanned, since the snapshot copy keeps all other
            // entries unchanged.
            foreach (var change in FileChangeLogic.Diff(target.Snapshot, current))
            {
                batch.Add((target, change));
            }

            target.Snapshot = current;

            foreach (var name in locked)
            {
                // Retry after the editor releases the file; the queue stays bounded by the dirty cap.
                target.Mark(name, now + DebounceMilliseconds);
            }

            // Re-apply the audit rule after changes so that files created since arming are covered too.
            if (_auditing && target.Spec.AuditPath is not null && !target.Spec.AuditSubtree
                && !target.Spec.AuditFolderFiles && batch.Any(b => ReferenceEquals(b.Target, target)))
            {
                FileAuditSetup.EnsureRule(target.Spec.AuditPath, false, _log, false);
            }
        }

        if (batch.Count > 0)
        {
            Record(batch);
        }
    }

    private void Record(List<(Target Target, FileChange Change)> batch)
    {
        // Many file writes are one operation (an editor save is a create, several writes and a rename).
        // Stamp the whole batch once and label it once.
        var at = DateTimeOffset.UtcNow;
        // Group policy windows are read once per batch, so all events in one batch share the same
        // labelling.
        var windows = _groupPolicyWindows();
        var events = batch.Select(b => FileChangeLogic.ToEvent(b.Target.Spec.Directory, b.Change, at, windows))
            .ToList();
        if (_auditing)
        {
            events = NameActors(events, at);
        }
        _sink(events);
    }

    /// <summary>Attributes the batch's events.</summary>
    /// <remarks>
    /// An audit record may not be readable yet when the batch is processed, so events left without an actor
    /// are matched once more against a second query after a short wait, unless the watcher is stopping.
    /// </remarks>
    private List<RegistryChangeEvent> NameActors(List<RegistryChangeEvent> events, DateTimeOffset at)
    {
        var writes = FileActorResolver.Query(FileActorResolver.Since(at), ActorQueryCap, _log);
        var named = events.Select(e => Name(e, writes, at)).ToList();

        // The second query runs only if some event is still unnamed. A stop during the wait skips
        // it so Dispose is not held up by the retry delay.
        if (named.Any(e => e.Actor.Length == 0) && !_stop.WaitOne(ActorRetryMilliseconds))
        {
            writes = FileActorResolver.Query(FileActorResolver.Since(at), ActorQueryCap, _log);
            // Events already named keep the actor from the first query, so only the gaps are
            // filled.
            named = named.Select(e => e.Actor.Length == 0 ? Name(e, writes, at) : e).ToList();
        }

        return named;
    }

    private RegistryChangeEvent Name(RegistryChangeEvent e, List<FileAuditWrite> writes, DateTimeOffset at)
    {
        // The process's own path is passed so its own file accesses are not matched as the actor.
        var write = FileActorResolver.Match(writes, e.Key, e.Name, at, _self);
        return write is null ? e : e with { Actor = write.Actor, ActorProcess = write.Process };
    }

    /// <summary>Snapshots the target. <paramref name="all"/> rescans every known name and the directory's
    /// files — after an overflow, when the exact set is unknown.</summary>
    private static Dictionary<string, string> Scan(Target target, bool all,
        HashSet<string> names, out List<string> locked)
    {
        locked = [];
        // Starts from the previous snapshot so names not rescanned keep their old fingerprints and
        // the diff reports only what was actually read.
        var scan = new Dictionary<string, string>(target.Snapshot, StringComparer.OrdinalIgnoreCase);
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

        if (all)
        {
            foreach (var name in target.Snapshot.Keys)
            {
                wanted.Add(name);
            }

            try
            {
                foreach (var path in Directory.EnumerateFiles(target.Spec.Directory, target.Spec.Filter)
                    .Take(200))
                {
                    wanted.Add(Path.GetFileName(path));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        foreach (var name in wanted)
        {
            // The watcher filter is coarse; this is the final classification boundary.
            if (!FileChangeLogic.Matches(target.Spec.Filter, name))
            {
                continue;
            }

            var hash = FileChangeLogic.Fingerprint(Path.Combine(target.Spec.Directory, name));
            if (hash is null)
            {
                // Locked: retry next pass rather than record a transient read failure as a change.
                if (target.Attempt(name) < MaxAttempts)
                {
                    locked.Add(name);
                    continue;
                }

                // Known names go through Succeeded below so the attempt count is cleared and the
                // marker is compared like any other fingerprint.
                hash = "(unreadable)";
            }

            target.Succeeded(name);
            if (hash == "(absent)")
            {
                scan.Remove(name);
            }
            else if (scan.Count < 200 || scan.ContainsKey(name))
            {
                scan[name] = hash;
            }
        }

        return scan;
    }

    private bool TryArm(Target target)
    {
        // Any earlier watcher is disposed first, so re-arming never leaves two watchers signalling
        // the same target.
        target.Disarm();
        try
        {
            if (!Directory.Exists(target.Spec.Directory))
            {
                return false;
            }

            var watcher = new FileSystemWatcher(target.Spec.Directory)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime,
                InternalBufferSize = BufferSize,
            };
            watcher.Changed += (_, e) => Signal(target, e.Name);
            watcher.Created += (_, e) => Signal(target, e.Name);
            watcher.Deleted += (_, e) => Signal(target, e.Name);
            watcher.Renamed += (_, e) =>
            {
                // Both names are marked so the old one is seen as gone and the new one as present.
                Signal(target, e.OldName);
                Signal(target, e.Name);
            };
            watcher.Error += (_, _) =>
            {
                target.RearmNeeded = true;
                // Unknown loss: rescan everything this watcher had seen.
                Signal(target, null);
            };
            watcher.EnableRaisingEvents = true;

            target.Watcher = watcher;
            target.Armed = true;

            // Also audit files created after startup (for instance a newly placed hosts-like file).
            var auditPath = target.Spec.AuditPath;
            if (_auditing && auditPath is not null)
            {
                FileAuditSetup.EnsureRule(auditPath, target.Spec.AuditSubtree, _log, target.Spec.AuditFolderFiles);
            }

            return true;
        }
        catch (Exception)
        {
            // A watcher that was built but failed to start is released, and the target stays
            // unarmed for the retry timer.
            target.Disarm();
            return false;
        }
    }

    private void Signal(Target target, string name)
    {
        // After stop no new work is queued. The wake handle may already be disposed, which the
        // catch below ignores.
        if (_stop.WaitOne(0))
        {
            return;
        }

        target.Mark(name, Environment.TickCount64 + DebounceMilliseconds);
        try
        {
            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>One watched directory with its snapshot and debounce state.</summary>
    private sealed class Target
    {
        private readonly object _gate = new();
        private readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _attempts = new(StringComparer.OrdinalIgnoreCase);
        private bool _all;
        private long? _dirtyAt;

        public Target(FileTarget spec)
        {
            Spec = spec;
            Snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        internal FileTarget Spec { get; }
        internal FileSystemWatcher Watcher { get; set; }
        internal Dictionary<string, string> Snapshot { get; set; }
        internal long? RetryAt { get; set; }
        internal volatile bool Armed;
        internal volatile bool RearmNeeded;

        internal void Mark(string name, long dueAt)
        {
            lock (_gate)
            {
                // A nameless signal (buffer overflow) cannot be targeted. A very large named burst also
                // falls back to a snapshot rescan: memory remains bounded and deletes/renames are still
                // represented, rather than retaining attacker-chosen filenames without limit.
                if (name is null || _dirty.Count >= MaxDirtyNames)
                {
                    _all = true;
                }
                else
                {
                    _dirty.Add(name);
                }

                // Only the first mark since the last take sets the due time, so a steady stream of
                // changes cannot push processing back forever. A burst starting at tick 10000 is
                // due at 11500 even if signals keep arriving.
                _dirtyAt ??= dueAt;
            }
        }

        internal long? DueAt()
        {
            lock (_gate)
            {
                return _dirtyAt;
            }
        }

        internal bool TakeDue(long now, out bool all, out HashSet<string> names)
        {
            lock (_gate)
            {
                // Nothing is taken until the debounce deadline has passed, so files are not
                // fingerprinted in the middle of a burst.
                if (_dirtyAt is not long at || at > now)
                {
                    all = false;
                    names = [];
                    return false;
                }

                all = _all;
                // A copy is handed out so marks arriving during the scan go into a fresh set for
                // the next pass.
                names = new HashSet<string>(_dirty, StringComparer.OrdinalIgnoreCase);
                _all = false;
                _dirty.Clear();
                _dirtyAt = null;
                return true;
            }
        }

        internal int Attempt(string name)
        {
            lock (_gate)
            {
                _attempts[name] = _attempts.GetValueOrDefault(name) + 1;
                return _attempts[name];
            }
        }

        internal void Succeeded(string name)
        {
            lock (_gate)
            {
                _attempts.Remove(name);
            }
        }

        internal void Disarm()
        {
            Armed = false;
            var watcher = Watcher;
            Watcher = null;
            if (watcher is not null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
    }
}
