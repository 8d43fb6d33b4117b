using System.Diagnostics;
using System.Text.RegularExpressions;
using Dalvoza.Models;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// Reads the <b>live</b> ASR (Attack Surface Reduction) rule state — distinguishing what
/// policy has pushed to the device from what has been set directly on it.
///
/// ### What this reads, and how
///
/// * <b>Policy Manager registry value</b> (<c>Policy Manager\ASRRules</c>) — a packed
///   <c>GUID=Mode;GUID=Mode</c> string listing only the configured rules. Missing key / missing
///   value is normal on a device with no such policy applied.
///
/// * The classic GPO Exploit Guard key (<c>...\Exploit Guard\ASR\Rules</c>, flat individual REG_SZ
///   values per rule). Both keys are always read and merged case-insensitively on the normalized
///   GUID; Policy Manager wins on a conflict.
///
/// * <b>Live local state</b> via <c>Get-MpPreference</c> — arrays pairing every configured rule ID
///   with its current mode (<c>AttackSurfaceReductionRules_Ids</c> / <c>..._Actions</c>), i.e. the
///   rules actually in force on the device right now regardless of where the configuration came
///   from. Only read for the local machine.
///
/// Get-MpPreference is invoked via <c>powershell.exe</c> in a short-lived child process.
/// </summary>
public static partial class AsrRuleStateService
{
    private const string PolicyManagerKey =
        @"SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager";
    private const string ExploitGuardAsrKey =
        @"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR\Rules";

    private static readonly Regex GuidRegex = new(
        @"^\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Loads the live ASR rule state, merging Policy Manager, the legacy GPO Exploit Guard registry
    /// values, and Get-MpPreference's own "what's actually configured right now" view.
    /// </summary>
    /// <param name="targetMachine">
    /// Device to read. Null/empty/"localhost" reads the local registry and runs
    /// Get-MpPreference locally; any other value reads that machine's registry remotely
    /// (<see cref="RegistryKey.OpenRemoteBaseKey(RegistryHive, string)"/>). Get-MpPreference is
    /// only queried for the LOCAL machine — for a remote target the result degrades to
    /// registry-only and <see cref="AsrRuleStateResult.EffectiveStateAvailable"/> is false.
    /// </param>
    /// <param name="ct">Cancellation token for the off-thread work.</param>
    /// <returns>
    /// An unreadable/missing registry key is normal on an unconfigured device (not an error);
    /// a failure to open the registry or to run the cmdlet lands in
    /// <see cref="AsrRuleStateResult.Diagnostics"/> / <see cref="AsrRuleStateResult.Warning"/>
    /// instead of an exception.
    /// </returns>
    public static Task<AsrRuleStateResult> LoadAsync(string? targetMachine, CancellationToken ct = default) =>
        Task.Run(() => LoadCore(targetMachine, ct), ct);

    private static async Task<AsrRuleStateResult> LoadCore(string? targetMachine, CancellationToken ct)
    {
        var diagnostics = new List<string>();
        var isRemote = IsRemoteHost(targetMachine);

        // --- 1. Registry reads (Policy Manager + legacy Exploit Guard) ---
        RegistryKey baseKey;
        try
        {
            // For a remote host this can throw if the machine is unreachable or its remote
            // registry service is unavailable. Locally it returns the shared LocalMachine key.
            baseKey = OpenHive(targetMachine);
        }
        catch (Exception ex)
        {
            // A failure to open the hive is the only early return. It yields an empty rule list
            // rather than the catalog, because no source could be read.
            return new AsrRuleStateResult
            {
                Rules = [],
                EffectiveStateAvailable = false,
                Warning = $"Could not open the registry on '{targetMachine}': {ex.Message}",
                Diagnostics = $"Remote registry open failed: {ex.Message}"
            };
        }

        // Disposing Registry.LocalMachine here is harmless for the local case, and it releases the
        // remote handle for a remote target.
        using (baseKey)
        {
            var policyManagerMap = ReadPackedRegistryRules(baseKey, PolicyManagerKey, "ASRRules", diagnostics);
            var exploitGuardMap = ReadExploitGuardRules(baseKey, diagnostics);

            // --- 2. Live local state via Get-MpPreference ---
            // Only spawnable for the local machine, so a remote target gets registry-only.
            var liveMap = new Dictionary<string, AsrMode>(StringComparer.OrdinalIgnoreCase);
            bool effectiveAvailable = false;
            string? warning = null;

            if (isRemote)
            {
                warning = "Target is a remote machine - Get-MpPreference cannot be read, so only registry-backed policy is shown. " +
                          "Locally-set rules on that device will not appear.";
                diagnostics.Add("Get-MpPreference: skipped (remote target).");
            }
            else
            {
                // ConfigureAwait(false) keeps the continuation on the pool thread, since LoadCore
                // already runs inside Task.Run.
                var live = await ReadFromMpPreferenceAsync(ct).ConfigureAwait(false);
                if (live.Error is not null)
                {
                    warning = $"Could not read live rule state from Get-MpPreference: {live.Error} Showing registry-backed policy only.";
                    diagnostics.Add($"Get-MpPreference failed: {live.Error}");
                }
                else
                {
                    // The map is replaced only on success. On failure liveMap stays empty, and
                    // every rule falls back to its policy mode.
                    liveMap = live.Map;
                    effectiveAvailable = true;
                    diagnostics.Add($"Get-MpPreference: {liveMap.Count} rule(s).");
                }
            }

            diagnostics.Add($"Policy Manager registry: {policyManagerMap.Count} rule(s).");
            diagnostics.Add($"Exploit Guard GPO registry: {exploitGuardMap.Count} rule(s).");

            // --- 3. Merge: full catalog + every GUID surfaced by any source ---
            var allIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeding with the catalog means every known rule appears in the result even when no
            // source mentions it.
            foreach (var entry in DefenderPolicyService.EnumerateAsrCatalog())
                allIds.Add(Normalize(entry.Guid));
            foreach (var id in policyManagerMap.Keys) allIds.Add(id);
            foreach (var id in exploitGuardMap.Keys) allIds.Add(id);
            foreach (var id in liveMap.Keys) allIds.Add(id);
            // This must run after every source is added, since any of them, including the catalog,
            // may contribute "".
            allIds.Remove(""); // Normalize() returns "" for unreadable/non-GUID input.

            var rules = new List<AsrRuleState>();
            foreach (var guid in allIds)
            {
                // Cancellation is checked once per rule. Registry reads before this loop are not
                // interrupted.
                ct.ThrowIfCancellationRequested();

                // All three maps use OrdinalIgnoreCase and normalized keys, so one GUID from
                // different sources resolves to the same entry.
                var hasPolicyManager = policyManagerMap.TryGetValue(guid, out var pmMode);
                var hasExploitGuard = exploitGuardMap.TryGetValue(guid, out var egMode);
                var hasLive = liveMap.TryGetValue(guid, out var liveMode);

                // Policy-backed mode: Policy Manager wins, Exploit Guard is the fallback.
                AsrMode? policyMode = hasPolicyManager
                    ? pmMode
                    : (hasExploitGuard ? egMode : null);

                // Displayed mode: the live, local-level reading; falls back to policy-backed mode
                // when Get-MpPreference reported nothing for the rule.
                var displayMode = hasLive ? liveMode : policyMode.GetValueOrDefault(AsrMode.NotConfigured);

                AsrSource source;
                // Source precedence matches policyMode: Policy Manager, then Group Policy, then a
                // live-only configured rule.
                if (hasPolicyManager)
                    source = AsrSource.PolicyManager;
                else if (hasExploitGuard)
                    source = AsrSource.GroupPolicy;
                else if (hasLive && liveMode != AsrMode.NotConfigured)
                    // No policy anywhere, but Defender reports the rule configured — set locally.
                    source = AsrSource.Local;
                else if (isRemote)
                    // Remote branch: Get-MpPreference has no remote spawn path here, so with no
                    // policy source found at all we can't know whether a local rule is set or
                    // not — report Unknown rather than asserting NotConfigured.
                    source = AsrSource.Unknown;
                else
                    source = AsrSource.NotConfigured;

                var name = DefenderPolicyService.GetAsrRuleName(guid);
                rules.Add(new AsrRuleState
                {
                    Guid = guid,
                    Name = string.IsNullOrEmpty(name) ? "Unknown ASR rule (not in catalog)" : name,
                    Category = DefenderPolicyService.GetAsrCategory(guid),
                    Mode = displayMode,
                    PolicyMode = policyMode,
                    EffectiveMode = hasLive ? liveMode : null,
                    Source = source
                });
            }

            // Configured rules first, then by Mode severity (Block/Warn/Audit before Disabled/
            // NotConfigured), then alphabetical. Hides nothing.
            var sorted = rules
                .OrderByDescending(r => r.IsConfigured)
                .ThenBy(r => ModeSortOrder(r.Mode))
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new AsrRuleStateResult
            {
                Rules = sorted,
                EffectiveStateAvailable = effectiveAvailable,
                Diagnostics = string.Join(" ", diagnostics),
                Warning = warning
            };
        }
    }

    /// <summary>
    /// True when <paramref name="host"/> names a machine other than this one.
    /// </summary>
    internal static bool IsRemoteHost(string? host) =>
        !string.IsNullOrWhiteSpace(host) &&
        !host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(".", StringComparison.OrdinalIgnoreCase) &&
        !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the registry hive to read from — <see cref="Registry.LocalMachine"/> for local,
    /// or a remote base key for an explicit machine target.
    /// </summary>
    internal static RegistryKey OpenHive(string? host)
    {
        if (!IsRemoteHost(host))
            return Registry.LocalMachine;
        // The null-forgiving operator is sound because IsRemoteHost returns true only for a
        // non-blank host.
        return RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host!);
    }

    /// <summary>Sort key that puts actively-enforcing modes first.</summary>
    private static int ModeSortOrder(AsrMode mode) => mode switch
    {
        AsrMode.Block => 0,
        AsrMode.Warn => 1,
        AsrMode.Audit => 2,
        AsrMode.Disabled => 3,
        AsrMode.NotConfigured => 4,
        _ => 5
    };

    // --- Policy Manager packed value ("GUID=Mode;GUID=Mode") ---

    private static Dictionary<string, AsrMode> ReadPackedRegistryRules(RegistryKey hive, string keyPath, string valueName, List<string> diag)
    {
        var map = new Dictionary<string, AsrMode>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = hive.OpenSubKey(keyPath);
            // A missing key or value yields an empty map: no such policy is applied.
            var packed = key?.GetValue(valueName)?.ToString();
            if (string.IsNullOrWhiteSpace(packed)) return map;

            foreach (var pair in packed.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var guid = Normalize(pair[..eq]);
                if (guid.Length == 0) continue;
                map[guid] = ParseMode(pair[(eq + 1)..].Trim());
            }
        }
        catch (Exception ex)
        {
            diag.Add($"Registry '{keyPath}\\{valueName}' read failed: {ex.Message}");
        }
        return map;
    }

    // --- Legacy classic GPO / Exploit Guard registry value (flat individual REG_SZ per rule) ---

    private static Dictionary<string, AsrMode> ReadExploitGuardRules(RegistryKey hive, List<string> diag)
    {
        var map = new Dictionary<string, AsrMode>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var ruleKey = hive.OpenSubKey(ExploitGuardAsrKey);
            // A missing key yields an empty map, which is the normal case on a device without this
            // GPO.
            if (ruleKey is null) return map; // Key not present.

            foreach (var name in ruleKey.GetValueNames())
            {
                // Skip the unnamed default value (empty string name) GetValueNames returns for it.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var guid = Normalize(name);
                if (guid.Length == 0) continue;

                // Non-string values are converted through ToString, so a DWORD 1 reads as "1" and
                // parses the same as REG_SZ "1".
                var raw = ruleKey.GetValue(name)?.ToString()?.Trim() ?? "";
                map[guid] = ParseMode(raw);
            }
        }
        catch (Exception ex)
        {
            // A read failure keeps whatever entries were parsed before the exception and records
            // the reason instead of throwing.
            diag.Add($"Registry '{ExploitGuardAsrKey}' read failed: {ex.Message}");
        }
        return map;
    }

    /// <summary>
    /// Reads Get-MpPreference in a short-lived powershell.exe process.
    /// Applies <paramref name="ct"/> plus a fixed 30s ceiling via a linked cancellation token
    /// so a hung cmdlet unwinds instead of pinning the worker thread.
    /// </summary>
    private static async Task<(Dictionary<string, AsrMode> Map, string? Error)> ReadFromMpPreferenceAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, AsrMode>(StringComparer.OrdinalIgnoreCase);

        const string script =
            "$p = Get-MpPreference; $ids = @($p.AttackSurfaceReductionRules_Ids); $acts = @($p.AttackSurfaceReductionRules_Actions); " +
            "for ($i = 0; $i -lt $ids.Count; $i++) { Write-Output \"$($ids[$i])=$($acts[$i])\" }";

        // Embedded double quotes are backslash-escaped so the script survives being passed as one
        // quoted -Command argument.
        var psi = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{script.Replace("\"", "\\\"")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null) return (map, "could not start powershell.exe");

            // Start reading stdout/stderr CONCURRENTLY with the wait — if we awaited
            // proc.StandardOutput.ReadToEndAsync() AFTER proc.WaitForExitAsync() with a large
            // enough payload the child process would block on its own pipe-full write and
            // deadlock, hanging us for the full 30s CancelAfter timeout.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30s ceiling is linked to the caller's token, so either one firing ends the wait
            // through the same catch below.
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree stops a hung cmdlet from outliving the timeout. A kill
                // that races with a natural exit is ignored.
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* best-effort */ }
                return (map, "timed out");
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            // A non-zero exit with empty stderr is not treated as an error. Whatever stdout held
            // is still parsed, possibly yielding an empty map.
            if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(stderr))
                return (map, $"exit {proc.ExitCode}: {stderr.Trim()}");

            // Output lines look like "GUID=Action". Splitting on '\n' leaves a trailing '\r' on
            // Windows output, which the Trim below removes.
            foreach (var line in stdout.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                var eq = trimmed.IndexOf('=');
                // A result of 0 means an empty id before '=', and -1 means no separator. Both
                // lines are skipped rather than parsed.
                if (eq <= 0) continue;
                var guid = Normalize(trimmed[..eq]);
                if (guid.Length == 0) continue;
                // A later duplicate id overwrites an earlier one. An action that is missing
                // because the Actions array is shorter than the Ids array parses as NotConfigured.
                map[guid] = ParseMode(trimmed[(eq + 1)..].Trim());
            }
            return (map, null);
        }
        catch (Exception ex)
        {
            return (map, ex.Message);
        }
    }

    /// <summary>
    /// Unrecognised action values, including an empty string, map to NotConfigured rather than
    /// throwing. For example, "6" becomes Warn and "3" becomes NotConfigured.
    /// </summary>
    private static AsrMode ParseMode(string raw) => raw switch
    {
        "0" => AsrMode.Disabled,
        "1" => AsrMode.Block,
        "2" => AsrMode.Audit,
        "5" => AsrMode.NotConfigured,
        "6" => AsrMode.Warn,
        _ => AsrMode.NotConfigured
    };

    /// <summary>
    /// Returns the canonical unbraced uppercase GUID, or "" when <paramref name="raw"/> isn't a
    /// valid GUID (value names it can't parse are simply not recognised rather than thrown).
    /// </summary>
    private static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var trimmed = raw.Trim();
        // The regex allows an optional brace on either side independently, and Trim then strips
        // whichever braces are present.
        if (!GuidRegex.IsMatch(trimmed)) return "";
        // For example, "{d4f940ab-401b-4efc-aadc-ad5f3c50688a}" becomes
        // "D4F940AB-401B-4EFC-AADC-AD5F3C50688A". This gives every source the same key form, so
        // the merge sees one entry per rule.
        return trimmed.Trim('{', '}').ToUpperInvariant();
    }
}
