using System.Collections.Generic;

namespace Dalvoza.Models
{
    /// <summary>
    /// One Defender policy setting as shown on the MDE Policies page: its readable value, the raw
    /// value it came from, where it was set and how much it matters. RawValue is usually an int but
    /// can be a string, so consumers cannot assume a single type.
    /// </summary>
    public sealed class PolicySetting
    {
        public string? Name { get; set; }
        public string DisplayName { get; set; } = "";
        public string InterpretedValue { get; set; } = "";
        public object? RawValue { get; set; }
        /// <summary>Info, Warning or Risk.</summary>
        public string Severity { get; set; } = "";
        public string Source { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>The configured entries, on the exclusion rows only.</summary>
        public IReadOnlyList<string>? Exclusions { get; set; }
    }
}
