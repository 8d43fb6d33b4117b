using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;
using Microsoft.Win32;

namespace Dalvoza.Services
{
    /// <summary>
    /// Writes, removes and reverts ASR exclusions.
    ///
    /// Every add/remove goes through a typed Windows PowerShell command and is:
    ///   1. validated up front (broad paths, expiry sanity, policy-management notice);
    ///   2. for removals, verified afterwards against live state, because silent removal failures
    ///      are a known long-standing Defender complaint;
    ///   3. recorded in the toolkit's own ledger.
    ///
    /// Temporary exclusions are reverted without the UI being open: the toolkit registers a
    /// scheduled task that runs an auto-generated sweep script.
    /// </summary>
    public static class AsrExclusionWriterService
    {
        public const string RemoteWriteBlockedMessage =
            "ASR exclusions can only be written to this machine. The current target is a remote " +
            "machine, so nothing was changed. Set the target back to localhost to manage this " +
            "machine's exclusions, or deploy the exclusion to the remote device through Intune or " +
            "Group Policy.";

        private const string SweepTaskName = @"\Dalvoza\ASR Exclusion Sweep";
        private const string SweepScriptName = "asr-exclusion-sweep.ps1";

        // ---------------- environment detection ----------------

        public static AsrManagementState DetectManagementState()
        {
            try
            {
                using var pm = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager");
                if (pm is not null)
                {
                    foreach (var name in pm.GetValueNames())
                    {
                        // Any value whose name starts with "ASR" under Policy Manager is enough to
                        // count as managed; the values themselves are not inspected.
                        if (name.StartsWith("ASR", StringComparison.OrdinalIgnoreCase))
                        {
                            return new AsrManagementState
                            {
                                IsPolicyManaged = true,
                                ManagingKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager",
                                Detail = "ASR settings on this device are managed by Intune or Group Policy (Policy Manager). "
                                       + "Local exclusions may be overwritten at the next policy refresh."
                            };
                        }
                    }
                }
                using var gpo = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR");
                // The mere existence of the GPO ASR key counts as managed, even if it is empty.
                if (gpo is not null)
                {
                    return new AsrManagementState
                    {
                        IsPolicyManaged = true,
                        ManagingKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR",
                        Detail = "ASR settings on this device are managed by Group Policy. "
                               + "Local exclusions may be overwritten at the next policy refresh."
                    };
                }
            }
            catch (Exception ex)
            {
                // Could not read policy keys - do not pretend we know.
                return new AsrManagementState { IsPolicyManaged = false, Detail = "Could not determine management state: " + ex.Message };
            }
            return new AsrManagementState { IsPolicyManaged = false, Detail = "No Intune/GPO-managed ASR policy detected. Local exclusions should persist." };
        }

        private static bool? _tamperProtectedCache;

        /// <summary>
        /// Tamper Protection silently reverts local exclusion changes. Defender does NOT error when
        /// it happens - the add returns success and the exclusion simply is not there - so the tool
        /// has to know it is on to set expectations correctly.
        /// </summary>
        public static bool IsTamperProtected()
        {
            // Cached for the life of the process, so toggling Tamper Protection while the toolkit
            // runs is not noticed until restart. A read error caches false.
            if (_tamperProtectedCache.HasValue) return _tamperProtectedCache.Value;
            try
            {
                using var defFeatures = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Features");
                var value = defFeatures?.GetValue("TamperProtection");
                // Any value other than an int 5, or a missing key, counts as not protected.
                _tamperProtectedCache = value is int i && i == 5; // 5 = fully enabled
            }
            catch
            {
                _tamperProtectedCache = false;
            }
            return _tamperProtectedCache.Value;
        }

        // ---------------- plan (pure - no side effects) ----------------

        public static AsrExclusionPlan BuildPlan(AsrExclusionScope scope, AsrExclusionKind kind,
            string ruleGuid, string ruleName, string path, DateTime? expiresUtc,
            AsrManagementState? managementState = null, AsrExclusionPolicy policy = null)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            // fleet policy bounds ---------------------------------------
            policy ??= AsrExclusionPolicy.Load();
            // Hours are measured from now, so a planned expiry 90 minutes out gives 1.5. Permanent
            // exclusions, and temporary ones with no expiry, pass null so the policy rules on the
            // kind alone.
            double? hours = kind == AsrExclusionKind.Temporary && expiresUtc.HasValue
                ? (expiresUtc.Value - DateTime.UtcNow).TotalHours
                : null;
            var policyError = policy.ValidateDuration(
                isPermanent: kind == AsrExclusionKind.Permanent,
                requestedHours: hours);
            if (policyError is not null) errors.Add(policyError);


            // Surrounding quotes are stripped so a path pasted as "C:\x y" is not quoted twice by
            // QuoteForPowerShell.
            path = (path ?? "").Trim().Trim('"');
            ruleGuid = NormalizeGuid(ruleGuid);

            // validation -------------------------------------------------
            if (string.IsNullOrWhiteSpace(path))
                errors.Add("No path was supplied for the exclusion.");

            if (scope == AsrExclusionScope.PerRule && string.IsNullOrEmpty(ruleGuid))
                errors.Add("A per-rule exclusion needs a valid ASR rule GUID; this event did not carry one. "
                         + "Use an all-rules exclusion or enter the path manually.");

            if (kind == AsrExclusionKind.Temporary && !expiresUtc.HasValue)
                errors.Add("A temporary exclusion needs an expiry time.");

            // Uses <= so an expiry equal to now is rejected; otherwise the sweep would remove it
            // on its very next run.
            if (kind == AsrExclusionKind.Temporary && expiresUtc.HasValue && expiresUtc.Value <= DateTime.UtcNow)
                errors.Add("The expiry time is already in the past.");

            // operator cautions (advisory only) ---------------------------
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (IsDangerouslyBroad(path))
                    warnings.Add($"'{path}' is very broad. Excluding it disables the rule across a large part of the "
                               + "file system. Prefer the specific executable or a tightly-scoped folder.");
                if (path.Contains('*') || path.Contains('?'))
                    warnings.Add("Wildcards widen the exclusion beyond a single file - double-check the scope.");
                if (!path.Contains('\\'))
                    warnings.Add("This does not look like a full path. Defender expects a file or folder path.");
            }

            if (scope == AsrExclusionScope.Global)
                warnings.Add("This exclusion applies to EVERY ASR rule, not just the one that fired. "
                           + "A per-rule exclusion is almost always the safer choice.");

            var mgmt = managementState ?? DetectManagementState();
            // Management and Tamper Protection only produce warnings. They never block CanApply,
            // because the removal is verified afterwards anyway.
            if (mgmt.IsPolicyManaged)
                warnings.Add(mgmt.Detail);

            if (IsTamperProtected())
                warnings.Add("Tamper Protection is enabled on this device. Defender may ignore local exclusion "
                           + "changes without reporting an error. The toolkit verifies the result against "
                           + "Get-MpPreference and will tell you if the change did not actually take effect.");

            if (kind == AsrExclusionKind.Temporary)
                warnings.Add("Defender has no native expiry for exclusions. The toolkit reverts this one from its own "
                           + "ledger via the 'Dalvoza\\ASR Exclusion Sweep' scheduled task.");

            // commands --------------------------------------------------------
            var quotedPath = QuoteForPowerShell(path);
            string apply, remove;
            if (scope == AsrExclusionScope.Global)
            {
                apply  = $"Add-MpPreference -AttackSurfaceReductionOnlyExclusions {quotedPath}";
                remove = $"Remove-MpPreference -AttackSurfaceReductionOnlyExclusions {quotedPath}";
            }
            else
            {
                // The apply command uses the normalized uppercase GUID. That is the case Defender
                // keeps for locally-added rules, which is why later removals must look up the
                // stored case.
                var quotedGuid = QuoteForPowerShell(ruleGuid);
                apply  = $"Add-MpPreference -AttackSurfaceReductionRules_RuleSpecificExclusions_Id {quotedGuid} " +
                         $"-AttackSurfaceReductionRules_RuleSpecificExclusions {quotedPath}";
                remove = $"Remove-MpPreference -AttackSurfaceReductionRules_RuleSpecificExclusions_Id {quotedGuid} " +
                         $"-AttackSurfaceReductionRules_RuleSpecificExclusions {quotedPath}";
            }

            return new AsrExclusionPlan
            {
                Scope = scope,
                Kind = kind,
                RuleGuid = ruleGuid,
                RuleName = ruleName ?? "",
                Path = path,
                ExpiresUtc = expiresUtc,
                ApplyCommand = apply,
                RemoveCommand = remove,
                Errors = errors,
                Warnings = warnings,
            };
        }

        // ---------------- apply ----------------

        /// <summary>
        /// Applies a plan and records it in the ledger. Returns the ledger
        /// record plus a human message. Never throws for operational failures - returns them.
        /// </summary>
        public static async Task<(bool Ok, string Message, AsrExclusionRecord Record)> ApplyAsync(
            AsrExclusionPlan plan, string justification, CancellationToken ct = default)
        {
            // Read before the checks so the ledger row records whether policy management was
            // present at write time.
            var mgmt = DetectManagementState();

            // Exclusions are only ever written to the local machine; a remote target is
            // recorded as a failed attempt and nothing is changed.
            if (RemoteTargetContext.IsRemote)
            {
                var remoteBlocked = new AsrExclusionRecord
                {
                    RuleGuid = plan.RuleGuid,
                    RuleName = plan.RuleName,
                    Path = plan.Path,
                    Scope = plan.Scope.ToString(),
                    Kind = plan.Kind.ToString(),
                    CreatedUtc = DateTime.UtcNow,
                    CreatedBy = CurrentUser(),
                    Justification = justification ?? "",
                    Status = "Failed",
                    LastError = RemoteWriteBlockedMessage,
                };
                AsrExclusionStore.Add(remoteBlocked);
                return (false, RemoteWriteBlockedMessage, remoteBlocked);
            }

            var policy = AsrExclusionPolicy.Load();
            if (policy.IsReadOnlyMode)
            {
                var blocked = new AsrExclusionRecord
                {
                    RuleGuid = plan.RuleGuid, RuleName = plan.RuleName, Path = plan.Path,
                    Scope = plan.Scope.ToString(), Kind = plan.Kind.ToString(),
                    CreatedUtc = DateTime.UtcNow, CreatedBy = CurrentUser(),
                    Justification = justification ?? "", Status = "Failed", LastError = policy.BlockedReason,
                };
                AsrExclusionStore.Add(blocked);
                return (false, policy.BlockedReason, blocked);
            }

            var record = new AsrExclusionRecord
            {
                RuleGuid = plan.RuleGuid,
                RuleName = plan.RuleName,
                Path = plan.Path,
                Scope = plan.Scope.ToString(),
                Kind = plan.Kind.ToString(),
                CreatedUtc = DateTime.UtcNow,
                ExpiresUtc = plan.Kind == AsrExclusionKind.Temporary ? plan.ExpiresUtc : null,
                CreatedBy = CurrentUser(),
                Justification = justification ?? "",
                AppliedCommand = plan.ApplyCommand,
                RemoveCommand = plan.RemoveCommand,
                WasPolicyManaged = mgmt.IsPolicyManaged,
                Status = "Active",
            };

            // The plan's errors are logged as a Failed row before anything runs, so rejected
            // attempts still leave an audit trail.
            if (!plan.CanApply)
            {
                record.Status = "Failed";
                record.LastError = string.Join("; ", plan.Errors);
                AsrExclusionStore.Add(record);
                return (false, record.LastError, record);
            }

            var (ok, output) = await RunPowerShellAsync(plan.ApplyCommand, ct).ConfigureAwait(false);
            if (!ok)
            {
                record.Status = "Failed";
                record.LastError = output;
            }

            // Record the attempt before anything else so a later failure is still auditable.
            AsrExclusionStore.Add(record);

            // The sweep task is only needed when a temporary exclusion was actually written; a
            // failed apply has nothing to revert.
            if (ok && plan.Kind == AsrExclusionKind.Temporary)
            {
                var (taskOk, taskMsg) = await EnsureSweepTaskAsync(ct).ConfigureAwait(false);
                if (!taskOk)
                {
                    // The exclusion is in place but will NOT auto-revert - say so plainly.
                    record.LastError = taskMsg;
                    AsrExclusionStore.Update(record);
                    output = string.IsNullOrWhiteSpace(output) ? taskMsg : $"{output} {taskMsg}";
                }
            }

            return (ok, output, record);
        }

        // ---------------- remove / revert ----------------

        /// <summary>
        /// Builds the removal command for an exclusion, preferring the rule ID Defender has on
        /// file over the ledger's copy.
        ///
        /// Remove-MpPreference matches -AttackSurfaceReductionRules_RuleSpecificExclusions_Id
        /// CASE-SENSITIVELY, and Defender keeps whatever case was originally written (Intune-pushed
        /// rules are commonly lowercase; locally-added ones uppercase). With the wrong case it
        /// exits 0 and removes nothing.
        /// </summary>
        public static string BuildRemoveCommand(AsrExclusionRecord record, string storedRuleGuid = null)
        {
            if (record is null || string.IsNullOrWhiteSpace(record.Path)) return "";

            var quotedPath = QuoteForPowerShell(record.Path.Trim());
            if (record.IsGlobal)
                return $"Remove-MpPreference -AttackSurfaceReductionOnlyExclusions {quotedPath}";

            // A caller-supplied stored ID wins over the ledger GUID so the command keeps
            // Defender's exact case. The fallback NormalizeGuid value is uppercase and can miss
            // when Defender's copy is lowercase.
            var guid = !string.IsNullOrWhiteSpace(storedRuleGuid)
                ? storedRuleGuid.Trim()
                : NormalizeGuid(record.RuleGuid);
            // An empty string means "cannot build a command"; RemoveAsync turns it into a
            // user-facing error instead of running a half-formed cmdlet.
            if (string.IsNullOrEmpty(guid)) return "";

            return $"Remove-MpPreference -AttackSurfaceReductionRules_RuleSpecificExclusions_Id {QuoteForPowerShell(guid)} " +
                   $"-AttackSurfaceReductionRules_RuleSpecificExclusions {quotedPath}";
        }

        /// <summary>
        /// Returns the paths Defender currently has excluded for the given scope, or
        /// (null, reason) when the query itself failed.
        ///
        /// Defender is the source of truth; the ledger can lag behind it. This lets the UI and
        /// the verifier reconcile against reality.
        /// </summary>
        public static async Task<(HashSet<string> Paths, string Error)> GetLiveExclusionPathsAsync(
            AsrExclusionScope scope, string ruleGuid, CancellationToken ct = default)
        {
            string script;
            if (scope == AsrExclusionScope.Global)
            {
                script =
                    "$p = Get-MpPreference; " +
                    "@($p.AttackSurfaceReductionOnlyExclusions) | ForEach-Object { Write-Output $_ }";
            }
            else
            {
                var guid = NormalizeGuid(ruleGuid);
                // Guarding here also keeps unvalidated text out of the script string built below.
                if (string.IsNullOrEmpty(guid)) return (null, "no valid rule GUID");

                // The two arrays are parallel: ID[i] owns Exclusions_List[i].
                script =
                    "$p = Get-MpPreference; " +
                    "$ids = @($p.AttackSurfaceReductionRules_RuleSpecificExclusions_Id); " +
                    "$exs = @($p.AttackSurfaceReductionRules_RuleSpecificExclusions); " +
                    "for ($i = 0; $i -lt $ids.Count; $i++) { " +
                    "  if ([string]$ids[$i] -replace '[{}]','' -ieq '" + guid + "') { Write-Output $exs[$i] } }";
            }

            var (ok, output) = await RunPowerShellAsync(script, ct).ConfigureAwait(false);
            // A null set means "unknown", which is different from an empty set meaning "nothing
            // excluded"; callers rely on the difference.
            if (!ok) return (null, output);

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A per-rule entry can be "<rule guid>|<path>" in older formats - split defensively.
            foreach (var raw in output.Split('\n'))
            {
                // Splits on '|' and '>' so an entry like "<guid>|C:\x" contributes "C:\x". The
                // GUID fragment is added to the set as well, but it never equals a path.
                foreach (var piece in raw.Split(new[] { '|', '>' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = piece.Trim();
                    if (p.Length == 0) continue;
                    set.Add(p);
                    // Defender may store the literal or the expanded form - accept either so a
                    // "%SystemRoot%\..." exclusion and its expansion match the same ledger row.
                    try { set.Add(Environment.ExpandEnvironmentVariables(p)); }
                    catch { }
                }
            }
            return (set, null);
        }

        /// <summary>True/false for whether the exclusion is live, null when the query failed.</summary>
        public static async Task<bool?> IsExclusionPresentAsync(AsrExclusionRecord record,
            CancellationToken ct = default)
        {
            if (record is null || string.IsNullOrWhiteSpace(record.Path)) return null;
            var (set, error) = await GetLiveExclusionPathsAsync(
                record.IsGlobal ? AsrExclusionScope.Global : AsrExclusionScope.PerRule,
                record.RuleGuid, ct).ConfigureAwait(false);
            // Any query failure is reported as unknown (null), never as "absent".
            if (set is null || error is not null) return null;

            // Defender exclusions are a set of folder/file PATTERNS, not a list of events.
            // Exact-string comparison is the control - never substring/contains matching, because
            // C:\Tools would otherwise falsely look present inside C:\Tools-Backup.
            if (set.Contains(record.Path.Trim())) return true;
            try
            {
                var expanded = Environment.ExpandEnvironmentVariables(record.Path.Trim());
                if (set.Contains(expanded)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The message shown when Defender reported success but the exclusion is still live.
        ///
        /// Surfaces the rule ID that was actually used for the removal, because
        /// Remove-MpPreference matches the ID case-sensitively and a "succeed but do nothing"
        /// result often means the ID case or form did not match what Defender has on file.
        /// </summary>
        public static string BuildSilentRemovalFailureMessage(string attemptedRuleId = null)
        {
            var idLine = string.IsNullOrWhiteSpace(attemptedRuleId)
                ? ""
                : $" Rule ID used for the removal: '{attemptedRuleId}'.";
            return "Remove-MpPreference reported success but the exclusion is still present in " +
                   "Get-MpPreference." + idLine + " Possible causes: Tamper Protection or an " +
                   "Intune/Group Policy baseline is overriding local exclusion changes, or " +
                   "Defender did not commit the change. This entry will be retried automatically " +
                   "on the next sweep. To narrow it down, compare the rule ID above against " +
                   "(Get-MpPreference).AttackSurfaceReductionRules_RuleSpecificExclusions_Id - " +
                   "Defender matches it case-sensitively - and check the Defender Operational " +
                   "log for event 5013 (tamper blocked), which confirms Tamper Protection " +
                   "specifically.";
        }

        /// <summary>The silent-removal message without a rule ID.</summary>
        public static string SilentRemovalFailureHint => BuildSilentRemovalFailureMessage();

        /// <summary>
        /// Resolves the exclusion's ASR rule GUID to the ID Defender already has on file, for use
        /// in Remove-MpPreference. Returns null when Defender has no matching rule ID or the query
        /// failed.
        ///
        /// Remove-MpPreference matches -AttackSurfaceReductionRules_RuleSpecificExclusions_Id
        /// CASE-SENSITIVELY and Defender keeps whatever case was originally written, so the
        /// stored case is returned rather than a normalized GUID.
        /// </summary>
        public static async Task<string> ResolveStoredRuleGuidAsync(string ruleGuid,
            CancellationToken ct = default)
        {
            var wanted = NormalizeGuid(ruleGuid);
            if (string.IsNullOrEmpty(wanted)) return null;

            const string script =
                "$p = Get-MpPreference; " +
                "@($p.AttackSurfaceReductionRules_RuleSpecificExclusions_Id) " +
                "| ForEach-Object { Write-Output $_ }";

            var (ok, output) = await RunPowerShellAsync(script, ct).ConfigureAwait(false);
            if (!ok) return null;

            foreach (var raw in output.Split('\n'))
            {
                // Each output line is one rule ID. Trim drops the '\r' left over from splitting
                // Windows line endings on '\n'.
                var id = raw.Trim();
                if (id.Length == 0) continue;
                // Compare brace- and case-insensitively; the returned ID keeps Defender's case.
                if (string.Equals(NormalizeGuid(id), wanted, StringComparison.OrdinalIgnoreCase))
                    return id.Trim('{', '}').Trim();
            }
            return null;
        }

        public static async Task<(bool Ok, string Message)> RemoveAsync(AsrExclusionRecord record,
            CancellationToken ct = default)
        {
            if (record is null) return (false, "No exclusion selected.");

            // Reverting also changes endpoint ASR state, so it gets the same checks as
            // applying one.
            if (RemoteTargetContext.IsRemote) return (false, RemoteWriteBlockedMessage);
            var policy = AsrExclusionPolicy.Load();
            if (policy.IsReadOnlyMode) return (false, policy.BlockedReason);

            // Resolve the rule ID ONCE through Defender and reuse it for the removal command
            // and the failure message.
            string storedGuid = null;
            if (!record.IsGlobal)
            {
                storedGuid = await ResolveStoredRuleGuidAsync(record.RuleGuid, ct)
                    .ConfigureAwait(false);
                // Null also comes back when the Get-MpPreference query itself failed, so live
                // state is re-read before the row is marked Reverted.
                var live = storedGuid is null ? await IsExclusionPresentAsync(record, ct).ConfigureAwait(false) : true;
                if (live is null)
                    return (false, "Could not read Defender's current exclusions; nothing was changed.");
                if (live == false)
                {
                    // Defender has no exclusions for this rule at all - already gone.
                    record.Status = "Reverted";
                    record.RevertedUtc = DateTime.UtcNow;
                    record.LastError = "";
                    AsrExclusionStore.Update(record);
                    return (true, "Defender has no exclusions for this rule; nothing to remove.");
                }
            }

            var command = BuildRemoveCommand(record, storedGuid);
            if (string.IsNullOrWhiteSpace(command))
                return (false, "This ledger entry is missing the path or rule GUID needed to revert it.");

            var (ok, output) = await RunPowerShellAsync(command, ct).ConfigureAwait(false);

            if (ok)
            {
                // Silent removal failures are a documented Defender behaviour - always re-read.
                var still = await IsExclusionPresentAsync(record, ct).ConfigureAwait(false);
                if (still == true)
                {
                    var stillMsg = BuildSilentRemovalFailureMessage(storedGuid);
                    record.Status = "Failed";
                    record.LastError = stillMsg;
                    AsrExclusionStore.Update(record);
                    return (false, stillMsg);
                }
                record.Status = "Reverted";
                record.RevertedUtc = DateTime.UtcNow;
                // A failed verification query still marks the row Reverted, but leaves a LastError
                // so the entry is not shown as silently confirmed.
                record.LastError = still == null ? "Removed, but live state could not be verified." : "";
            }
            else
            {
                // On a failed command Status stays as it was (normally Active), so the row keeps
                // counting as live in the ledger.
                record.LastError = output;
            }
            AsrExclusionStore.Update(record);
            return (ok, output);
        }

        // ---------------- expiry sweep (scheduled task) ----------------

        /// <summary>
        /// Registers the sweep task when the toolkit is elevated and there are active temporary
        /// exclusions. Cheap to call speculatively; no-op when unelevated.
        /// </summary>
        public static async Task EnsureSweepTaskForPendingTemporariesAsync(CancellationToken ct = default)
        {
            try
            {
                // Registering a SYSTEM task needs administrator rights; unelevated callers skip it
                // quietly and keep the in-app revert.
                if (!IsElevated()) return;
                var active = AsrExclusionStore.GetActive();
                if (!active.Any(r => r.IsTemporary)) return;
                await EnsureSweepTaskAsync(ct).ConfigureAwait(false);
            }
            catch { /* best effort */ }
        }

        private static bool IsElevated()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the sweep script and registers the SYSTEM task. The script only
        /// ever touches ASR rows it created, identified by the ledger, and only after expiry.
        /// </summary>
        public static async Task<(bool Ok, string Message)> EnsureSweepTaskAsync(CancellationToken ct = default)
        {
            try
            {
                // The scheduled task runs as SYSTEM and executes this script, so the directory
                // holding it must be secured before it is trusted.
                if (!AsrExclusionStore.EnsureSecureDataDirectory() ||
                    !AsrExclusionStore.IsDataDirectoryTrusted())
                {
                    return (false,
                        "Refusing to register the expiry sweep task: " +
                        $"'{AsrExclusionStore.DataDirectory}' could not be secured to " +
                        "Administrators/SYSTEM only. Temporary exclusions will still be " +
                        "reverted while the toolkit is running.");
                }
                var scriptPath = Path.Combine(AsrExclusionStore.DataDirectory, SweepScriptName);

                // Remove any pre-planted file before writing - writing INTO an existing
                // attacker-authored file would keep their ACL and content.
                try { if (File.Exists(scriptPath)) File.Delete(scriptPath); } catch { }
                // UTF-8 without a BOM keeps the file clean for Windows PowerShell.
                File.WriteAllText(scriptPath, BuildSweepScript(), new System.Text.UTF8Encoding(false));

                // The script path is escaped as \" because it sits inside the /TR argument, which
                // is itself double-quoted.
                var taskCommand = $"powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \\\"{scriptPath}\\\"";
                // Runs every 15 minutes as SYSTEM, so an expiry is reverted up to about 15 minutes
                // late. /F replaces any existing task of the same name, which makes repeated calls
                // idempotent.
                var args = $"/Create /TN \"{SweepTaskName}\" /SC MINUTE /MO 15 /RU SYSTEM /RL HIGHEST " +
                           $"/TR \"{taskCommand}\" /F";
                var (ok, output) = await RunProcessAsync("schtasks.exe", args, ct).ConfigureAwait(false);
                return (ok, ok ? $"Sweep task registered ({SweepTaskName})." : output);
            }
            catch (Exception ex)
            {
                return (false, "Could not register the expiry sweep task: " + ex.Message);
            }
        }

        public static Task<(bool Ok, string Message)> RemoveSweepTaskAsync(CancellationToken ct = default)
            => RunProcessAsync("schtasks.exe", $"/Delete /TN \"{SweepTaskName}\" /F", ct);

        public static async Task<bool> IsSweepTaskRegisteredAsync(CancellationToken ct = default)
            => (await RunProcessAsync("schtasks.exe", $"/Query /TN \"{SweepTaskName}\"", ct).ConfigureAwait(false)).Ok;

        /// <summary>
        /// PowerShell the SYSTEM task runs. It re-reads the ledger, and for every active (or
        /// previously failed) temporary exclusion past its expiry it removes that ONE exclusion
        /// via exact path + exact rule ID, then verifies the removal against live state.
        /// </summary>
        private static string BuildSweepScript()
        {
            var ledger = AsrExclusionStore.LedgerPath;
            var lockPath = AsrExclusionStore.LockPath;
            // Single quotes are doubled so the paths stay literal inside PowerShell single-quoted
            // strings.
            var ledgerLiteral = (ledger ?? "").Replace("'", "''");
            var lockLiteral = (lockPath ?? "").Replace("'", "''");

            return $@"# Dalvoza - ASR temporary exclusion sweep
# Auto-generated. Reverts temporary ASR exclusions whose expiry has passed.
# Ledger: {ledger}

$ErrorActionPreference = 'Stop'
$ledgerPath = '{ledgerLiteral}'
$lockPath   = '{lockLiteral}'

if (-not (Test-Path -LiteralPath $ledgerPath)) {{ return }}

# Share the lock file with the toolkit; both sides rewrite the whole ledger.
$lock = $null
for ($i = 0; $i -lt 100 -and -not $lock; $i++) {{
    try   {{ $lock = [System.IO.File]::Open($lockPath, 'OpenOrCreate', 'ReadWrite', 'None') }}
    catch {{ Start-Sleep -Milliseconds 50 }}
}}

try {{
    try {{
        # NOTE: do NOT write @(Get-Content ... | ConvertFrom-Json). In Windows PowerShell 5.1
        # ConvertFrom-Json emits the whole array as a single pipeline object, so @() yields a
        # 1-element array holding an Object[] and the loop below silently does nothing.
        $parsed = Get-Content -LiteralPath $ledgerPath -Raw | ConvertFrom-Json
    }} catch {{
        return
    }}
    if (-not $parsed) {{ return }}

    $records = New-Object System.Collections.ArrayList
    foreach ($item in $parsed) {{ [void]$records.Add($item) }}
    if ($records.Count -eq 0) {{ return }}

    $now = (Get-Date).ToUniversalTime()
    $changed = $false

    # Defender stores exclusions as a SET keyed by (rule, path) with no reference count, so a
    # target still claimed by another Active record must NOT be removed when this one expires.
    function Test-OtherActiveCoverage($rec, $allRecords) {{
        foreach ($o in $allRecords) {{
            if ($o.Id -eq $rec.Id) {{ continue }}
            if ($o.Status -ne 'Active') {{ continue }}
            if ($o.Scope -ne $rec.Scope) {{ continue }}
            if ([string]$o.RuleGuid -ne [string]$rec.RuleGuid) {{ continue }}
            if ([string]$o.Path -ne [string]$rec.Path) {{ continue }}
            return $true
        }}
        return $false
    }}

    # Exit code 0 is not proof: Tamper Protection and policy management can both make a local
    # exclusion change a silent no-op.
    function Test-ExclusionPresent($rec) {{
        try {{
            $p = Get-MpPreference
            if ($rec.Scope -eq 'Global') {{
                $vals = @($p.AttackSurfaceReductionOnlyExclusions)
            }}
            else {{
                $vals = @()
                $ids  = @($p.AttackSurfaceReductionRules_RuleSpecificExclusions_Id)
                $exs  = @($p.AttackSurfaceReductionRules_RuleSpecificExclusions)
                for ($j = 0; $j -lt $ids.Count; $j++) {{
                    if ((([string]$ids[$j]) -replace '[{{}}]','') -ieq (([string]$rec.RuleGuid) -replace '[{{}}]','')) {{
                        $vals += $exs[$j]
                    }}
                }}
            }}
            $flat = @()
            foreach ($v in $vals) {{ $flat += ([string]$v -split '[|>]') }}
            $target   = ([string]$rec.Path).Trim()
            $expanded = [Environment]::ExpandEnvironmentVariables($target)
            foreach ($f in $flat) {{
                $t = ([string]$f).Trim()
                if (-not $t) {{ continue }}
                if ($t -ieq $target -or $t -ieq $expanded) {{ return $true }}
                if ([Environment]::ExpandEnvironmentVariables($t) -ieq $expanded) {{ return $true }}
            }}
            return $false
        }} catch {{ return $null }}
    }}

    # Resolves the rule GUID exactly as Defender stores it.
    # Remove-MpPreference matches -AttackSurfaceReductionRules_RuleSpecificExclusions_Id
    # CASE-SENSITIVELY: with the wrong case it exits 0, logs nothing, and removes nothing.
    # Defender keeps whatever case was originally written (Intune-pushed rules are often
    # lowercase, locally-added ones uppercase), so the stored value must be echoed back.
    # Using [guid]::ToString() here silently broke every temporary expiry.
    function Resolve-StoredRuleId($ruleGuid) {{
        try {{
            $want = ([string]$ruleGuid) -replace '[{{}}]','' 
            $p = Get-MpPreference
            foreach ($id in @($p.AttackSurfaceReductionRules_RuleSpecificExclusions_Id)) {{
                $cur = ([string]$id) -replace '[{{}}]',''
                if ($cur -ieq $want) {{ return $cur }}
            }}
        }} catch {{ throw }}
        return $null
    }}

    foreach ($r in $records) {{
        if ($r.Kind -ne 'Temporary') {{ continue }}
        # 'Failed' is retried so a transient failure does not strand the exclusion forever.
        if ($r.Status -ne 'Active' -and $r.Status -ne 'Failed') {{ continue }}
        if (-not $r.ExpiresUtc) {{ continue }}
        if ([string]::IsNullOrWhiteSpace($r.Path)) {{ continue }}

        try {{ $expires = ([datetime]$r.ExpiresUtc).ToUniversalTime() }} catch {{ continue }}
        if ($expires -gt $now) {{ continue }}

        if (Test-OtherActiveCoverage $r $records) {{
            $r.Status      = 'Superseded'
            $r.RevertedUtc = $now.ToString('o')
            $r.LastError   = 'Expired, but another active exclusion covers the same rule and path, so the exclusion was left in place.'
            $changed = $true
            continue
        }}

        try {{
            if ($r.Scope -eq 'Global') {{
                Remove-MpPreference -AttackSurfaceReductionOnlyExclusions $r.Path
            }}
            else {{
                # A per-rule record without a valid GUID is malformed; skip rather than guess.
                $guid = [guid]::Empty
                if (-not [guid]::TryParse([string]$r.RuleGuid, [ref]$guid)) {{ continue }}

                $storedId = Resolve-StoredRuleId $r.RuleGuid
                if (-not $storedId) {{
                    # Defender has no exclusions for this rule at all - already gone.
                    $r.Status      = 'Reverted'
                    $r.RevertedUtc = $now.ToString('o')
                    $r.LastError   = ''
                    $changed = $true
                    continue
                }}

                Remove-MpPreference `
                    -AttackSurfaceReductionRules_RuleSpecificExclusions_Id $storedId `
                    -AttackSurfaceReductionRules_RuleSpecificExclusions $r.Path
            }}

            $still = Test-ExclusionPresent $r
            if ($still -eq $true) {{
                $r.Status    = 'Failed'
                $r.LastError = ""Remove-MpPreference reported success but the exclusion is still present. Rule ID used: '$storedId'. Possible causes: Tamper Protection or an Intune/Group Policy baseline overriding local changes, or Defender not committing the change. Will be retried on the next sweep. Check Defender Operational event 5013 to confirm Tamper Protection specifically.""
            }}
            else {{
                $r.Status      = 'Reverted'
                $r.RevertedUtc = $now.ToString('o')
                $r.LastError   = $(if ($null -eq $still) {{ 'Removed, but live state could not be verified.' }} else {{ '' }})
            }}
        }} catch {{
            $r.Status    = 'Failed'
            $r.LastError = $_.Exception.Message
        }}
        $changed = $true
    }}

    if ($changed) {{
        # -InputObject avoids the 5.1 pipeline wrapper that emits {{""value"":[..],""Count"":n}}
        # instead of a JSON array - which the toolkit could not deserialize.
        $json = ConvertTo-Json -InputObject $records.ToArray() -Depth 6
        $tmp  = ""$ledgerPath.$PID.tmp""
        Set-Content -LiteralPath $tmp -Value $json -Encoding UTF8
        Move-Item -LiteralPath $tmp -Destination $ledgerPath -Force
    }}
}}
finally {{
    if ($lock) {{ $lock.Dispose() }}
}}
";
        }
        /// <summary>
        /// Runs a process with a bounded timeout and a full drain of both output streams, so a
        /// hung child can never block the caller indefinitely.
        /// </summary>
        private static async Task<(bool Ok, string Message)> RunProcessAsync(string fileName,
            string arguments, CancellationToken ct)
        {
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using var proc = Process.Start(psi);
                if (proc is null)
                    return (false, $"Could not start {fileName}.");

                // Drain both redirected streams CONCURRENTLY. A child that writes more than the
                // OS pipe buffer (~4 KB) to stderr blocks forever while we are still waiting for it
                // to exit - a guaranteed hang on any non-trivial output.
                var stdOutTask = proc.StandardOutput.ReadToEndAsync();
                var stdErrTask = proc.StandardError.ReadToEndAsync();

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A hard 60-second ceiling applies even when the caller's token never cancels.
                cts.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Kills the whole tree, because powershell.exe can spawn children that would
                    // otherwise keep running after the timeout.
                    try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
                    return (false, $"{fileName} timed out.");
                }

                // Safe to await after the kill path is excluded, since the process has exited and
                // both streams reach EOF.
                var stdOut = await stdOutTask.ConfigureAwait(false) ?? "";
                var stdErr = await stdErrTask.ConfigureAwait(false) ?? "";

                if (proc.ExitCode != 0)
                    return (false, $"exit {proc.ExitCode}: {(stdErr.Trim().Length > 0 ? stdErr.Trim() : stdOut.Trim())}");
                // With ErrorActionPreference='Stop' in the wrapper, non-terminating errors surface in
                // stderr. Require that stderr is empty for a clean success - this is what catches the
                // "Add-MpPreference is not recognized" and "Access denied" paths end-to-end.
                if (!string.IsNullOrWhiteSpace(stdErr))
                    return (false, stdErr.Trim());

                return (true, stdOut.Trim());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        internal static async Task<(bool Ok, string Message)> RunPowerShellAsync(
            string command, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(command))
                return (false, "No command to run.");

            // -ExecutionPolicy Bypass: the commands this class runs are validated/typed and must not be
            //   blocked by a restrictive machine policy.
            // $ErrorActionPreference='Stop' FIRST: Defender cmdlets report a missing exclusion and an
            //   unsupported parameter as NON-terminating errors, so without this they would exit 0.
            //   RunProcessAsync also requires stderr to be empty for a clean success.
            var wrapped = "$ErrorActionPreference='Stop'; " + command;
            // Only double quotes are escaped, as \" for the Windows command-line parser. Commands
            // built here therefore keep their own literals in single quotes.
            var args = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{wrapped.Replace("\"", "\\\"")}\"";
            return await RunProcessAsync("powershell.exe", args, ct).ConfigureAwait(false);
        }

        private static string CurrentUser()
        {
            try { return System.Environment.UserDomainName + @"\" + System.Environment.UserName; }
            catch { return System.Environment.UserName ?? "unknown"; }
        }

        private static string NormalizeGuid(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Accepts braced or bare input and returns the canonical uppercase "D" form, so
            // "{abc...}" and "ABC..." compare equal; anything unparseable becomes "" and callers
            // treat "" as "no valid GUID".
            if (!System.Guid.TryParse(raw.Trim().Trim('{', '}').Trim(), out var g)) return "";
            // Uppercase is for comparing only. Defender matches rule IDs case-sensitively on
            // removal, so removal commands should use ResolveStoredRuleGuidAsync's result, not
            // this value.
            return g.ToString("D").ToUpperInvariant();
        }

        private static string QuoteForPowerShell(string value)
            => "'" + (value ?? "").Replace("'", "''")
                   .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                   .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

        private static bool IsDangerouslyBroad(string path)
        {
            // Trailing backslashes and asterisks are stripped first, so "C:\Windows\*" and
            // "C:\Windows\" both compare as "C:\Windows".
            var p = path.Trim().TrimEnd('\\', '*').Trim();
            // Anything of three characters or fewer, such as "D:" or "D:\", counts as a drive root
            // on any letter.
            if (p.Length <= 3) return true; // drive roots

            string[] broad =
            {
                @"C:\", @"C:\Windows", @"C:\Windows\System32", @"C:\Program Files", @"C:\Program Files (x86)",
                @"C:\Users", @"C:\ProgramData", @"C:\Temp"
            };
            foreach (var b in broad)
            {
                // The named broad folders are compared exactly and only on drive C; a subfolder
                // like "C:\Users\x" is not flagged.
                if (string.Equals(p, b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
