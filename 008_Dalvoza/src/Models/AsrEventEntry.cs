/*
 * Holds one Defender ASR event as plain strings and derives everything the UI needs from them:
 * display times, case-insensitive action flags, the path to offer for exclusion, and a short
 * summary. GroupKey joins the upper-cased rule GUID, action, process name and target path with
 * "|", so events differing only in letter case share one key.
 */
using System;

namespace Dalvoza.Models
{
    /// <summary>One ASR event read from the Defender event log.</summary>
    public class AsrEventEntry
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" form (32 hex digits, no hyphens) unless a
        /// value is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Timestamp { get; set; }

        public int EventId { get; set; }
        public string RuleGuid { get; set; } = "";
        public string RuleName { get; set; } = "";
        public string RuleCategory { get; set; } = "";
        public string Action { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string ProcessPath { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public string User { get; set; } = "";
        public string SecurityIntelligenceVersion { get; set; } = "";
        public string ProductVersion { get; set; } = "";
        public string RawMessage { get; set; } = "";

        /// <summary>
        /// An unset Timestamp (default DateTime) shows as empty text rather than year 0001; "g" is
        /// the current culture's short date and time.
        /// </summary>
        public string TimestampDisplay => Timestamp == default ? "" : Timestamp.ToString("g");
        public string TimestampSortable => Timestamp == default ? "" : Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Matching ignores case, so "block" counts too; any other Action leaves all four flags
        /// false, and the bypass flag matches "Bypassed", not "Bypass".
        /// </summary>
        public bool IsBlock => string.Equals(Action, "Block", StringComparison.OrdinalIgnoreCase);
        public bool IsAudit => string.Equals(Action, "Audit", StringComparison.OrdinalIgnoreCase);
        public bool IsWarn => string.Equals(Action, "Warn", StringComparison.OrdinalIgnoreCase);
        public bool IsBypass => string.Equals(Action, "Bypassed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The path to exclude: the target when the event has one, otherwise the process.
        /// </summary>
        public string ExclusionCandidatePath => string.IsNullOrWhiteSpace(TargetPath) ? ProcessPath : TargetPath;

        /// <summary>File name of the target path, for display.</summary>
        public string TargetFileName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TargetPath)) return "";
                // If GetFileName throws, the whole TargetPath is shown; for example,
                // "C:\Tools\a.exe" gives "a.exe".
                try { return System.IO.Path.GetFileName(TargetPath); }
                catch { return TargetPath; }
            }
        }

        /// <summary>Key for grouping repeated identical occurrences together in the UI.</summary>
        public string GroupKey => string.Join("|",
            RuleGuid.ToUpperInvariant(), Action.ToUpperInvariant(), ProcessName.ToUpperInvariant(), TargetPath.ToUpperInvariant());

        /// <summary>
        /// With no target, the arrow part is left off, giving "Rule - proc.exe" instead of "Rule -
        /// proc.exe → file.dll".
        /// </summary>
        public string DisplaySummary => string.IsNullOrWhiteSpace(TargetFileName)
            ? $"{RuleName} - {ProcessName}"
            : $"{RuleName} - {ProcessName} → {TargetFileName}";
    }
}
