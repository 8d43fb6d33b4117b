/*
 * Data model for one support-bundle analysis. MpSupportAnalysisResult holds scalar findings and
 * get-only lists that the partial MpSupportBundleService methods fill: EnsureUnifiedDetection
 * appends to Detections, and TryParsePlatformFromFileVersions reads Files and ExtractedRootPath.
 * The smaller classes are the row types of those lists. Summary, the CodeIntegrity totals and the
 * display properties are recomputed on every read from the current contents, with nothing cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvoza.Services
{
    public sealed class MpSupportAnalysisResult
    {
        /// <summary>
        /// Folder the bundle was extracted to; file readers join it with
        /// MpSupportFileEntry.RelativePath and skip their work when it is null.
        /// </summary>
        public string? ExtractedRootPath { get; set; }

        public DateTime? CabLastWriteUtc { get; set; }
        public long CabSizeBytes { get; set; }
        public string? CabSha256 { get; set; }

        /// <summary>
        /// Nullable so that an unknown time or exit code stays distinct from a real zero exit code.
        /// </summary>
        public DateTime? GenerationStartUtc { get; set; }
        public DateTime? GenerationEndUtc { get; set; }
        public int? GenerationExitCode { get; set; }
        public int? ExtractionExitCode { get; set; }

        public string? PlatformVersion { get; set; }
        public string? EngineVersion { get; set; }
        public string? AvSignatureVersion { get; set; }
        public string? AsSignatureVersion { get; set; }
        public DateTime? SignatureTimestampUtc { get; set; }
        /// <summary>
        /// Summary prints these rounded to whole units, so 36.6 hours shows as "SigAge: 37h".
        /// </summary>
        public double? SignatureAgeHours { get; set; }
        public DateTime? LastQuickScanUtc { get; set; }
        public DateTime? LastFullScanUtc { get; set; }
        public double? LastQuickScanUtcGapDays { get; set; }
        public double? LastFullScanUtcGapDays { get; set; }

        /// <summary>
        /// Flags default to false, so an unparsed setting reads the same as one found enabled.
        /// </summary>
        public bool SkipCabDetections { get; set; }
        public bool RealTimeProtectionDisabled { get; set; }
        public bool IoavDisabled { get; set; }
        public bool ScriptScanningDisabled { get; set; }
        public bool ArchiveScanningDisabled { get; set; }
        public string? TamperProtectionValue { get; set; }
        public string? CiConfigFlags { get; set; }
        public bool WdacArtifactsFound { get; set; }
        public int? QuarantineItemCount { get; set; }
        public string? SenseOnboardingState { get; set; }
        public string? SenseOrgId { get; set; }
        public string? OsName { get; set; }
        public string? OsVersion { get; set; }
        public string? HostName { get; set; }
        public string? Domain { get; set; }
        public string? SystemModel { get; set; }
        public int? TotalPhysicalMemoryMB { get; set; }
        public int? AvailablePhysicalMemoryMB { get; set; }
        public int? HotfixCount { get; set; }
        public DateTime? LastBootTime { get; set; }

        public bool DualAvDetected { get; set; }
        public string? SenseOnboardingStateFromWdatp { get; set; }
        public string? SenseOrgIdFromWdatp { get; set; }
        public string? SenseSampleSubmissionConsent { get; set; }
        public string? WdatpLastConnected { get; set; }
        public string? NetworkProtectionMode { get; set; }
        /// <summary>
        /// Counters default to zero and are reported as-is; no value marks them as unparsed.
        /// </summary>
        public int RtpUnsuccessfulScanCount { get; set; }
        public int MpLogAsrBlockCount { get; set; }

        // Totals from provider stats, falling back to the raw events
        internal int CodeIntegrityAuditEventsTotal()
            => EventProviderStats.Sum(s => s.CodeIntegrityAuditEvents) is var v && v > 0
                ? v
                : AllEvents.Count(e => e.Provider.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase) && e.Message?.IndexOf("audit", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Same fallback rule as the audit total, but a raw event counts when its message contains
        /// "block" or "denied", matched case-insensitively.
        /// </summary>
        internal int CodeIntegrityBlockEventsTotal()
            => EventProviderStats.Sum(s => s.CodeIntegrityBlockEvents) is var v && v > 0
                ? v
                : AllEvents.Count(e => e.Provider.Contains("CodeIntegrity", StringComparison.OrdinalIgnoreCase) && (e.Message?.IndexOf("block", StringComparison.OrdinalIgnoreCase) >= 0 || e.Message?.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0));

        // New fields populated during acquisition
        public string AcquireAction { get; set; } = "";
        public string SourceCabPath { get; set; } = "";           // Path of source CAB resolved
        public string GenerationStdOut { get; set; } = "";
        public string GenerationStdErr { get; set; } = "";
        public string ExtractionStdOut { get; set; } = "";
        public string ExtractionStdErr { get; set; } = "";
        /// <summary>
        /// Lists are get-only, so callers add to the same instance and cannot swap it for another.
        /// </summary>
        public List<string> CiConfigFlagsDecoded { get; } = new();
        public List<MpSupportQuarantineItem> QuarantineItems { get; } = new();

        public List<MpSupportIssue> Issues { get; } = new();
        public List<MpSupportFileEntry> Files { get; } = new();
        public List<MpSupportDetectionRecord> Detections { get; } = new();
        public List<MpSupportLogError> LogErrors { get; } = new();
        public List<MpSupportEventLogSummary> EventLogs { get; } = new();
        public List<MpSupportRegistryValue> RegistrySample { get; } = new();
        // Fleet-grade aggregated data
        public List<MpSupportProviderStats> EventProviderStats { get; } = new();
        /// <summary>
        /// Flat event list used as the fallback source for the CodeIntegrity totals when the
        /// provider stats sum to zero.
        /// </summary>
        public List<MpSupportEventRecord> AllEvents { get; } = new();
        public List<MpSupportComponentVersion> ComponentVersions { get; } = new();
        public List<MpSupportExclusion> Exclusions { get; } = new();
        public List<string> SenseErrors { get; } = new();
        public List<MpSupportConnectivityResult> ConnectivityResults { get; } = new();
        public List<MpSupportLogErrorGroup> LogErrorGroups { get; } = new();
        public List<MpSupportHealthEvent> HealthTimeline { get; } = new();
        public List<MpSupportEventInsight> EventInsights { get; } = new();
        public List<string> InstalledAvProducts { get; } = new();
        public List<string> RtpUnsuccessfulTopProcesses { get; } = new();
        public List<string> MpLogAsrBlocks { get; } = new();
        public List<string> MpLogUpdateFailures { get; } = new();

        /// <summary>
        /// Joins parts with " | ". Platform (or "N/A") and the detection count always appear, and
        /// the rest only when set. Example: PlatformVersion "4.18.1", no engine, two detections and
        /// one Critical issue gives "Platform: 4.18.1 | Detections: 2 | 1 CRITICAL".
        /// </summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                parts.Add($"Platform: {(PlatformVersion ?? "N/A")}");
                if (!string.IsNullOrWhiteSpace(EngineVersion)) parts.Add($"Engine: {EngineVersion}");
                if (RealTimeProtectionDisabled) parts.Add("RTP DISABLED");
                parts.Add($"Detections: {Detections.Count}");
                if (Issues.Count > 0)
                {
                    // Only Critical and Error severities are counted; other severities never reach
                    // the summary.
                    var critIssueCount = Issues.Count(i => i.Severity == MpSupportIssueSeverity.Critical);
                    var errIssueCount = Issues.Count(i => i.Severity == MpSupportIssueSeverity.Error);
                    if (critIssueCount > 0) parts.Add($"{critIssueCount} CRITICAL");
                    if (errIssueCount > 0) parts.Add($"{errIssueCount} Errors");
                }
                if (SignatureAgeHours.HasValue) parts.Add($"SigAge: {SignatureAgeHours.Value:0}h");
                if (LastQuickScanUtcGapDays.HasValue) parts.Add($"QuickScan: {LastQuickScanUtcGapDays.Value:0}d ago");
                if (LastFullScanUtcGapDays.HasValue) parts.Add($"FullScan: {LastFullScanUtcGapDays.Value:0}d ago");
                // Status is compared case-sensitively to "Error", so "error" is not counted as a
                // failure.
                if (ConnectivityResults.Any(c => c.Status == "Error")) parts.Add($"{ConnectivityResults.Count(c => c.Status == "Error")} connectivity failures");
                if (!string.IsNullOrWhiteSpace(SenseOnboardingState)) parts.Add($"EDR: {SenseOnboardingState}");
                return string.Join(" | ", parts);
            }
        }
    }

    /// <summary>
    /// One file found in the extracted bundle; RelativePath is joined with ExtractedRootPath to
    /// open it.
    /// </summary>
    public sealed class MpSupportFileEntry
    {
        public string RelativePath { get; set; } = "";
        public string Category { get; set; } = "";
        public long SizeBytes { get; set; }
        public bool IsLarge { get; set; }
        public bool Parsed { get; set; }
    }

    public sealed class MpSupportIssue
    {
        public MpSupportIssueSeverity Severity { get; set; }
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string RecommendedAction { get; set; } = "";
        public string Component { get; set; } = "";
        public string PolicySource { get; set; } = "";
    }

    /// <summary>
    /// One merged detection built by EnsureUnifiedDetection; the record keeps the first source file
    /// and raw key, while Action, IsQuarantined, ActionHistory and a missing time can change on
    /// later merges.
    /// </summary>
    public sealed class MpSupportDetectionRecord
    {
        public DateTime? TimeUtc { get; set; }
        public string? ThreatName { get; set; }
        public string? Category { get; set; }
        public string? Action { get; set; }
        public string? InitialAction { get; set; }
        public string? NormalizedPath { get; set; }
        public bool IsQuarantined { get; set; }
        /// <summary>
        /// A null TimeUtc formats as empty text, so the line then starts with a space.
        /// </summary>
        public override string ToString() => $"{TimeUtc:u} {ThreatName ?? "(unknown)"} [{Category ?? "n/a"}] {Action ?? "n/a"} Q={IsQuarantined} ({SourceFile})";
        public string Raw { get; set; } = "";
        public string SourceFile { get; set; } = "";
        public string ActionHistory { get; set; } = ""; // pipe-separated collection of actions
    }

    public sealed class MpSupportLogError
    {
        public string Level { get; internal set; }
        public string Raw { get; set; } = "";
        public string SourceFile { get; set; } = "";
        public string Category { get; set; } = "";
        public DateTime? Timestamp { get; set; }
        public string? ErrorCode { get; set; }
        public string TimestampDisplay => Timestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
        public override string ToString() => $"[{Category}] {SourceFile}: {Raw}";
    }

    /// <summary>
    /// One group of log errors sharing a pattern, with its count and the first and last times it
    /// was seen.
    /// </summary>
    public sealed class MpSupportLogErrorGroup
    {
        public string Pattern { get; set; } = "";
        public int Count { get; set; }
        public string Category { get; set; } = "";
        public string Level { get; set; } = "";
        public string SampleRaw { get; set; } = "";
        public string SourceFile { get; set; } = "";
        public string Impact { get; set; } = "";
        public DateTime? FirstSeen { get; set; }
        public DateTime? LastSeen { get; set; }
        public int SeverityRank { get; set; }
        public string FirstSeenDisplay => FirstSeen?.ToString("yyyy-MM-dd HH:mm") ?? "?";
        public string LastSeenDisplay => LastSeen?.ToString("yyyy-MM-dd HH:mm") ?? "?";
        /// <summary>
        /// Shows a range only when both ends are known; one missing end gives "Unknown", not a half
        /// range.
        /// </summary>
        public string TimeRange => FirstSeen.HasValue && LastSeen.HasValue ? $"{FirstSeenDisplay} → {LastSeenDisplay}" : "Unknown";
    }

    public sealed class MpSupportHealthEvent
    {
        public DateTime? Timestamp { get; set; }
        public string EventType { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Source { get; set; } = "";
        public string Severity { get; set; } = "Info";
        public string TimestampDisplay => Timestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "?";
        /// <summary>
        /// Cuts at 150 characters and adds "...", so the result is at most 153 characters long.
        /// </summary>
        public string DetailTruncated => Detail.Length > 150 ? Detail.Substring(0, 150) + "..." : Detail;
    }

    /// <summary>
    /// One event log file; the sample counts stay null when the file was not sampled, and ToString
    /// then shows them as empty.
    /// </summary>
    public sealed class MpSupportEventLogSummary
    {
        public string FileName { get; set; } = "";
        public long SizeKB { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public override string ToString() => $"{FileName} ({SizeKB} KB) Errors:{SampleErrors} Warnings:{SampleWarnings} Sample:{SampleTotal}";
        public int? SampleTotal { get; set; }
        public int? SampleErrors { get; set; }
        public int? SampleWarnings { get; set; }
    }

    /// <summary>
    /// Per-file counts by event type; the CodeIntegrity totals on the result sum these across all
    /// files.
    /// </summary>
    public sealed class MpSupportProviderStats
    {
        public string FileName { get; set; } = "";
        public List<string> TopEventIds { get; set; } = new();
        public int TotalEventsSampled { get; set; }
        public int DefenderThreatEvents { get; set; }
        public int DefenderTamperEvents { get; set; }
        public int DefenderErrorEvents { get; set; }
        public int CodeIntegrityAuditEvents { get; set; }
        public int CodeIntegrityBlockEvents { get; set; }
        public int DeviceGuardAuditEvents { get; set; }
        public int DeviceGuardBlockEvents { get; set; }
        public int SecurityTamperEvents { get; set; }
        public override string ToString() => $"{FileName}: Threat={DefenderThreatEvents} Tamper={DefenderTamperEvents} CI(Audit={CodeIntegrityAuditEvents} Block={CodeIntegrityBlockEvents}) DG(Audit={DeviceGuardAuditEvents} Block={DeviceGuardBlockEvents})";
    }

    public sealed class MpSupportRegistryValue
    {
        public string KeyPath { get; set; } = "";
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public bool IsConcern { get; set; }
    }

    public sealed class MpSupportQuarantineItem
    {
        public string ThreatName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Action { get; set; } = "";
        public override string ToString() => $"{ThreatName} | {Action} | {FilePath}";
    }

    /// <summary>
    /// Provider and Message default to "", which keeps the substring checks in the CodeIntegrity
    /// totals from failing on unset values.
    /// </summary>
    public sealed class MpSupportEventRecord
    {
        public DateTime? TimeCreatedUtc { get; set; }
        public int? EventId { get; set; }
        public string Provider { get; set; } = "";
        public string Level { get; set; } = "";
        public string Message { get; set; } = "";
        public string SourceFile { get; set; } = "";
        public override string ToString() => $"{TimeCreatedUtc:u} [{Level}] {Provider} {EventId} {Message}";
    }

    public sealed class MpSupportComponentVersion
    {
        public string FileName { get; set; } = "";
        public string Version { get; set; } = "";
        public DateTime? FileDate { get; set; }
        public string Category { get; set; } = "";
        public override string ToString() => FileName + ": " + Version;
    }

    /// <summary>
    /// One configured exclusion; RiskLevel is a free-text label set by whoever builds the entry.
    /// </summary>
    public sealed class MpSupportExclusion
    {
        public string Type { get; set; } = "";
        public string Value { get; set; } = "";
        public string Source { get; set; } = "";
        public string RiskLevel { get; set; } = "";
        public override string ToString() => $"[{Type}] {Value} ({Source})";
    }

    /// <summary>
    /// One endpoint check; Summary counts an entry as a failure only when Status is exactly
    /// "Error".
    /// </summary>
    public sealed class MpSupportConnectivityResult
    {
        public string Endpoint { get; set; } = "";
        public string Service { get; set; } = "";
        public string Status { get; set; } = "";
        public string Detail { get; set; } = "";
    }
}
