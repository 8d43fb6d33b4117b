using System;
using System.Text.Json.Serialization;

namespace Dalvoza.Models
{
    /// <summary>
    /// A persisted Defender ASR exclusion created by this tool. Temporary exclusions carry an
    /// expiry; Status records where the entry stands.
    /// </summary>
    public sealed class AsrExclusionRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string RuleGuid { get; set; } = "";
        public string RuleName { get; set; } = "";
        public string Path { get; set; } = "";

        /// <summary>"PerRule" or "Global".</summary>
        public string Scope { get; set; } = "PerRule";

        /// <summary>
        /// "Permanent" or "Temporary". Only "Temporary", in any case, makes IsTemporary true.
        /// </summary>
        public string Kind { get; set; } = "Permanent";

        /// <summary>
        /// The derived flags are JsonIgnore'd, so only the stored strings persist and the flags are
        /// recomputed after loading.
        /// </summary>
        [JsonIgnore] public bool IsGlobal => string.Equals(Scope, "Global", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool IsTemporary => string.Equals(Kind, "Temporary", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stamped at construction. On load, the stored value replaces it.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string CreatedBy { get; set; } = "";
        public string Justification { get; set; } = "";
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// "Active" while the exclusion is in place, "Failed" when applying or removing it went wrong.
        /// </summary>
        public string Status { get; set; } = "Active";

        /// <summary>Human-readable echo of the command that applied the exclusion, for the record and for support.</summary>
        public string AppliedCommand { get; set; } = "";
        /// <summary>Human-readable echo of the command that removes the exclusion.</summary>
        public string RemoveCommand { get; set; } = "";
        public string LastError { get; set; } = "";

        /// <summary>
        /// True when MDM or Group Policy already managed this exclusion when it was recorded.
        /// </summary>
        public bool WasPolicyManaged { get; set; }
        public DateTime? RevertedUtc { get; set; }

        [JsonIgnore] public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Checked against the clock on every read. It turns true with no change to the record once
        /// ExpiresUtc passes. An expiry exactly now counts as due.
        /// </summary>
        [JsonIgnore] public bool IsDue => IsActive && IsTemporary && ExpiresUtc.HasValue && ExpiresUtc.Value <= DateTime.UtcNow;

        /// <summary>An expired temporary exclusion whose last attempt failed, so its removal can be tried again.</summary>
        [JsonIgnore]
        public bool IsRetryable => IsTemporary && ExpiresUtc.HasValue && ExpiresUtc.Value <= DateTime.UtcNow
            && string.Equals(Status, "Failed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Falls back to the GUID when no rule name was recorded.
        /// </summary>
        [JsonIgnore] public string ScopeDisplay => IsGlobal ? "All ASR rules" : (string.IsNullOrWhiteSpace(RuleName) ? RuleGuid : RuleName);
        [JsonIgnore] public string CreatedDisplay => CreatedUtc == default ? "" : CreatedUtc.ToLocalTime().ToString("g");
        [JsonIgnore] public string ExpiresDisplay => ExpiresUtc.HasValue ? ExpiresUtc.Value.ToLocalTime().ToString("g") : "Never";
        [JsonIgnore]
        public string TimeRemainingDisplay
        {
            get
            {
                // Permanent exclusions, and temporary ones without an expiry, show "-".
                if (!IsTemporary || !ExpiresUtc.HasValue) return "-";
                // Anything not Active shows its raw Status, e.g. "Failed".
                if (!IsActive)
                    return Status;
                var remaining = ExpiresUtc.Value - DateTime.UtcNow;
                // Still Active past its expiry, so it shows this until removal changes the Status.
                if (remaining <= TimeSpan.Zero)
                    return "Expiring…";
                // Truncates, not rounds. 1 day 5h 40m shows "1d 5h", and 90 minutes shows "1h
                // 30m".
                if (remaining.TotalDays >= 1) return $"{(int)remaining.TotalDays}d {remaining.Hours}h";
                if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
                // Under a minute still shows "1m" rather than "0m".
                return $"{Math.Max(1, (int)remaining.TotalMinutes)}m";
            }
        }
    }
}
