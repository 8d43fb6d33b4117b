using System;

namespace Dalvoza.Services
{
    /// <summary>
    /// One event-log record decoded by MpSupportBundleService.DecodeEventInsights into what it
    /// means for Defender health, with a recommendation.
    /// </summary>
    public sealed class MpSupportEventInsight
    {
        public string Category { get; set; } = "";
        public string Severity { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Recommendation { get; set; } = "";
        public int EventId { get; set; }
        public DateTime? Timestamp { get; set; }
        public string Provider { get; set; } = "";
        public string Component { get; set; } = "";
    }
}
