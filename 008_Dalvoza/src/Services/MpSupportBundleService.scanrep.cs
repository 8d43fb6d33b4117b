/*
 * Private nested holder for values taken from one scan report. It keeps the event id, a header
 * time, component and signature versions, quick and full scan start and end times, signature
 * creation time, and raw quick and full scan ages. Every member except EventId is nullable, so any
 * field that was not found stays null.
 */
using System;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        private sealed class ScanReport
        {
            public int EventId { get; set; }
            public DateTime? HeaderLocalTime { get; set; }
            public string? PlatformVersion { get; set; }
            public string? EngineVersion { get; set; }
            public string? AVVersion { get; set; }
            public string? ASVersion { get; set; }
            public DateTime? QuickScanStartUtc { get; set; }
            public DateTime? QuickScanEndUtc { get; set; }
            public DateTime? FullScanStartUtc { get; set; }
            public DateTime? FullScanEndUtc { get; set; }
            public DateTime? SignatureCreationUtc { get; set; }
            public int? QuickScanAgeValue { get; set; }
            public int? FullScanAgeValue { get; set; }
        }
    }
}
