/*
 * Reads the Device Guard and code-integrity state of the local or a remote machine over WMI and
 * returns it as text labels in an AppControlStatus. GetStatus connects to the DeviceGuard
 * namespace, queries Win32_DeviceGuard and fills the status from the first instance only. Num and
 * NumArray pull integer values out of that instance, and Map, MapVbs and ServiceName turn those
 * codes into text through DeviceGuardDefinitions. Any failure while connecting or querying is
 * swallowed, so callers get whatever fields were set before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Reads the device's current Device Guard / App Control state from
/// Win32_DeviceGuard. Read-only.
/// </summary>
public class AppControlStatusService
{
    /// <summary>
    /// A missing value becomes "Unknown" instead of being looked up.
    /// </summary>
    private static string Map(int? v) => v is null ? "Unknown" : DeviceGuardDefinitions.MapCodeIntegrityPolicy((uint)v);

    private static string MapVbs(int? v) => v is null ? "Unknown" : DeviceGuardDefinitions.MapVbsStatus((uint)v);

    private static string ServiceName(int v) => DeviceGuardDefinitions.SecurityServiceName((uint)v);

    /// <summary>
    /// Tries each property name in order and returns the first one that reads and converts to int.
    /// A name the object lacks throws ManagementException and is skipped, as is a value that fails
    /// conversion. Returns null when no name yields a number.
    /// </summary>
    private static int? Num(ManagementBaseObject mo, params string[] names)
    {
        foreach (var name in names)
        {
            object? raw;
            try { raw = mo[name]; } catch (ManagementException) { continue; }
            if (raw != null)
            {
                try { return Convert.ToInt32(raw); } catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException) { continue; }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns an empty list when the property is not an array or reading it throws. Null items and
    /// items that fail conversion are dropped, so the result can be shorter than the array.
    /// </summary>
    private static IReadOnlyList<int> NumArray(ManagementBaseObject mo, string name)
    {
        try
        {
            if (mo[name] is not System.Array arr) return Array.Empty<int>();
            var list = new List<int>();
            foreach (var item in arr) { if (item != null) { try { list.Add(Convert.ToInt32(item)); } catch { /* ignore */ } } }
            return list;
        }
        catch { return Array.Empty<int>(); }
    }

    public AppControlStatus GetStatus() => GetStatus(null);

    /// <summary>Code-Integrity posture of a local or remote machine — the same WMI read.</summary>
    public AppControlStatus GetStatus(string? targetMachine)
    {
        var status = new AppControlStatus();
        try
        {
            // Blank, "localhost" and "." all count as local; only a remote target gets the longer
            // 20-second timeout.
            bool remote = !string.IsNullOrWhiteSpace(targetMachine)
                && !targetMachine.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !targetMachine.Equals(".", StringComparison.OrdinalIgnoreCase);
            var scope = WmiConnection.Connect(targetMachine, @"root\Microsoft\Windows\DeviceGuard",
                remote ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(10));
            using var dg = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_DeviceGuard"));
            foreach (ManagementObject mo in dg.Get())
            {
                status.KernelModeCodeIntegrity = Map(Num(mo, "CodeIntegrityPolicyEnforcementStatus"));
                // Both spellings of the property name are tried; the first one present wins.
                status.UserModeCodeIntegrity = Map(Num(mo,
                    "UsermodeCodeIntegrityPolicyEnforcementStatus", "UserModeCodeIntegrityPolicyEnforcementStatus"));
                status.DeviceGuardMode = MapVbs(Num(mo, "VirtualizationBasedSecurityStatus"));

                var running = NumArray(mo, "SecurityServicesRunning");
                var configured = NumArray(mo, "SecurityServicesConfigured");
                status.SecurityServicesRunning =
                    running.Select(ServiceName).ToList();
                // Except is a distinct set difference. For example, configured [1, 2, 2, 3] minus
                // running [1] gives [2, 3].
                status.SecurityServicesConfiguredNotRunning =
                    configured.Except(running).Select(ServiceName).ToList();
                // Only the first returned instance is used.
                break;
            }
        }
        catch
        {
            // Device Guard may be unavailable / virtualization-based security not relevant.
        }
        return status;
    }
}
