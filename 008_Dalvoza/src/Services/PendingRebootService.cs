/*
 * Builds a pending-restart report for the local or a remote machine by probing registry markers
 * first and WMI classes second, with every finding appended to one shared reasons list that the
 * result carries. GetStatus opens HKLM once and hands that key to each registry check in turn. It
 * then runs the two WMI checks inside their own try block, so a WMI failure gives a successful but
 * partial result rather than a failure. Any exception in the registry phase ends the query with
 * QuerySucceeded false. Checks only ever append, so the registry and WMI Defender checks can each
 * add their own entry.
 */
using System.Management;
using Dalvoza.Models;
using Microsoft.Win32;

namespace Dalvoza.Services;

public static class PendingRebootService
{
    /// <summary>
    /// Registry subpaths under HKLM; checks append child key names to them, and evidence strings
    /// prefix them with HKLM\ so they read as full paths.
    /// </summary>
    private const string CbsRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
    private const string WuAutoUpdate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
    private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";

    /// <summary>
    /// When WmiConnection.IsLocal accepts targetMachine the local 64-bit registry view is read,
    /// otherwise the remote HKLM; deviceControlState gates the driver check, and a null timeout
    /// falls back to ten seconds in each WMI check.
    /// </summary>
    public static PendingRebootStatus GetStatus(
        string? targetMachine = null,
        string? deviceControlState = null,
        TimeSpan? timeout = null)
    {
        var reasons = new List<PendingRebootReason>();
        try
        {
            // Every registry check below shares this one handle, which is disposed when the try
            // block is left.
            using var hklm = OpenHklm(targetMachine);
            if (hklm is null)
                return new PendingRebootStatus { QuerySucceeded = false, Error = "Could not open HKLM on the target." };

            // ---- registry keys -------------------------------------------
            CheckServicing(hklm, reasons);
            CheckWindowsUpdate(hklm, reasons);
            CheckComputerRename(hklm, reasons);
            CheckDomainJoin(hklm, reasons);
            CheckDefenderRegistry(hklm, reasons);
            CheckPendingFileRenames(hklm, reasons);

            // ---- WMI (degrades to PartialResult, never to throwing) --------
            bool partial = false;
            string? wmiErr = null;
            // Both WMI checks share this try, so if the Defender query throws, the Device Control
            // check is skipped as well, which is why the partial error names both as not
            // evaluated; reasons added before the throw stay in the list.
            try
            {
                CheckDefenderWmi(targetMachine, timeout, reasons);
                CheckDeviceControlDriver(targetMachine, deviceControlState, timeout, reasons);
            }
            catch (Exception ex)
            {
                partial = true; // remote WMI unavailable is informational, not fatal
                wmiErr = ex.Message;
            }

            // Reaching here means every registry check finished; Error is set only when the WMI
            // phase failed and carries that exception's message.
            return new PendingRebootStatus
            {
                Reasons = reasons,
                QuerySucceeded = true,
                PartialResult = partial,
                Error = partial ? $"Registry checks completed; WMI checks unavailable ({wmiErr}). Defender platform and Device Control driver state were not evaluated." : null
            };
        }
        catch (Exception ex)
        {
            // A failure opening HKLM or inside any registry check lands here; reasons holds only
            // what the checks before it had added.
            return new PendingRebootStatus { Reasons = reasons, QuerySucceeded = false, Error = ex.Message };
        }
    }

    // ------------------------------------------------------------------ openers

    private static RegistryKey? OpenHklm(string? machine)
        => WmiConnection.IsLocal(machine)
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine!);

    // ------------------------------------------------------------------ checks

    /// <summary>CBS flags: presence of the key IS the signal.</summary>
    private static void CheckServicing(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        // Each of these three markers counts when the key merely exists; its values are not read.
        AddIfKeyExists(hklm, CbsRoot + @"\RebootPending", reasons,
            "Windows Servicing", "A component install is waiting on a restart.", RebootSeverity.Warning);
        AddIfKeyExists(hklm, CbsRoot + @"\RebootInProgress", reasons,
            "Windows Servicing", "A servicing restart is already in progress.", RebootSeverity.Warning);
        AddIfKeyExists(hklm, CbsRoot + @"\PackagesPending", reasons,
            "Windows Servicing", "Packages are staged and apply on the next restart.", RebootSeverity.Warning);

        // SessionsPending counts only when its Exclusive value converts to a positive integer; a
        // missing key, missing value or unconvertible value all give 0 through ToInt and add
        // nothing.
        using var sessions = hklm.OpenSubKey(CbsRoot + @"\SessionsPending");
        if (sessions is not null && ToInt(sessions.GetValue("Exclusive")) > 0)
        {
            reasons.Add(new PendingRebootReason
            {
                Component = "Windows Servicing",
                Detail = "An exclusive servicing session is outstanding.",
                Evidence = @"HKLM\" + CbsRoot + @"\SessionsPending\Exclusive",
                Severity = RebootSeverity.Warning
            });
        }
    }

    private static void CheckWindowsUpdate(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        AddIfKeyExists(hklm, WuAutoUpdate + @"\RebootRequired", reasons,
            "Windows Update", "An installed update requires a restart to finish.", RebootSeverity.Warning);
        AddIfKeyExists(hklm, WuAutoUpdate + @"\PostRebootReporting", reasons,
            "Windows Update", "An update is waiting to report its result after restart.", RebootSeverity.Informational);

        // Any subkey under Services\Pending counts, whatever its name or contents; a key with no
        // subkeys adds nothing.
        using var svc = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Services\Pending");
        if (svc is not null && svc.SubKeyCount > 0)
        {
            reasons.Add(new PendingRebootReason
            {
                Component = "Windows Update",
                Detail = "An update service registration applies on the next restart.",
                Evidence = @"HKLM\" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Services\Pending",
                Severity = RebootSeverity.Warning
            });
        }
    }

    private static void CheckComputerRename(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        // Compares the name in use with the name configured for the next boot; both must be
        // non-blank, and a case-only difference is not a rename, so PC-01 against pc-01 adds
        // nothing while PC-01 against PC-02 adds one Warning.
        using var active = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName");
        using var pending = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName");
        var a = active?.GetValue("ComputerName") as string;
        var p = pending?.GetValue("ComputerName") as string;
        if (!string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(p)
            && !string.Equals(a, p, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add(new PendingRebootReason
            {
                Component = "Computer Rename",
                Detail = $"Rename from '{a}' to '{p}' applies on restart.",
                Evidence = @"HKLM\SYSTEM\CurrentControlSet\Control\ComputerName",
                Severity = RebootSeverity.Warning
            });
        }
    }

    private static void CheckDomainJoin(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        AddIfKeyExists(hklm, @"SYSTEM\CurrentControlSet\Services\Netlogon\JoinDomain", reasons,
            "Domain Join", "A domain join completes on the next restart.", RebootSeverity.Warning);
        AddIfKeyExists(hklm, @"SYSTEM\CurrentControlSet\Services\Netlogon\AvoidSpnSet", reasons,
            "Domain Join", "A domain operation completes on the next restart.", RebootSeverity.Warning);
    }

    /// <summary>Defender-specific RebootRequired signal (registry side).</summary>
    private static void CheckDefenderRegistry(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        // Any non-zero SignatureUpdatePending counts, negatives included; a missing key or
        // unconvertible value reads as 0 and adds nothing.
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Signature Updates");
        if (key is not null && ToInt(key.GetValue("SignatureUpdatePending")) != 0)
        {
            reasons.Add(new PendingRebootReason
            {
                Component = "Microsoft Defender",
                Detail = "A signature update is staged and applies on the next restart.",
                Evidence = @"HKLM\SOFTWARE\Microsoft\Windows Defender\Signature Updates\SignatureUpdatePending",
                Severity = RebootSeverity.Critical,
                DegradesProtection = true
            });
        }
    }

    /// <summary>Defender-specific RebootRequired signal (WMI side).</summary>
    private static void CheckDefenderWmi(string? machine, TimeSpan? timeout, List<PendingRebootReason> reasons)
    {
        try
        {
            // Exceptions from connecting or querying are rethrown below and caught by GetStatus,
            // which marks the result partial.
            var scope = WmiConnection.Connect(machine, @"root\Microsoft\Windows\Defender",
                timeout ?? TimeSpan.FromSeconds(10));
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT RebootRequired FROM MSFT_MpComputerStatus"));
            foreach (System.Management.ManagementObject mo in searcher.Get())
            {
                var raw = mo["RebootRequired"];
                // A null or non-boolean RebootRequired is treated as false, and each returned
                // instance reporting true adds its own Critical reason.
                bool required = raw is bool b ? b : false;
                if (required)
                {
                    reasons.Add(new PendingRebootReason
                    {
                        Component = "Microsoft Defender",
                        Detail = "Defender requires a restart to finish applying a platform or engine update.",
                        Evidence = "MSFT_MpComputerStatus.RebootRequired",
                        Severity = RebootSeverity.Critical,
                        DegradesProtection = true
                    });
                }
            }
        }
        catch
        {
            // WMI unavailable - registry check already ran; the caller marks the result partial.
            throw;
        }
    }

    private static void CheckDeviceControlDriver(string? machine, string? deviceControlState, TimeSpan? timeout, List<PendingRebootReason> reasons)
    {
        // Returns without touching WMI when no state is supplied or it lacks the text Enabled,
        // compared case-insensitively, so the driver query runs only for a state the caller
        // reports as enabled.
        if (string.IsNullOrWhiteSpace(deviceControlState)) return;
        // Only care when Device Control is configured-but-not-loaded.
        if (!deviceControlState.Contains("Enabled", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var scope = WmiConnection.Connect(machine, @"root\cimv2",
                timeout ?? TimeSpan.FromSeconds(10));
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT State FROM Win32_SystemDriver WHERE Name='WdDevFlt'"));
            bool anyEntry = false, allRunning = false;
            foreach (System.Management.ManagementObject mo in searcher.Get())
            {
                anyEntry = true;
                allRunning = string.Equals(mo["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase);
            }
            // A reason is added when no WdDevFlt row comes back or the State check fails; anyEntry
            // then picks between the not-present and not-running wording.
            if (!anyEntry || !allRunning)
            {
                reasons.Add(new PendingRebootReason
                {
                    Component = "Defender Device Control",
                    Detail = anyEntry
                        ? "Device Control is configured but its WdDevFlt driver is not running - restart to begin enforcing. Device Control reports Enabled but is enforcing nothing."
                        : "Device Control is configured but the WdDevFlt driver is not present - restart to load it.",
                    Evidence = "Win32_SystemDriver WdDevFlt vs MSFT_MpComputerStatus.DeviceControlState",
                    Severity = RebootSeverity.Critical,
                    DegradesProtection = true
                });
            }
        }
        catch { throw; }
    }

    private static void CheckPendingFileRenames(RegistryKey hklm, List<PendingRebootReason> reasons)
    {
        using var key = hklm.OpenSubKey(SessionManager);
        // The value must read back as a string array, as a multi-string registry value does; a
        // missing key, missing value or other type returns with nothing added.
        if (key?.GetValue("PendingFileRenameOperations") is not string[] raw) return;
        // Blank entries are dropped before counting, so a value holding only empty strings adds no
        // reason.
        var ops = raw.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (ops.Count == 0) return;

        // Is that set touching Defender / antimalware paths?
        var defenderOps = ops.Where(o => o.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase)
                                    || o.Contains("MsMpEng", StringComparison.OrdinalIgnoreCase)
                                    || o.Contains(@"\Microsoft\Windows Defender", StringComparison.OrdinalIgnoreCase))
                             .ToList();
        // The branches are exclusive: if any entry matches a Defender marker, only the matching
        // count is reported, as Critical, and other staged entries go unreported. For example,
        // four entries, one blank and one containing MsMpEng, yield one Critical reason reading 1
        // Defender file(s).
        if (defenderOps.Count > 0)
        {
            reasons.Add(new PendingRebootReason
            {
                Component = "Microsoft Defender",
                Detail = $"{defenderOps.Count} Defender file(s) are staged for replacement on restart.",
                Evidence = @"HKLM\" + SessionManager + @"\PendingFileRenameOperations",
                Severity = RebootSeverity.Critical,
                DegradesProtection = true
            });
        }
        else
        {
            // App self-updates are normal traffic on a clean image - keep it
            // informational but say so rather than hiding it.
            reasons.Add(new PendingRebootReason
            {
                Component = "File Updates",
                Detail = $"{ops.Count} file(s) staged for replacement on restart "
                       + "(typically application self-updates; no security impact).",
                Evidence = @"HKLM\" + SessionManager + @"\PendingFileRenameOperations",
                Severity = RebootSeverity.Informational
            });
        }
    }

    // ------------------------------------------------------------------ helpers

    private static void AddIfKeyExists(RegistryKey hklm, string path, List<PendingRebootReason> reasons,
        string component, string detail, RebootSeverity severity)
    {
        // Existence alone decides: the handle is disposed on return, its values are never read,
        // and the evidence is the full HKLM path that was opened.
        using var key = hklm.OpenSubKey(path);
        if (key is null) return;
        reasons.Add(new PendingRebootReason { Component = component, Detail = detail, Evidence = @"HKLM\" + path, Severity = severity });
    }

    private static int ToInt(object? value)
    {
        // Returns 0 for null and for anything Convert.ToInt32 rejects, such as non-numeric text, a
        // binary value or a number beyond int range, so callers compare against 0 without their
        // own error handling; the string "3" yields 3.
        try { return value is null ? 0 : Convert.ToInt32(value); }
        catch { return 0; }
    }
}
