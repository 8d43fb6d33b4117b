namespace Dalvoza.Services;

/// <summary>
/// Pre-extracted fields from a snapshot JSON so list operations don't need to reload the full JSON.
/// </summary>
public sealed class SnapshotSummary
{
    // ── Identity / host ──────────────────────────────────────────────────────
    public string Hostname { get; set; } = "";
    public string DomainName { get; set; }
    public string AzureAdDeviceId { get; set; }
    public string AzureAdTenantId { get; set; }
    /// <summary>Device trust type: "AzureAdJoined" | "HybridAzureAdJoined" | "Workgroup"</summary>
    public string DeviceTrustType { get; set; }
    public string IpAddress { get; set; }
    /// <summary>
    /// Empty string rather than null by default, so list sorting and filtering on these columns
    /// never have to handle null.
    /// </summary>
    public string OsVersion { get; set; } = "";
    public string OsBuild { get; set; }
    public string OrganizationId { get; set; } = "";

    // ── Defender antivirus ───────────────────────────────────────────────────
    public bool DefenderEnabled { get; set; }
    /// <summary>
    /// Status strings default to "Unknown" so a summary built from a partial capture shows that
    /// word instead of a blank cell.
    /// </summary>
    public string DefenderAvStatus { get; set; } = "Unknown";   // "Active" | "Disabled" | "Unknown"
    public bool RealTimeProtectionEnabled { get; set; }
    public bool BehaviorMonitorEnabled { get; set; }
    public bool TamperProtectionEnabled { get; set; }
    /// <summary>"MDE" | "Avast" | "Universal" | "Tenant" | "Unknown"</summary>
    public string TamperProtectionSource { get; set; }
    public string TdtStatus { get; set; }
    public bool CloudSyncEnabled { get; set; }
    /// <summary>
    /// Age of the signature set in whole hours; zero is also the default when the capture had no
    /// value, so it cannot be told apart from a fresh update.
    /// </summary>
    public int SignatureAgeHours { get; set; }
    public string AntivirusEngineVersion { get; set; }
    public string SignatureVersion { get; set; }
    public string ServiceVersion { get; set; }
    public string PlatformVersion { get; set; }
    public string LastQuickScanUtc { get; set; }
    public string LastFullScanUtc { get; set; }
    /// <summary>"Real-Time (Normal)" | "Passive Mode (EDR block mode)" | …</summary>
    public string DefenderRunningMode { get; set; }
    /// <summary>True when Defender is in Passive Mode (another AV is running)</summary>
    public bool DefenderIsPassive { get; set; }
    public bool AntispywareEnabled { get; set; }
    public bool NisEnabled { get; set; }
    public bool IoavProtectionEnabled { get; set; }
    public bool OnAccessProtectionEnabled { get; set; }
    /// <summary>
    /// Raw mode number; a value outside 0 to 2 is stored as it stands and not mapped.
    /// </summary>
    public int PuaProtectionMode { get; set; }      // 0=off, 1=block, 2=audit

    // ── Smart App Control (Windows 11 feature) ────────────────────────────────
    /// <summary>"Off" | "On" | "Evaluation"</summary>
    public string SmartAppControlState { get; set; }

    // ── MDE onboarding ───────────────────────────────────────────────────────
    public bool IsOnboarded { get; set; }
    public bool SenseIsRunning { get; set; }
    public string MdeOrgId { get; set; }
    public string MdeStatus { get; set; } = "Unknown";

    // ── ASR / Network Protection / CFA ───────────────────────────────────────
    /// <summary>True when at least one ASR rule is configured (any state).</summary>
    public bool AsrIsConfigured { get; set; }
    public int AsrTotalRules { get; set; }
    public int AsrBlockModeRules { get; set; }
    public int AsrAuditModeRules { get; set; }
    public string AsrStatus { get; set; } = "Unknown";
    /// <summary>0=Off,1=Block,2=Audit,3=NotConfigured</summary>
    public int NetworkProtectionMode { get; set; }
    public string NetworkProtectionStatus { get; set; } = "Unknown";
    /// <summary>0=Off,1=Block,2=Audit,3=NotConfigured</summary>
    public int ControlledFolderAccessMode { get; set; }
    public string ControlledFolderAccessStatus { get; set; } = "Unknown";

    // ── Device Control ───────────────────────────────────────────────────────
    public bool DeviceControlEnabled { get; set; }
    public int DeviceControlRuleCount { get; set; }
    public string DeviceControlDefaultEnforcement { get; set; }
    public string DeviceControlStatus { get; set; } = "Unknown";

    // ── Firewall ─────────────────────────────────────────────────────────────
    public bool FirewallDomainEnabled { get; set; }
    public bool FirewallPrivateEnabled { get; set; }
    public bool FirewallPublicEnabled { get; set; }
    public string FirewallStatus { get; set; } = "Unknown";

    // ── Exclusions ───────────────────────────────────────────────────────────
    public int ExclusionPathCount { get; set; }
    public int ExclusionExtensionCount { get; set; }
    public int ExclusionProcessCount { get; set; }
    /// <summary>
    /// Stored on its own rather than computed from the three counts above, so it is not guaranteed
    /// to equal their sum.
    /// </summary>
    public int ExclusionTotalCount { get; set; }

    // ── App Control (WDAC) ───────────────────────────────────────────────────
    public bool AppControlIsEnabled { get; set; }
    public bool AppControlIsConfigured { get; set; }
    public string AppControlEnforcementMode { get; set; } = "Unknown";
    public int AppControlPolicyCount { get; set; }
    public string AppControlStatus { get; set; } = "Unknown";

    // ── VBS / HVCI / Credential Guard (lightweight flags only) ──────────────
    public bool VbsEnabled { get; set; }
    public bool HvciConfigured { get; set; }
    /// <summary>
    /// Configured and running are tracked separately because a feature can be set by policy yet not
    /// be active.
    /// </summary>
    public bool HvciRunning { get; set; }
    public bool CredentialGuardConfigured { get; set; }
    public bool CredentialGuardRunning { get; set; }
    /// <summary>"Enabled" | "Not Configured" | "Unknown"</summary>
    public string VbsStatus { get; set; } = "Unknown";

    // ── PowerShell security ──────────────────────────────────────────────────
    public bool PowerShellConstrainedLanguageMode { get; set; }
    public bool PowerShellScriptBlockLogging { get; set; }
    public string PowerShellExecutionPolicy { get; set; }
    public string PowerShellStatus { get; set; } = "Unknown";

    // ── Identity & Access ────────────────────────────────────────────────────
    // Azure AD / Entra ID
    public bool IsAzureAdJoined { get; set; }
    public bool IsHybridJoined { get; set; }

    // Exploit Protection (system-level)
    public bool ExploitProtectionDepEnabled { get; set; }
    public bool ExploitProtectionAslrEnabled { get; set; }
    public bool ExploitProtectionCfgEnabled { get; set; }
    /// <summary>
    /// Unlike the other status strings, this one defaults to "NotConfigured" rather than "Unknown".
    /// </summary>
    public string ExploitProtectionStatus { get; set; } = "NotConfigured";

    // Hardware Security
    public bool SecureBootEnabled { get; set; }
    public bool SecureBootIsUefi { get; set; }
    public string SecureBootStatus { get; set; } = "Unknown";
    public bool BitLockerOsDriveProtected { get; set; }
    public string BitLockerStatus { get; set; } = "Unknown";
    public bool TpmIsPresent { get; set; }
    public bool TpmIsEnabled { get; set; }
    public string TpmVersion { get; set; }
    public string TpmStatus { get; set; } = "Unknown";

    // SmartScreen
    public bool SmartScreenEdgeEnabled { get; set; }
    public string SmartScreenExplorerMode { get; set; }
    public string SmartScreenStatus { get; set; } = "Unknown";

    // Windows Update
    public int WindowsUpdateDaysSinceLastUpdate { get; set; }
    public bool WindowsUpdateAutoEnabled { get; set; }
    public string WindowsUpdateCurrentBuild { get; set; }
    public string WindowsUpdateStatus { get; set; } = "Unknown";

    // Remote Desktop
    public bool RemoteDesktopEnabled { get; set; }
    public bool RemoteDesktopNlaRequired { get; set; }
    public string RemoteDesktopStatus { get; set; } = "Unknown";

    // Local Administrators
    public int LocalAdminCount { get; set; }
    public string LocalAdminStatus { get; set; } = "Unknown";

    // LAPS
    public bool LapsConfigured { get; set; }
    public bool LapsEnabled { get; set; }

    // ── Aggregate / health ───────────────────────────────────────────────────
    /// <summary>"Healthy" | "Attention" | "Critical" | "Unknown"</summary>
    public string OverallStatus { get; set; } = "Unknown";
    /// <summary>Health score 0-100.</summary>
    public int HealthScore { get; set; }
    /// <summary>Number of distinct critical security events detected in the capture window.</summary>
    public int CriticalEventCount { get; set; }
    /// <summary>UTC ISO timestamp of the most recent system boot.</summary>
    public string LastBootTimeUtc { get; set; }
}
