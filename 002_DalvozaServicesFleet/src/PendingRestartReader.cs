using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>One reason a machine is waiting to be restarted.</summary>
internal sealed record RestartReason(string Component, string Detail, string Kind);

/// <summary>
/// Windows records why a restart is waiting in several places; each of them is read and reported.
///
/// None of the readers uses WMI. The registry keys are read directly, which needs nothing loaded.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PendingRestartReader
{
    private const string Cbs = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
    private const string WindowsUpdate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate";

    /// <summary>What the report carries: the reasons, and whether the restart is for updates.</summary>
    internal static object Read()
    {
        var reasons = new List<RestartReason>();
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the real keys
            // and not the redirected WOW6432Node copies.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            Collect(hklm, reasons);
        }
        catch (Exception) { return new { pending = false }; }

        // The boot time is derived from the current time minus the uptime. With 3,600,000 ms of
        // uptime at 12:00 UTC, it is 11:00 UTC.
        var last = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return Summarize(reasons, last);
    }

    /// <summary>
    /// Whether anything needs a restart right now.
    /// </summary>
    /// <remarks>
    /// Returns null, not false, when the registry could not be read, so a failure to look is not
    /// reported as a machine that needs no restart.
    /// </remarks>
    internal static bool? ReadPending()
    {
        var reasons = new List<RestartReason>();
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            Collect(hklm, reasons);
        }
        catch (Exception) { return null; }
        return IsPending(reasons);
    }

    /// <summary>
    /// What counts as pending from the gathered reasons: updates and other component work, not the
    /// routine file updates many applications leave waiting. Split out so it can be tested without
    /// a machine in a restart state.
    /// </summary>
    internal static bool IsPending(IReadOnlyList<RestartReason> reasons) =>
        reasons.Any(r => r.Kind is "updates" or "other");

    /// <summary>
    /// Turns what was read into what the report says.
    /// </summary>
    internal static object Summarize(IReadOnlyList<RestartReason> reasons, DateTimeOffset lastBootUtc)
    {
        var updates = reasons.Any(r => r.Kind == "updates");
        var other = reasons.Any(r => r.Kind == "other");

        return new
        {
            available = true,
            pending = updates || other,
            updates,
            reason = updates ? "Restart needed to finish updates"
                : other ? "Restart needed for a pending change"
                : reasons.Count > 0 ? "No restart needed (only routine file updates)"
                : "No restart needed",
            lastBootTime = lastBootUtc.ToString("O", CultureInfo.InvariantCulture),
            reasons = reasons.Select(r => new { component = r.Component, detail = r.Detail, kind = r.Kind }).ToArray(),
        };
    }

    /// <summary>Each place that can record a pending restart. Exact key and value names, Microsoft's.</summary>
    private static void Collect(RegistryKey hklm, List<RestartReason> reasons)
    {
        Add(hklm, Cbs + @"\RebootPending", reasons, "Windows servicing", "A component install is waiting on a restart.", "updates");
        Add(hklm, Cbs + @"\RebootInProgress", reasons, "Windows servicing", "A servicing restart is in progress.", "updates");
        Add(hklm, Cbs + @"\PackagesPending", reasons, "Windows servicing", "Update packages are staged and apply at restart.", "updates");
        Add(hklm, WindowsUpdate + @"\Auto Update\RebootRequired", reasons, "Windows Update", "An installed update needs a restart to finish.", "updates");

        // The key existing is not enough here: it counts only when it has at least one subkey.
        using (var key = hklm.OpenSubKey(WindowsUpdate + @"\Services\Pending"))
            if (key is not null && key.SubKeyCount > 0)
                reasons.Add(new("Windows Update", "An update service registration applies at restart.", "updates"));

        using (var key = hklm.OpenSubKey(Cbs + @"\SessionsPending"))
            if (key?.GetValue("Exclusive") is int exclusive && exclusive > 0)
                reasons.Add(new("Windows servicing", "An exclusive servicing session is outstanding.", "updates"));

        using (var active = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName"))
        using (var pending = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName"))
            if (active?.GetValue("ComputerName") is string now && pending?.GetValue("ComputerName") is string later
                && !string.Equals(now, later, StringComparison.OrdinalIgnoreCase))
                reasons.Add(new("Computer rename", "The new computer name applies at restart.", "other"));

        Add(hklm, @"SYSTEM\CurrentControlSet\Services\Netlogon\JoinDomain", reasons, "Domain join", "A domain join finishes at restart.", "other");

        using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Signature Updates"))
            if (key?.GetValue("SignatureUpdatePending") is int sig && sig != 0)
                reasons.Add(new("Microsoft Defender", "A signature update applies at restart.", "other"));

        using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            if (key?.GetValue("PendingFileRenameOperations") is string[] files
                && files.Any(f => !string.IsNullOrWhiteSpace(f)))
                reasons.Add(new("File updates", "Files are staged for replacement at restart, usually applications updating themselves.", "info"));
    }

    private static void Add(RegistryKey hklm, string path, List<RestartReason> reasons,
        string component, string detail, string kind)
    {
        // For these keys, existence alone is the signal. Their values are never read.
        using var key = hklm.OpenSubKey(path);
        if (key is not null) reasons.Add(new(component, detail, kind));
    }
}
