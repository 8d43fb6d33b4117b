/*
 * Holds the raw facts about one machine's protection state in a mutable object that is filled in
 * one property at a time and then read as a whole. Almost every fact is nullable, so a value that
 * was never assigned stays null and can be told apart from false or zero. The exclusion and
 * firewall-profile lists are created with the object and grow only by having items added.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Services
{
    public sealed class LocalInsightInput
    {
        /// <summary>
        /// Starts as null despite its non-nullable type, because the null-forgiving initializer
        /// only silences the compiler, so it must be assigned before it is read.
        /// </summary>
        public string TargetMachine { get; set; } = null!;
        public bool IsRemote { get; set; }

        /// <summary>
        /// Each flag has three states: true, false, or null when no value was set.
        /// </summary>
        public bool? RealTimeProtectionEnabled { get; set; }
        public bool? CloudProtectionEnabled { get; set; }
        public bool? TamperProtectionEnabled { get; set; }
        public bool? IoavProtectionEnabled { get; set; }
        public bool? OnAccessProtectionEnabled { get; set; }
        public bool? BehaviorMonitoringEnabled { get; set; }
        public bool? NetworkProtectionEnabled { get; set; }
        public bool? PuaProtectionEnabled { get; set; }
        public bool? ControlledFolderAccessEnabled { get; set; }
        public int? SubmitSamplesConsent { get; set; }
        public bool? SampleSubmissionEnabled { get; set; }
        public int? MapsReporting { get; set; }
        public string? RunningMode { get; set; }
        /// <summary>
        /// Signature ages are doubles and scan ages are ints, so only signature ages can hold a
        /// fractional part.
        /// </summary>
        public double? AntivirusSignatureAgeHours { get; set; }
        public double? AntispywareSignatureAgeHours { get; set; }
        public int? QuickScanAgeDays { get; set; }
        public int? FullScanAgeDays { get; set; }
        public string? PlatformVersion { get; set; }
        public string? EngineVersion { get; set; }

        public int? AsrRulesConfigured { get; set; }
        public int? AsrRulesInAudit { get; set; }
        public int? AsrRulesInBlock { get; set; }
        public int? AsrRulesNotConfigured { get; set; }
        public int? AsrConflicts { get; set; }
        public int? AsrLocalOnlyRules { get; set; }

        public int? WdacPolicyCount { get; set; }
        public int? WdacEnforcedPolicyCount { get; set; }
        public int? WdacAuditPolicyCount { get; set; }
        public string? SmartAppControlState { get; set; }

        /// <summary>
        /// This list is get-only and created with the object, so it is never null and starts empty,
        /// and callers add entries instead of replacing it.
        /// </summary>
        public List<ExclusionFact> Exclusions { get; } = new();
        public int? DefenderPolicyCount { get; set; }
        public int? PolicyManagerSettingCount { get; set; }
        public int? ErrorLogCount { get; set; }
        public int? CriticalLogCount { get; set; }

        public double? CompliancePercentage { get; set; }
        public int? NonCompliantItemCount { get; set; }

        public List<FirewallProfileFact> FirewallProfiles { get; } = new();
        public bool? SenseServiceRunning { get; set; }

        public int? ActiveThreatCount { get; set; }
        public int? SevereThreatCount { get; set; }
        public int? QuarantinedItemCount { get; set; }
        public DateTime? MostRecentDetectionUtc { get; set; }
        public int? TotalDetectionCount { get; set; }

        /// <summary>
        /// Its strings default to empty rather than null, so they can be read without a null check.
        /// </summary>
        public sealed class ExclusionFact
        {
            public string Type { get; set; } = "";
            public string Value { get; set; } = "";
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Profile defaults to empty, but the other members stay null unless they are set.
        /// </summary>
        public sealed class FirewallProfileFact
        {
            public string Profile { get; set; } = "";
            public bool? Enabled { get; set; }
            public string? InboundDefault { get; set; }
            public string? OutboundDefault { get; set; }
            public string? Source { get; set; }
        }
    }
}
