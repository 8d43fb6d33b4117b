/*
 * Holds one device's Microsoft Defender health flags, version strings, signature ages and scan
 * ages as settable properties with no logic of its own, and travels as the DefenderStatus part of
 * a telemetry snapshot.
 */
namespace Dalvoza.Services;

/// <summary>
/// Microsoft Defender status for a device.
/// Captures both high-level health signals and signature age for triage context.
/// </summary>
public sealed class DefenderStatusTelemetry
{
    public bool AMServiceEnabled { get; set; }
    public bool RealTimeProtectionEnabled { get; set; }
    public bool BehaviorMonitorEnabled { get; set; }
    public bool AntivirusEnabled { get; set; }
    public bool AntispywareEnabled { get; set; }
    /// <summary>
    /// Version and state strings start empty rather than null, so an unreported value reads as an
    /// empty string.
    /// </summary>
    public string AMProductVersion { get; set; } = "";
    public string AMEngineVersion { get; set; } = "";
    public string AMRunningMode { get; set; } = "";
    public string SmartAppControlState { get; set; } = "";
    public string DeviceControlState { get; set; } = "";
    public string DeviceControlDefaultEnforcement { get; set; } = "";
    public string TDTStatus { get; set; } = "";
    public string TDTMode { get; set; } = "";
    public string AMServiceVersion { get; set; } = "";
    /// <summary>
    /// Ages are plain ints, so an unreported age and an age of zero both read as 0.
    /// </summary>
    public int AntivirusSignatureAge { get; set; }
    public int AntispywareSignatureAge { get; set; }
    public string AntivirusSignatureVersion { get; set; } = "";
    public bool IoavProtectionEnabled { get; set; }
    public bool OnAccessProtectionEnabled { get; set; }
    public bool IsTamperProtected { get; set; }
    public bool NISEnabled { get; set; }
    public int QuickScanAge { get; set; }
    public int FullScanAge { get; set; }
    /// <summary>
    /// Overdue flags are stored as given, not computed here from the scan ages.
    /// </summary>
    public bool QuickScanOverdue { get; set; }
    public bool FullScanOverdue { get; set; }
    /// <summary>
    /// Timestamps stay null when no time was reported, unlike the int ages.
    /// </summary>
    public DateTime? AntivirusSignatureLastUpdated { get; set; }
    public bool DefenderSignaturesOutOfDate { get; set; }
    public bool RebootRequired { get; set; }
    public DateTime? QuickScanEndTimeUtc { get; set; }
    public DateTime? FullScanEndTimeUtc { get; set; }
}
