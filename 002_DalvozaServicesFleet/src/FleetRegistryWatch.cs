using System.Runtime.Versioning;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>Builds and stops the registry watch from signed policy.</summary>
[SupportedOSPlatform("windows")]
public static class FleetRegistryWatch
{
    /// <summary>
    /// Guards the watcher swap and the remembered settings together, so a poll and a Stop never
    /// interleave a half-built watcher.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Revision of the portal's extra targets the running watcher was built with; empty when there
    /// are none, so no extras compares equal to no extras.
    /// </summary>
    private static string s_watch = "";

    // Whether the running watch was built to audit. Remembered either way, because the host
    // reconciles on every poll and the audit can only come off by stopping and starting again.
    private static bool s_audit;

    // Same idea for the file watch. Reconciled through the same path so a policy change takes
    // effect on the next poll instead of waiting for an agent restart.
    private static bool s_files;

    /// <summary>
    /// Reads the signed registry policy once a poll - a few registry reads, no timer of our own.
    /// Idempotent: already watching and policy unchanged means one comparison.
    /// </summary>
    public static void Reconcile(IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            // Policy only. The store is not handed the shared log: IFleetLog isn't safe for
            // concurrent writes and the connector writes to it from its own threads.
            FleetAgentOptions configuration;
            IReadOnlyList<WatchEntry> extra = [];
            using (var policy = new DalvozaFleetPolicyReader())
            {
                // Built without a log, so the store never writes to the shared log from the
                // reconciling thread.
                var store = new PortalConfigurationStore(null, null);
                configuration = FleetOptionsLoader.LoadWithPortal(policy, store);
                if (configuration.AcceptPortalConfiguration)
                    extra = store.Load()?.WatchEntries ?? [];
            }

            FleetFeatureFlags features = configuration.Features;
            // Watching needs all three flags; any one off stops a running watcher on this poll.
            var watching = features.RegistryWatchEnabled
                && features.BrokeredMessagingEnabled
                && features.AnyFleetActivityEnabled;
            var audit = watching && features.RegistryAuditEnabled;
            var files = watching && features.FileWatchEnabled;
            // Only the extra targets are folded into the revision, with an empty flag map, so it
            // changes exactly when the portal's list does.
            var watch = extra.Count == 0
                ? ""
                : ClientSignals.Revision(new Dictionary<string, bool>(), extra);

            lock (Gate)
            {
                var running = RegistryWatcher.Current;
                // Audit and file watch are toggles on the watcher, not its root list, so a
                // change reconciles too: stop, and start again below under the new settings.
                if (running is not null && (!watching || audit != s_audit || files != s_files || !string.Equals(watch, s_watch, StringComparison.Ordinal)))
                    StopCore();

                // Either watching is off, or the running watcher already matches policy and was
                // left alone.
                if (!watching || RegistryWatcher.Current is not null)
                    return;

                var registryRoots = RegistryWatcher.DefaultRoots.Concat(RegistryWatcher.CustomRoots(extra)).ToList();
                var fileTargets = FileChangeLogic.DefaultTargets().Concat(FileChangeLogic.CustomTargets(extra)).ToList();
                var started = new RegistryWatcher(log, audit, registryRoots, null, null, files, fileTargets);
                started.Start();
                // Published only after Start succeeds; if Start throws, Current stays null and the
                // next poll tries again.
                RegistryWatcher.Current = started;
                // Recorded last, after the watcher exists, so a failed start leaves no settings
                // that would later compare as already applied.
                s_audit = audit;
                s_files = files;
                s_watch = watch;
                if (extra.Count > 0)
                    log.Write(FleetLogLevel.Info, $"Watching {extra.Count} extra registry key(s) and file(s) the portal asked for, besides the built-in list.");
            }
        }
        catch (Exception error)
        {
            // Any failure, policy read or start, is logged and left for the next poll rather than
            // taken down with the host.
            log.Write(FleetLogLevel.Warning, "The registry watcher could not be reconciled with policy.", error);
        }
    }

    /// <summary>Stops the watcher, if running. Called on every exit path.</summary>
    public static void Stop()
    {
        lock (Gate) StopCore();
    }

    private static void StopCore()
    {
        // Current is cleared before Dispose, so a concurrent Report sees no watcher instead of a
        // disposing one.
        var running = RegistryWatcher.Current;
        RegistryWatcher.Current = null;
        running?.Dispose();
        // Resetting the hint means a stale change flag from the old watcher is not carried over to
        // the next one.
        FleetChangeHint.Reset();
    }
}
