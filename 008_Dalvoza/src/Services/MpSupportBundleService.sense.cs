/*
 * Shared lookups for bundle analysis: two file-name lists and a mapping from an error category and
 * count to a short impact phrase.
 */
namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        private static readonly string[] ExtraHighValueLogs = new[] { "cbs.log", "windowsupdate.log" };

        private static readonly string[] SkipForErrorAnalysis = new[]
        {
            "FsutilUsnJournalInfo.txt",
            "ACPIInfo.txt",
            "PrinterInfo.txt",
            "FltmcInfo.txt",
            "IFEO.txt",
            "FileVersions.txt",
            "MPRegistry.txt",
            "MPStateInfo.txt",
            "SystemInfo.txt",
            "SnapshotInfo.txt",
            "WSCInfo.txt",
            "WSCRegistry.txt",
            "WdatpInfo.txt",
            "NetworkProtectionState.txt",
            "SecurityHealthRegistry.txt",
            "SecurityHealthAppx.txt",
            "DusRegistry.txt",
            "DeviceControlInfo.txt",
            "WindowsProxyInfo.txt"
        };

        /// <summary>
        /// Count thresholds are checked before category. 60 gives "Recurring issue", and 11 to 50
        /// gives "Frequent". At 10 or fewer the category text applies, matched exactly and
        /// case-sensitively. An unknown category gives "Recurring - review" for 6 to 10 and "Low
        /// frequency" for 5 or fewer.
        /// </summary>
        internal static string DescribeErrorImpact(string category, int count)
        {
            if (count > 50) return "Recurring issue - likely active problem";
            if (count > 10) return "Frequent - investigate";
            return category switch
            {
                "Service Health" => "Service stability affected",
                "Connectivity" => "Cloud features may be degraded",
                "Update / Signatures" => "Protection definitions may be stale",
                "Scanning" => "Scan coverage may be incomplete",
                "Driver" => "Kernel-level protection may be impaired",
                "Performance" => "System performance impacted",
                "EDR / Sense" => "EDR telemetry/response affected",
                _ => count > 5 ? "Recurring - review" : "Low frequency"
            };
        }
    }
}
