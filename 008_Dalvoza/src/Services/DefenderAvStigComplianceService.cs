/*
 * Checks Windows Defender antivirus policy values in the registry of the local machine or a named
 * remote machine against a fixed set of STIG rules, and returns one ComplianceItem per rule.
 * Evaluate opens the hive through AsrRuleStateService and keeps it in thread-static fields. It
 * then runs EvaluateCore, whose checks read through GetValue and end in AddOne. Most checks read
 * the canonical policy key first and fall back to the Intune Policy Manager key under the same
 * value name. They mark the displayed value when that fallback supplied it. Evaluate counts failed
 * reads, turns them into an error string, and clears the hive in a finally block, so EvaluateCore
 * only works while Evaluate is running.
 */
using System;
using System.Collections.Generic;
using Dalvoza;
using Microsoft.Win32;

namespace Dalvoza.Services
{
    public static class DefenderAvStigComplianceService
    {
        /// <summary>
        /// Every path carries an "HKLM\" prefix, which GetValue strips before opening the subkey on
        /// the selected hive, so these strings are relative to whatever hive Evaluate opened.
        /// </summary>
        private const string WD = @"HKLM\Software\Policies\Microsoft\Windows Defender";
        /// <summary>
        /// Intune fallback location: checks that find no value under their canonical key look here
        /// using the same value name, with no subkey per area.
        /// </summary>
        private const string PolicyManager = @"HKLM\Software\Policies\Microsoft\Windows Defender\Policy Manager";
        private const string WD_RT = @"HKLM\Software\Policies\Microsoft\Windows Defender\Real-Time Protection";
        private const string WD_SCAN = @"HKLM\Software\Policies\Microsoft\Windows Defender\Scan";
        private const string WD_SIG = @"HKLM\Software\Policies\Microsoft\Windows Defender\Signature Updates";
        private const string WD_THREATS = @"HKLM\Software\Policies\Microsoft\Windows Defender\Threats\ThreatSeverityDefaultAction";
        private const string WD_MAPS = @"HKLM\Software\Policies\Microsoft\Windows Defender\Spynet";
        private const string WD_EXCL = @"HKLM\Software\Policies\Microsoft\Windows Defender\Exclusions";
        private const string WD_NIS = @"HKLM\Software\Policies\Microsoft\Windows Defender\NIS";
        private const string WD_FEATURES = @"HKLM\Software\Policies\Microsoft\Windows Defender\Features";
        private const string WD_REPORT = @"HKLM\Software\Policies\Microsoft\Windows Defender\Reporting";
        private const string WD_MPENGINE = @"HKLM\Software\Policies\Microsoft\Windows Defender\MpEngine";
        private const string WD_ASR = @"HKLM\Software\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR\Rules";
        private const string WD_NETPROT = @"HKLM\Software\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\Network Protection";
        private const string WDSC_FAMILY = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender Security Center\Family options";

        // Resolves HKLM paths against a specific machine's HKLM when Evaluate was given a target.
        // Set/restored per Evaluate call via [ThreadStatic] so concurrent calls on different
        // threads do not interfere.
        [ThreadStatic]
        private static string _target;
        /// <summary>
        /// Null when no hive could be opened; GetValue then returns null for every read without
        /// counting a failure, so every rule is judged as if its value were missing.
        /// </summary>
        [ThreadStatic]
        private static Microsoft.Win32.RegistryKey _hive;

        // Counts registry reads that threw, so the Evaluate caller can surface them instead of
        // letting the affected rules look like ordinary findings.
        [ThreadStatic]
        private static int _failedReads;

        /// <summary>
        /// Single entry point for all registry reads. It returns the raw value object or null, and
        /// null covers both "key or value absent" and "read threw".
        /// </summary>
        private static object GetValue(string rootPath, string valueName)
        {
            try
            {
                // Turns "HKLM\Software\..." into "Software\..." because OpenSubKey takes a path
                // relative to the hive; a path without the prefix is used unchanged.
                string sub = rootPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) ? rootPath.Substring(5) : rootPath;
                using var key = _hive?.OpenSubKey(sub);
                return key?.GetValue(valueName);
            }
            catch
            {
                // Any exception from opening or reading is counted here and reported through
                // Evaluate's error string. The rule still sees null, which can look like a missing
                // value.
                _failedReads++;
                return null;
            }
        }

        /// <summary>
        /// Only a DWORD, which comes back boxed as int, counts; a value stored as a string or
        /// another type yields null, and callers then treat it as missing and try the Intune
        /// fallback.
        /// </summary>
        private static int? GetDword(string path, string name) => GetValue(path, name) is int i ? i : null;
        /// <summary>
        /// Non-string values are stringified, so a DWORD 2 becomes "2"; this lets the string-based
        /// severity checks accept values stored either as DWORD or as a string. A missing value
        /// gives an empty string, never null.
        /// </summary>
        private static string GetString(string path, string name) { var v = GetValue(path, name); return v is string s ? s : (v?.ToString() ?? string.Empty); }
        /// <summary>
        /// Example: ("ASSignatureDue", 3) gives "ASSignatureDue=&lt;missing&gt;;
        /// Intune:ASSignatureDue=3"; with null it gives just "ASSignatureDue=&lt;missing&gt;".
        /// </summary>
        private static string FormatMissingWithIntune(string valueName, int? intuneValue)
            => intuneValue.HasValue
               ? $"{valueName}=<missing>; Intune:{valueName}={intuneValue.Value}"
               : $"{valueName}=<missing>";
        private static string FormatMissingWithIntuneString(string valueName, string intuneValue)
            => string.IsNullOrEmpty(intuneValue)
               ? $"{valueName}=<missing>"
               : $"{valueName}=<missing>; Intune:{valueName}={intuneValue}";

        /// <summary>
        /// Convenience overload that drops the error text; a null target means the local machine.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(string targetMachine = null)
            => Evaluate(targetMachine, out _);

        /// <summary>
        /// Evaluates the Defender STIG against the local (null) or a remote machine's HKLM.
        /// <paramref name="error"/> is set when the hive can't be opened or values can't be read.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(string targetMachine, out string error)
            => Evaluate(targetMachine, out error, out _);

        /// <summary>
        /// As the 2-arg overload, plus <paramref name="hiveOpened"/> — true when the registry
        /// hive for the target was opened successfully.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(string targetMachine, out string error, out bool hiveOpened)
        {
            // These thread-static fields must be set before EvaluateCore runs, because every
            // helper reads _hive implicitly instead of taking it as a parameter.
            _target = targetMachine;
            error = null;
            // Reset per call so a count left over from an earlier call on this thread cannot leak
            // into this call's error message.
            _failedReads = 0;
            // A failure to open is not rethrown: evaluation still runs and produces items (all
            // judged as missing), and callers use error and hiveOpened to tell that apart from a
            // real scan.
            try { _hive = AsrRuleStateService.OpenHive(targetMachine); }
            catch (Exception ex)
            {
                _hive = null;
                error = $"Registry on '{targetMachine}' could not be read: {ex.Message}";
            }
            hiveOpened = _hive is not null;
            try
            {
                // EvaluateCore returns a fully built List, so all registry reads have already
                // happened before the finally block disposes the hive; a lazily evaluated sequence
                // would read after _hive was cleared.
                IEnumerable<ComplianceItem> r = EvaluateCore();
                // The read-failure message only appears when the hive itself opened; otherwise the
                // open-failure message above is kept.
                if (error is null && _failedReads > 0)
                    error = $"{_failedReads} registry value(s) on '{targetMachine ?? Environment.MachineName}' could not be read; " +
                            $"the affected rules may show as findings even if they are configured.";
                return r;
            }
            finally
            {
                // Registry.LocalMachine is the process-wide shared key, so it is left open; only a
                // key opened for this call, such as a remote hive, is disposed.
                if (_hive is not null && !ReferenceEquals(_hive, Registry.LocalMachine))
                    try { _hive.Dispose(); } catch { }
                _hive = null;
                _target = null;
            }
        }

        // Builds the STIG items against the per-call _hive set by Evaluate above.
        private static IEnumerable<ComplianceItem> EvaluateCore()
        {
            // Items are appended in call order, so the order of the calls below is the order of
            // the returned report.
            var items = new List<ComplianceItem>();

            AddCheck(items, "V-213426", "PUAProtection", WD, "PUAProtection", 1, "PUAProtection=1 (Block)");
            // Missing counts as compliant here because the lambda and the flag together accept
            // either an absent value or 0; any other value, e.g. 1, is a Finding.
            AddCheck(items, "V-213427", "RoutineRemediation", WD, "DisableRoutinelyTakingAction", 0, "DisableRoutinelyTakingAction=0 or missing", true, cur => cur == 0);

            // MAPS membership is judged only on the canonical Spynet value: an Intune value is
            // shown in the current text and notes but never makes the rule pass. Example:
            // canonical missing and Intune 2 gives Finding with "SpynetReporting=<missing>;
            // Intune:SpynetReporting=2".
            int? spynet = GetDword(WD_MAPS, "SpynetReporting");
            bool spy_ok = spynet.HasValue;
            // The Intune key is read only when the canonical value is absent, so a present
            // canonical value is never mixed with an Intune one.
            int? spyIntune = spy_ok ? null : GetDword(PolicyManager, "SpynetReporting");
            bool spy_ok2 = spy_ok && (spynet == 2 || spynet == 1);
            string spy_current = spy_ok
                ? $"SpynetReporting={spynet}"
                : FormatMissingWithIntune("SpynetReporting", spyIntune);
            string spy_notes = (!spy_ok && spyIntune.HasValue)
                ? $"Applied via Intune Policy Manager path (value={spyIntune.Value}); STIG expects in {WD_MAPS}."
                : "";
            AddOne(items, "V-213434", "MAPS Join", required: "SpynetReporting=2 (Advanced) (1 acceptable)", spy_ok2, spy_current, notes: spy_notes);

            AddCheck(items, "V-213435", "MAPS Samples", WD_MAPS, "SubmitSamplesConsent", 1, "SubmitSamplesConsent=1 (Safe samples)");
            AddCheck(items, "V-213433", "BlockAtFirstSight", WD_MAPS, "DisableBlockAtFirstSeen", 0, "DisableBlockAtFirstSeen=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213442", "Realtime Scan Direction", WD_RT, "RealtimeScanDirection", 0, "RealtimeScanDirection=0 (bi-directional)", true, cur => cur == 0);
            AddCheck(items, "V-213446", "Behavior Monitoring", WD_RT, "DisableBehaviorMonitoring", 0, "DisableBehaviorMonitoring=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213445", "Real-time Protection", WD_RT, "DisableRealtimeMonitoring", 0, "DisableRealtimeMonitoring=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213444", "IOAV (Downloaded Files)", WD_RT, "DisableIOAVProtection", 0, "DisableIOAVProtection=0 or missing", true, cur => cur == 0);

            AddCheck(items, "V-213448", "Archive Scanning", WD_SCAN, "DisableArchiveScanning", 0, "DisableArchiveScanning=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213449", "Removable Drive Scanning", WD_SCAN, "DisableRemovableDriveScanning", 0, "DisableRemovableDriveScanning=0");
            AddCheck(items, "V-213451", "Email Scanning", WD_SCAN, "DisableEmailScanning", 0, "DisableEmailScanning=0");

            int? asDue = GetDword(WD_SIG, "ASSignatureDue");
            bool as_ok = asDue.HasValue;
            int? asDueIntune = as_ok ? null : GetDword(PolicyManager, "ASSignatureDue");
            // Signature age must be set and between 1 and 7 days: 7 passes, while 0 and 8 are
            // Findings. As with MAPS, an Intune value is only reported and does not count toward
            // compliance.
            bool as_ok2 = asDue.HasValue && asDue != 0 && asDue <= 7;
            string as_current = as_ok ? $"ASSignatureDue={asDue}" : FormatMissingWithIntune("ASSignatureDue", asDueIntune);
            string as_notes = (!as_ok && asDueIntune.HasValue) ? $"Applied via Intune Policy Manager path (value={asDueIntune.Value}); STIG expects in {WD_SIG}." : "";
            AddOne(items, "V-213452", "Spyware Sig Age", "ASSignatureDue <= 7 and != 0", as_ok2, as_current, notes: as_notes);

            int? avDue = GetDword(WD_SIG, "AVSignatureDue");
            bool av_ok = avDue.HasValue;
            int? avDueIntune = av_ok ? null : GetDword(PolicyManager, "AVSignatureDue");
            bool av_ok2 = avDue.HasValue && avDue != 0 && avDue <= 7;
            string av_current = av_ok ? $"AVSignatureDue={avDue}" : FormatMissingWithIntune("AVSignatureDue", avDueIntune);
            string av_notes = (!av_ok && avDueIntune.HasValue) ? $"Applied via Intune Policy Manager path (value={avDueIntune.Value}); STIG expects in {WD_SIG}." : "";
            AddOne(items, "V-213453", "AV Sig Age", "AVSignatureDue <= 7 and != 0", av_ok2, av_current, notes: av_notes);

            AddCheck(items, "V-213454", "Sig Update Daily", WD_SIG, "ScheduleDay", 0, "ScheduleDay=0 (Every Day)");

            // Maps each threat severity level (used as the value name under
            // ThreatSeverityDefaultAction) to its STIG id.
            var sevMap = new Dictionary<string, string> { {"5", "V-213455"}, {"4", "V-213464"}, {"2", "V-213465"}, {"1", "V-213466"} };
            // Iterates severities in ascending order so the report lists 1, 2, 4, 5, independent
            // of the dictionary's order. Each passes only when its action is "2" or "3".
            foreach (var sev in new[] { "1","2","4","5" })
                AddString(items, sevMap[sev], "ThreatDefaultAction Severity " + sev, WD_THREATS, sev, cur => cur == "2" || cur == "3", "Value=2 or 3");

            // ASR rules: direct registry value first, Intune aggregated string as fallback
            var aggregated = ParseAggregatedAsr(GetString(PolicyManager, "ASRRules"));
            // StIG ids are looked up by the same GUID keys as the required values, so every GUID
            // in RequiredValuesByGuid needs an entry here for the indexer below to succeed.
            var asrIds = AsrBaseline.StigIdsByGuid();
            foreach (var kv in AsrBaseline.RequiredValuesByGuid())
            {
                string guid = kv.Key; string req = kv.Value;
                string direct = GetString(WD_ASR, guid);
                // A direct hit is NEVER overridden by an aggregated entry — the aggregated Intune string
                // can carry a stale/divergent value that would mask a real misconfiguration the trustworthy
                // direct read exposes. Aggregated is a last resort only when the direct read is EMPTY.
                bool hasDirect = !string.IsNullOrEmpty(direct);
                aggregated.TryGetValue(guid, out string agg);
                // Example: direct "1" with aggregated "2" uses "1"; direct empty with aggregated
                // "2" uses "2", shown with an "(Intune aggregated)" suffix.
                string val = hasDirect ? direct?.Trim() : agg?.Trim();
                // Compared case-insensitively after trimming, so " 1 " matches a required "1"; an
                // empty value never passes.
                bool ok = !string.IsNullOrEmpty(val) && string.Equals(val, req, StringComparison.OrdinalIgnoreCase);
                string cur;
                string notes = "";
                if (!string.IsNullOrEmpty(val))
                {
                    cur = guid + "=" + val + (hasDirect ? "" : " (Intune aggregated)");
                    // The note is added only when the aggregated map supplied the value.
                    if (!hasDirect && agg is not null)
                        notes = $"Applied via Intune aggregated 'ASRRules'; canonical STIG path missing (HKLM\\Software\\Policies\\Microsoft\\Windows Defender\\Windows Defender Exploit Guard\\ASR\\Rules).";
                }
                else
                    cur = guid + "=<missing>";
                AddOne(items, asrIds[guid], "ASR " + guid, "Value=" + req, ok, cur, notes: notes);
            }

            AddCheck(items, "V-213463", "NetworkProtection Block", WD_NETPROT, "EnableNetworkProtection", 1, "EnableNetworkProtection=1");
            AddCheck(items, "V-278674", "EDR Block Mode", WD_FEATURES, "PassiveRemediation", 1, "PassiveRemediation=1");
            AddCheck(items, "V-213431", "DisableAutoExclusions", WD_EXCL, "DisableAutoExclusions", 0, "DisableAutoExclusions=0");
            // Reads the same value as the DisableAutoExclusions check above and reports it under a
            // second STIG id.
            AddCheck(items, "V-278673", "DisableAutoExclusions (Duplicate Control)", WD_EXCL, "DisableAutoExclusions", 0, "DisableAutoExclusions=0");
            AddCheck(items, "V-278658", "HideExclusionsFromLocalUsers", WD, "HideExclusionsFromLocalUsers", 1, "HideExclusionsFromLocalUsers=1");
            AddCheck(items, "V-278656", "DisableLocalAdminMerge", WD, "DisableLocalAdminMerge", 1, "DisableLocalAdminMerge=1");
            AddCheck(items, "V-278659", "RandomizeScheduleTaskTimes", WD, "RandomizeScheduleTaskTimes", 1, "RandomizeScheduleTaskTimes=1");
            AddCheck(items, "V-278660", "FamilyOptions Hidden", WDSC_FAMILY, "UILockdown", 1, "UILockdown=1");
            AddCheck(items, "V-278661", "EnableFileHashComputation", WD_MPENGINE, "EnableFileHashComputation", 1, "EnableFileHashComputation=1");
            AddCheck(items, "V-278662", "MpBafsExtendedTimeout", WD_MPENGINE, "MpBafsExtendedTimeout", 50, "MpBafsExtendedTimeout=50");
            AddCheck(items, "V-278668", "ScriptScanning", WD_RT, "DisableScriptScanning", 0, "DisableScriptScanning=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-278669", "OOBE RTP/Sig", WD_RT, "OobeEnableRtpAndSigUpdate", 1, "OobeEnableRtpAndSigUpdate=1");
            AddCheck(items, "V-278672", "AllowNetworkProtectionOnWinServer", WD_NETPROT, "AllowNetworkProtectionOnWinServer", 1, "AllowNetworkProtectionOnWinServer=1");
            AddCheck(items, "V-278675", "DynamicSignatureDroppedReporting", WD_REPORT, "EnableDynamicSignatureDroppedEventReporting", 1, "EnableDynamicSignatureDroppedEventReporting=1");
            AddCheck(items, "V-278676", "QuickScanIncludeExclusions", WD_SCAN, "QuickScanIncludeExclusions", 1, "QuickScanIncludeExclusions=1");
            AddCheck(items, "V-278677", "EnableConvertWarnToBlock", WD_NIS, "EnableConvertWarnToBlock", 1, "EnableConvertWarnToBlock=1");
            AddCheck(items, "V-278678", "AsyncInspection", WD_NIS, "AllowSwitchToAsyncInspection", 1, "AllowSwitchToAsyncInspection=1");
            AddCheck(items, "V-278679", "PackedExeScanning", WD_SCAN, "DisablePackedExeScanning", 0, "DisablePackedExeScanning=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-278680", "Heuristics", WD_SCAN, "DisableHeuristics", 0, "DisableHeuristics=0 or missing", true, cur => cur == 0);
            // Unlike the "or missing" checks, these use the default treatMissingAsCompliant=false,
            // so an absent value in both the canonical and Intune keys is a Finding.
            AddCheck(items, "V-278863", "CloudBlockLevel", WD_MPENGINE, "MpCloudBlockLevel", 2, "MpCloudBlockLevel=2 (High)");

            // Presence is what fails these rules, whatever the value's type or content; no Intune
            // fallback is consulted.
            AddMustBeAbsent(items, "V-213428", "DisableAntiSpyware (Must be absent)", WD, "DisableAntiSpyware");
            AddMustBeAbsent(items, "V-213429", "Exclusions Path List (Must be absent)", WD_EXCL, "Exclusions_Paths");
            AddMustBeAbsent(items, "V-213430", "Exclusions Process List (Must be absent)", WD_EXCL, "Exclusions_Processes");
            AddCheck(items, "V-213432", "LocalOverride MAPS Reporting", WD_MAPS, "LocalSettingOverrideSpynetReporting", 0, "LocalSettingOverrideSpynetReporting=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213437", "LocalOverride OnAccess Protection", WD_RT, "LocalSettingOverrideDisableOnAccessProtection", 0, "LocalSettingOverrideDisableOnAccessProtection=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213438", "LocalOverride Scan Direction", WD_RT, "LocalSettingOverrideRealtimeScanDirection", 0, "LocalSettingOverrideRealtimeScanDirection=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213439", "LocalOverride IOAV Protection", WD_RT, "LocalSettingOverrideDisableIOAVProtection", 0, "LocalSettingOverrideDisableIOAVProtection=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213440", "LocalOverride Behavior Monitoring", WD_RT, "LocalSettingOverrideDisableBehaviorMonitoring", 0, "LocalSettingOverrideDisableBehaviorMonitoring=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213441", "LocalOverride Real-time Monitoring", WD_RT, "LocalSettingOverrideDisableRealtimeMonitoring", 0, "LocalSettingOverrideDisableRealtimeMonitoring=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213436", "Protocol Recognition", WD_NIS, "DisableProtocolRecognition", 0, "DisableProtocolRecognition=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213443", "OnAccess Monitoring", WD_RT, "DisableOnAccessProtection", 0, "DisableOnAccessProtection=0 or missing", true, cur => cur == 0);
            AddCheck(items, "V-213447", "Process Scan on RTP Enable", WD_RT, "DisableScanOnRealtimeEnable", 0, "DisableScanOnRealtimeEnable=0 or missing", true, cur => cur == 0);
            // Any value other than 8 passes, e.g. 3 gives OK and 8 gives Finding; a missing value
            // passes and shows the override text instead of "<missing>". This reads the same
            // ScheduleDay value as the daily-update check but judges it by a different rule.
            AddCheck(items, "V-213450", "Weekly Scheduled Scan Day", WD_SCAN, "ScheduleDay", 0, "ScheduleDay != 8 (0-7 accepted)", true, cur => cur != null && cur != 8, "ScheduleDay=<missing> (treated as default 0)");

            return items;
        }

        /// <summary>
        /// Expected input is "guid=value|guid=value". Example: "A=1| B = 2 |bad|C=" gives {A:1,
        /// B:2}. Segments without '=', with '=' first or last, or with an empty side after trimming
        /// are skipped. A repeated GUID keeps its last value, and keys match case-insensitively.
        /// </summary>
        private static Dictionary<string, string> ParseAggregatedAsr(string raw)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty or whitespace-only string, including the empty string GetString returns for
            // a missing value, yields an empty map.
            if (string.IsNullOrWhiteSpace(raw)) return map;
            foreach (var segment in raw.Split('|'))
            {
                var pair = segment.Trim();
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                if (eq <= 0 || eq == pair.Length - 1) continue;
                var guid = pair.Substring(0, eq).Trim();
                var value = pair.Substring(eq + 1).Trim();
                if (guid.Length > 0 && value.Length > 0)
                    map[guid] = value;
            }
            return map;
        }

        /// <summary>
        /// Every rule ends here. Name combines the "(AV STIG)" tag, the id and the label, and
        /// CompliantDisplay is derived from compliant as "OK" or "Finding".
        /// </summary>
        private static void AddOne(List<ComplianceItem> a, string stigId, string label, string required, bool compliant, string current, string notes = "")
        {
            a.Add(new ComplianceItem
            {
                StigId = stigId,
                Name = "(AV STIG) " + stigId + " " + label,
                RequiredDisplay = required,
                CurrentDisplay = current,
                Compliant = compliant,
                CompliantDisplay = compliant ? "OK" : "Finding",
                Notes = notes,
                IsStig = true
            });
        }

        private static void AddCheck(List<ComplianceItem> a, string stigId, string label, string path, string valueName, int expected, string required, bool treatMissingAsCompliant = false, Func<int?, bool> custom = null, string overrideDisplayIfMissing = null)
        {
            // The Intune value is read only when the canonical DWORD is absent; when present, it
            // counts toward compliance just like the canonical one, unlike the MAPS and
            // signature-age rules.
            int? cur = GetDword(path, valueName);
            int? intuneValue = cur.HasValue ? null : GetDword(PolicyManager, valueName);
            int? effective = cur ?? intuneValue;
            // A custom predicate replaces the equality test with expected entirely. Example:
            // expected 0 with custom cur => cur == 0 behaves the same, while ScheduleDay uses
            // custom to accept anything but 8. With no value at all, the result is the
            // treatMissingAsCompliant flag.
            bool compliant = effective.HasValue ? (custom != null ? custom(effective) : effective == expected) : treatMissingAsCompliant;
            // Display shows the effective value and appends " (Intune)" when it came from the
            // fallback. If both are missing it uses the override text or "<name>=<missing>".
            string display = effective.HasValue ? $"{valueName}={effective.Value}" + (cur.HasValue ? "" : " (Intune)") : (overrideDisplayIfMissing ?? valueName + "=<missing>");
            string notes = cur.HasValue ? "" : (intuneValue.HasValue ? $"Applied via Intune Policy Manager path (value={intuneValue.Value}); canonical STIG path missing ({path})." : "");
            AddOne(a, stigId, label, required, compliant, display, notes: notes);
        }

        private static void AddString(List<ComplianceItem> a, string stigId, string label, string path, string valueName, Func<string, bool> isOk, string required)
        {
            // Any non-empty canonical value, after string conversion, wins; the Intune key is read
            // only when it is empty or missing.
            string cur = GetString(path, valueName);
            bool hasCur = !string.IsNullOrEmpty(cur);
            string curIntune = hasCur ? string.Empty : GetString(PolicyManager, valueName);
            string effective = hasCur ? cur : (string.IsNullOrEmpty(curIntune) ? string.Empty : curIntune);
            // A missing value is always a Finding here, because there is no treat-as-compliant
            // option for string checks.
            bool compliant = !string.IsNullOrEmpty(effective) && isOk(effective);
            string display = !string.IsNullOrEmpty(effective) ? valueName + "=" + effective + (hasCur ? "" : " (Intune)") : valueName + "=<missing>";
            string notes = hasCur ? "" : (string.IsNullOrEmpty(curIntune) ? "" : $"Applied via Intune Policy Manager path (value={curIntune}); canonical STIG path missing ({path}).");
            AddOne(a, stigId, label, required, compliant, display, notes: notes);
        }

        private static void AddMustBeAbsent(List<ComplianceItem> a, string stigId, string label, string path, string valueName, string requiredDisplay = null)
        {
            object val = GetValue(path, valueName);
            bool compliant = val == null;
            // Display uses the value's own string form, so a string path list or a number is both
            // shown as it is.
            string display = val == null ? valueName + "=<missing>" : $"{valueName}={val}"; // never assume Exclusions_Paths is an int
            // Default required text is "<name> <missing>" unless a caller supplies its own.
            AddOne(a, stigId, label, requiredDisplay ?? valueName + " <missing>", compliant, display);
        }
    }
}
