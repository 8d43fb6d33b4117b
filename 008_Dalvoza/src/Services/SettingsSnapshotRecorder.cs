using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Dalvoza.Services.Agent;

namespace Dalvoza.Services;

/// <summary>
/// Records a settings snapshot every 8 hours while the app runs, so that a
/// config that drifts is diffable later. When the fleet agent service is
/// running it records the snapshots instead, so this stands aside.
/// </summary>
public sealed class SettingsSnapshotRecorder : IDisposable
{
    public const int MaxFiles = 90;
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(8);
    public const string DisableVariable = "DALVOZA_DISABLE_SETTINGS_SNAPSHOTS";

    private readonly Func<MainViewModel?> _viewModel;
    private readonly TimeSpan _interval;
    private Timer? _timer;
    private int _running;
    private readonly object _gate = new();

    public SettingsSnapshotRecorder(Func<MainViewModel?> viewModel, TimeSpan? interval = null)
    {
        _viewModel = viewModel;
        _interval = interval ?? DefaultInterval;
    }

    public static bool Disabled =>
        Environment.GetEnvironmentVariable(DisableVariable) is "1" or "true" or "True";

    private static bool ServiceIsRunning()
    {
        try
        {
            // Any failure to query the service, including it not being installed, counts as not
            // running, so this recorder takes over.
            using var sc = new ServiceController("DalvozaFleetAgent");
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    public void Start()
    {
        if (Disabled) return;
        lock (_gate)
        {
            // The first check comes 3 minutes after start, then every 30 minutes; the interval
            // test decides whether a check writes anything. Calling Start twice keeps the one
            // timer.
            _timer ??= new Timer(_ => TryRecord(), null,
                                 FirstCheck, CheckEvery);
        }
    }

    /// <summary>One check. The path of the snapshot written, or null. Safe on
    /// any thread and never throws.</summary>
    public string? TryRecord(bool force = false)
    {
        // The fleet agent service records instead.
        if (!force && ServiceIsRunning()) return null;
        // A second caller while a record is in progress gets null rather than waiting, so a timer
        // tick and a forced record never write two snapshots at once.
        if (Interlocked.Exchange(ref _running, 1) == 1) return null;
        try
        {
            var folder = WritableFolder();
            if (folder is null) return null;
            if (!force)
            {
                var last = NewestSnapshotUtc(folder);
                // With the 8 hour default and 10 minutes of slack, a snapshot 7h55m old is
                // replaced, one 7h45m old is not; no snapshot at all always records.
                if (last is { } t && DateTime.UtcNow - t < _interval - Slack) return null;
            }

            var doc = Build();
            var path = Write(folder, doc);
            Prune(folder);
            return path;
        }
        catch { return null; }
        finally { Volatile.Write(ref _running, 0); }
    }

    // ---- where the snapshots go ------------------------------------------

    /// <summary>Machine folder first, falling back to the per-user folder
    /// when that is not writable.</summary>
    public static string? WritableFolder()
    {
        foreach (var folder in Folders())
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The probe name carries the process id so two processes testing the same folder
                // do not delete each other's probe.
                var probe = Path.Combine(folder, ".write-test-" + Environment.ProcessId);
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return folder;
            }
            catch { }
        }
        return null;
    }

    public static IReadOnlyList<string> Folders() =>
        [SettingsTimeline.DefaultCacheFolder(), UserFolder()];

    public static string UserFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Dalvoza", "cache");

    private static DateTime? NewestSnapshotUtc(string folder)
    {
        try
        {
            // Max over an empty sequence of nullable values is null, so an empty folder reads as
            // "no snapshot yet".
            return new DirectoryInfo(folder).GetFiles("snapshot_*.json")
                .Select(f => (DateTime?)f.LastWriteTimeUtc).Max();
        }
        catch { return null; }
    }

    // ---- what it records -------------------------------------------------

    private Dictionary<string, object?> Build()
    {
        // The inventory is capped at 10000 values; the meta block below records whether the cap
        // was hit.
        var inventory = PolicyInventoryService.Collect(10000);
        var summary = new Dictionary<string, object?>
        {
            ["Hostname"] = Environment.MachineName,
            ["OsVersion"] = Environment.OSVersion.VersionString,
        };
        AddLoadedValues(summary);
        return new Dictionary<string, object?>
        {
            ["SchemaVersion"] = "1.0",
            ["CollectedUtc"] = DateTime.UtcNow,
            ["MachineName"] = Environment.MachineName,
            ["OsVersion"] = Environment.OSVersion.VersionString,
            ["CollectorVersion"] = typeof(SettingsSnapshotRecorder).Assembly.GetName().Version?.ToString() ?? "",
            ["Summary"] = summary,
            ["PolicyInventory"] = inventory.Values,
            // The cap and the omissions, so the timeline can say what a
            // snapshot does not contain rather than reading as "nothing set".
            ["PolicyInventoryMeta"] = new PolicyInventoryMeta
            {
                ValueCount = inventory.Count,
                Truncated = inventory.Truncated,
                Elevated = inventory.Elevated,
                TruncatedRoots = inventory.TruncatedRoots,
                CountsByArea = inventory.CountsByArea,
                Unreadable = inventory.Unreadable,
            },
        };
    }

    /// <summary>What this user's UI has already produced — the same numbers the
    /// UI shows, without re-running any of the collection.</summary>
    private void AddLoadedValues(Dictionary<string, object?> summary)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            // View-model state is read on the UI thread; the values are copied out and merged into
            // the summary here, off that thread.
            foreach (var pair in dispatcher.Invoke(() =>
            {
                var values = new Dictionary<string, object?>();
                var vm = _viewModel();
                if (vm is null) return values;

                var defender = vm.DefenderStatus;
                // The other Defender fields are only recorded when real-time protection has a
                // value, which treats an empty status as "not loaded yet" rather than "off".
                if (!string.IsNullOrWhiteSpace(defender.RealTimeProtection))
                {
                    // Any value other than these three, including "Disabled" or an unknown string,
                    // records false.
                    values["RealTimeProtectionEnabled"] = defender.RealTimeProtection switch
                    {
                        "Enabled" or "On" or "True" => true,
                        _ => false,
                    };
                    if (defender.IsTamperProtected is { } t)
                        values["TamperProtectionEnabled"] = t;
                    if (!string.IsNullOrWhiteSpace(defender.CloudProtection))
                        values["CloudSyncEnabled"] = defender.CloudProtection.Contains(
                            "Enabled", StringComparison.OrdinalIgnoreCase)
                            || defender.CloudProtection is "On" or "True";
                    if (!string.IsNullOrWhiteSpace(defender.AMRunningMode))
                        values["DefenderRunningMode"] = defender.AMRunningMode;
                    if (!string.IsNullOrWhiteSpace(defender.DeviceControlState))
                        values["DeviceControlStatus"] = defender.DeviceControlState;
                    if (!string.IsNullOrWhiteSpace(defender.DeviceControlDefaultEnforcement))
                        values["DeviceControlDefaultEnforcement"] = defender.DeviceControlDefaultEnforcement;
                    if (!string.IsNullOrWhiteSpace(defender.SmartAppControl))
                        values["SmartAppControlState"] = defender.SmartAppControl;
                }

                if (vm.AsrRuleStates.Count > 0)
                {
                    values["AsrTotalRules"] = vm.AsrTotalRules;
                    values["AsrBlockModeRules"] = vm.AsrBlockingCount;
                    values["AsrAuditModeRules"] = vm.AsrAuditCount;
                }

                if (vm.WdacPolicies.Count > 0)
                {
                    values["AppControlPolicyCount"] = vm.AppControlTotalPolicies;
                    // Any enforced policy makes the whole mode "Enforced"; otherwise any audit
                    // policy makes it "Audit".
                    values["AppControlEnforcementMode"] = vm.AppControlEnforcedCount > 0
                        ? "Enforced" : vm.AppControlAuditCount > 0 ? "Audit" : "Deployed";
                }

                return values;
            }))
                summary[pair.Key] = pair.Value;
        }
        catch { }
    }

    private static string Write(string folder, Dictionary<string, object?> doc)
    {
        // The name's timestamp has second resolution, so two forced records within the same second
        // share a name and the later replaces the earlier.
        var name = $"snapshot_{Environment.MachineName}_{DateTime.UtcNow:yyyyMMddTHHmmssZ}.json";
        var path = Path.Combine(folder, name);
        // Written whole then moved into place, so a reader never sees half a file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc));
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    private static void Prune(string folder)
    {
        // Counted by file rather than age, so a machine that was off for a month
        // does not immediately discard its own history.
        try
        {
            // Newest first, so the 90 most recent by write time are kept and anything older is
            // deleted. A file that cannot be deleted is left for the next pass.
            foreach (var old in new DirectoryInfo(folder).GetFiles("snapshot_*.json")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxFiles))
            {
                try { old.Delete(); } catch { }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // A callback already running may still finish after the timer is disposed.
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);
    /// <summary>So a check that lands just short of the interval still takes
    /// the slot instead of waiting for the next check.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(10);
}
