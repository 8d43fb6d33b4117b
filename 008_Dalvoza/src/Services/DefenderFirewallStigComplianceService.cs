using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services
{
    /// <summary>
    /// STIG Identifier : Rule Title
    /// V-241989 : Firewall must be enabled on domain networks [AC-4]
    /// V-241990 : Firewall must be enabled on private networks [AC-4]
    /// V-241991 : Firewall must be enabled on public networks [AC-4]
    /// V-241992 : Domain inbound firewall traffic not allowed by policy must be blocked
    /// V-241993 : Domain outbound firewall traffic not allowed by policy must be allowed
    /// V-241994 : Domain firewall logging size must be sufficient
    /// V-241995 : Domain firewall log must capture dropped packets
    /// V-241996 : Domain firewall log must capture successful connections
    /// V-241997 : Private inbound firewall traffic not allowed by policy must be blocked
    /// V-241998 : Private outbound firewall traffic not allowed by policy must be allowed
    /// V-241999 : Private firewall logging size must be sufficient
    /// V-242000 : Private firewall log must capture dropped packets
    /// V-242001 : Private firewall log must capture successful connections
    /// V-242002 : Public inbound firewall traffic not allowed by policy must be blocked
    /// V-242003 : Public outbound firewall traffic not allowed by policy must be allowed
    /// V-242004 : Firewall rules must not be merged from Local Group Policy (Public profile)
    /// V-242005 : Connection security rules must not be merged from Local Group Policy (Public profile)
    /// V-242006 : Public firewall logging size must be sufficient
    /// V-242007 : Public firewall log must capture dropped packets
    /// V-242008 : Public firewall log must capture successful connections
    /// V-242009 : Firewall inbound rules must be restricted (only authorized management hosts)
    /// </summary>
    public static class DefenderFirewallStigComplianceService
    {
        /// <summary>
        /// Group Policy location; a value found here takes precedence over the same value under
        /// FALLBACK_BASE.
        /// </summary>
        private const string POL_BASE = @"HKLM\SOFTWARE\Policies\Microsoft\WindowsFirewall";
        /// <summary>
        /// Locally configured firewall settings, read only when the policy key lacks the value.
        /// </summary>
        private const string FALLBACK_BASE = @"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

        /// <summary>
        /// Per-thread state so concurrent Evaluate calls on different threads do not share a target
        /// or hive; it is set and cleared only inside Evaluate.
        /// </summary>
        [ThreadStatic] private static string? _target;

        /// <summary>
        /// Null when the hive could not be opened; every read then yields null and each rule shows
        /// "&lt;missing&gt;".
        /// </summary>
        [ThreadStatic] private static RegistryKey? _hive;
        /// <summary>
        /// Counts reads that threw during one Evaluate call; reset at the start of each call and
        /// reported through the error out parameter.
        /// </summary>
        [ThreadStatic] private static int _failedReads;
        /// <summary>
        /// Returns null for a missing key, a missing value or any read exception, so callers cannot
        /// tell "not configured" from "unreadable" except through _failedReads.
        /// </summary>
        private static object? GetValue(string fullPath, string valueName)
        {
            try
            {
                // The hive is already HKLM, so the "HKLM\" prefix (5 characters) is stripped;
                // "HKLM\SOFTWARE\X" becomes "SOFTWARE\X".
                var local = fullPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) ? fullPath.Substring(5) : fullPath;
                using var sub = _hive?.OpenSubKey(local, writable: false);
                return sub?.GetValue(valueName);
            }
            catch
            {
                _failedReads++;
                return null;
            }
        }

        /// <summary>
        /// Only REG_DWORD values (boxed as int) count; a string or QWORD value of the same name is
        /// treated as absent.
        /// </summary>
        private static int? GetDword(string path, string name)
        {
            var v = GetValue(path, name);
            return v is int i ? i : (int?)null;
        }

        /// <summary>
        /// Policy value wins when present; otherwise the local value is used, and null means
        /// neither exists.
        /// </summary>
        private static int? GetPolicyOrFallback(string profilePolicySubPath, string profileFallbackSubPath, string valueName)
        {
            var primary = $@"{POL_BASE}\{profilePolicySubPath}";
            var fallback = $@"{FALLBACK_BASE}\{profileFallbackSubPath}";
            var val = GetDword(primary, valueName);
            return val ?? GetDword(fallback, valueName);
        }

        /// <summary>
        /// Same lookup as GetPolicyOrFallback, but also reports which source supplied the value for
        /// the rule notes. When both are absent fromPolicy is false, so "Fallback path used" is
        /// shown alongside "&lt;missing&gt;".
        /// </summary>
        private static (int? value, bool fromPolicy) GetSourceAware(string profilePolicySubPath, string profileFallbackSubPath, string valueName)
        {
            var primary = $@"{POL_BASE}\{profilePolicySubPath}";
            var fallback = $@"{FALLBACK_BASE}\{profileFallbackSubPath}";
            var val = GetDword(primary, valueName);
            return val != null ? (val, true) : (GetDword(fallback, valueName), false);
        }

        /// <summary>
        /// Evaluates firewall STIG rules.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(bool isDomainJoined, bool isWorkstation,
            string? targetMachine = null)
            => Evaluate(isDomainJoined, isWorkstation, targetMachine, out _);

        /// <summary>
        /// Evaluates the firewall STIG rules.
        /// When <paramref name="targetMachine"/> is set the registry is read from that
        /// computer (remote HKLM hive); join/workstation still describe the local host.
        /// <paramref name="error"/> reports when that machine cannot be read.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(bool isDomainJoined, bool isWorkstation,
            string? targetMachine, out string? error)
            => Evaluate(isDomainJoined, isWorkstation, targetMachine, out error, out _);

        /// <summary>
        /// Evaluates the firewall STIG rules.
        /// <paramref name="hiveOpened"/> reports whether the registry hive could be opened.
        /// </summary>
        public static IEnumerable<ComplianceItem> Evaluate(bool isDomainJoined, bool isWorkstation,
            string? targetMachine, out string? error, out bool hiveOpened)
        {
            // Per-thread state must be set before any read; the finally block clears it so a later
            // call on this thread does not reuse a stale target or hive.
            _target = targetMachine;
            error = null;
            _failedReads = 0;

            try
            {
                // An open failure does not fall back to the local host; the call still runs with
                // no hive and every rule reports a missing value.
                _hive = AsrRuleStateService.OpenHive(targetMachine);
            }
            catch (Exception ex)
            {
                // Nao foi possivel abrir o hive (maquina inexistente ou inacessivel).
                // Nao faz fallback silencioso para o host local: reporta o erro e
                // avalia sem hive (todos os valores ficam em falta).
                _hive = null;
                error = $"Registry on '{targetMachine}' could not be read: {ex.Message}";
            }

            // False when the open threw, or when OpenHive returned null without throwing.
            hiveOpened = _hive != null;

            try
            {
                // Evaluation runs before the finally block, so all registry reads happen while the
                // hive is still open.
                var items = EvaluateCore(isDomainJoined, isWorkstation);
                // An open failure message takes precedence; partial-read counts are reported only
                // when the hive itself opened.
                if (error == null && _failedReads > 0)
                    error = $"{_failedReads} registry value(s) on '{targetMachine ?? Environment.MachineName}' could not be read; " +
                            "the affected rules may show as findings even if they are configured.";
                return items;
            }
            finally
            {
                // The shared Registry.LocalMachine instance is never disposed; only a remotely
                // opened key is closed here.
                if (_hive != null && !ReferenceEquals(_hive, Registry.LocalMachine))
                {
                    // Dispose errors are swallowed so cleanup cannot replace the result or an
                    // exception from evaluation.
                    try { _hive.Dispose(); } catch { }
                }
                _hive = null;
                _target = null;
            }
        }

        private static IEnumerable<ComplianceItem> EvaluateCore(bool isDomainJoined, bool isWorkstation)
        {
            var items = new List<ComplianceItem>();
            // Domain rules are marked not applicable on machines that are not domain-joined;
            // isWorkstation is not used here.
            bool isPublicProfile = !isDomainJoined;

            // --- EnableFirewall --- V-241989 (domain), 241990 (private), 241991 (public)
            var (dom, fromPolicyDom) = GetSourceAware(@"DomainProfile", @"DomainProfile", "EnableFirewall");
            // Outcome meets the rule only for exactly 1; 0, any other number, or a missing value
            // is a finding unless na is set.
            bw("V-241989", "Domain Firewall Enabled", dom, v => v == 1, "EnableFirewall=1",
               fromPolicyDom ? "Policy path used" : "Fallback path used", isPublicProfile);

            var (inbound, fromPolicyIn) = GetSourceAware(@"DomainProfile", @"DomainProfile", "DefaultInboundAction");
            bw("V-241992", "Domain Inbound Block", inbound, v => v == 1, "DefaultInboundAction=1",
               fromPolicyIn ? "Policy path used" : "Fallback path used", isPublicProfile);

            var (outbound, fromPolicyOut) = GetSourceAware(@"DomainProfile", @"DomainProfile", "DefaultOutboundAction");
            // Outbound rules require 0; a missing value is a finding, not an implied default.
            bw("V-241993", "Domain Outbound Allow", outbound, v => v == 0, "DefaultOutboundAction=0",
               fromPolicyOut ? "Policy path used" : "Fallback path used", isPublicProfile);

            // The source flag is discarded because bwSize writes its own notes.
            var (domLogSize, _) = GetSourceAware(@"DomainProfile\Logging", @"DomainProfile\Logging", "LogFileSize");
            bwSize("V-241994", "Domain Log Size KB", domLogSize, "Domain", isPublicProfile);

            var (domDrop, fromPolicyDomDrop) = GetSourceAware(@"DomainProfile\Logging", @"DomainProfile\Logging", "LogDroppedPackets");
            bw("V-241995", "Domain Log Dropped Packets", domDrop, v => v == 1, "LogDroppedPackets=1",
               fromPolicyDomDrop ? "Policy path used" : "Fallback path used", isPublicProfile);

            var (domSucc, fromPolicyDomSucc) = GetSourceAware(@"DomainProfile\Logging", @"DomainProfile\Logging", "LogSuccessfulConnections");
            bw("V-241996", "Domain Log Successful Connections", domSucc, v => v == 1, "LogSuccessfulConnections=1",
               fromPolicyDomSucc ? "Policy path used" : "Fallback path used", isPublicProfile);

            // --- PRIVATE (Standard) --- GPO registry path: PrivateProfile; fallback: StandardProfile
            var (priv, fromPolicyPrivEn) = GetSourceAware(@"PrivateProfile", @"StandardProfile", "EnableFirewall");
            bw("V-241990", "Private Firewall Enabled", priv, v => v == 1, "EnableFirewall=1",
               fromPolicyPrivEn ? "Policy path used" : "Fallback path used");

            var (privIn, fromPolicyPrivIn) = GetSourceAware(@"PrivateProfile", @"StandardProfile", "DefaultInboundAction");
            bw("V-241997", "Private Inbound Block", privIn, v => v == 1, "DefaultInboundAction=1",
               fromPolicyPrivIn ? "Policy path used" : "Fallback path used");

            var (privOut, fromPolicyPrivOut) = GetSourceAware(@"PrivateProfile", @"StandardProfile", "DefaultOutboundAction");
            bw("V-241998", "Private Outbound Allow", privOut, v => v == 0, "DefaultOutboundAction=0",
               fromPolicyPrivOut ? "Policy path used" : "Fallback path used");

            var (privLogSize, _) = GetSourceAware(@"PrivateProfile\Logging", @"StandardProfile\Logging", "LogFileSize");
            // Private and public log-size rules are always evaluated; only the domain one can be
            // N/A.
            bwSize("V-241999", "Private Log Size KB", privLogSize, "Private", false);

            var (privDrop, fromPolicyPrivDrop) = GetSourceAware(@"PrivateProfile\Logging", @"StandardProfile\Logging", "LogDroppedPackets");
            bw("V-242000", "Private Log Dropped Packets", privDrop, v => v == 1, "LogDroppedPackets=1",
               fromPolicyPrivDrop ? "Policy path used" : "Fallback path used");

            var (privSucc, fromPolicyPrivSucc) = GetSourceAware(@"PrivateProfile\Logging", @"StandardProfile\Logging", "LogSuccessfulConnections");
            bw("V-242001", "Private Log Successful Connections", privSucc, v => v == 1, "LogSuccessfulConnections=1",
               fromPolicyPrivSucc ? "Policy path used" : "Fallback path used");

            // --- PUBLIC ---
            var (pub, fromPolicyPubEn) = GetSourceAware(@"PublicProfile", @"PublicProfile", "EnableFirewall");
            bw("V-241991", "Public Firewall Enabled", pub, v => v == 1, "EnableFirewall=1",
               fromPolicyPubEn ? "Policy path used" : "Fallback path used");

            var (pubIn, fromPolicyPubIn) = GetSourceAware(@"PublicProfile", @"PublicProfile", "DefaultInboundAction");
            bw("V-242002", "Public Inbound Block", pubIn, v => v == 1, "DefaultInboundAction=1",
               fromPolicyPubIn ? "Policy path used" : "Fallback path used");

            var (pubOut, fromPolicyPubOut) = GetSourceAware(@"PublicProfile", @"PublicProfile", "DefaultOutboundAction");
            bw("V-242003", "Public Outbound Allow", pubOut, v => v == 0, "DefaultOutboundAction=0",
               fromPolicyPubOut ? "Policy path used" : "Fallback path used");

            var (pubLogSize, _) = GetSourceAware(@"PublicProfile\Logging", @"PublicProfile\Logging", "LogFileSize");
            bwSize("V-242006", "Public Log Size KB", pubLogSize, "Public", false);

            var (pubDrop, fromPolicyPubDrop) = GetSourceAware(@"PublicProfile\Logging", @"PublicProfile\Logging", "LogDroppedPackets");
            bw("V-242007", "Public Log Dropped Packets", pubDrop, v => v == 1, "LogDroppedPackets=1",
               fromPolicyPubDrop ? "Policy path used" : "Fallback path used");

            var (pubSucc, fromPolicyPubSucc) = GetSourceAware(@"PublicProfile\Logging", @"PublicProfile\Logging", "LogSuccessfulConnections");
            bw("V-242008", "Public Log Successful Connections", pubSucc, v => v == 1, "LogSuccessfulConnections=1",
               fromPolicyPubSucc ? "Policy path used" : "Fallback path used");

            // --- V-242004: AllowLocalPolicyMerge = 0 ---
            var (mergeRules, fromPolicyMergeRules) = GetSourceAware(@"PublicProfile", @"PublicProfile", "AllowLocalPolicyMerge");
            bw("V-242004", "Public Allow Local Firewall Rules", mergeRules, v => v == 0, "AllowLocalPolicyMerge=0",
               fromPolicyMergeRules ? "Policy path used" : "Fallback path used");

            // --- V-242005: AllowLocalIPsecPolicyMerge = 0 ---
            var (mergeConn, fromPolicyMergeConn) = GetSourceAware(@"PublicProfile", @"PublicProfile", "AllowLocalIPsecPolicyMerge");
            bw("V-242005", "Public Allow Local Connection Security Rules", mergeConn, v => v == 0, "AllowLocalIPsecPolicyMerge=0",
               fromPolicyMergeConn ? "Policy path used" : "Fallback path used");

            // --- V-242009: Manual review ---
            items.Add(new ComplianceItem
            {
                StigId   = "V-242009",
                IsStig   = true,
                Name     = "(FW STIG) V-242009 Inbound Exceptions Restricted",
                RequiredDisplay = "Manual review (limit to authorized mgmt IPs)",
                CurrentDisplay = "Not automatically assessed",
                Compliant = true,
                CompliantDisplay = "N/A",
                Notes    = "Review inbound firewall rules scope (remote IPs) for domain workstations; ensure only authorized management hosts. Automated evaluation not implemented."
            });

            // Items are returned in evaluation order (domain, private, public, merge, manual), not
            // in STIG ID order.
            return items;

            void bw(string stigId, string label, int? current, Func<int?, bool> rule, string required, string notes = "", bool na = false)
            {
                // na short-circuits so the rule is not evaluated, and the item always counts as
                // compliant.
                var ok = na || rule(current);
                items.Add(new ComplianceItem
                {
                    StigId          = stigId,
                    IsStig          = true,
                    Name            = $"(FW STIG) {stigId} {label}",
                    RequiredDisplay = na ? "NA" : required,
                    CurrentDisplay  = current.HasValue ? current.Value.ToString() : "<missing>",
                    Compliant       = ok,
                    CompliantDisplay = na ? "N/A" : ok ? "OK" : "Finding",
                    Notes           = notes
                });
            }

            // Firewall log size (max) must be >= 16384 KB per STIG.
            void bwSize(string stigId, string label, int? current, string profile, bool na = false)
            {
                // Example: 16384 passes, 16383 fails, and a missing value fails unless na is set.
                var ok = na || (current.HasValue && current.Value >= 16384);
                items.Add(new ComplianceItem
                {
                    StigId          = stigId,
                    IsStig          = true,
                    Name            = $"(FW STIG) {stigId} {label}",
                    RequiredDisplay = na ? "NA" : ">=16384",
                    CurrentDisplay  = current.HasValue ? current.Value.ToString() : "<missing>",
                    Compliant       = ok,
                    CompliantDisplay = na ? "N/A" : ok ? "OK" : "Finding",
                    Notes = na ? $"{profile} profile not applicable." : $"{profile} profile log size."
                });
            }
        }
    }
}
