/*
 * Carries the finished result of an assessment, with properties that can only be set while the
 * object is initialized. The severity counts and the score text are recomputed from those values
 * on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services
{
    public sealed class LocalInsightReport
    {
        public int PostureScore { get; init; }
        public IReadOnlyList<LocalInsight> Insights { get; init; } = Array.Empty<LocalInsight>();
        public string Verdict { get; init; } = "";
        public string Headline { get; init; } = "";
        public IReadOnlyList<string> DataGaps { get; init; } = Array.Empty<string>();
        public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;

        /// <summary>
        /// Each read scans the whole Insights list again.
        /// </summary>
        public int CriticalCount => Insights.Count(i => i.Severity == InsightSeverity.Critical);
        public int HighCount => Insights.Count(i => i.Severity == InsightSeverity.High);
        public int MediumCount => Insights.Count(i => i.Severity == InsightSeverity.Medium);
        public bool HasInsights => Insights.Count > 0;
        /// <summary>
        /// A score of 72 shows as "72/100", and the score is not clamped here.
        /// </summary>
        public string PostureScoreDisplay => $"{PostureScore}/100";
    }
}
