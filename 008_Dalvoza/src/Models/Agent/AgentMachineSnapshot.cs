using System;
using System.Collections.Generic;

namespace Dalvoza.Models.Agent
{
    /// <summary>
    /// The one object the assistant and the generator both ask when they need to know what
    /// this machine looks like. Strings where the source is a status word or number.
    /// </summary>
    public sealed class AgentMachineSnapshot
    {
        /// <summary>
        /// True as soon as any one section is present; an unread section stays null rather than
        /// empty.
        /// </summary>
        public bool HasAnything =>
            AppControl    is not null ||
            Firewall      is not null ||
            Compliance    is not null ||
            DeviceControl is not null ||
            Storage       is not null;

        /// <summary>When this snapshot's data was last refreshed from the live system, local time. Null when never.</summary>
        public DateTime? LastRefreshedLocal { get; init; }

        /// <summary>Machine being read about, or null when it is the one the shell is on.</summary>
        public string? TargetMachine { get; init; }

        public AppControlFacts?    AppControl    { get; init; }
        public FirewallFacts?      Firewall      { get; init; }
        public ComplianceFacts?    Compliance    { get; init; }
        public DeviceControlFacts? DeviceControl { get; init; }
        public StorageFacts?       Storage       { get; init; }
    }

    /// <summary>
    /// What is actually on the machine's disks and whether they are encrypted.
    /// </summary>
    public sealed class StorageFacts
    {
        /// <summary>Every volume reported, system volume included. Capacity and BitLocker
        /// protection are read separately and either can come up null on its own - BitLocker
        /// coverage generally needs an administrator.</summary>
        public IReadOnlyList<StorageVolumeFact> Volumes { get; init; } = Array.Empty<StorageVolumeFact>();
        public StorageVolumeFact? SystemVolume { get; init; }
        public bool CapacityRead { get; init; }
        public bool EncryptionRead { get; init; }
        /// <summary>One plain sentence, ready for the agent turn or the security brief without re-wording.</summary>
        public string Summary { get; init; } = string.Empty;
        public string? Error { get; init; }
    }

    public sealed class StorageVolumeFact
    {
        public string Letter { get; init; } = string.Empty;
        public bool IsSystemVolume { get; init; }
        public string Label { get; init; } = string.Empty;
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        /// <summary>Computed once at the source instead of every consumer re-dividing the same pair.</summary>
        public double? FreePercent { get; init; }
        /// <summary>Null when BitLocker coverage could not be read (no admin, feature absent) -
        /// deliberately distinct from "reads as unencrypted", so no consumer flags a machine as
        /// unencrypted just because the query was refused.</summary>
        public bool? BitLockerProtected { get; init; }
        public string EncryptionMethod { get; init; } = string.Empty;
        /// <summary>Human-ready ("161.1 GB"), computed once at the source.</summary>
        public string FreeDisplay { get; init; } = string.Empty;
        public string TotalDisplay { get; init; } = string.Empty;
        /// <summary>"Ok" | "Notice" | "Warning" | "Critical" | "Unknown" - so a caller needing a colour
        /// does not have to restate the thresholds.</summary>
        public string CapacitySeverity { get; init; } = "Unknown";
        /// <summary>
        /// Uses the same words as CapacitySeverity, the StorageSeverity names as strings.
        /// </summary>
        public string EncryptionSeverity { get; init; } = "Unknown";
    }

    /// <summary>
    /// Application control state: code integrity enforcement, Smart App Control, Device Guard
    /// services and the active policies.
    /// </summary>
    public sealed class AppControlFacts
    {
        /// <summary>"Enforcing" | "Audit" | "Off" | "Unknown".</summary>
        public string? KernelModeCodeIntegrity { get; init; }
        /// <summary>"Enforcing" | "Audit" | "Off" | "Unknown".</summary>
        public string? UserModeCodeIntegrity { get; init; }
        /// <summary>"Enforced" | "Evaluation" | "Off" | "Unknown".</summary>
        public string? SmartAppControl { get; init; }
        /// <summary>Human-readable framing of which Device Guard services are running.</summary>
        public string? DeviceGuardMode { get; init; }
        /// <summary>Device Guard security services currently running. Empty when Device Guard is not set up.</summary>
        public IReadOnlyList<string> SecurityServicesRunning { get; init; } = Array.Empty<string>();
        /// <summary>Services that are configured but not also running.</summary>
        public IReadOnlyList<string> SecurityServicesConfiguredNotRunning { get; init; } = Array.Empty<string>();
        public int TotalPolicies { get; init; }
        public int EnforcedCount { get; init; }
        public int AuditCount { get; init; }
        public int BasePolicyCount { get; init; }
        public int SupplementalCount { get; init; }
        public int TotalFileRules { get; init; }
        public int TotalSigners { get; init; }
        /// <summary>How many of the active policies are signed. 0 when no policy was readable.</summary>
        public int SignedPolicyCount { get; init; }
        public IReadOnlyList<AppControlPolicyFact> Policies { get; init; } = Array.Empty<AppControlPolicyFact>();
        public IReadOnlyList<string> RecentEvents { get; init; } = Array.Empty<string>();
        /// <summary>Structured form of <see cref="RecentEvents"/>, so a consumer does not have to
        /// re-parse the pre-formatted display strings.</summary>
        public IReadOnlyList<AppControlEventFact> Events { get; init; } = Array.Empty<AppControlEventFact>();
        public string? Error { get; init; }
    }

    /// <summary>One Application Control event. <see cref="Time"/> is local time, copied off the
    /// record rather than re-read at consumption time.</summary>
    public sealed class AppControlEventFact
    {
        public DateTime Time { get; init; }
        public int Id { get; init; }
        public string Level { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
    }

    public sealed class AppControlPolicyFact
    {
        public string PolicyId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        /// <summary>Enforced | Audit | Blocked | Unknown.</summary>
        public string Mode { get; init; } = "Unknown";
        /// <summary>Base | Supplemental | Unknown.</summary>
        public string PolicyType { get; init; } = "Unknown";
        public bool IsSigned { get; init; }
        public int FileRuleCount { get; init; }
        public int SignerCount { get; init; }
        public string? Scope { get; init; }
        public string? Status { get; init; }
        /// <summary>Readable options from the policy's &lt;Options&gt;.</summary>
        public IReadOnlyList<string> RuleOptions { get; init; } = Array.Empty<string>();
    }
}
