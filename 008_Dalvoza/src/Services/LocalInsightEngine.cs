/*
 * Turns one collected snapshot of a Windows device's Defender, firewall, application-control and
 * health state into a scored report, then renders a finished report as Markdown or as a compact
 * text block for a model prompt. Analyze passes the input, a findings list and a list of unread
 * area names through nine analyzers in a fixed sequence, and each analyzer only appends to those
 * two lists. The findings are then sorted, and the sorted list plus the gap count feed the score,
 * the verdict and the headline in turn. The two renderers only read a report; they never call the
 * analyzers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    /// <summary>
    /// Deterministic analysis that turns a <see cref="LocalInsightInput"/> snapshot into
    /// ranked, evidenced, actionable findings.
    ///
    /// Every finding is derived from measured state with no model in the loop, so the same
    /// facts always produce the same findings. The headline posture score is a weighted
    /// count of what this device is actually measured to have wrong right now.
    /// </summary>
    public static class LocalInsightEngine
    {
        /// <summary>
        /// Signature-age bands in hours: an age at or above 72 yields the High stale finding, an
        /// age from 24 up to 72 yields the Medium aging finding, and anything below 24 yields
        /// nothing.
        /// </summary>
        private const double SignatureStaleHours   = 72;   // beyond this, definitions are meaningfully behind
        private const double SignatureWarnHours    = 24;
        /// <summary>
        /// Scan-age limits in whole days, compared with a strict greater-than, so a quick scan 7
        /// days old passes and one 8 days old is flagged; the full-scan limit works the same way at
        /// 30.
        /// </summary>
        private const int    QuickScanStaleDays    = 7;
        private const int    FullScanStaleDays     = 30;

        public static LocalInsightReport Analyze(LocalInsightInput input)
        {
            // A null snapshot throws at once rather than producing an empty report, so callers
            // must supply an input even when nothing was collected.
            if (input == null) throw new ArgumentNullException(nameof(input));

            // Both lists are created here and handed by reference to every analyzer, which only
            // appends to them. The analyzers never read each other's output, so call order matters
            // mainly for DataGaps, which stays in append order and is never sorted.
            var insights = new List<LocalInsight>();
            var gaps     = new List<string>();

            AnalyzeCoreProtection    (input, insights, gaps);
            AnalyzeSignatureFreshness(input, insights, gaps);
            AnalyzeScanCadence       (input, insights, gaps);
            AnalyzeCloudAndSampling  (input, insights, gaps);
            AnalyzeAttackSurface     (input, insights, gaps);
            // Exclusions are the only area that never records a gap: an empty exclusion list is
            // treated as measured and clean, not as unread.
            AnalyzeExclusions        (input, insights);
            AnalyzeFirewall          (input, insights, gaps);
            AnalyzeAppControl        (input, insights, gaps);
            AnalyzeHealth            (input, insights, gaps);

            // Order: severity first, then category so related findings stay together.
            var ordered = insights
                .OrderBy(i => i.Severity)
                .ThenBy(i => i.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Title,    StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Scoring works from the sorted findings and the number of unread areas; the verdict
            // uses the same two values, so any change to the severity weights should be checked
            // against both.
            var score = ScorePosture(ordered, gaps.Count);
            // The verdict receives the rounded score, so band edges apply after rounding: two
            // Medium findings and one gap give a raw 89.5, which becomes 90 and reads Good.
            var verdict = VerdictFor(score, ordered, gaps.Count);

            // Headline takes the first title from the sorted list, so it is the sort above that
            // makes that title the most urgent one.
            return new LocalInsightReport
            {
                Insights     = ordered,
                DataGaps     = gaps,
                PostureScore = score,
                Verdict      = verdict,
                Headline     = HeadlineFor(ordered, gaps.Count, input),
            };
        }

        // ---------------------------------------------------------------------
        // Core antivirus
        // ---------------------------------------------------------------------

        private static void AnalyzeCoreProtection(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // Passive mode is detected by a case-insensitive substring match on the reported
            // running mode; a null or blank mode counts as not passive, so the switched-off checks
            // below are not suppressed for it.
            var passive = !string.IsNullOrWhiteSpace(i.RunningMode)
                          && i.RunningMode.Contains("passive", StringComparison.OrdinalIgnoreCase);

            // Real-time protection that is off outside passive mode is Critical, and a null value
            // records a gap. Off in passive mode takes neither branch here and is reported by the
            // next block instead: RealTimeProtectionEnabled = false with RunningMode = "Passive
            // Mode" yields only AV-PASSIVE.
            if (i.RealTimeProtectionEnabled == false && !passive)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-RTP-OFF", Severity = InsightSeverity.Critical, Category = "Antivirus",
                    Title = "Real-time protection is disabled",
                    Evidence = $"DisableRealtimeMonitoring is set; running mode is {i.RunningMode ?? "unknown"}.",
                    Impact = "Files are not scanned as they are written or executed. Malware that lands " +
                             "on disk will run without interference, and most EDR detections that depend " +
                             "on AV scan results are lost.",
                    Recommendation = "Re-enable real-time protection. If it will not stay on, Tamper " +
                                     "Protection is usually the thing that should have prevented it " +
                                     "being turned off in the first place.",
                    PowerShell   = "Set-MpPreference -DisableRealtimeMonitoring $false",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/configure-real-time-protection-microsoft-defender-antivirus"
                });
            }
            else if (i.RealTimeProtectionEnabled == null)
                gaps.Add("RealTimeProtection");

            // Passive mode with real-time protection off is reported as expected state at
            // Informational severity, so it costs nothing in ScorePosture.
            if (i.RealTimeProtectionEnabled == false && passive)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-PASSIVE", Severity = InsightSeverity.Informational, Category = "Antivirus",
                    Title = $"Defender is running in {i.RunningMode} mode",
                    Evidence = $"AMRunningMode = {i.RunningMode}.",
                    Impact = "Real-time protection is inactive by design because another antivirus is " +
                             "registered as primary. EDR sensor telemetry continues, but AV blocking is " +
                             "delegated.",
                    Recommendation = "Confirm this is intended. If the third-party product has been " +
                                     "removed, Defender should return to Normal mode after a reboot.",
                    Confidence = "Certain"
                });
            }

            // Tamper Protection is checked regardless of passive mode; a null value records the
            // TamperProtection gap.
            if (i.TamperProtectionEnabled == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-TAMPER-OFF", Severity = InsightSeverity.Critical, Category = "Antivirus",
                    Title = "Tamper Protection is disabled",
                    Evidence = "TamperProtection reports disabled.",
                    Impact = "Without it, any process running as SYSTEM - including ransomware and " +
                             "commodity loaders - can turn off real-time protection, add exclusions, or " +
                             "stop the service outright. Almost every other Defender setting is only as " +
                             "strong as this one.",
                    Recommendation = "Enable Tamper Protection from Intune (Endpoint security → Antivirus) " +
                                     "or the Defender portal. It deliberately cannot be re-enabled " +
                                     "locally by script, which is the point.",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/prevent-changes-to-security-settings-with-tamper-protection"
                });
            }
            else if (i.TamperProtectionEnabled == null)
                gaps.Add("TamperProtection");

            // Behavior and on-access checks are suppressed in passive mode, and unlike the checks
            // above, a null value records no gap, so an unread value produces neither a finding
            // nor a data-gap entry.
            if (i.BehaviorMonitoringEnabled == false && !passive)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-BM-OFF", Severity = InsightSeverity.High, Category = "Antivirus",
                    Title = "Behavior monitoring is disabled",
                    Evidence = "DisableBehaviorMonitoring is set.",
                    Impact = "Fileless and living-off-the-land attacks are detected behaviourally, not " +
                             "by signature. With this off, script-based and in-memory techniques go unseen " +
                             "even though the AV engine reports healthy.",
                    Recommendation = "Re-enable behavior monitoring.",
                    PowerShell = "Set-MpPreference -DisableBehaviorMonitoring $false"
                });
            }

            if (i.OnAccessProtectionEnabled == false && !passive)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-ONACCESS-OFF", Severity = InsightSeverity.High, Category = "Antivirus",
                    Title = "On-access protection is disabled",
                    Evidence = "DisableOnAccessProtection is set.",
                    Impact = "Files are not scanned when opened, so malware already on disk executes " +
                             "unchallenged.",
                    Recommendation = "Re-enable on-access protection.",
                    PowerShell = "Set-MpPreference -DisableOnAccessProtection $false"
                });
            }

            // IOAV, network protection and controlled folder access fire only on an explicit
            // false; a null value is skipped without a gap.
            if (i.IoavProtectionEnabled == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-IOAV-OFF", Severity = InsightSeverity.Medium, Category = "Antivirus",
                    Title = "Scanning of downloaded files and attachments is disabled",
                    Evidence = "DisableIOAVProtection is set.",
                    Impact = "Downloads and mail attachments - still the most common initial-access " +
                             "vector - are not scanned at the point they arrive.",
                    Recommendation = "Re-enable IOAV protection.",
                    PowerShell = "Set-MpPreference -DisableIOAVProtection $false"
                });
            }

            // PUA protection off is Medium; unlike the neighbouring IOAV and network checks, a
            // null value here is recorded as the PUAProtection gap.
            if (i.PuaProtectionEnabled == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-PUA-OFF", Severity = InsightSeverity.Medium, Category = "Antivirus",
                    Title = "Potentially unwanted application (PUA) protection is off",
                    Evidence = "PUAProtection is disabled.",
                    Impact = "Bundleware, adware, cryptominers and remote-access tooling that ships " +
                             "alongside legitimate installers are allowed to run. These are a common " +
                             "precursor to a real intrusion.",
                    Recommendation = "Enable PUA protection in block mode. Use audit mode first if you " +
                                     "are unsure what it will catch in your estate.",
                    PowerShell   = "Set-MpPreference -PUAProtection Enabled",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/detect-block-potentially-unwanted-apps-microsoft-defender-antivirus"
                });
            }
            else if (i.PuaProtectionEnabled == null)
                gaps.Add("PUAProtection");

            // Network protection and controlled folder access are evaluated alongside the core
            // antivirus checks but filed under the attack-surface category, so they sort and group
            // with the ASR findings.
            if (i.NetworkProtectionEnabled == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "ASR-NP-OFF", Severity = InsightSeverity.Medium, Category = "Attack surface",
                    Title = "Network Protection is not enabled",
                    Evidence = "EnableNetworkProtection is disabled.",
                    Impact = "Connections to known-malicious domains and IPs are not blocked at the " +
                             "endpoint, so command-and-control and phishing landing pages resolve normally.",
                    Recommendation = "Enable Network Protection in block mode (audit first if you need to " +
                                     "measure impact).",
                    PowerShell   = "Set-MpPreference -EnableNetworkProtection Enabled",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/network-protection"
                });
            }

            // Controlled Folder Access off is only Low, costing one point in ScorePosture, and its
            // suggested command sets audit mode rather than block.
            if (i.ControlledFolderAccessEnabled == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "ASR-CFA-OFF", Severity = InsightSeverity.Low, Category = "Attack surface",
                    Title = "Controlled Folder Access is off",
                    Evidence = "EnableControlledFolderAccess is disabled.",
                    Impact = "Untrusted processes can write to user document folders, which is the " +
                             "mechanism ransomware relies on.",
                    Recommendation = "Consider enabling in audit mode first - this control has a real " +
                                     "false-positive rate against line-of-business software and should " +
                                     "not be switched straight to block.",
                    PowerShell = "Set-MpPreference -EnableControlledFolderAccess AuditMode"
                });
            }
        }

        // ---------------------------------------------------------------------
        // Definitions
        // ---------------------------------------------------------------------

        private static void AnalyzeSignatureFreshness(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // Prefer the antivirus signature age; fall back to the antispyware one when it is missing.
            var ageHours = i.AntivirusSignatureAgeHours ?? i.AntispywareSignatureAgeHours;

            // With neither signature age available, the method records a single gap and stops, so
            // no freshness finding can appear.
            if (ageHours == null)
            {
                gaps.Add("SignatureAge");
                return;
            }

            // The bands are exclusive because of the else-if: 30 hours yields only AV-SIG-AGING,
            // 72 or 100 hours only AV-SIG-STALE, and 23.9 hours nothing. The title rounds to whole
            // hours, so 71.96 shows as 72 hours yet remains the aging finding because it is below
            // 72.
            if (ageHours >= SignatureStaleHours)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-SIG-STALE", Severity = InsightSeverity.High, Category = "Antivirus",
                    Title = $"Security intelligence is {ageHours:F0} hours old",
                    Evidence = $"AntivirusSignatureAge = {ageHours:F1}h (threshold {SignatureStaleHours:F0}h).",
                    Impact = "Signatures this old mean the machine has been failing to reach the update " +
                             "source for days. That usually indicates a proxy, TLS-inspection or " +
                             "connectivity problem that is also degrading cloud-delivered protection " +
                             "and EDR telemetry.",
                    Recommendation = "Force an update and, if it fails, investigate connectivity to the " +
                                     "Defender update endpoints rather than just retrying.",
                    PowerShell   = "Update-MpSignature -UpdateSource MicrosoftUpdateServer",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/manage-protection-updates-microsoft-defender-antivirus"
                });
            }
            else if (ageHours >= SignatureWarnHours)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-SIG-AGING", Severity = InsightSeverity.Medium, Category = "Antivirus",
                    Title = $"Security intelligence is {ageHours:F0} hours old",
                    Evidence = $"AntivirusSignatureAge = {ageHours:F1}h (guidance is under {SignatureWarnHours:F0}h).",
                    Impact = "Detection of very recent threats is degraded. One missed update is routine; " +
                             "a pattern of them is a connectivity problem.",
                    Recommendation = "Trigger an update and confirm the machine reaches the configured " +
                                     "update source on its normal schedule.",
                    PowerShell = "Update-MpSignature"
                });
            }
        }

        // ---------------------------------------------------------------------
        // Scan cadence
        // ---------------------------------------------------------------------

        private static void AnalyzeScanCadence(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // A gap is recorded only when both scan ages are missing; if just one is present, the
            // missing one is passed over by the pattern tests below without a gap.
            if (i.QuickScanAgeDays is null && i.FullScanAgeDays is null)
            {
                gaps.Add("ScanHistory");
                return;
            }

            // The pattern match both unwraps the nullable and applies the strict greater-than, so
            // a null age never reaches the comparison.
            if (i.QuickScanAgeDays is int q && q > QuickScanStaleDays)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-QUICKSCAN-STALE", Severity = InsightSeverity.Medium, Category = "Antivirus",
                    Title = $"Last quick scan was {i.QuickScanAgeDays} days ago",
                    Evidence = $"QuickScanAge = {i.QuickScanAgeDays} days (expected within {QuickScanStaleDays}).",
                    Impact = "Scheduled scans catch dormant malware that landed before a detection existed " +
                             "for it. A stale scan date frequently means the maintenance task is failing " +
                             "rather than that scans are disabled.",
                    Recommendation = "Run a quick scan and check the Windows Defender Scheduled Scan task " +
                                     "history.",
                    PowerShell = "Start-MpScan -ScanType QuickScan"
                });
            }

            // The quick and full scan checks are independent, so one device can receive both
            // findings at once, one Medium and one Low.
            if (i.FullScanAgeDays is int f && f > FullScanStaleDays)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-FULLSCAN-STALE", Severity = InsightSeverity.Low, Category = "Antivirus",
                    Title = $"Last full scan was {i.FullScanAgeDays} days ago",
                    Evidence = $"FullScanAge = {i.FullScanAgeDays} days.",
                    Impact = "Archives and rarely-touched files are only examined by a full scan.",
                    Recommendation = "Schedule a full scan during a maintenance window. Full scans are " +
                                     "I/O heavy and should not be run ad hoc on a user's machine during " +
                                     "working hours.",
                    PowerShell = "Start-MpScan -ScanType FullScan"
                });
            }
        }

        // ---------------------------------------------------------------------
        // Cloud protection / sample submission
        // ---------------------------------------------------------------------

        private static void AnalyzeCloudAndSampling(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // Either signal alone is enough: an explicit false for cloud protection, or a MAPS
            // reporting value of exactly 0 even when cloud protection reads true. A gap is
            // recorded only when both are null; any other combination, such as true with a null
            // MAPS value, passes with neither a finding nor a gap.
            if (i.CloudProtectionEnabled == false || (i.MapsReporting is int m && m == 0))
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-CLOUD-OFF", Severity = InsightSeverity.Critical, Category = "Antivirus",
                    Title = "Cloud-delivered protection (MAPS) is disabled",
                    Evidence = i.MapsReporting is int mr
                        ? $"MAPSReporting = {mr} (0 = disabled)."
                        : "Cloud protection reports disabled.",
                    Impact = "The majority of Defender's blocking decisions for new threats are made in " +
                             "the cloud, not by the local signature set. With MAPS off, the endpoint " +
                             "falls back to signatures alone and loses block-at-first-sight entirely.",
                    Recommendation = "Set MAPS reporting to Advanced.",
                    PowerShell   = "Set-MpPreference -MAPSReporting Advanced",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/enable-cloud-protection-microsoft-defender-antivirus"
                });
            }
            else if (i.CloudProtectionEnabled == null && i.MapsReporting == null)
                gaps.Add("CloudProtection");

            // Never (2) is the explicit "do not send" value; any other value means samples may be sent.
            if (i.SubmitSamplesConsent == 2 || i.SampleSubmissionEnabled == false)
            {
                // The evidence quotes the consent number whenever one was collected, otherwise a
                // fixed text. A null consent combined with a null or true submission flag produces
                // no finding and, unlike cloud protection, no gap.
                outp.Add(new LocalInsight
                {
                    Id = "AV-SAMPLES-NEVER", Severity = InsightSeverity.Medium, Category = "Antivirus",
                    Title = "Automatic sample submission is not sending samples",
                    Evidence = i.SubmitSamplesConsent is int sc
                        ? $"SubmitSamplesConsent = {sc} (2 = Never, 0 = Always prompt)."
                        : "Sample submission reports disabled.",
                    Impact = "Block-at-first-sight needs to upload a suspicious file to reach a verdict. " +
                             "Set to Never, the cloud can only answer from metadata, so novel files are " +
                             "more likely to be allowed to run. This is a common cause of 'cloud " +
                             "protection is on but nothing gets blocked'.",
                    Recommendation = "Set to 'Send safe samples' (1) unless a data-residency requirement " +
                                     "genuinely prohibits it - in which case document the accepted risk.",
                    PowerShell   = "Set-MpPreference -SubmitSamplesConsent SendSafeSamples",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/configure-block-at-first-sight-microsoft-defender-antivirus"
                });
            }
        }

        // ---------------------------------------------------------------------
        // Attack surface reduction
        // ---------------------------------------------------------------------

        private static void AnalyzeAttackSurface(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // A null configured-rule count stops the whole method, so conflict and local-only
            // counts are ignored whenever the rule state itself could not be read.
            if (i.AsrRulesConfigured == null)
            {
                gaps.Add("AsrRuleState");
                return;
            }

            // Exactly zero configured rules is High. The audit-only branch needs the block count
            // to be exactly 0 and the audit count above 0; a null in either lifted comparison is
            // false, so Block = null with Audit = 5 yields no audit-only finding.
            if (i.AsrRulesConfigured == 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "ASR-NONE", Severity = InsightSeverity.High, Category = "Attack surface",
                    Title = "No ASR rules are configured",
                    Evidence = "0 of the available Attack Surface Reduction rules are configured.",
                    Impact = "ASR rules block the specific techniques that make up most commodity " +
                             "intrusions - Office spawning child processes, credential theft from LSASS, " +
                             "script-launched executables. None of that is being prevented.",
                    Recommendation = "Deploy the standard protection rule set in audit mode first, " +
                                     "measure impact, then move to block.",
                    LearnMoreUrl = "https://learn.microsoft.com/defender-endpoint/attack-surface-reduction-rules-reference"
                });
            }
            else if (i.AsrRulesInBlock == 0 && i.AsrRulesInAudit > 0)
            {
                // A null not-configured count is shown as 0, which affects only the evidence text.
                outp.Add(new LocalInsight
                {
                    Id = "ASR-AUDIT-ONLY", Severity = InsightSeverity.Medium, Category = "Attack surface",
                    Title = $"All {i.AsrRulesInAudit} configured ASR rule(s) are in audit mode",
                    Evidence = $"Block = 0, Audit = {i.AsrRulesInAudit}, Not configured = {i.AsrRulesNotConfigured ?? 0}.",
                    Impact = "Audit mode logs what would have been blocked but prevents nothing. Estates " +
                             "routinely sit in audit indefinitely and believe they are protected.",
                    Recommendation = "Review audit events for false positives, add the necessary " +
                                     "exclusions, then promote the rules to block. Start with the rules " +
                                     "that generated no audit events."
                });
            }

            // The conflict and local-only checks run whether or not one of the two branches above
            // fired, so a device can carry ASR-NONE and ASR-CONFLICT together.
            if (i.AsrConflicts is int c && c > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "ASR-CONFLICT", Severity = InsightSeverity.High, Category = "Attack surface",
                    Title = $"{i.AsrConflicts} ASR rule(s) have conflicting configuration sources",
                    Evidence = $"{i.AsrConflicts} rule(s) are set differently by Group Policy and MDM/Intune.",
                    Impact = "When GPO and MDM disagree the effective state is not obvious from either " +
                             "console, so the rule you believe is blocking may be in audit - or off.",
                    Recommendation = "Pick one management authority per rule. Removing the GPO setting is " +
                                     "usually correct for a co-managed estate moving to Intune."
                });
            }

            if (i.AsrLocalOnlyRules is int l && l > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "ASR-LOCAL-ONLY", Severity = InsightSeverity.Medium, Category = "Attack surface",
                    Title = $"{i.AsrLocalOnlyRules} ASR rule(s) are configured locally only",
                    Evidence = $"{i.AsrLocalOnlyRules} rule(s) present in Get-MpPreference but absent from policy.",
                    Impact = "Locally-set rules are not enforced by policy and will silently disappear " +
                             "on reimage, and can be removed by anyone with local admin.",
                    Recommendation = "Move these into Intune or Group Policy so the configuration " +
                                     "survives a rebuild."
                });
            }
        }

        // ---------------------------------------------------------------------
        // Exclusions
        // ---------------------------------------------------------------------

        private static void AnalyzeExclusions(LocalInsightInput i, List<LocalInsight> outp)
        {
            // Count is read directly, so the caller must supply a list rather than null. An empty
            // list returns before any bucket is built, which also means no sprawl finding.
            if (i.Exclusions.Count == 0) return;

            // There is one bucket per classified finding. Each entry lands in at most one bucket,
            // and many entries land in none.
            var drive    = new List<string>();
            var system   = new List<string>();
            var script   = new List<string>();
            var critExt  = new List<string>();
            var userDirs = new List<string>();

            foreach (var e in i.Exclusions)
            {
                // Values are trimmed and blank ones skipped, but blank entries still count toward
                // the sprawl total below, because that check uses the raw list size.
                var val = (e.Value ?? "").Trim();
                if (val.Length == 0) continue;

                // Type is compared case-insensitively against three names; an entry of any other
                // type is ignored.
                if (e.Type.Equals("Path", StringComparison.OrdinalIgnoreCase))
                {
                    // Path checks run in priority order and stop at the first match, so
                    // C:\Windows\Temp becomes a system-directory entry and never a user-directory
                    // one. These are substring tests, so D:\Apps\WindowsTools also counts as a
                    // system path. A lone *, \ or / is tested separately because IsDriveRoot trims
                    // those characters away and would see an empty string.
                    if (IsDriveRoot(val) || val == "*" || val == "\\" || val == "/")
                        drive.Add(val);
                    else if (val.Contains(@"\Windows",  StringComparison.OrdinalIgnoreCase) ||
                             val.Contains(@"\System32", StringComparison.OrdinalIgnoreCase))
                        system.Add(val);
                    else if (val.Contains(@"\Temp",     StringComparison.OrdinalIgnoreCase) ||
                             val.Contains(@"\AppData",  StringComparison.OrdinalIgnoreCase) ||
                             val.Contains(@"\Downloads",StringComparison.OrdinalIgnoreCase) ||
                             val.Contains(@"\Users\Public", StringComparison.OrdinalIgnoreCase))
                        userDirs.Add(val);
                }
                else if (e.Type.Equals("Process", StringComparison.OrdinalIgnoreCase))
                {
                    // Process values are matched on their final path segment, so a bare name and a
                    // full path to the same interpreter both count.
                    if (IsScriptHost(val)) script.Add(val);
                }
                else if (e.Type.Equals("Extension", StringComparison.OrdinalIgnoreCase))
                {
                    // Leading asterisks and dots are stripped and the case folded before
                    // comparison, so *.EXE, .exe and exe all match, while the evidence keeps each
                    // value as written.
                    var ext = val.TrimStart('*', '.').ToLowerInvariant();
                    if (ext is "exe" or "dll" or "sys" or "ps1" or "bat" or "cmd" or "vbs" or "scr"
                             or "com" or "hta" or "js")
                        critExt.Add(val);
                }
            }

            // Each bucket becomes at most one finding. The evidence is capped at five values,
            // eight for extensions, while the title still counts them all: seven drive-root
            // entries give a title of 7 but list only the first five.
            if (drive.Count > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-DRIVE-ROOT", Severity = InsightSeverity.Critical, Category = "Exclusions",
                    Title = $"{drive.Count} exclusion(s) cover an entire drive or all paths",
                    Evidence = string.Join("; ", drive.Take(5)),
                    Impact = "This disables antivirus scanning for everything under that root. The " +
                             "machine is effectively unprotected while still reporting a healthy Defender " +
                             "status, which is the worst possible combination.",
                    Recommendation = "Remove these immediately and replace with the narrowest specific " +
                                     "paths the application actually requires.",
                    PowerShell = $"Remove-MpPreference -ExclusionPath '{drive[0]}'"
                });
            }

            if (system.Count > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-SYSTEM-PATH", Severity = InsightSeverity.High, Category = "Exclusions",
                    Title = $"{system.Count} exclusion(s) cover Windows system directories",
                    Evidence = string.Join("; ", system.Take(5)),
                    Impact = "Excluding system directories is a known persistence technique - an attacker " +
                             "who can write there gains a permanently unscanned staging location in a " +
                             "folder no one audits.",
                    Recommendation = "Remove these. Legitimate software almost never requires a Windows " +
                                     "or System32 exclusion; if a vendor asks for one, ask them for the " +
                                     "specific file instead."
                });
            }

            if (script.Count > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-SCRIPT-HOST", Severity = InsightSeverity.High, Category = "Exclusions",
                    Title = $"{script.Count} script interpreter(s) are excluded as processes",
                    Evidence = string.Join("; ", script.Take(5)),
                    Impact = "A process exclusion means anything that interpreter touches is unscanned. " +
                             "Excluding powershell.exe or wscript.exe hands an attacker a fully-trusted " +
                             "execution channel and is close to the top of every offensive playbook.",
                    Recommendation = "Remove the process exclusion. If a specific script genuinely needs " +
                                     "it, exclude that script file, not the interpreter."
                });
            }

            if (critExt.Count > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-EXEC-EXT", Severity = InsightSeverity.High, Category = "Exclusions",
                    Title = $"{critExt.Count} executable file type(s) are excluded",
                    Evidence = string.Join("; ", critExt.Take(8)),
                    Impact = "Extension exclusions apply machine-wide, on every volume. Excluding .exe or " +
                             ".dll means no executable content is scanned anywhere on the device.",
                    Recommendation = "Remove these and use a narrowly-scoped path exclusion if one is " +
                                     "genuinely needed."
                });
            }

            if (userDirs.Count > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-USER-WRITABLE", Severity = InsightSeverity.Medium, Category = "Exclusions",
                    Title = $"{userDirs.Count} exclusion(s) cover user-writable staging locations",
                    Evidence = string.Join("; ", userDirs.Take(5)),
                    Impact = "Temp, AppData and Downloads are where droppers land. An exclusion here " +
                             "removes scanning from the exact folders initial-access payloads use.",
                    Recommendation = "Scope these to the specific subfolder the application needs rather " +
                                     "than the whole profile directory."
                });
            }

            // Sprawl is judged on the total entry count of 50 or more, regardless of whether any
            // entry was classified above. The evidence counts distinct Source values, ignoring
            // case.
            if (i.Exclusions.Count >= 50)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EXCL-SPRAWL", Severity = InsightSeverity.Medium, Category = "Exclusions",
                    Title = $"{i.Exclusions.Count} exclusions are configured",
                    Evidence = $"{i.Exclusions.Count} total across {i.Exclusions.Select(e => e.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count()} source(s).",
                    Impact = "An exclusion list this size is almost never reviewed, and the accumulated " +
                             "coverage gap is usually much larger than anyone realises.",
                    Recommendation = "Audit the list against current applications and remove entries for " +
                                     "software that is no longer deployed."
                });
            }
        }

        /// <summary>
        /// True for a bare drive letter with optional trailing separators or wildcards: C:, C:\ and
        /// C:\* all trim to C: and pass, while D:\Data stays longer than two characters and fails.
        /// </summary>
        private static bool IsDriveRoot(string p)
        {
            // "C:" and "C:\" are drive roots; any further segment is not.
            var trimmed = p.TrimEnd('\\', '/', '*');
            return trimmed.Length <= 2 && trimmed.EndsWith(':');
        }

        /// <summary>
        /// Takes the text after the last backslash or forward slash, lower-cased, and compares it
        /// with a fixed set of interpreter and loader executables. The name must include .exe:
        /// C:\Windows\System32\cmd.exe matches, but a bare powershell does not.
        /// </summary>
        private static bool IsScriptHost(string p)
        {
            var name = p.Split('\\', '/').LastOrDefault()?.ToLowerInvariant() ?? "";
            return name is "powershell.exe" or "pwsh.exe" or "wscript.exe" or "cscript.exe"
                         or "msbuild.exe" or "mshta.exe" or "cmd.exe" or "rundll32.exe" or "regsvr32.exe";
        }

        // ---------------------------------------------------------------------
        // Firewall
        // ---------------------------------------------------------------------

        private static void AnalyzeFirewall(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // An empty profile list is a gap, not a pass. With at least one profile, each of the
            // two checks below looks at every profile.
            if (i.FirewallProfiles.Count == 0)
            {
                gaps.Add("FirewallProfiles");
                return;
            }

            // Only an explicit false counts as disabled; a profile whose state is null is neither
            // flagged nor recorded as a gap.
            var disabled = i.FirewallProfiles
                .Where(p => p.Enabled == false)
                .ToList();

            if (disabled.Count > 0)
            {
                // The combined finding is High only when every disabled profile is Domain. If
                // Public or Private is also off, it is Critical.
                var domain = disabled.All(p => p.Profile.Contains("Domain", StringComparison.OrdinalIgnoreCase));
                // All disabled profiles produce one combined finding. Domain off alone gives High;
                // Domain and Public off together give Critical, with both profiles named in the
                // title and the evidence.
                outp.Add(new LocalInsight
                {
                    Id = "FW-PROFILE-OFF", Severity = domain ? InsightSeverity.High : InsightSeverity.Critical,
                    Category = "Firewall",
                    Title = $"{disabled.Count} firewall profile(s) are disabled: {string.Join(", ", disabled.Select(p => p.Profile))}",
                    Evidence = string.Join("; ", disabled.Select(p => $"{p.Profile} disabled (source: {p.Source ?? "unknown"})")),
                    Impact = domain
                        ? "Inbound connections are unfiltered on the corporate network, which is how " +
                          "lateral movement spreads once a single machine is compromised."
                        : "Inbound connections are unfiltered on untrusted networks, where there is no " +
                          "perimeter control to fall back on.",
                    Recommendation = "Re-enable the profile and confirm no policy is turning it back off.",
                    PowerShell = $"Set-NetFirewallProfile -Profile {disabled[0].Profile} -Enabled True"
                });
            }

            // The default-inbound check is independent of the enabled check, so a disabled profile
            // that also defaults to Allow appears in both findings. Blank values are skipped, and
            // any value containing Allow in any case counts.
            var allowInbound = i.FirewallProfiles
                .Where(p => !string.IsNullOrWhiteSpace(p.InboundDefault) &&
                            p.InboundDefault.Contains("Allow", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (allowInbound.Count > 0)
            {
                // The suggested command lists every matching profile, comma-separated, in a single
                // call.
                outp.Add(new LocalInsight
                {
                    Id = "FW-INBOUND-ALLOW", Severity = InsightSeverity.High, Category = "Firewall",
                    Title = $"{allowInbound.Count} profile(s) default to allowing inbound connections",
                    Evidence = string.Join("; ", allowInbound.Select(p => $"{p.Profile} inbound = {p.InboundDefault}")),
                    Impact = "The default inbound action should be Block. Set to Allow, every listening " +
                             "service on the machine is reachable regardless of what the rule set says.",
                    Recommendation = "Set the default inbound action to Block for all profiles.",
                    PowerShell = $"Set-NetFirewallProfile -Profile {string.Join(",", allowInbound.Select(p => p.Profile))} -DefaultInboundAction Block"
                });
            }
        }

        // ---------------------------------------------------------------------
        // App Control / WDAC
        // ---------------------------------------------------------------------

        private static void AnalyzeAppControl(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // A null policy count stops the method before the Smart App Control check, so that
            // state is ignored whenever the policy count could not be read.
            if (i.WdacPolicyCount == null)
            {
                gaps.Add("WdacPolicies");
                return;
            }

            // Zero policies is only Low, one point off the score. The audit-only branch needs an
            // enforced count of exactly 0 and an audit count above 0; a null in either makes the
            // lifted comparison false, and nothing is reported.
            if (i.WdacPolicyCount == 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AC-NONE", Severity = InsightSeverity.Low, Category = "App Control",
                    Title = "No App Control policies are active",
                    Evidence = "0 code integrity policies found on the device.",
                    Impact = "Any executable the user can obtain will run. Application control is the " +
                             "strongest single control against commodity malware, but it is also the most " +
                             "disruptive to deploy, so its absence is a planning gap rather than a " +
                             "misconfiguration.",
                    Recommendation = "If application control is in scope, start by deploying an " +
                                     "audit-mode policy and use Advanced Hunting to build the application " +
                                     "inventory before enforcing.",
                    LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/app-control-for-business/appcontrol"
                });
            }
            else if (i.WdacEnforcedPolicyCount == 0 && i.WdacAuditPolicyCount > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AC-AUDIT-ONLY", Severity = InsightSeverity.Medium, Category = "App Control",
                    Title = $"All {i.WdacAuditPolicyCount} App Control policy/policies are in audit mode",
                    Evidence = $"Enforced = 0, Audit = {i.WdacAuditPolicyCount}.",
                    Impact = "Audit mode logs what would have been blocked but blocks nothing. Audit is a " +
                             "stage in a rollout, not a destination.",
                    Recommendation = "Use the Advanced Hunting rollout readiness assessment to see how far " +
                                     "the policy is from covering the estate, then enforce on a pilot ring."
                });
            }

            // Smart App Control is flagged when its state text contains off in any case; a null or
            // blank state gives no finding and no gap.
            if (!string.IsNullOrWhiteSpace(i.SmartAppControlState) &&
                i.SmartAppControlState.Contains("off", StringComparison.OrdinalIgnoreCase))
            {
                outp.Add(new LocalInsight
                {
                    Id = "AC-SAC-OFF", Severity = InsightSeverity.Informational, Category = "App Control",
                    Title = "Smart App Control is off",
                    Evidence = $"SmartAppControl = {i.SmartAppControlState}.",
                    Impact = "Smart App Control blocks untrusted and unsigned applications using cloud " +
                             "reputation. Once switched off it cannot be re-enabled without reinstalling " +
                             "Windows.",
                    Recommendation = "For managed estates this is expected - use App Control for Business " +
                                     "policies instead, which are manageable and reversible.",
                    Confidence = "Certain"
                });
            }
        }

        // ---------------------------------------------------------------------
        // Detections, sensor, logs, compliance
        // ---------------------------------------------------------------------

        private static void AnalyzeHealth(LocalInsightInput i, List<LocalInsight> outp, List<string> gaps)
        {
            // Any positive active-threat count is Critical, which on its own forces the Critical
            // verdict in VerdictFor.
            if (i.ActiveThreatCount is int active && active > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-ACTIVE-THREAT", Severity = InsightSeverity.Critical, Category = "Threats",
                    Title = $"{i.ActiveThreatCount} active threat(s) are present on this device",
                    Evidence = $"{i.ActiveThreatCount} threat(s) in a non-remediated state.",
                    Impact = "A threat that Defender detected but did not fully remediate is still on " +
                             "disk or still running. This takes precedence over every configuration " +
                             "finding below.",
                    Recommendation = "Review the detections and remediate. If remediation keeps failing, " +
                                     "an exclusion or a permissions problem is usually preventing it.",
                    PowerShell = "Get-MpThreatDetection | Sort-Object InitialDetectionTime -Descending | Select-Object -First 20"
                });
            }

            // Recency is judged against the clock at the moment Analyze runs, so the same snapshot
            // can produce this finding on one run and not on a later one.
            if (i.MostRecentDetectionUtc is DateTime lastDetect)
            {
                var age = DateTime.UtcNow - lastDetect;
                // The window is inclusive at 24 hours and has no lower bound, so a timestamp later
                // than now gives a negative age that still passes, and DescribeAge renders it as
                // just now.
                if (age <= TimeSpan.FromHours(24))
                {
                    outp.Add(new LocalInsight
                    {
                        Id = "AV-RECENT-DETECTION", Severity = InsightSeverity.High, Category = "Threats",
                        Title = $"A threat was detected {DescribeAge(age)}",
                        Evidence = $"Most recent detection at {lastDetect:u}" +
                                   (i.TotalDetectionCount is int t ? $"; {t} detection(s) in the lookback window." : "."),
                        Impact = "A detection this recent usually means the machine is still in contact " +
                                 "with whatever delivered it. Treat this as a live incident until the " +
                                 "delivery path is known.",
                        Recommendation = "Review the detection detail, identify how the file arrived, and " +
                                         "check whether the same threat name appears on other devices in " +
                                         "the tenant."
                    });
                }
            }

            // Severity depends on whether any threat is still active. With active threats it is
            // High; otherwise 3 or more severe detections give Medium and 1 or 2 give
            // Informational. For example, 4 severe with 0 active is Medium and worded as all
            // remediated, while 2 severe with 1 active is High.
            if (i.SevereThreatCount is int sev && sev > 0)
            {
                // A null active count is read as nothing outstanding, which selects the
                // all-remediated wording.
                var unresolved = i.ActiveThreatCount is int a2 && a2 > 0;
                // When the total detection count is missing, the evidence falls back to the severe
                // count, so 3 severe detections read "3 of 3".
                outp.Add(new LocalInsight
                {
                    Id = "AV-SEVERE-THREAT",
                    // Informational when nothing is actually left to deal with - it is noise to page
                    // anyone about something that has already been handled.
                    Severity = unresolved      ? InsightSeverity.High
                             : sev >= 3        ? InsightSeverity.Medium
                                               : InsightSeverity.Informational,
                    Category = "Threats",
                    Title = unresolved
                        ? $"{i.SevereThreatCount} high or severe detection(s), some unresolved"
                        : $"{i.SevereThreatCount} high or severe detection(s), all remediated",
                    Evidence = $"{i.SevereThreatCount} of {i.TotalDetectionCount ?? i.SevereThreatCount} detection(s) classified High or Severe.",
                    Impact = unresolved
                        ? "Severity reflects what the malware family is capable of, and at least one of " +
                          "these is still present or was explicitly allowed."
                        : "Defender handled all of these, so there is nothing to clean up. The signal " +
                          "that matters is repetition: several severe detections on one device usually " +
                          "means an unresolved delivery path rather than unrelated incidents.",
                    Recommendation = unresolved
                        ? "Remediate the outstanding detections first, then find the common delivery path."
                        : "Look for a common source across the detections - the same download folder, " +
                          "the same USB volume, or the same user action - and close that off."
                });
            }

            // Quarantine is Informational only and subtracts nothing from the score.
            if (i.QuarantinedItemCount is int q && q > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "AV-QUARANTINE", Severity = InsightSeverity.Informational, Category = "Threats",
                    Title = $"{i.QuarantinedItemCount} file(s) are in quarantine",
                    Evidence = $"{i.QuarantinedItemCount} item(s) in the Defender quarantine store.",
                    Impact = "Quarantined files are neutralised, but they are also the evidence. Defender " +
                             "purges them on a schedule, so anything needed for investigation should be " +
                             "collected first.",
                    Recommendation = "Review before the retention window elapses. Restore only after " +
                                     "confirming a detection was a false positive.",
                    PowerShell = "& \"$env:ProgramData\\Microsoft\\Windows Defender\\Platform\\*\\MpCmdRun.exe\" -Restore -ListAll"
                });
            }

            // Only an explicit false is Critical; a null value records the SenseService gap.
            if (i.SenseServiceRunning == false)
            {
                outp.Add(new LocalInsight
                {
                    Id = "EDR-SENSE-STOPPED", Severity = InsightSeverity.Critical, Category = "EDR",
                    Title = "The Defender for Endpoint sensor (Sense) is not running",
                    Evidence = "SENSE service is not in the Running state.",
                    Impact = "The device is sending no EDR telemetry. It is invisible in the Defender " +
                             "portal, will not raise alerts, and cannot be isolated or investigated " +
                             "remotely.",
                    Recommendation = "Start the service and check onboarding state. A stopped Sense " +
                                     "service after a successful onboarding usually means an " +
                                     "onboarding-blob or licensing problem.",
                    PowerShell = "Start-Service Sense; Get-Service Sense"
                });
            }
            else if (i.SenseServiceRunning == null)
                gaps.Add("SenseService");

            // The two log checks are exclusive. A positive critical count wins and shows the error
            // count in its evidence. The error finding appears only when there is no positive
            // critical count and more than 10 errors, so 10 errors alone yield nothing and 11
            // yield LOG-ERRORS.
            if (i.CriticalLogCount is int crit && crit > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "LOG-CRITICAL", Severity = InsightSeverity.High, Category = "Health",
                    Title = $"{i.CriticalLogCount} critical event(s) in the Defender operational log",
                    Evidence = $"{i.CriticalLogCount} critical, {i.ErrorLogCount ?? 0} error event(s).",
                    Impact = "Critical Defender events usually indicate engine load failures, platform " +
                             "update failures, or tampering - all of which silently degrade protection.",
                    Recommendation = "Review the Event ID reference for the specific IDs present before " +
                                     "treating them as noise."
                });
            }
            else if (i.ErrorLogCount is int err && err > 10)
            {
                outp.Add(new LocalInsight
                {
                    Id = "LOG-ERRORS", Severity = InsightSeverity.Medium, Category = "Health",
                    Title = $"{i.ErrorLogCount} error event(s) in the Defender log",
                    Evidence = $"{i.ErrorLogCount} error-level events.",
                    Impact = "A sustained error rate normally traces back to one repeating root cause, " +
                             "such as a failing update source or a scan that cannot access a path.",
                    Recommendation = "Group the events by Event ID and investigate the most frequent one " +
                                     "first."
                });
            }

            // Both counts must be exactly 0. If either is null the lifted comparison is false, so
            // an unread management state produces neither this finding nor a gap.
            if (i.DefenderPolicyCount == 0 && i.PolicyManagerSettingCount == 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "MGMT-UNMANAGED", Severity = InsightSeverity.Medium, Category = "Management",
                    Title = "No Defender policy is applied from Group Policy or MDM",
                    Evidence = "0 Defender policies and 0 Policy Manager settings found.",
                    Impact = "Every Defender setting on this device is local, so it can be changed by " +
                             "anyone with local admin and will not survive a rebuild.",
                    Recommendation = "Bring the device under Intune or Group Policy management so the " +
                                     "configuration is enforced rather than merely present.",
                    Confidence = "Probable"
                });
            }

            // Both conditions must hold: a percentage below 90 and at least one non-compliant
            // item. Below 70 is High, otherwise Medium, so 65.0 gives High, 85.5 gives Medium and
            // 90 gives nothing. The title uses the invariant culture, so the decimal separator is
            // always a dot.
            if (i.CompliancePercentage is double pct && pct < 90 &&
                i.NonCompliantItemCount is int nonCompliant && nonCompliant > 0)
            {
                outp.Add(new LocalInsight
                {
                    Id = "COMPLIANCE-LOW",
                    Severity = pct < 70 ? InsightSeverity.High : InsightSeverity.Medium,
                    Category = "Compliance",
                    Title = $"Compliance is {pct.ToString("F1", CultureInfo.InvariantCulture)}%",
                    Evidence = $"{i.NonCompliantItemCount} non-compliant control(s).",
                    Impact = "Non-compliant controls are the specific hardening settings this baseline " +
                             "expects and the device does not have.",
                    Recommendation = "Work the non-compliant list in the Compliance page; most entries " +
                                     "carry an explicit remediation."
                });
            }
        }

        /// <summary>
        /// The only caller passes ages of at most 24 hours. A negative age reads just now. Under an
        /// hour, minutes are rounded to whole numbers, so 59.7 minutes prints as 60 minute(s) ago;
        /// otherwise whole hours are used, so 3.2 hours prints as 3 hour(s) ago.
        /// </summary>
        private static string DescribeAge(TimeSpan age)
        {
            if (age < TimeSpan.Zero)   return "just now";
            if (age.TotalMinutes < 60) return $"{age.TotalMinutes:F0} minute(s) ago";
            return $"{age.TotalHours:F0} hour(s) ago";
        }

        // ---------------------------------------------------------------------
        // Scoring
        // ---------------------------------------------------------------------

        private static int ScorePosture(IReadOnlyList<LocalInsight> insights, int gapCount)
        {
            // Starts at 100 and subtracts a fixed weight for each finding; Informational falls to
            // the default arm and costs nothing.
            double score = 100;

            foreach (var i in insights)
            {
                score -= i.Severity switch
                {
                    InsightSeverity.Critical      => 22,
                    InsightSeverity.High          => 10,
                    InsightSeverity.Medium        => 4,
                    InsightSeverity.Low           => 1,
                    _                             => 0
                };
            }

            // A machine that could not be measured is not a machine we know to be fine.
            score -= Math.Min(15, gapCount * 2.5);

            // Gaps cost 2.5 each, capped at 15, which is reached at six gaps. One Critical, two
            // High, one Medium and three gaps give 100 - 22 - 20 - 4 - 7.5 = 46.5, which rounds
            // away from zero to 47. Clamping keeps heavy cases at 0: five Critical findings alone
            // reach -10 and report 0.
            return (int)Math.Round(Math.Clamp(score, 0, 100), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The decision has three steps: any Critical finding wins outright, then the case with no
        /// findings and many gaps, then the score bands.
        /// </summary>
        private static string VerdictFor(int score, IReadOnlyList<LocalInsight> insights, int gapCount)
        {
            // Any confirmed critical protection failure outranks the numeric score - a machine
            // with real-time protection off is not "fair", it is exposed.
            if (insights.Any(i => i.Severity == InsightSeverity.Critical)) return "Critical";

            // Without this step, four gaps and no findings would score 90 and read Good. With
            // three gaps the score is 93 (92.5 rounded up) and the device does read Good.
            if (insights.Count == 0 && gapCount >= 4) return "Insufficient data";

            // Bands are checked from the top down, so 75 is Fair and 74 is At Risk. A score below
            // 50 reads Critical even with no Critical finding: six High findings give 40.
            return score switch
            {
                >= 90 => "Good",
                >= 75 => "Fair",
                >= 50 => "At Risk",
                _     => "Critical"
            };
        }

        private static string HeadlineFor(IReadOnlyList<LocalInsight> insights, int gapCount, LocalInsightInput input)
        {
            // A null or blank target name falls back to a generic label.
            var name = string.IsNullOrWhiteSpace(input.TargetMachine) ? "This device" : input.TargetMachine;

            if (insights.Count == 0)
            {
                // With no findings, any gap turns the message into an incomplete-data warning that
                // names the number of unread areas.
                return gapCount > 0
                    ? $"{name}: no issues found in the data collected, but {gapCount} area(s) could not be read - treat this as incomplete rather than clean."
                    : $"{name}: no issues found across the checks that ran.";
            }

            // Only Critical and High counts are named; when there are neither, the total is shown
            // instead. One Critical and two High give "1 critical, 2 high", while three Medium
            // findings give "3 finding(s)".
            var crit = insights.Count(i => i.Severity == InsightSeverity.Critical);
            var high = insights.Count(i => i.Severity == InsightSeverity.High);

            var parts = new List<string>();
            if (crit > 0) parts.Add($"{crit} critical");
            if (high > 0) parts.Add($"{high} high");
            var breakdown = parts.Count > 0 ? string.Join(", ", parts) : $"{insights.Count} finding(s)";

            // The empty case returned above, so insights[0] exists here; it is the first finding
            // after the sort in Analyze.
            return $"{name}: {breakdown}. Most urgent - {insights[0].Title}.";
        }

        // ---------------------------------------------------------------------
        // Rendering helpers
        // ---------------------------------------------------------------------

        /// <summary>
        /// Renders the report as GitHub-flavoured Markdown, grouped by severity.
        /// </summary>
        public static string ToMarkdown(LocalInsightReport report)
        {
            // A null report throws here, whereas ToPromptContext returns an empty string for the
            // same input. The Insights and DataGaps lists are read directly and must not be null.
            if (report == null) throw new ArgumentNullException(nameof(report));

            var sb = new StringBuilder();

            sb.AppendLine("### Summary");
            sb.AppendLine();
            sb.AppendLine($"**{report.Verdict}** - posture {report.PostureScoreDisplay}. {report.Headline}");
            sb.AppendLine();

            // Groups are ordered by severity value. GroupBy keeps the incoming order inside each
            // group, so a report from Analyze keeps its category-then-title order under each
            // heading.
            foreach (var grp in report.Insights.GroupBy(i => i.Severity).OrderBy(g => g.Key))
            {
                sb.AppendLine($"### {SeverityHeading(grp.Key)}");
                sb.AppendLine();

                foreach (var i in grp)
                {
                    // Each finding opens with a bold line holding its glyph and title, followed by
                    // its id as inline code and its category in italics.
                    sb.AppendLine($"**{i.SeverityGlyph} {i.Title}**  `{i.Id}`  · _{i.Category}_");
                    sb.AppendLine();

                    // Empty or whitespace-only fields are left out entirely rather than printed as
                    // blank bullets.
                    if (!string.IsNullOrWhiteSpace(i.Evidence))
                        sb.AppendLine($"- Observed: {i.Evidence}");
                    if (!string.IsNullOrWhiteSpace(i.Impact))
                        sb.AppendLine($"- Why it matters: {i.Impact}");
                    if (!string.IsNullOrWhiteSpace(i.Recommendation))
                        sb.AppendLine($"- Do this: {i.Recommendation}");
                    // The command goes in a fenced block after the bullets, preceded by a blank
                    // line so the list ends before the fence; the reference bullet therefore comes
                    // after the block.
                    if (!string.IsNullOrWhiteSpace(i.PowerShell))
                    {
                        sb.AppendLine();
                        sb.AppendLine("```powershell");
                        sb.AppendLine(i.PowerShell);
                        sb.AppendLine("```");
                    }
                    if (!string.IsNullOrWhiteSpace(i.LearnMoreUrl))
                        sb.AppendLine($"- Reference: {i.LearnMoreUrl}");

                    // A blank line after each finding keeps the next bold title from joining the
                    // previous list or block.
                    sb.AppendLine();
                }
            }

            // The gap section appears only when gaps exist. It lists each name once, ignoring
            // case, in sorted order.
            if (report.DataGaps.Count > 0)
            {
                sb.AppendLine("### Data Gaps");
                sb.AppendLine();
                sb.AppendLine("These could not be read, so no conclusion was drawn about them:");
                foreach (var g in report.DataGaps.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g))
                    sb.AppendLine($"- {g}");
                sb.AppendLine();
            }

            sb.AppendLine("---");
            sb.AppendLine("_Produced by the local analysis engine - deterministic rules over collected state, no model involved._");

            return sb.ToString();
        }

        /// <summary>
        /// A compact, model-readable form of the findings, for feeding into a model run.
        /// </summary>
        public static string ToPromptContext(LocalInsightReport report, int maxInsights = 20)
        {
            // A null report gives an empty string rather than an exception, so a caller can append
            // the result without checking.
            if (report == null) return "";

            var sb = new StringBuilder();
            // The header is text the model reads and tells it to treat the findings as fixed, so
            // any edit changes how the model is instructed.
            sb.AppendLine("LOCAL_ENGINE_FINDINGS (deterministic - these are measured facts, not inferences.");
            sb.AppendLine("Do not contradict them; build on them.):");
            // Only the Critical, High and Medium counts appear on this line; Low and Informational
            // findings are counted nowhere in the block.
            sb.AppendLine($"Verdict={report.Verdict} PostureScore={report.PostureScore} " +
                          $"Critical={report.CriticalCount} High={report.HighCount} Medium={report.MediumCount}");
            sb.AppendLine();

            // Findings are taken in report order, so for a report from Analyze the first
            // maxInsights are the most severe. Each entry carries the title plus optional evidence
            // and command, leaving out impact and recommendation to keep the block short.
            foreach (var i in report.Insights.Take(maxInsights))
            {
                sb.AppendLine($"- [{i.Severity}] ({i.Id}) {i.Title}");
                if (!string.IsNullOrWhiteSpace(i.Evidence))
                    sb.AppendLine($"    evidence: {i.Evidence}");
                if (!string.IsNullOrWhiteSpace(i.PowerShell))
                    sb.AppendLine($"    fix: {i.PowerShell}");
            }

            // With 25 findings and the default limit of 20, this prints a trailer for 5 more.
            if (report.Insights.Count > maxInsights)
                sb.AppendLine($"- … and {report.Insights.Count - maxInsights} more lower-severity finding(s).");

            // Gaps are deduplicated ignoring case but kept in their original order, unlike the
            // sorted Markdown list; the leading newline puts a blank line before them.
            if (report.DataGaps.Count > 0)
                sb.AppendLine($"\nNOT_COLLECTED: {string.Join(", ", report.DataGaps.Distinct(StringComparer.OrdinalIgnoreCase))}");

            return sb.ToString();
        }

        /// <summary>
        /// Maps each severity to its Markdown heading. Any value other than the four named ones,
        /// including Informational, falls to the last arm.
        /// </summary>
        private static string SeverityHeading(InsightSeverity s) => s switch
        {
            InsightSeverity.Critical => "Critical Findings",
            InsightSeverity.High     => "High",
            InsightSeverity.Medium   => "Warnings",
            InsightSeverity.Low      => "Low",
            _                        => "Informational"
        };
    }
}
