using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Windows;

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
            // The fleet agent's writer serves both: same folders, same file shape, same pruning.
            // The desktop adds what its UI has already loaded to the summary.
            var loaded = new Dictionary<string, object?>();
            AddLoadedValues(loaded);
            return SettingsSnapshotWriter.WriteIfDue(_interval, loaded, force);
        }
        catch { return null; }
        finally { Volatile.Write(ref _running, 0); }
    }

    // ---- what it records -------------------------------------------------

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

    public void Dispose()
    {
        // A callback already running may still finish after the timer is disposed.
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(30);
}
