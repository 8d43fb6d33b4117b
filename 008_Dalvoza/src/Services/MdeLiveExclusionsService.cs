using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// Reads the *live* list of Microsoft Defender Antivirus exclusions straight from WMI
/// (<c>root\Microsoft\Windows\Defender</c> → <c>MSFT_MpPreference</c>) and adds the
/// registry-backed exclusion lists on top, so either source still yields results when
/// the other is unavailable.
///
/// Every exclusion is classified by risk so an analyst can spot the red flags:
///   • any path/extension/process excluded from scanning,
///   • script hosts and shells (powershell.exe, cmd.exe, wscript.exe ...),
///   • drive roots, system, profile and temp folders, wildcards,
///   • LOLBins (rundll32.exe, regsvr32.exe, mshta.exe ...),
///   • executable file types and catch-all network exclusions.
///
/// Every read is wrapped with its own try/catch and the diagnostics text is returned
/// alongside the snapshot for triage. The service has no UI side effects.
/// </summary>
public static class MdeLiveExclusionsService
{
    private const string MpPrefScope = @"root\Microsoft\Windows\Defender";
    private const string MpPrefClass = "MSFT_MpPreference";

    public sealed record Snapshot(
        IReadOnlyList<MpSupportExclusion> Exclusions,
        string? Error,
        string Diagnostics,
        DateTime CollectedAtUtc)
    {
        public int Total => Exclusions.Count;
        /// <summary>
        /// Risk levels are compared case-insensitively, so "high" and "High" count the same. Labels
        /// outside High/Medium/Low are counted in Total only.
        /// </summary>
        public int HighRiskCount => Exclusions.Count(e => string.Equals(e.RiskLevel, "High", StringComparison.OrdinalIgnoreCase));
        public int MediumRiskCount => Exclusions.Count(e => string.Equals(e.RiskLevel, "Medium", StringComparison.OrdinalIgnoreCase));
        public int LowRiskCount => Exclusions.Count(e => string.Equals(e.RiskLevel, "Low", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Query the local (or given remote) host's Defender exclusions.
    ///
    /// Always returns a non-null snapshot — WMI / registry failures are reported via
    /// <see cref="Snapshot.Error"/> and <see cref="Snapshot.Diagnostics"/>.
    /// </summary>
    public static Snapshot Query(string? targetMachine = null)
    {
        var sink = new List<MpSupportExclusion>();
        var diag = new List<string>();
        string? wmiError = null;

        // --- WMI primary path -------------------------------------------------
        try
        {
            // Remote hosts get twice the local connect timeout (20 s against 10 s) to allow for
            // network latency.
            var scope = WmiConnection.Connect(
                targetMachine,
                MpPrefScope,
                timeout: WmiConnection.IsLocal(targetMachine)
                    ? TimeSpan.FromSeconds(10)
                    : TimeSpan.FromSeconds(20));

            using var searcher = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery($"SELECT * FROM {MpPrefClass}"));
            int instances = 0;
            foreach (System.Management.ManagementObject mo in searcher.Get())
            {
                instances++;
                AddArray(mo, "ExclusionPath", "Path", sink, diag);
                AddArray(mo, "ExclusionExtension", "Extension", sink, diag);
                AddArray(mo, "ExclusionProcess", "Process", sink, diag);
                AddArray(mo, "ExclusionIpAddress", "IP Address", sink, diag);
                AddArray(mo, "ControlledFolderAccessAllowedApplications", "CFA Allowed App", sink, diag);
                AddArray(mo, "AttackSurfaceReductionOnlyExclusions", "ASR Exclusion", sink, diag);
            }

            // Inserted at the front so the instance count heads the diagnostics, above the
            // per-property lines added in the loop.
            diag.Insert(0, $"WMI {MpPrefClass} instances returned: {instances}");
        }
        catch (UnauthorizedAccessException uae)
        {
            wmiError = "Access denied reading MSFT_MpPreference (try elevated). " + uae.Message;
            diag.Add("WMI exception (UnauthorizedAccess): " + uae.Message);
        }
        catch (System.Management.ManagementException me)
        {
            wmiError = "WMI error: " + me.Message;
            diag.Add("WMI exception (ManagementException): " + me.Message);
        }
        catch (Exception ex)
        {
            // Any other failure still leaves the registry pass to run, so the snapshot can hold
            // registry-only results.
            wmiError = ex.Message;
            diag.Add("WMI exception: " + ex.GetType().Name + " " + ex.Message);
        }

        // --- Registry lists ---------------------------------------------------
        // Read from the local registry in addition to WMI when the target is this machine.
        if (WmiConnection.IsLocal(targetMachine))
        try
        {
            // Counted as a difference because the WMI pass may already have filled the sink.
            int before = sink.Count;
            AddFromRegistry(sink, diag);
            diag.Add($"Registry exclusions added: {sink.Count - before}");
        }
        catch (Exception ex)
        {
            diag.Add("Registry exception: " + ex.GetType().Name + " " + ex.Message);
        }

        // GroupBy keeps the first item of each group, and WMI items are added before registry
        // items. So when both sources report the same type and value, the live WMI entry wins. For
        // example, Path "C:\Temp" and Path "c:\temp" collapse to one entry.
        var ordered = sink
            // Dedup on the *full* tuple — collapsing on Value alone would hide
            // "*.exe" under both Extension and Path types.
            .GroupBy(e => (e.Type ?? "").ToLowerInvariant() + "|" + (e.Value ?? "").ToLowerInvariant())
            .Select(g => g.First())
            .OrderByDescending(e => RiskRank(e.RiskLevel))
            .ThenBy(e => e.Type)
            .ThenBy(e => e.Value)
            .ToList();

        // Error carries only the WMI failure. Registry failures appear only in Diagnostics.
        return new Snapshot(ordered, wmiError, string.Join(Environment.NewLine, diag), DateTime.UtcNow);
    }

    // --- helpers -------------------------------------------------------------

    private static void AddArray(System.Management.ManagementObject mo, string property, string typeLabel, List<MpSupportExclusion> sink, List<string> diag)
    {
        object? raw;
        // Reading a property this WMI class does not define throws ManagementException, which is
        // reported as "not present" instead of failing the whole instance.
        try { raw = mo[property]; }
        catch (System.Management.ManagementException)
        {
            diag.Add(property + ": not present on this platform");
            return;
        }
        catch (Exception ex)
        {
            diag.Add(property + ": read failed (" + ex.Message + ")");
            return;
        }

        if (raw is null)
        {
            diag.Add(property + ": null");
            return;
        }

        // WMI returns string arrays or raw strings depending on platform / property
        // mode. Normalise into a string enumerable.
        IEnumerable<object?>? items = raw switch
        {
            string s        => new object?[] { s },
            string[] arr    => arr.Cast<object?>(),
            System.Collections.IEnumerable e => e.Cast<object?>(),
            _ => null
        };
        if (items is null)
        {
            diag.Add(property + ": unsupported value type " + raw.GetType().Name);
            return;
        }

        int before = sink.Count;
        foreach (var item in items)
        {
            // Items are trimmed and blanks are dropped, so arrays with null or whitespace entries
            // add nothing.
            var v = item?.ToString()?.Trim();
            if (string.IsNullOrEmpty(v)) continue;
            sink.Add(new MpSupportExclusion
            {
                Type = typeLabel,
                Value = v,
                Source = "MSFT_MpPreference (live)",
                RiskLevel = ClassifyRisk(typeLabel, v),
            });
        }
        // Logs how many entries this one property contributed.
        diag.Add($"{property}: {sink.Count - before}");
    }

    /// <summary>
    /// Read the same exclusions from the two registry roots Defender keeps them in
    /// (local preferences and policy).
    /// </summary>
    private static void AddFromRegistry(List<MpSupportExclusion> sink, List<string> diag)
    {
        var roots = new (string RelPath, string Source)[]
        {
            (@"SOFTWARE\Microsoft\Windows Defender\Exclusions", "Registry (Local)"),
            (@"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions", "Registry (Policy)")
        };
        var subKeys = new (string Sub, string TypeLabel)[]
        {
            ("Paths",     "Path"),
            ("Extensions","Extension"),
            ("Processes", "Process"),
            ("IpAddresses","IP Address"),
        };

        foreach (var (rel, src) in roots)
        {
            try
            {
                // A missing root key is normal (for example, no policy configured) and is skipped
                // silently.
                using var root = Registry.LocalMachine.OpenSubKey(rel);
                if (root is null) continue;
                foreach (var (sub, label) in subKeys)
                {
                    try
                    {
                        using var k = root.OpenSubKey(sub);
                        if (k is null) continue;
                        int before = sink.Count;
                        // Defender stores each exclusion as a value name under these keys; the
                        // value data is not read.
                        foreach (var name in k.GetValueNames())
                        {
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            sink.Add(new MpSupportExclusion
                            {
                                Type = label,
                                Value = name,
                                Source = src,
                                RiskLevel = ClassifyRisk(label, name),
                            });
                        }
                        // Each subkey gets its own try, so one unreadable subkey does not stop the
                        // others.
                        diag.Add($"{src} {sub}: {sink.Count - before}");
                    }
                    catch (Exception ex) { diag.Add($"{src} {sub}: {ex.Message}"); }
                }
            }
            catch (Exception ex) { diag.Add($"{src} root: " + ex.Message); }
        }
    }

    /// <summary>
    /// Matching is case-insensitive, mirroring the Snapshot counters.
    /// </summary>
    private static int RiskRank(string? risk) => risk?.ToLowerInvariant() switch
    {
        "high"   => 3,
        "medium" => 2,
        "low"    => 1,
        _        => 0
    };

    /// <summary>
    /// Heuristic risk classifier. High-risk shapes: script hosts and LOLBins, drive
    /// roots, system/profile/temp folders and wildcards, executable file types and
    /// catch-all network ranges.
    /// </summary>
    public static string ClassifyRisk(string type, string value)
    {
        // Empty values are never escalated.
        if (string.IsNullOrWhiteSpace(value)) return "Low";
        // Normalize for matching: case + path separators.
        string v = value.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();

        // Process values may be bare names or full paths, so EndsWith matches both "cmd.exe" and
        // "c:\windows\system32\cmd.exe".
        if (string.Equals(type, "Process", StringComparison.OrdinalIgnoreCase))
        {
            // Any process exclusion is a blind spot; shells, script hosts, LOLBins
            // and Office apps are the worst.
            if (new[] {
                "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe",
                "rundll32.exe", "regsvr32.exe", "winword.exe", "excel.exe"
            }.Any(p => v.EndsWith(p)))
                return "High";
            // Every process exclusion is at least Medium.
            return "Medium";
        }

        if (string.Equals(type, "Path", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(type, "CFA Allowed App", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(type, "ASR Exclusion", StringComparison.OrdinalIgnoreCase))
        {
            // Bare drive roots (C:, D:\) — effectively a whole drive goes uncovered;
            // system, profile and temp folders — paths Defender must never be told to give up on.
            if (v.Length <= 3 && v.EndsWith(":")) return "High"; // bare drive root
            if (v.Length <= 3) return "High";
            foreach (var risk in new[] {
                @"\users", @"\users\public", @"\windows", @"\windows\temp",
                @"\windows\system32", @"\temp", @"\tmp", @"\appdata",
                @"\appdata\local", @"\appdata\roaming", @"\programdata",
                @"\downloads", @"\public\downloads", @"\inetpub", @"\program files",
                @"\program files (x86)"}) if (v.EndsWith(risk) || v.Contains(risk + "\\"))
                return "High";
            // Wildcards within drive roots
            if (v.StartsWith("c:\\") && (v.EndsWith("*") || v.EndsWith("*.*"))) return "High";
            return "Medium";
        }

        if (string.Equals(type, "Extension", StringComparison.OrdinalIgnoreCase))
        {
            // Executable and script file types are high-risk; anything else
            // (e.g. *.zip, *.docx) is low-risk.
            var dangerousExt = new[]
            {
                "exe", "dll", "sys", "bat", "cmd", "ps1", "psm1", "vbs", "js", "wsh",
                "wsf", "hta", "msi", "msp", "msu", "scr", "lnk", "jar", "py",
            };
            // Leading "*" and "." are stripped, so "*.exe", ".exe" and "exe" all compare as "exe".
            string ext = v.TrimStart('*', '.').TrimEnd();
            if (dangerousExt.Contains(ext)) return "High";
            if (ext == "*" || ext.Length == 0) return "High";               // wildcard extension
            return "Low";
        }

        if (string.Equals(type, "IP Address", StringComparison.OrdinalIgnoreCase))
        {
            if (v == "0.0.0.0" || v.StartsWith("0.0.0.0/")) return "High";
            if (v.EndsWith("/0")) return "High";
            return "Medium";
        }

        return "Low";
    }

    /// <summary>Human-readable explanation for a given exclusion.</summary>
    public static string ExplainRisk(MpSupportExclusion e)
    {
        // Lower-cased for matching only; the returned text never includes the value.
        string value = (e.Value ?? "").ToLowerInvariant();
        // The switch on Type is case-sensitive and relies on the exact labels produced by AddArray
        // and AddFromRegistry.
        switch (e.Type)
        {
            case "Process":
                if (value.EndsWith("powershell.exe") || value.EndsWith("pwsh.exe"))
                    return "Excluding PowerShell disables AMSI scanning for scripts launched by that process - a common malware evasion.";
                if (value.EndsWith("cmd.exe"))
                    return "Excluding cmd.exe lets any batch / LOLBin chain run unscanned.";
                if (value.EndsWith("wscript.exe") || value.EndsWith("cscript.exe") || value.EndsWith("mshta.exe"))
                    return "Excluding a script host bypasses Defender for the most-abused initial-access vectors.";
                if (value.EndsWith("rundll32.exe") || value.EndsWith("regsvr32.exe"))
                    return "Excluding a LOLBin lets attackers proxy execution unmonitored.";
                if (value.EndsWith("winword.exe") || value.EndsWith("excel.exe"))
                    return "Excluding an Office app skips macro-borne malware scanning.";
                return "Process exclusions skip scanning entirely for everything the process opens.";

            case "Path":
            case "CFA Allowed App":
            case "ASR Exclusion":
                // This uses the raw Value length, so "C:\" (3 characters) counts as a drive root.
                if (e.Value.Length <= 3)
                    return "Excluding an entire drive root creates a global blind spot.";
                if (value.Contains(@"\users"))
                    return "User profile path is writable by everyone - a top malware drop location.";
                if (value.Contains(@"\windows"))
                    return "Excluding any path under \\Windows lets system-resident malware run unscanned.";
                if (value.Contains(@"\temp") || value.Contains(@"\appdata") ||
                    value.Contains(@"\programdata") || value.Contains(@"\downloads"))
                    return "Common malware staging directory - exclusions here are heavily abused.";
                return "Broad path exclusion. Confirm it is scoped to a single application directory.";

            case "Extension":
                return "Excluding an executable file type means Defender ignores those files everywhere on disk.";

            case "IP Address":
                // This message is returned for every IP exclusion, whatever its classified level.
                return "A 0.0.0.0/0 or default-route exclusion disables Network Protection globally.";

            default:
                return "Review whether this exclusion is necessary and as narrow as possible.";
        }
    }
}
