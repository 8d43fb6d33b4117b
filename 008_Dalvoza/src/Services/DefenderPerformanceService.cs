/*
 * Holds the results of a Defender scan-performance collection: the cost of each scanned item,
 * recommendations, and a report that groups them into top lists with totals, an error text and a
 * collection time. The types only carry data. Their computed properties format durations and
 * derive averages from the stored values.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Services
{
    public sealed class DefenderScanCost
    {
        public string Name            { get; init; } = "";
        public TimeSpan Duration      { get; init; }
        public long ScanCount         { get; init; }
        public string? Path           { get; init; }

        public double DurationMs => Duration.TotalMilliseconds;
        /// <summary>
        /// Under one second this shows whole milliseconds, otherwise seconds with one decimal: 0.25
        /// s gives "250ms" and 3.46 s gives "3.5s".
        /// </summary>
        public string DurationDisplay => Duration.TotalSeconds < 1
            ? $"{Duration.TotalMilliseconds:F0}ms"
            : $"{Duration.TotalSeconds:F1}s";
        /// <summary>
        /// A zero or negative count gives TimeSpan.Zero instead of dividing by zero. Otherwise the
        /// ticks divide with integer truncation, so 10 ticks over 3 scans gives 3 ticks.
        /// </summary>
        public TimeSpan AveragePerScan => ScanCount <= 0 ? TimeSpan.Zero
            : TimeSpan.FromTicks(Duration.Ticks / ScanCount);
    }

    public sealed class DefenderPerformanceRecommendation
    {
        public string Title           { get; init; } = "";
        public string Evidence        { get; init; } = "";
        public string Rationale       { get; init; } = "";
        public string Action          { get; init; } = "";
        /// <summary>True quando a mudanca recomendada reduz a protecao.</summary>
        public bool ReducesProtection { get; init; }
    }

    public sealed class DefenderPerformanceReport
    {
        public TimeSpan TotalScanTime                        { get; init; }
        public long TotalScanCount                           { get; init; }
        public string? Error                                 { get; init; }
        /// <summary>
        /// Success means only that no error text was set, so a null Error is the sole success case.
        /// </summary>
        public bool Succeeded                                => Error is null;
        public bool RecorderNotRunning                       { get; init; }

        public string TotalScanTimeDisplay => TotalScanTime.TotalSeconds < 1
            ? $"{TotalScanTime.TotalMilliseconds:F0}ms"
            : $"{TotalScanTime.TotalSeconds:F1}s";

        public IReadOnlyList<DefenderScanCost> TopFiles      { get; init; } = Array.Empty<DefenderScanCost>();
        public IReadOnlyList<DefenderScanCost> TopExtensions { get; init; } = Array.Empty<DefenderScanCost>();
        public IReadOnlyList<DefenderScanCost> TopProcesses  { get; init; } = Array.Empty<DefenderScanCost>();
        public IReadOnlyList<DefenderScanCost> TopScans      { get; init; } = Array.Empty<DefenderScanCost>();
        public IReadOnlyList<DefenderPerformanceRecommendation> Recommendations { get; init; }
            = Array.Empty<DefenderPerformanceRecommendation>();
        /// <summary>
        /// Unless an initializer sets it, this takes the UTC time at which the report object is
        /// created.
        /// </summary>
        public DateTime CollectedUtc { get; init; } = DateTime.UtcNow;
    }
}
