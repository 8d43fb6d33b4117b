namespace Dalvoza.Models
{
    /// <summary>
    /// Microsoft Defender Antivirus state of the target as the pages and reports show it, read by
    /// DefenderStatusService from MSFT_MpComputerStatus and MSFT_MpPreference. Text values are null
    /// when they could not be read, so "not read" never shows as "off".
    /// </summary>
    public sealed class DefenderStatus
    {
        /// <summary>"Enabled" or "Disabled".</summary>
        public string? RealTimeProtection { get; set; }
        /// <summary>The MAPS level, for example "Enabled (Advanced)" or "Disabled".</summary>
        public string? CloudProtection { get; set; }
        public string? SampleSubmission { get; set; }
        public string? IoavProtection { get; set; }
        public string? OnAccessProtection { get; set; }
        public string? SmartAppControl { get; set; }
        public string? AMRunningMode { get; set; }
        public string? AMProductVersion { get; set; }
        public string? AMEngineVersion { get; set; }
        /// <summary>Whole days followed by " days", for example "2 days".</summary>
        public string? AntivirusSignatureAge { get; set; }
        public string? AntispywareSignatureAge { get; set; }
        public bool? IsTamperProtected { get; set; }
        public int? QuickScanAgeDays { get; set; }
        public int? FullScanAgeDays { get; set; }
        public string? DeviceControlState { get; set; }
        public string? DeviceControlDefaultEnforcement { get; set; }

        public string TamperProtectionDisplay => IsTamperProtected switch
        {
            true => "Enabled",
            false => "Disabled",
            _ => "Unknown"
        };

        public string DeviceControlDefaultEnforcementDisplay =>
            string.IsNullOrWhiteSpace(DeviceControlDefaultEnforcement) ? "Unknown" : DeviceControlDefaultEnforcement;
    }
}
