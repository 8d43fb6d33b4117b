/*
 * Turns the raw event-log entries in an analysis result into categorized insights, each with a
 * category, severity, title, trimmed detail text and recommendation, and then adds summary issues
 * based on them. DecodeEventInsights walks result.AllEvents once and tests each event against an
 * ordered cascade of provider and event-ID rules. Every rule is guarded on the insight still being
 * null, so the first rule that matches decides the outcome and moving a block changes the
 * classification. Matched insights are stamped with event metadata, appended to
 * result.EventInsights and sorted by severity, then by time. Counts taken from the sorted list
 * decide which AddIssue calls run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ServiceProcess;

namespace Dalvoza.Services;

public sealed partial class MpSupportBundleService
{
    /// <summary>
    /// Appends to result.EventInsights rather than replacing it, so the sort and the counts at the
    /// end also cover any entries that were already in the list. Events are visited in the order of
    /// AllEvents. Scanning stops once the list reaches 2000 entries, so events after that point are
    /// never classified and cannot affect the summary issues.
    /// </summary>
    internal static void DecodeEventInsights(MpSupportAnalysisResult result)
    {
        // Each event yields at most one insight: the first block whose provider, ID and level test
        // succeeds. An event that matches no block is dropped silently.
        foreach (var evt in result.AllEvents)
        {
            // Events without an ID are skipped entirely. This includes events from providers whose
            // rules below look only at the level, such as Windows Update or DNS, and which would
            // otherwise have matched.
            if (!evt.EventId.HasValue)
                continue;

            // The ID is unwrapped once here so the switches and range patterns below can work on a
            // plain int.
            var id = evt.EventId.Value;
            // A null message becomes an empty string. Every insight below copies msg into Detail,
            // so Detail is never null when the length check at the end reads it.
            var msg = evt.Message ?? "";
            // The provider is lowercased once so every Contains test below can use lowercase
            // literals and match in any casing. A null provider becomes "", which fails every
            // Contains and equality test, so such events can only be dropped. Titles and
            // insight.Provider use the original evt.Provider, with its original casing and
            // possibly null.
            var provider = evt.Provider?.ToLowerInvariant() ?? "";
            // Null means "not yet classified". Every block below checks this, so earlier blocks
            // take precedence over later ones for the same event.
            MpSupportEventInsight? insight = null;

            // ── Microsoft Defender provider events ──
            var isDefenderProvider = provider.Contains("defender")
                || provider.Contains("antimalware")
                || provider.Contains("microsoft-windows-windows defender")
                || provider.Contains("mpengine")
                || provider.Contains("mpsvc");

            // Matching is by substring, so any provider whose lowercased name contains one of
            // these fragments is handled by the Defender switch first.
            if (isDefenderProvider)
            {
                // IDs this switch does not list yield null, so a Defender-provider event can still
                // be picked up further down. For example, a Defender event with an unlisted ID at
                // level "Error" falls through to the generic Security Component Error rule at the
                // end. IDs 1131 through 1135 share one entry through the range guard, and the
                // actual ID is kept in the title.
                insight = id switch
                {
                    1006 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Warning",
                        Title = "Malware or Unwanted Software Detected", Detail = msg,
                        Recommendation = "Review the detection in MDE portal. Verify remediation completed. Check if file was quarantined." },
                    1007 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Info",
                        Title = "Action Taken on Threat", Detail = msg,
                        Recommendation = "Confirm the action was appropriate. Review quarantine if needed." },
                    1008 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Error",
                        Title = "Remediation Action Failed", Detail = msg,
                        Recommendation = "Manually remediate the threat. Check file locks, permissions, or if malware is actively running. Boot to Safe Mode if needed." },
                    1116 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Warning",
                        Title = "Threat Detected (Real-Time)", Detail = msg,
                        Recommendation = "Review in MDE portal > Incidents. Check if the threat was auto-remediated." },
                    1117 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Info",
                        Title = "Threat Remediated (Real-Time)", Detail = msg,
                        Recommendation = "No action needed - threat was handled. Verify in quarantine." },
                    1118 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Error",
                        Title = "Real-Time Remediation Failed", Detail = msg,
                        Recommendation = "Critical: Threat was detected but could not be cleaned. Run full scan. Submit file to Microsoft for analysis." },
                    1119 => new MpSupportEventInsight { Category = "Threat Detection", Severity = "Critical",
                        Title = "Critical Antimalware Platform Error", Detail = msg,
                        Recommendation = "The AV engine encountered a critical failure. Restart WinDefend service. If recurring, reinstall platform update." },
                    1000 => new MpSupportEventInsight { Category = "Scanning", Severity = "Info",
                        Title = "Antimalware Scan Started", Detail = msg, Recommendation = "Normal operation." },
                    1001 => new MpSupportEventInsight { Category = "Scanning", Severity = "Info",
                        Title = "Antimalware Scan Completed", Detail = msg, Recommendation = "Review scan results for any detected items." },
                    1002 => new MpSupportEventInsight { Category = "Scanning", Severity = "Warning",
                        Title = "Scan Cancelled Before Completion", Detail = msg,
                        Recommendation = "Scans may be cancelled by user, GPO, or resource constraints. Ensure scheduled scans complete." },
                    1005 => new MpSupportEventInsight { Category = "Scanning", Severity = "Error",
                        Title = "Scan Failed", Detail = msg,
                        Recommendation = "Check for disk errors, permission issues, or corrupted definitions. Run 'MpCmdRun -SignatureUpdate' then retry." },
                    2000 => new MpSupportEventInsight { Category = "Updates", Severity = "Info",
                        Title = "Definitions Updated Successfully", Detail = msg,
                        Recommendation = "Normal operation - signatures are current." },
                    2001 => new MpSupportEventInsight { Category = "Updates", Severity = "Error",
                        Title = "Definition Update Failed", Detail = msg,
                        Recommendation = "Check network connectivity to update sources. Verify WSUS/SCCM/Intune config. Run 'MpCmdRun -SignatureUpdate' manually. Check proxy settings." },
                    2002 => new MpSupportEventInsight { Category = "Updates", Severity = "Error",
                        Title = "Engine Update Failed", Detail = msg,
                        Recommendation = "Engine updates require platform connectivity. Check Windows Update channel. May need manual platform update." },
                    2003 => new MpSupportEventInsight { Category = "Updates", Severity = "Info",
                        Title = "Definition Update from Specific Source", Detail = msg,
                        Recommendation = "Informational - shows which update channel delivered definitions." },
                    2010 => new MpSupportEventInsight { Category = "Updates", Severity = "Info",
                        Title = "Engine Updated Successfully", Detail = msg, Recommendation = "Normal operation." },
                    2012 => new MpSupportEventInsight { Category = "Updates", Severity = "Error",
                        Title = "Platform Update Failure", Detail = msg,
                        Recommendation = "Check Windows Update history. Run 'sfc /scannow'. Ensure disk space available. May need manual cab install." },
                    3002 => new MpSupportEventInsight { Category = "Protection", Severity = "Critical",
                        Title = "Real-Time Protection Failed to Start", Detail = msg,
                        Recommendation = "CRITICAL: The system has NO real-time protection. Restart WinDefend. Check for third-party AV conflicts. Verify Tamper Protection." },
                    5000 => new MpSupportEventInsight { Category = "Protection", Severity = "Info",
                        Title = "Real-Time Protection Enabled", Detail = msg, Recommendation = "Normal operation - RTP is active." },
                    5001 => new MpSupportEventInsight { Category = "Protection", Severity = "Warning",
                        Title = "Real-Time Protection Disabled", Detail = msg,
                        Recommendation = "RTP was turned off. Check if by policy (GPO/Intune) or manually. Re-enable immediately unless passive mode is intended." },
                    5004 => new MpSupportEventInsight { Category = "Protection", Severity = "Info",
                        Title = "Real-Time Protection Configuration Changed", Detail = msg,
                        Recommendation = "Review the change. Check if GPO/MDM pushed new settings." },
                    5007 => new MpSupportEventInsight { Category = "Protection", Severity = "Info",
                        Title = "Antimalware Platform Configuration Changed", Detail = msg,
                        Recommendation = "A policy or setting changed. Review what was modified." },
                    5008 => new MpSupportEventInsight { Category = "Protection", Severity = "Error",
                        Title = "Antimalware Engine Failure", Detail = msg,
                        Recommendation = "The engine crashed or failed to load. Check for corrupted files. Run 'MpCmdRun -ResetPlatform' or reinstall platform update." },
                    5010 => new MpSupportEventInsight { Category = "Protection", Severity = "Warning",
                        Title = "Antispyware Scanning Disabled", Detail = msg,
                        Recommendation = "Check DisableAntiSpyware policy. On modern Windows this should be 0 (not set)." },
                    5012 => new MpSupportEventInsight { Category = "Protection", Severity = "Warning",
                        Title = "Antivirus Scanning Disabled", Detail = msg,
                        Recommendation = "AV scanning has been turned off. Check if a third-party AV took over or if a policy disabled it." },
                    1121 => new MpSupportEventInsight { Category = "ASR", Severity = "Warning",
                        Title = "ASR Rule Blocked Action", Detail = msg,
                        Recommendation = "An ASR rule blocked a process. If legitimate, add a per-rule exclusion. Do NOT disable the rule globally." },
                    1122 => new MpSupportEventInsight { Category = "ASR", Severity = "Info",
                        Title = "ASR Rule Audit Event", Detail = msg,
                        Recommendation = "Rule logged but did not block. Review before switching to block mode." },
                    1125 => new MpSupportEventInsight { Category = "Network Protection", Severity = "Warning",
                        Title = "Network Protection Blocked Connection", Detail = msg,
                        Recommendation = "An outbound connection to a malicious/phishing URL was blocked. Review in MDE portal > Web Protection." },
                    1126 => new MpSupportEventInsight { Category = "Network Protection", Severity = "Info",
                        Title = "Network Protection Audit Event", Detail = msg,
                        Recommendation = "Connection was logged but allowed. Review before enabling block mode." },
                    1123 => new MpSupportEventInsight { Category = "Controlled Folder Access", Severity = "Warning",
                        Title = "CFA Blocked File Modification", Detail = msg,
                        Recommendation = "An app was prevented from writing to a protected folder. Add to CFA allowed apps if legitimate." },
                    1124 => new MpSupportEventInsight { Category = "Controlled Folder Access", Severity = "Info",
                        Title = "CFA Audit Event", Detail = msg,
                        Recommendation = "Write attempt logged. Review before enforcing." },
                    5013 => new MpSupportEventInsight { Category = "Tamper Protection", Severity = "Warning",
                        Title = "Tamper Protection Blocked a Change", Detail = msg,
                        Recommendation = "Something attempted to modify Defender settings and was blocked by Tamper Protection. Investigate the source - could be malware or misconfigured management tool." },
                    2050 => new MpSupportEventInsight { Category = "Cloud Protection", Severity = "Error",
                        Title = "Cloud Protection Communication Failure", Detail = msg,
                        Recommendation = "Defender cannot reach MAPS cloud. Check connectivity to *.wdcp.microsoft.com. Verify proxy settings." },
                    var x when x >= 1131 && x <= 1135 => new MpSupportEventInsight { Category = "Exploit Protection", Severity = "Warning",
                        Title = $"Exploit Protection Event (ID {id})", Detail = msg,
                        Recommendation = "A process mitigation (DEP/ASLR/CFG) was triggered. Check if a legitimate app is affected." },
                    _ => null
                };
            }

            // ── Service Control Manager events ──
            if (insight == null && provider.Contains("service control manager"))
            {
                // Runs only when the Defender switch produced nothing. 7031 and 7034 share one
                // insight and are told apart by the ID in the title. Other Service Control Manager
                // IDs stay unclassified unless a later rule's substring happens to match.
                insight = id switch
                {
                    7000 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Error",
                        Title = "Service Failed to Start", Detail = msg,
                        Recommendation = "Check which service failed. If WinDefend, MsSense, or WdNisSvc, real-time protection is impacted." },
                    7009 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Warning",
                        Title = "Service Connection Timeout", Detail = msg,
                        Recommendation = "A service timed out during startup. If recurring for security services, investigate dependencies and system load." },
                    7011 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Warning",
                        Title = "Service Timeout (Not Responding)", Detail = msg,
                        Recommendation = "A service did not respond to start/control in time. High system load, disk I/O, or service hangs can cause this. Check if security services are affected." },
                    7023 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Error",
                        Title = "Service Terminated with Error", Detail = msg,
                        Recommendation = "Check which service failed and the error code. If WinDefend or MsSense, protection may be impacted." },
                    7031 or 7034 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Error",
                        Title = $"Service Crash/Unexpected Termination (ID {id})", Detail = msg,
                        Recommendation = "A service terminated unexpectedly. Check if WinDefend, Sense, or security services are affected. Review crash dumps." },
                    7045 => new MpSupportEventInsight { Category = "Service Stability", Severity = "Info",
                        Title = "New Service Installed", Detail = msg,
                        Recommendation = "Review the service name and executable path. Unexpected service installations may indicate compromise." },
                    _ => null
                };
            }

            // ── Application Error / WER events ──
            if (insight == null && provider.Contains("application error") && id == 1000)
            {
                // Application Error events - often indicate security tool crashes
                insight = new MpSupportEventInsight { Category = "Application Crash", Severity = IsDefenderComponent(msg) ? "Error" : "Warning",
                    Title = IsDefenderComponent(msg) ? "Defender Component Crash Detected" : "Application Crash Detected",
                    Detail = msg, Recommendation = IsDefenderComponent(msg)
                        ? "MsMpEng.exe, MsSense.exe, or NisSrv.exe crashed. Real-time protection or EDR may have been offline. Check service recovery settings and crash dumps."
                        : "Review the faulting application and module. If a security component, protection was impacted." };
            }

            // Mirrors the Application Error rule above one step lower. A Defender-component report
            // is Warning instead of Error, and anything else is Info instead of Warning.
            // ExtractFaultingProcess is called only for the Defender-component title. A
            // Kernel-Power event with ID 1001 does not reach here, because the provider test
            // requires "windows error reporting".
            if (insight == null && provider.Contains("windows error reporting") && id == 1001)
            {
                // IsDefenderComponent is evaluated separately for the severity, the title and the
                // recommendation. All three use the same msg, so they choose consistently.
                insight = new MpSupportEventInsight { Category = "Application Crash", Severity = IsDefenderComponent(msg) ? "Warning" : "Info",
                    Title = IsDefenderComponent(msg) ? $"Defender Crash Report (WER - {ExtractFaultingProcess(msg)})" : "Windows Error Report Submitted",
                    Detail = msg, Recommendation = IsDefenderComponent(msg)
                        ? "Windows Error Reporting captured a crash dump for a Defender component. Check crash frequency, service recovery, and whether real-time protection recovered."
                        : "Check the faulting module. Repeated crashes of security processes need investigation." };
            }

            // ── Security Center / AV registration ──
            if (insight == null && provider == "securitycenter")
            {
                // Uses an exact (case-insensitive) provider match, not Contains, and accepts every
                // event ID at every level. IDs 15 and 16 become Warning, and all others are Info;
                // for example, ID 17 is Info.
                insight = new MpSupportEventInsight { Category = "AV Registration", Severity = (id == 15 || id == 16) ? "Warning" : "Info",
                    Title = $"Security Center AV Status Change (ID {id})", Detail = msg,
                    Recommendation = "AV product registration changed in Windows Security Center. Check if Defender was disabled or replaced by third-party AV." };
            }

            // ── WHEA / System stability ──
            if (insight == null && provider.Contains("whea") && (id == 17 || id == 18 || id == 19))
            {
                // Only WHEA IDs 17, 18 and 19 qualify, and all three get the same Warning
                // severity. Other WHEA IDs are not classified here.
                insight = new MpSupportEventInsight { Category = "System Health", Severity = "Warning",
                    Title = $"Hardware Error (WHEA ID {id})", Detail = msg,
                    Recommendation = "Hardware errors can cause driver crashes and service instability. Check disk, memory, and CPU health." };
            }

            // Kernel-Power 41 is handled on its own, before the BugCheck rule. Only Kernel-Power
            // ID 1001 reaches that rule as a crash.
            if (insight == null && provider.Contains("kernel-power") && id == 41)
            {
                // The severity is fixed at Warning, whatever the event's own level.
                insight = new MpSupportEventInsight { Category = "System Health", Severity = "Warning",
                    Title = "Unexpected Shutdown/Reboot (Kernel-Power 41)", Detail = msg,
                    Recommendation = "System rebooted without clean shutdown. Could affect scan completion, definition updates, and EDR telemetry." };
            }

            // Any event from a provider containing "bugcheck" matches here regardless of ID. A
            // Kernel-Power event matches only with ID 1001; IDs other than 41 and 1001 stay
            // unclassified.
            if (insight == null && (provider.Contains("bugcheck") || (provider.Contains("kernel-power") && id == 1001)))
            {
                // This is the only non-Defender rule that fixes severity at Critical, so these
                // events sort to the top alongside Defender critical events.
                insight = new MpSupportEventInsight { Category = "System Health", Severity = "Critical",
                    Title = "Blue Screen / BugCheck Detected", Detail = msg,
                    Recommendation = "System crashed. Check if a security driver (WdFilter, WdNisDrv) was involved. Review minidump." };
            }

            // ── Network / DNS / Connectivity errors (impacts cloud protection & EDR) ──
            if (insight == null && provider.Contains("windowsupdateclient") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Starts an else-if chain, so at most one of these five connectivity rules can
                // fire, and the first provider match in the chain wins. Level is compared to exact
                // strings; events at level "Critical" or "Information" from these providers are
                // not classified here. The severity mirrors the event level.
                insight = new MpSupportEventInsight { Category = "Updates", Severity = evt.Level == "Error" ? "Error" : "Warning",
                    Title = $"Windows Update Issue (ID {id})", Detail = msg,
                    Recommendation = "Windows Update failures can prevent Defender platform and definition updates. Check WSUS/WUfB configuration." };
            }
            else if (insight == null && provider.Contains("dns-client") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // DNS-client events are always reported as Warning, even when the event level is
                // Error.
                insight = new MpSupportEventInsight { Category = "Connectivity", Severity = "Warning",
                    Title = $"DNS Resolution Issue (ID {id})", Detail = msg,
                    Recommendation = "DNS failures impact cloud-delivered protection, MAPS connectivity, and EDR telemetry upload. Verify DNS server configuration." };
            }
            else if (insight == null && provider == "netlogon" && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Exact provider match, like SecurityCenter: a provider that merely contains
                // "netlogon" does not qualify.
                insight = new MpSupportEventInsight { Category = "Connectivity", Severity = "Warning",
                    Title = $"Domain/Netlogon Issue (ID {id})", Detail = msg,
                    Recommendation = "Netlogon failures can prevent GPO-based Defender policy from applying. Check domain controller reachability." };
            }
            else if (insight == null && provider.Contains("time-service") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Time-service problems are filed under System Config rather than Connectivity, so
                // they do not sort or count with the DNS and adapter entries.
                insight = new MpSupportEventInsight { Category = "System Config", Severity = "Warning",
                    Title = $"Time Synchronization Issue (ID {id})", Detail = msg,
                    Recommendation = "Time skew can cause certificate validation failures, breaking cloud protection and EDR authentication." };
            }
            else if (insight == null && (provider.Contains("e1d") || provider.Contains("ndis") || provider.Contains("tcpip") || provider.Contains("netbt")) &&
                     (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // The four fragments are plain substring tests against the lowercased provider.
                // The title shows the original provider name so the reader can see which one
                // matched.
                insight = new MpSupportEventInsight { Category = "Connectivity", Severity = "Warning",
                    Title = $"Network Adapter/Driver Issue ({evt.Provider}, ID {id})", Detail = msg,
                    Recommendation = "Network adapter errors may disrupt EDR telemetry, cloud protection, and definition updates. Check NIC driver and connectivity." };
            }

            // ── DCOM / WMI / COM+ errors ──
            if (insight == null && provider.Contains("distributedcom") && id == 10016)
            {
                // Very common on Windows
                insight = new MpSupportEventInsight { Category = "System Config", Severity = "Info",
                    Title = "DCOM Permission Error", Detail = msg,
                    Recommendation = "Common but can affect WMI/Intune communication if security service CLSIDs are involved." };
            }

            // ── Group Policy processing errors ──
            if (insight == null && provider.Contains("grouppolicy") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Severity mirrors the event level: an "Error" event stays Error, and a "Warning"
                // event stays Warning.
                insight = new MpSupportEventInsight { Category = "Policy", Severity = evt.Level == "Error" ? "Error" : "Warning",
                    Title = $"Group Policy Processing Issue (ID {id})", Detail = msg,
                    Recommendation = "GPO failures can prevent Defender policy from applying correctly. Check network connectivity and DC reachability." };
            }

            // ── WinRM errors ──
            if (insight == null && provider.Contains("winrm") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // WinRM problems share the System Config category with DCOM, time sync and WMI
                // entries, all at Warning or Info severity.
                insight = new MpSupportEventInsight { Category = "System Config", Severity = "Warning",
                    Title = $"WinRM Issue (ID {id})", Detail = msg,
                    Recommendation = "WinRM issues can affect remote management and Intune policy delivery." };
            }

            // ── Security-Mitigations (exploit protection kernel-level) ──
            if (insight == null && provider.Contains("security-mitigations"))
            {
                // Accepts every level and ID from this provider. IDs of 10 and above are Warning,
                // and lower IDs are Info; for example, ID 3 is Info and ID 12 is Warning. Any
                // event from a provider containing "security-mitigations" is taken here, so it can
                // never reach the generic security rule at the end, even though that provider name
                // contains "security".
                insight = new MpSupportEventInsight { Category = "Exploit Protection", Severity = id >= 10 ? "Warning" : "Info",
                    Title = $"Exploit Protection Event (ID {id})", Detail = msg,
                    Recommendation = "A process mitigation was triggered. Check if a legitimate app is affected." };
            }

            // ── MsiInstaller / software deployment ──
            if (insight == null && provider.Contains("msiinstaller") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Only Error and Warning level MSI events qualify. Successful installs logged at
                // Information level are ignored.
                insight = new MpSupportEventInsight { Category = "Software Install", Severity = "Warning",
                    Title = $"MSI Installation Issue (ID {id})", Detail = msg,
                    Recommendation = "Installation failures can affect security agent deployments. Check if a security product install/update failed." };
            }

            // ── Microsoft Sense service errors ──
            if (insight == null && (provider.Contains("sense") || provider.Contains("advanced threat")) &&
                (evt.Level == "Error" || evt.Level == "Critical"))
            {
                // Errors and Critical events from Sense-like providers are split from Warnings so
                // that Critical keeps its own severity. For example, a Critical event becomes a
                // Critical insight that sorts above all Error entries.
                insight = new MpSupportEventInsight { Category = "EDR / Sense", Severity = evt.Level == "Critical" ? "Critical" : "Error",
                    Title = $"EDR Sensor Error ({evt.Provider}, ID {id})", Detail = msg,
                    Recommendation = "EDR sensor errors can cause gaps in threat detection and response. Check Sense service status, onboarding, and connectivity to securitycenter.windows.com." };
            }
            else if (insight == null && (provider.Contains("sense") || provider.Contains("advanced threat")) &&
                     evt.Level == "Warning")
            {
                // Warning-level Sense events land here. Information-level ones match neither
                // branch and are not classified.
                insight = new MpSupportEventInsight { Category = "EDR / Sense", Severity = "Warning",
                    Title = $"EDR Sensor Warning ({evt.Provider}, ID {id})", Detail = msg,
                    Recommendation = "Review warning details. May indicate connectivity issues, configuration problems, or transient service errors." };
            }

            // ── DiagTrack / Connected User Experiences (telemetry) ──
            if (insight == null && (provider.Contains("diagtrack") || provider.Contains("utc")) &&
                (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Both fragments are substring tests. Any provider whose lowercased name contains
                // either fragment qualifies when the level is Error or Warning.
                insight = new MpSupportEventInsight { Category = "Telemetry", Severity = "Warning",
                    Title = $"Telemetry/DiagTrack Issue (ID {id})", Detail = msg,
                    Recommendation = "DiagTrack issues can prevent MDE telemetry upload. Verify service is running, telemetry level is ≥ Enhanced (2), and events.data.microsoft.com is accessible." };
            }

            // ── Azure AD / Device Registration ──
            if (insight == null && provider.Contains("aad") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Substring match on the lowercased provider, with a fixed Warning severity
                // regardless of whether the event was an Error.
                insight = new MpSupportEventInsight { Category = "Identity", Severity = "Warning",
                    Title = $"Azure AD / Entra ID Issue (ID {id})", Detail = msg,
                    Recommendation = "AAD errors can affect device authentication, Intune policy sync, and MDE cloud connectivity. Check device join status with dsregcmd /status." };
            }

            // ── Code Integrity (driver signing failures affect Defender drivers) ──
            if (insight == null && provider.Contains("codeintegrity") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Severity mirrors the event level, so Code Integrity errors stay Error and count
                // against nothing in the summary issues below.
                insight = new MpSupportEventInsight { Category = "Code Integrity", Severity = evt.Level == "Error" ? "Error" : "Warning",
                    Title = $"Code Integrity Event (ID {id})", Detail = msg,
                    Recommendation = "Code integrity violations indicate unsigned or improperly signed drivers/binaries were blocked or audited. Review if security drivers (WdFilter, WdNisDrv) are affected." };
            }

            // ── MDM / Intune policy processing ──
            if (insight == null && (provider.Contains("mdm") || provider.Contains("devicemanagement") || provider.Contains("enterprisemdm")) &&
                (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Filed under Policy alongside Group Policy issues, but with a fixed Warning
                // severity rather than one mirroring the level.
                insight = new MpSupportEventInsight { Category = "Policy", Severity = "Warning",
                    Title = $"MDM/Intune Policy Issue (ID {id})", Detail = msg,
                    Recommendation = "MDM errors can prevent Defender policy from being applied via Intune. Check Intune sync status and device compliance." };
            }

            // ── PowerShell security events ──
            if (insight == null && provider.Contains("powershell") && (id == 4104 || id == 4103) &&
                (evt.Level == "Warning" || evt.Level == "Error"))
            {
                // Requires both one of the two IDs and a Warning or Error level. Information-level
                // script-block events with these IDs are not classified.
                insight = new MpSupportEventInsight { Category = "Suspicious Activity", Severity = "Warning",
                    Title = $"PowerShell Script Block Warning (ID {id})", Detail = msg,
                    Recommendation = "Script block logging captured a suspicious PowerShell command. Review the script content for malicious indicators (encoded commands, download cradles, credential access)." };
            }

            // ── Windows Security Audit events (when enabled in GPO) ──
            if (insight == null && provider.Contains("security-auditing") && id is 4625 or 4648 or 4672 or 4688 or 4697)
            {
                // The guard's pattern already limits the ID to the five listed values, so in this
                // switch each event takes its own arm. Security-auditing events with other IDs
                // continue down and can still match the generic security rule if their level is
                // Error.
                insight = id switch
                {
                    4625 => new MpSupportEventInsight { Category = "Security Audit", Severity = "Warning",
                        Title = "Logon Failure", Detail = msg,
                        Recommendation = "Repeated logon failures may indicate brute-force attacks. Check source IP/account." },
                    4648 => new MpSupportEventInsight { Category = "Security Audit", Severity = "Info",
                        Title = "Explicit Credential Logon", Detail = msg,
                        Recommendation = "Explicit credential use (runas, remote access). Verify this is expected admin activity." },
                    4672 => new MpSupportEventInsight { Category = "Security Audit", Severity = "Info",
                        Title = "Special Privileges Assigned", Detail = msg,
                        Recommendation = "Admin-level privileges assigned. Normal for admin logons but review if unexpected." },
                    4688 => new MpSupportEventInsight { Category = "Security Audit", Severity = "Info",
                        Title = "Process Creation (Audited)", Detail = msg,
                        Recommendation = "Process creation audited. Review command line for suspicious activity." },
                    4697 => new MpSupportEventInsight { Category = "Security Audit", Severity = "Info",
                        Title = "Service Installed", Detail = msg,
                        Recommendation = "A service was installed. Unexpected services may indicate persistence mechanisms." },
                    _ => new MpSupportEventInsight { Category = "Security Audit", Severity = "Info",
                        Title = $"Security Audit Event (ID {id})", Detail = msg,
                        Recommendation = "Review security audit event details." }
                };
            }

            // ── WMI events ──
            if (insight == null && provider.Contains("wmi") && (evt.Level == "Error" || evt.Level == "Warning"))
            {
                // Substring match on "wmi" at Error or Warning level, with a fixed Warning
                // severity.
                insight = new MpSupportEventInsight { Category = "System Config", Severity = "Warning",
                    Title = $"WMI Issue (ID {id})", Detail = msg,
                    Recommendation = "WMI errors can affect Intune/SCCM policy delivery and Defender management. Run 'winmgmt /verifyrepository' to check WMI health." };
            }

            // ── Generic Security-related errors from any source ──
            if (insight == null && evt.Level == "Error" &&
                (provider.Contains("defender") || provider.Contains("antimalware") ||
                 provider.Contains("sense") || provider.Contains("security")))
            {
                // Fallback for Error-level events from providers whose names contain any of these
                // fragments and that no earlier rule claimed. For example, a security-auditing
                // event with an unlisted ID at level Error ends up here, and so does a Defender
                // event whose ID the Defender switch does not list.
                insight = new MpSupportEventInsight { Category = "Security Error", Severity = "Error",
                    Title = $"Security Component Error (ID {id}, {evt.Provider})", Detail = msg,
                    Recommendation = "Review the error details. Security component errors can indicate misconfiguration or service failures." };
            }

            // The shared fields are filled only for matched events, after the cascade, so
            // individual rules do not have to set them.
            if (insight != null)
            {
                // Stores the unwrapped int, so the EventId tests in the summary counts below
                // compare against the real event ID.
                insight.EventId = id;
                // Copied as-is from the event. If it is null, the sort below places this entry
                // after the timestamped ones of the same severity.
                insight.Timestamp = evt.TimeCreatedUtc;
                // Keeps the original provider string with its casing, not the lowercased copy used
                // for matching.
                insight.Provider = evt.Provider;

                // Map the event to its component
                insight.Component = MapEventToComponent(id, evt.Provider, msg);

                // Trim overly long details
                if (insight.Detail.Length > 300)
                    insight.Detail = insight.Detail[..300] + "...";

                // By this point, Detail has been cut to 300 characters plus "..." when it was
                // longer. For example, a 450-character message is stored as 303 characters.
                result.EventInsights.Add(insight);
                // The cap is checked after each add, so processing stops on the insight that
                // brings the list to 2000. The remaining events are never visited, so a later
                // Critical event can be missed even though sorting by severity happens afterwards.
                if (result.EventInsights.Count >= 2000) break;
            }
        }

        // Sort by severity then timestamp (descending within severity)
        var severityOrder = new Dictionary<string, int>
        {
            ["Critical"] = 0, ["Error"] = 1, ["Warning"] = 2, ["Info"] = 3
        };
        // List.Sort is not a stable sort. Entries with equal severity and equal timestamps may
        // come out in any order relative to each other.
        result.EventInsights.Sort((a, b) =>
        {
            // Severities missing from the map get rank 4 and sort after Info. Every severity
            // assigned in this method is one of the four mapped keys.
            var aOrder = severityOrder.GetValueOrDefault(a.Severity, 4);
            // Looked up the same way as the first entry, so both sides of the comparison use the
            // same ranking.
            var bOrder = severityOrder.GetValueOrDefault(b.Severity, 4);
            // Lower rank first, so Critical (0) precedes Error (1). The timestamp comparison runs
            // only on a tie. Its arguments are swapped to give newest-first order, and because
            // Nullable.Compare ranks null lowest, entries without a timestamp go last within their
            // severity.
            if (aOrder != bOrder) return aOrder.CompareTo(bOrder);
            // Within same severity, most recent first
            return Nullable.Compare(b.Timestamp, a.Timestamp);
        });

        // Generate issues from event log insights
        var updateFailures = result.EventInsights.Count(i => i.Category == "Updates" && i.Severity == "Error");
        // Only the Defender provider switch files 1008 and 1118 under Threat Detection, so this
        // counts failed remediations of both kinds.
        var remediationFailures = result.EventInsights.Count(i => i.Category == "Threat Detection" && i.EventId is 1008 or 1118);
        // Only the Defender switch files 5001, 3002 and 5008 under Protection, so this counts RTP
        // disables, RTP start failures and engine failures together. IDs 5010 and 5012 in the same
        // category are not counted.
        var rtpDisables = result.EventInsights.Count(i => i.Category == "Protection" && i.EventId is 5001 or 3002 or 5008);

        // A single failed remediation is enough to raise the issue, and the title carries the
        // count. For example, two such insights produce "2 Threat Remediation Failure(s)".
        if (remediationFailures > 0)
        {
            // Raised at Error severity, one step below the Critical severity used for the
            // real-time protection issue.
            AddIssue(result, MpSupportIssueSeverity.Error,
                $"{remediationFailures} Threat Remediation Failure(s)",
                "Defender detected threats but failed to clean/quarantine them. Malware may still be present on the system.",
                "Run a full offline scan (MpCmdRun -Scan -ScanType 3). Boot to Safe Mode if threats persist. Submit samples to Microsoft.",
                "Threat Remediation");
        }

        // Like remediation failures, any single matching insight triggers this issue, and the
        // three event kinds are combined into one number.
        if (rtpDisables > 0)
        {
            // This is the only summary issue raised at Critical severity.
            AddIssue(result, MpSupportIssueSeverity.Critical,
                $"{rtpDisables} Real-Time Protection Issue(s) in Event Logs",
                "Event logs show RTP failures, disabling, or engine crashes. The system may have had periods without active protection.",
                "Check Health Timeline tab for when RTP was down. Investigate root cause (third-party AV conflict, policy, crash).",
                "Real-Time Protection");
        }

        // Requires four or more Updates-category Error insights; three failures raise nothing. The
        // count includes Defender IDs 2001, 2002 and 2012, and also Windows Update client events
        // at Error level, because that rule files them under Updates with severity Error.
        if (updateFailures > 3)
        {
            // The title embeds the count. For example, five qualifying insights give "5 Definition
            // Update Failures in Event Logs".
            AddIssue(result, MpSupportIssueSeverity.Error,
                $"{updateFailures} Definition Update Failures in Event Logs",
                "Multiple signature update attempts failed. Definitions may be out of date, reducing detection capability.",
                "Run 'MpCmdRun -SignatureUpdate -MMPC'. Check WSUS/proxy connectivity. Review Event Log Insights tab for error details.",
                "Updates");
        }
    }
}
