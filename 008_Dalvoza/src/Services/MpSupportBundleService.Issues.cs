/*
 * Turns an already parsed support-bundle analysis into a list of findings by running a fixed
 * sequence of independent threshold and pattern checks over one result object. Each check reads
 * flags, counters, event lists, log-error lines or registry samples from the result. When its
 * condition holds, it calls AddIssue with a severity, title, detail text, recommendation and
 * category, and sometimes a registry path or bundle file name. The method only reads values
 * already on the result, so the parsing that fills those fields has to run before it. Several
 * checks read the same inputs, so one event or log line can feed more than one finding.
 */
using System;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        /// <summary>
        /// No check returns early, so a bundle can produce many findings or none, and AddIssue is
        /// called in the order the checks appear below. Some counts come from the per-provider
        /// tallies in EventProviderStats and others from text scans of AllEvents or LogErrors, so
        /// the two kinds of count can disagree. Five feature areas pair a block finding with an
        /// audit finding: Code Integrity, Device Guard, ASR, Network Protection and Controlled
        /// Folder Access. In each pair the audit finding is raised only when the block count is
        /// zero.
        /// </summary>
        private void DeriveIssuesFromParsedData(MpSupportAnalysisResult result)
        {
            // ---------------------------------------------------------------
            // Registry policy issues
            // ---------------------------------------------------------------
            if (result.RealTimeProtectionDisabled)
            {
                // RealTimeProtectionDisabled is a boolean already set on the result. This is one
                // of only a few Critical findings here, and it carries the policy registry path as
                // its last argument.
                AddIssue(result,
                    MpSupportIssueSeverity.Critical,
                    "Real-Time Protection Disabled",
                    "DisableRealtimeMonitoring=1 found in registry snapshot.",
                    "Re-enable via GPO: Computer Configuration > Admin Templates > Windows Components > Microsoft Defender Antivirus > Real-time Protection, or Intune Endpoint Security > Antivirus.",
                    "Real-Time Protection",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection\DisableRealtimeMonitoring");
            }

            // A null, empty or whitespace value means nothing was read, and no finding is raised.
            // Any other text except "1" raises the warning and is echoed into the detail. For
            // example, "0" or "4" both trigger it, while "1" does not.
            if (!string.IsNullOrWhiteSpace(result.TamperProtectionValue) &&
                !result.TamperProtectionValue.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                // This check runs independently of the tamper event counts further down, so a
                // bundle can show both this finding and "Tamper Attempts Detected".
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Tamper Protection Off",
                    $"TamperProtection registry value={result.TamperProtectionValue}. Security settings can be modified by malware or unauthorized users.",
                    "Enable Tamper Protection in Microsoft 365 Defender portal > Settings > Endpoints > Advanced features.",
                    "Tamper Protection",
                    @"HKLM\SOFTWARE\Microsoft\Windows Defender\Features\TamperProtection");
            }

            // IoavDisabled is a boolean read straight from the result. Its finding points at the
            // same Real-Time Protection policy key family as the check above.
            if (result.IoavDisabled)
            {
                // This is reported as a Warning, one level below the Critical raised when
                // real-time monitoring as a whole is off.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "IOAV Protection Disabled",
                    "DisableIOAVProtection=1. Downloaded files and email attachments are not being scanned on access.",
                    "Re-enable via GPO or Intune: Real-time Protection > Scan all downloaded files and attachments.",
                    "Real-Time Protection",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection\DisableIOAVProtection");
            }

            // ScriptScanningDisabled is a boolean from the parsed registry data. It is checked on
            // its own, so it can fire alongside the IOAV and real-time findings.
            if (result.ScriptScanningDisabled)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Script Scanning Disabled",
                    "DisableScriptScanning=1. PowerShell, VBScript, and JavaScript are not being inspected by AMSI.",
                    "Re-enable script scanning to detect fileless attacks and obfuscated scripts.",
                    "Real-Time Protection",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection\DisableScriptScanning");
            }

            // Archive scanning is the only registry-policy check here reported at Info severity,
            // and it is filed under "Scan Settings" rather than "Real-Time Protection".
            if (result.ArchiveScanningDisabled)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Archive Scanning Disabled",
                    "DisableArchiveScanning=1. ZIP/RAR/CAB files are not scanned. Malware may hide in compressed archives.",
                    "Consider enabling for environments with high download volume.",
                    "Scan Settings",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Scan\DisableArchiveScanning");
            }

            // ---------------------------------------------------------------
            // Signature / update issues
            // ---------------------------------------------------------------
            if (string.IsNullOrWhiteSpace(result.AvSignatureVersion))
            {
                // This fires when the version is null, empty or whitespace. It passes no registry
                // path, because the detail refers to log parsing rather than a single value.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Signature Version Not Found",
                    "AV signature version could not be parsed from any log file. Updates may not be working.",
                    "Check Windows Update connectivity, WSUS/SCCM SUP config, or run: MpCmdRun -SignatureUpdate.",
                    "Update");
            }

            // The age must be strictly greater than 48 hours, so exactly 48.0 raises nothing. With
            // an age of 60.3 hours the detail shows "≈60", because the "0" format prints no
            // decimals.
            if (result.SignatureAgeHours.HasValue && result.SignatureAgeHours.Value > 48)
            {
                // The age is shown rounded to a whole number, and the threshold compares the
                // unrounded value.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Signatures Stale",
                    $"Signature timestamp is ≈{result.SignatureAgeHours:0} hours old. Protection against new threats is degraded.",
                    "Force update: MpCmdRun -SignatureUpdate. Check proxy/firewall for *.wdcp.microsoft.com and *.wdcpalt.microsoft.com connectivity.",
                    "Update");
            }
            else if (!result.SignatureAgeHours.HasValue && result.AvSignatureVersion != null)
            {
                // This branch is reached only when the stale check above did not fire. It needs no
                // age value at all and a non-null version. A known age of 30 hours therefore
                // produces neither finding.
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Signature Timestamp Unknown",
                    "Signature version found but timestamp could not be derived. Cannot determine freshness.",
                    "Ensure MpSigStub or signature manifest logs are included in the support bundle.",
                    "Update");
            }

            // The gap must exceed 21 days, so exactly 21 raises nothing. A missing value skips the
            // check entirely.
            if (result.LastFullScanUtcGapDays.HasValue && result.LastFullScanUtcGapDays.Value > 21)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Full Scan Gap Detected",
                    $"Last full scan was ~{result.LastFullScanUtcGapDays:0} days ago. Dormant malware may go undetected.",
                    "Schedule weekly full scans via GPO: Scan > Specify the scan type, or Intune: Defender > Scan type.",
                    "Scan Settings");
            }

            // LastQuickScanUtc is subtracted from DateTime.UtcNow, so it is treated as a UTC time,
            // and the age is measured when the analysis runs. A scan 4.7 days before that moment
            // triggers the finding. A scan 2.9 days before does not.
            if (result.LastQuickScanUtc.HasValue &&
                (DateTime.UtcNow - result.LastQuickScanUtc.Value).TotalDays > 3)
            {
                // UtcNow is read again for the message, so the printed days come from a second
                // clock reading. A 4.7-day gap prints as "5" because of the "0" format.
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Quick Scan Gap",
                    $"Last quick scan was {(DateTime.UtcNow - result.LastQuickScanUtc.Value).TotalDays:0} days ago.",
                    "Ensure scheduled quick scans run daily via GPO or Intune.",
                    "Scan Settings");
            }

            // ---------------------------------------------------------------
            // Detection issues
            // ---------------------------------------------------------------
            if (!result.SkipCabDetections && result.Detections.Count == 0)
            {
                // SkipCabDetections suppresses only this informational finding. The
                // unresolved-detection check below still runs on whatever detections the list
                // holds.
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "No Detections Found",
                    "No threat detections in parsed logs/events.",
                    "This is normal for clean endpoints. Ensure telemetry is adequate.",
                    "Detections");
            }

            // With an empty list, neither the unresolved query nor its finding is evaluated.
            if (result.Detections.Count > 0)
            {
                // A detection whose Action is null is left out entirely. Any other action counts
                // as unresolved unless it contains "Quarantine", "Remove" or "Clean" in any case.
                // So "Quarantined", "Removed" and "Cleaned" count as resolved, while "Allowed" or
                // an empty string count as unresolved.
                var unresolved = result.Detections.Where(d =>
                        d.Action != null &&
                        !d.Action.Contains("Quarantine", StringComparison.OrdinalIgnoreCase) &&
                        !d.Action.Contains("Remove", StringComparison.OrdinalIgnoreCase) &&
                        !d.Action.Contains("Clean", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // The finding is raised only when at least one action failed all three substring
                // tests.
                if (unresolved.Count > 0)
                {
                    // The count covers every unresolved detection, but only the first five names
                    // are listed, and null names print as "Unknown". Seven unresolved detections
                    // give "7 detection(s) not quarantined/removed:" followed by five names.
                    AddIssue(result,
                        MpSupportIssueSeverity.Error,
                        "Unresolved Threat Detections",
                        $"{unresolved.Count} detection(s) not quarantined/removed: {string.Join(", ", unresolved.Take(5).Select(d => d.ThreatName ?? "Unknown"))}",
                        "Review threats in Windows Security or MDE portal. Manual remediation may be required.",
                        "Detections");
                }
            }

            // The count must exceed 200, so 200 raises nothing. A null count skips the check.
            if (result.QuarantineItemCount.HasValue && result.QuarantineItemCount.Value > 200)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Large Quarantine Volume",
                    $"Approx. {result.QuarantineItemCount.Value} quarantine items. May indicate repeated infection attempts.",
                    "Review quarantine contents and purge old items. Investigate infection vector.",
                    "Detections");
            }

            // ---------------------------------------------------------------
            // Log error volume
            // ---------------------------------------------------------------
            if (result.LogErrors.Count > 30)
            {
                // All LogErrors lines are counted together, so 31 lines trigger this warning. The
                // same lines are filtered again later for update and cloud keywords, so one line
                // can feed three findings.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "High Error Volume in Logs",
                    $"{result.LogErrors.Count} error/failure lines found across log files.",
                    "Review the Errors tab for recurring error codes. Common causes: connectivity, permission, or policy conflicts.",
                    "Service Health");
            }

            // ---------------------------------------------------------------
            // Real-Time Protection issues
            // ---------------------------------------------------------------
            var rtpErrors = result.EventProviderStats.Sum(s => s.DefenderErrorEvents);
            // DefenderErrorEvents is summed over every provider entry in EventProviderStats, and
            // the threshold applies to the total. For example, 6 and 5 from two entries sum to 11
            // and trigger this Error finding.
            if (rtpErrors > 10)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "Defender Service Errors",
                    $"{rtpErrors} error-level events from Windows Defender provider. The service may be crashing, failing to start, or encountering scan errors.",
                    "Check Event IDs: 3002 (RTP failure), 2001 (definition update failure), 5007 (config change). Review MpCmdRun.log for details.",
                    "Service Health");
            }

            // Both tamper counters are added per entry and then summed, so tamper events from the
            // Defender and Security sources share one total.
            var tamperCount = result.EventProviderStats.Sum(s => s.DefenderTamperEvents + s.SecurityTamperEvents);
            // A single tamper event from either counter is enough for this warning.
            if (tamperCount > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Tamper Attempts Detected",
                    $"{tamperCount} tamper-related events. Something attempted to modify Defender security settings.",
                    "Investigate source processes. Ensure Tamper Protection is enabled. Common causes: third-party AV conflict, GPO override, or malware.",
                    "Tamper Protection");
            }

            // Only DefenderThreatEvents are summed here. The total must exceed 20, so 21 events
            // trigger the warning.
            var threatEventCount = result.EventProviderStats.Sum(s => s.DefenderThreatEvents);
            if (threatEventCount > 20)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "High Defender Threat Event Volume",
                    $"{threatEventCount} threat-related events (Event IDs 1000-1100). This endpoint may be under active attack or experiencing repeated infection.",
                    "Review detection details in MDE portal. Consider isolation if compromise is suspected.",
                    "Detections");
            }

            // ---------------------------------------------------------------
            // WDAC / Code Integrity issues
            // ---------------------------------------------------------------
            var ciBlocks = result.EventProviderStats.Sum(s => s.CodeIntegrityBlockEvents);
            // These Code Integrity counters come from per-provider stats, while the file names
            // below come from scanning AllEvents message text. So blocks can be counted even when
            // no message contains "block" or "denied", and then only the first CI finding appears.
            var ciAudits = result.EventProviderStats.Sum(s => s.CodeIntegrityAuditEvents);

            // Any positive block count raises the Error finding before the events are searched for
            // file names.
            if (ciBlocks > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "WDAC/Code Integrity Blocks Active",
                    $"{ciBlocks} Code Integrity block events. Applications or drivers are being denied execution by WDAC policy.",
                    "Review blocked files in Event Viewer: Applications and Services > Microsoft > Windows > CodeIntegrity > Operational. Use Event IDs 3033/3077 to identify blocked binaries. Create supplemental policy or file path rules if legitimate.",
                    "WDAC / Code Integrity");

                // Extract top blocked file paths from CI events
                var ciBlockEvents = result.AllEvents
                    .Where(e => e.Provider.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase) &&
                                (e.Message.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0))
                    .Take(50)
                    .ToList();

                // At most the first 50 matching events, in AllEvents order, are examined. Matching
                // events past that cap never contribute a name.
                if (ciBlockEvents.Count > 0)
                {
                    // ExtractFilePathFromMessage is applied to each message, and null or empty
                    // results are dropped. Names that differ only in case are merged, keeping the
                    // first spelling seen. At most ten names reach the finding.
                    var blockedFiles = ciBlockEvents
                        .Select(e => ExtractFilePathFromMessage(e.Message))
                        .Where(f => !string.IsNullOrEmpty(f))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(10)
                        .ToList();

                    // The second CI finding is raised only when at least one message yielded a
                    // non-empty path.
                    if (blockedFiles.Count > 0)
                    {
                        AddIssue(result,
                            MpSupportIssueSeverity.Error,
                            "WDAC Blocked Files Identified",
                            "Files blocked by CI policy: " + string.Join(", ", blockedFiles),
                            "Add these to a supplemental WDAC policy if they are legitimate business applications.",
                            "WDAC / Code Integrity");
                    }
                }
            }

            // This requires zero blocks. With 3 blocks and 40 audits only the block finding
            // appears, and with 0 blocks and 40 audits only this one does.
            if (ciBlocks == 0 && ciAudits > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "WDAC/CI Audit-Only Mode",
                    $"{ciAudits} audit events, 0 blocks. WDAC policy is deployed in audit mode - nothing is being blocked yet.",
                    "Review audit events to validate policy before switching to enforcement. Use Event IDs 3076 (audit block).",
                    "WDAC / Code Integrity");
            }

            // WdacArtifactsFound is a flag independent of the event counts, so this Info finding
            // can appear alongside any of the CI findings or none of them.
            if (result.WdacArtifactsFound)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "WDAC Policy Files Present",
                    "WDAC .cip or .p7b policy files found in the support bundle.",
                    "Correlate with active Code Integrity status via CiTool --list-policies.",
                    "WDAC / Code Integrity");
            }

            // ---------------------------------------------------------------
            // Device Guard / Credential Guard / HVCI issues
            // ---------------------------------------------------------------
            var dgBlocks = result.EventProviderStats.Sum(s => s.DeviceGuardBlockEvents);
            // Device Guard counts are summed from per-provider stats in the same way as the Code
            // Integrity counts above.
            var dgAudits = result.EventProviderStats.Sum(s => s.DeviceGuardAuditEvents);

            // One enforcement event is enough for this Error finding.
            if (dgBlocks > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "Device Guard Blocks Detected",
                    $"{dgBlocks} Device Guard enforcement events. Credential Guard or HVCI may be blocking drivers/processes.",
                    "Review Device Guard events. Common causes: incompatible drivers, unsigned kernel modules. Check bcdedit for hypervisor status.",
                    "Device Guard");
            }

            // Audit events are reported only when there are no blocks, so enforcement findings
            // take precedence over logging-only ones.
            if (dgAudits > 0 && dgBlocks == 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Device Guard Audit Events",
                    $"{dgAudits} audit events detected. Device Guard is logging but not blocking.",
                    "Review for compatibility before enabling enforcement.",
                    "Device Guard");
            }

            // ---------------------------------------------------------------
            // ASR (Attack Surface Reduction) issues
            // ---------------------------------------------------------------
            var asrBlocks = result.AllEvents
                .Where(e => e.Provider.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) &&
                            e.EventId.HasValue && (e.EventId.Value == 1121 || e.EventId.Value == 1122))
                .ToList();

            // AllEvents is filtered once for IDs 1121 and 1122 from any provider whose name
            // contains "Windows Defender". That list is then split by ID, so events without an ID
            // never reach either list.
            var asrEventBlocks = asrBlocks.Where(e => e.EventId == 1121).ToList();
            // An event with ID 1122 lands only in the audit list, and the audit finding below also
            // requires the block list to be empty.
            var asrEventAudits = asrBlocks.Where(e => e.EventId == 1122).ToList();

            // Any 1121 event raises the block warning. The process breakdown that follows only
            // adds detail.
            if (asrEventBlocks.Count > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "ASR Rule Blocks Active",
                    $"{asrEventBlocks.Count} ASR block events (Event ID 1121). Attack Surface Reduction rules are blocking processes.",
                    "Review blocked processes in MDE portal > Reports > Attack Surface Reduction. Add per-rule exclusions if legitimate business apps are affected. Do NOT disable rules globally.",
                    "ASR Rules");

                // Extract most frequently blocked processes
                var blockedProcesses = asrEventBlocks
                    .Select(e => ExtractFilePathFromMessage(e.Message))
                    .Where(f => !string.IsNullOrEmpty(f))
                    .GroupBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Take(5)
                    .ToList();

                // Paths are grouped without regard to case, and each group's key is the first
                // spelling seen. The groups are ranked by size, and because the descending sort is
                // stable, equal counts keep their first-seen order. If no message yields a path,
                // this list is empty and only the count finding stands.
                if (blockedProcesses.Count > 0)
                {
                    // Each entry prints as its path and group size, for example "C:\app\tool.exe
                    // (3x)". At most five entries are shown.
                    AddIssue(result,
                        MpSupportIssueSeverity.Warning,
                        "Top ASR-Blocked Processes",
                        "Most frequently blocked: " + string.Join(", ", blockedProcesses.Select(g => $"{g.Key} ({g.Count()}x)")),
                        "Evaluate these processes. If legitimate, add per-rule path exclusions in Intune/GPO ASR settings.",
                        "ASR Rules");
                }
            }

            // An audit finding appears only when there is no 1121 block at all, even if audits far
            // outnumber blocks.
            if (asrEventAudits.Count > 0 && asrEventBlocks.Count == 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "ASR Rules in Audit Mode",
                    $"{asrEventAudits.Count} ASR audit events (Event ID 1122). Rules are logging but not blocking.",
                    "Review audit findings before switching to block mode.",
                    "ASR Rules");
            }

            // ---------------------------------------------------------------
            // Network Protection issues
            // ---------------------------------------------------------------
            var np = result.AllEvents
                .Where(e => e.Provider.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) &&
                            e.EventId.HasValue && (e.EventId.Value == 1125 || e.EventId.Value == 1126))
                .ToList();

            // Event IDs 1125 and 1126 are matched with the same provider substring test used for
            // ASR, and the two counts are taken from this one filtered list.
            if (np.Count > 0)
            {
                // The comparison with a nullable EventId is simply false for a null ID, and the
                // filter above already removed those events.
                var blocks = np.Count(e => e.EventId == 1125);
                var audits = np.Count(e => e.EventId == 1126);

                // A single 1125 event is enough for the Network Protection block warning.
                if (blocks > 0)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Warning,
                        "Network Protection Blocks",
                        $"{blocks} Network Protection block events (Event ID 1125). Outbound connections to malicious/phishing URLs are being blocked.",
                        "Review blocked URLs in MDE portal. If false positives, submit URLs to Microsoft for review or add indicators.",
                        "Network Protection");
                }

                // With 1 block and 9 audits, only the block warning appears.
                if (audits > 0 && blocks == 0)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Info,
                        "Network Protection Audit Mode",
                        $"{audits} audit events (Event ID 1126). Suspicious connections are logged but not blocked.",
                        "Review audit results before enabling block mode.",
                        "Network Protection");
                }
            }

            // ---------------------------------------------------------------
            // Controlled Folder Access (CFA) issues
            // ---------------------------------------------------------------
            var cfa = result.AllEvents
                .Where(e => e.Provider.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) &&
                            e.EventId.HasValue && (e.EventId.Value == 1123 || e.EventId.Value == 1124))
                .ToList();

            // Controlled Folder Access uses IDs 1123 and 1124 under the same "Windows Defender"
            // provider match. These local blocks and audits are separate from the Network
            // Protection counts above.
            if (cfa.Count > 0)
            {
                var blocks = cfa.Count(e => e.EventId == 1123);
                var audits = cfa.Count(e => e.EventId == 1124);

                // Any 1123 event raises the CFA block warning.
                if (blocks > 0)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Warning,
                        "Controlled Folder Access Blocks",
                        $"{blocks} CFA block events (Event ID 1123). Applications are being prevented from writing to protected folders.",
                        "Add legitimate apps to CFA allowed list via GPO/Intune. Do not disable CFA - it protects against ransomware.",
                        "Controlled Folder Access");
                }

                // The audit finding requires no 1123 events in the list.
                if (audits > 0 && blocks == 0)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Info,
                        "Controlled Folder Access Audit Mode",
                        $"{audits} audit events (Event ID 1124). Write attempts are logged but not blocked.",
                        "Review audit results to identify apps needing CFA exceptions before enforcement.",
                        "Controlled Folder Access");
                }
            }

            // ---------------------------------------------------------------
            // Firewall issues
            // ---------------------------------------------------------------
            var firewallDrops = result.AllEvents
                .Where(e => e.Provider.Contains("Firewall", StringComparison.OrdinalIgnoreCase) &&
                            (e.Message.IndexOf("drop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             e.Message.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            // An event counts when its provider name contains "Firewall" and its message contains
            // "drop" or "block" in any case, so "Blocked" matches too. It takes 51 such events to
            // raise the warning.
            if (firewallDrops.Count > 50)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "High Firewall Drop/Block Volume",
                    $"{firewallDrops.Count} firewall drop/block events detected. Applications or services may be unable to communicate.",
                    "Review firewall logs and rules. Check if inbound rules for required services exist. Use 'Firewall > Events' tab for details.",
                    "Firewall");
            }

            // ---------------------------------------------------------------
            // Exploit Protection / SCP (System Control Policy) issues
            // ---------------------------------------------------------------
            var scpEvents = result.AllEvents
                .Where(e => e.Provider.Contains("Exploit", StringComparison.OrdinalIgnoreCase) ||
                            e.Provider.Contains("Security-Mitigations", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Events are gathered when the provider name contains "Exploit" or
            // "Security-Mitigations". A non-empty list alone does not produce a finding.
            if (scpEvents.Count > 0)
            {
                // An event counts once if its level contains "Error", its message contains
                // "block", or both. Events that match neither test are ignored.
                var blocks = scpEvents.Count(e => e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
                                                  e.Message.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0);
                // When every mitigation event is informational and never mentions "block", no
                // finding is raised.
                if (blocks > 0)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Warning,
                        "Exploit Protection Mitigations Active",
                        $"{blocks} Exploit Protection enforcement events. System/process mitigations (DEP, ASLR, CFG) may be causing app compatibility issues.",
                        "Review Exploit Protection settings in Windows Security > App & Browser Control. Check XML policy overrides.",
                        "Exploit Protection");
                }
            }

            // ---------------------------------------------------------------
            // Signature / definition update failures (from errors)
            // ---------------------------------------------------------------
            var updateErrors = result.LogErrors.Where(e =>
                e.Raw.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (e.Raw.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 e.Raw.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

            // A line needs "update" plus either "fail" or "error" in any case, so "Signature
            // update failed" matches. It takes six such lines to raise the Error finding.
            if (updateErrors.Count > 5)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "Repeated Update Failures",
                    $"{updateErrors.Count} update-related errors in logs. Signature or platform updates may be failing consistently.",
                    "Check connectivity to *.wdcp.microsoft.com, WSUS/SCCM SUP config, proxy settings, and disk space. Review MpCmdRun.log for error codes.",
                    "Update");
            }

            // ---------------------------------------------------------------
            // Service crash / unexpected termination
            // ---------------------------------------------------------------
            var crashEvents = result.AllEvents
                .Where(e => e.Message.IndexOf("crash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            e.Message.IndexOf("unexpected", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (e.Provider.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) &&
                             e.EventId.HasValue && e.EventId.Value == 3002))
                .ToList();

            // Each event is counted once, even if it matches several tests. "crash" or
            // "unexpected" is matched in messages from any provider, while ID 3002 counts only
            // from the Defender provider. One matching event is enough for the Error finding.
            if (crashEvents.Count > 0)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "Service Crashes or Failures Detected",
                    $"{crashEvents.Count} events indicate service crashes, unexpected terminations, or real-time protection failures (Event ID 3002).",
                    "Collect a full memory dump if recurring. Check for third-party security product conflicts. Event ID 3002 = RTP failed to start.",
                    "Service Health");
            }

            // ---------------------------------------------------------------
            // Exclusion abuse (excessive or dangerous exclusions)
            // ---------------------------------------------------------------
            var exclusions = result.RegistrySample.Where(r =>
                r.KeyPath.Contains("Exclusions", StringComparison.OrdinalIgnoreCase) &&
                r.KeyPath.Contains("Paths", StringComparison.OrdinalIgnoreCase)).ToList();

            // Every registry sample whose KeyPath contains both "Exclusions" and "Paths" counts as
            // one exclusion. Twenty-one entries trigger the warning.
            if (exclusions.Count > 20)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Excessive Scan Exclusions",
                    $"{exclusions.Count} path exclusions configured. Excessive exclusions create security blind spots that malware can exploit.",
                    "Audit exclusion list and remove unnecessary entries. Common over-exclusion: entire C: drive, user profile folders.",
                    "Scan Settings",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions\Paths");
            }

            // Check for dangerous exclusions (root drives, user directories)
            var dangerousExclusions = exclusions
                .Where(r => r.Name.Equals("C:\\", StringComparison.OrdinalIgnoreCase) ||
                            r.Name.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase) ||
                            r.Name.Contains("\\Temp", StringComparison.OrdinalIgnoreCase) ||
                            r.Name.Contains("\\Downloads", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Name)
                .Take(5)
                .ToList();

            // The dangerous list is built from the same exclusions whether or not the count check
            // fired, so a single risky entry suffices. An entry matches when its Name is exactly
            // "C:\" or contains "\Users\", "\Temp" or "\Downloads". For example,
            // "C:\Users\Public\Tools" matches and "C:\Tools" does not. At most five names are
            // listed.
            if (dangerousExclusions.Count > 0)
            {
                // This is Critical, one level above the excessive-count warning, and both findings
                // point at the same exclusions registry path.
                AddIssue(result,
                    MpSupportIssueSeverity.Critical,
                    "High-Risk Scan Exclusions",
                    "Dangerous path exclusions found: " + string.Join(", ", dangerousExclusions) + ". These paths are commonly targeted by malware.",
                    "Remove these exclusions immediately. If required by a vendor, use narrow file-type or process exclusions instead.",
                    "Scan Settings",
                    @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions\Paths");
            }

            // ---------------------------------------------------------------
            // Cloud protection / MAPS connectivity issues
            // ---------------------------------------------------------------
            var cloudErrors = result.LogErrors.Where(e =>
                e.Raw.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.Raw.IndexOf("MAPS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.Raw.IndexOf("SpyNet", StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // A log-error line counts if it mentions "cloud", "MAPS" or "SpyNet" in any case. Four
            // or more such lines raise the warning.
            if (cloudErrors.Count > 3)
            {
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Cloud Protection Connectivity Issues",
                    $"{cloudErrors.Count} cloud/MAPS-related errors. Cloud-delivered protection may not be functioning.",
                    "Verify connectivity to *.wd.microsoft.com. Check proxy settings. Ensure MpCloudBlockLevel is not set to 0 (disabled).",
                    "Cloud Protection");
            }

            // ===================================================================
            // COMPREHENSIVE LOG ANALYSIS ISSUES (expanded MPSupport log fields)
            // ===================================================================

            // ---------------------------------------------------------------
            // Dual AV / third-party conflict
            // ---------------------------------------------------------------
            if (result.DualAvDetected)
            {
                // Third-party products are the installed product names that lack the substring
                // "Defender". The detail shows the full installed list first, then this filtered
                // list in parentheses.
                var thirdParty = result.InstalledAvProducts
                    .Where(p => !p.Contains("Defender", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // This is driven only by the DualAvDetected flag, not by the product list, and the
                // bundle file name is given as the source.
                AddIssue(result,
                    MpSupportIssueSeverity.Critical,
                    "Dual Antivirus Conflict Detected",
                    $"Multiple AV products installed: {string.Join(", ", result.InstalledAvProducts)}. " +
                    $"Third-party AV ({string.Join(", ", thirdParty)}) alongside Defender causes RTP conflicts, scan failures, and performance degradation.",
                    "Uninstall the third-party AV or configure Defender to run in passive mode. In co-managed environments, ensure only one AV product has real-time protection enabled. Check: Set-MpPreference -DisableRealtimeMonitoring $true (if deferring to third-party).",
                    "AV Conflict",
                    "WSCInfo.txt");
            }

            // ---------------------------------------------------------------
            // Low memory condition
            // ---------------------------------------------------------------
            if (result.TotalPhysicalMemoryMB.HasValue && result.AvailablePhysicalMemoryMB.HasValue)
            {
                // The cast makes this a floating-point division. For example, 1200 MB available of
                // 8192 MB gives 14.648, which triggers the warning and prints as "14.6% free",
                // while 2048 of 8192 gives 25 and does not. A zero total yields infinity or NaN,
                // and neither is less than 15.
                var freePercent = (double)result.AvailablePhysicalMemoryMB.Value / result.TotalPhysicalMemoryMB.Value * 100;
                // The free share must be strictly below 15 percent.
                if (freePercent < 15)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Warning,
                        "Low Available Memory at CAB Collection",
                        $"Only {result.AvailablePhysicalMemoryMB.Value:N0} MB free of {result.TotalPhysicalMemoryMB.Value:N0} MB total ({freePercent:0.0}% free). " +
                        "Low memory can cause scan timeouts, RTP delays, and service instability.",
                        "Investigate memory-heavy processes. Consider increasing RAM or reducing scan concurrency.",
                        "System Resources",
                        "SystemInfo.txt");
                }
            }

            // ---------------------------------------------------------------
            // Stale boot / long uptime
            // ---------------------------------------------------------------
            if (result.LastBootTime.HasValue)
            {
                // DateTime.Now is used rather than UtcNow, so LastBootTime is treated as local
                // time. Uptime is measured to the moment the analysis runs, not to when the bundle
                // was collected.
                var uptime = DateTime.Now - result.LastBootTime.Value;
                // More than 30 days of uptime triggers the finding. A machine booted 45 days
                // before the analysis prints "45 days ago".
                if (uptime.TotalDays > 30)
                {
                    AddIssue(result,
                        MpSupportIssueSeverity.Info,
                        "Extended Uptime Without Reboot",
                        $"System last booted {result.LastBootTime.Value:yyyy-MM-dd HH:mm} ({uptime.TotalDays:0} days ago). " +
                        "Long uptimes can prevent pending updates from applying and accumulate memory leaks.",
                        "Schedule a maintenance reboot to apply pending OS and Defender platform updates.",
                        "System Health",
                        "SystemInfo.txt");
                }
            }

            // ---------------------------------------------------------------
            // Few hotfixes
            // ---------------------------------------------------------------
            if (result.HotfixCount.HasValue && result.HotfixCount.Value <= 1)
            {
                // A count of zero or one triggers the warning, and a missing count skips the
                // check.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Very Few Hotfixes Installed",
                    $"Only {result.HotfixCount.Value} hotfix(es) detected. The system may be missing critical security patches.",
                    "Run Windows Update or check WSUS/SCCM compliance. Review patch management policy.",
                    "Update",
                    "SystemInfo.txt");
            }

            // ---------------------------------------------------------------
            // MDE Sensor not onboarded (Sense status)
            // ---------------------------------------------------------------
            if (string.Equals(result.SenseOnboardingStateFromWdatp, "Not Onboarded", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case. A null state or any other state text raises
                // nothing.
                AddIssue(result,
                    MpSupportIssueSeverity.Error,
                    "MDE Sensor Not Onboarded",
                    "OnboardingState=0 in Windows Advanced Threat Protection registry. EDR telemetry is NOT being sent to Microsoft 365 Defender.",
                    "Re-onboard via Intune, GPO, or local script. Verify org ID and connectivity to *.securitycenter.windows.com.",
                    "EDR / Sense",
                    "WdatpInfo.txt");
            }

            // ---------------------------------------------------------------
            // Sample submission consent disabled
            // ---------------------------------------------------------------
            if (result.SenseSampleSubmissionConsent == "Never Send")
            {
                // This is an exact, case-sensitive match on the stored consent text. Any other
                // value, including null, skips the warning.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Sample Submission Disabled",
                    "SampleSubmissionConsent=0. Suspicious files are never sent for cloud analysis, reducing cloud-delivered protection effectiveness.",
                    "Set SampleSubmissionConsent to 1 (Safe samples) or 3 (All samples) via Intune or GPO for optimal protection.",
                    "Cloud Protection",
                    "WdatpInfo.txt");
            }

            // ---------------------------------------------------------------
            // High RTP unsuccessful scan count from MPLog
            // ---------------------------------------------------------------
            if (result.RtpUnsuccessfulScanCount > 50)
            {
                // The detail is built in up to three parts: the count sentence, an optional list
                // of the top processes, and a closing sentence.
                var desc = $"{result.RtpUnsuccessfulScanCount} RTP unsuccessful scan events in MPLog. ";
                // The process list is appended only when at least one process name was collected,
                // and it is capped at five names.
                if (result.RtpUnsuccessfulTopProcesses.Count > 0)
                {
                    desc += "Top processes causing failures: " + string.Join(", ", result.RtpUnsuccessfulTopProcesses.Take(5)) + ". ";
                }
                desc += "This typically indicates file-locking conflicts with another security product or permission issues.";

                // Severity depends on the volume. From 51 to 500 failures it is a Warning, and
                // above 500 it is an Error. For example, 120 failures give a Warning and 600 give
                // an Error.
                AddIssue(result,
                    result.RtpUnsuccessfulScanCount > 500 ? MpSupportIssueSeverity.Error : MpSupportIssueSeverity.Warning,
                    "High RTP Unsuccessful Scan Volume",
                    desc,
                    "If a third-party AV is installed, add mutual exclusions or switch Defender to passive mode. Review the top offending processes and consider adding process exclusions if appropriate.",
                    "Real-Time Protection",
                    "MPLog*.log");
            }

            // ---------------------------------------------------------------
            // MPLog ASR block log entries
            // ---------------------------------------------------------------
            if (result.MpLogAsrBlockCount > 0)
            {
                // Only the first three block lines are formatted. The Select runs lazily, when
                // string.Join builds the detail.
                var rulesSample = result.MpLogAsrBlocks
                    .Take(3)
                    .Select(l => {
                        // The pattern captures the process text up to the first comma after
                        // "Process:", a word after "Action:", and the target up to the next comma.
                        // The greedy ".*" then makes the hex word come from the last "Rule:0x" in
                        // the line. For example, "Process: a.exe, Action: Block, Target: b.dll,
                        // Rule:0x1234" yields "a.exe → b.dll (Rule 0x1234)".
                        var m = System.Text.RegularExpressions.Regex.Match(l, @"Process:\s*(.+?),\s*Action:\s*(\w+),\s*Target:\s*(.+?),.*Rule:0x(\w+)");
                        // The captured action is not part of the output. A line that does not
                        // match is kept whole up to 120 characters, and a longer one is cut to 117
                        // characters plus "...", which gives exactly 120.
                        return m.Success ? $"{m.Groups[1].Value} → {m.Groups[3].Value} (Rule 0x{m.Groups[4].Value})" : (l.Length > 120 ? l.Substring(0, 117) + "..." : l);
                    });

                // The count shown is MpLogAsrBlockCount, separate from the three sample lines.
                // These MPLog entries are reported apart from the event-log ASR findings above.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "ASR Blocks Found in MPLog",
                    $"{result.MpLogAsrBlockCount} ASR block entries in Defender operational logs. " +
                    $"Examples: {string.Join("; ", rulesSample)}",
                    "Review ASR rule GUIDs against Microsoft documentation. Add per-rule exclusions for legitimate business processes. Common: 0x9e6c4e1f = Block credential stealing from lsass.exe.",
                    "ASR Rules",
                    "MPLog*.log");
            }

            // ---------------------------------------------------------------
            // MPLog update failures surfaced as issue
            // ---------------------------------------------------------------
            if (result.MpLogUpdateFailures.Count > 0)
            {
                // The enclosing Count check guarantees First() has an entry to return. Math.Min
                // keeps the slice inside the string: an 80-character entry appears in full, and a
                // 350-character one is cut to its first 200 characters.
                AddIssue(result,
                    MpSupportIssueSeverity.Warning,
                    "Signature/Platform Update Failures in MPLog",
                    $"{result.MpLogUpdateFailures.Count} update failure entries found. Sample: {result.MpLogUpdateFailures.First()[..System.Math.Min(200, result.MpLogUpdateFailures.First().Length)]}",
                    "Check connectivity to update servers. Verify proxy settings. Run: MpCmdRun -SignatureUpdate -MMPC.",
                    "Update",
                    "MPLog*.log");
            }

            // ---------------------------------------------------------------
            // Network Protection mode
            // ---------------------------------------------------------------
            if (!string.IsNullOrWhiteSpace(result.NetworkProtectionMode))
            {
                // Any non-blank mode text becomes an Info finding with the raw text as its detail.
                // The value is not compared against any expected mode.
                AddIssue(result,
                    MpSupportIssueSeverity.Info,
                    "Network Protection Status",
                    $"{result.NetworkProtectionMode}",
                    "Verify this matches your intended configuration. Block mode provides active protection; audit mode only logs.",
                    "Network Protection",
                    "NetworkProtectionState.txt");
            }
        }
    }
}
