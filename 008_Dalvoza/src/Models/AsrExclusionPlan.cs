using System;
using System.Collections.Generic;

namespace Dalvoza.Models
{
    /// <summary>
    /// The commands that apply and remove one ASR exclusion, with any errors or warnings found
    /// while preparing them.
    /// </summary>
    public sealed class AsrExclusionPlan
    {
        public AsrExclusionScope Scope { get; init; }
        public AsrExclusionKind Kind { get; init; }
        public string RuleGuid { get; init; } = "";
        public string RuleName { get; init; } = "";
        public string Path { get; init; } = "";
        /// <summary>
        /// Null when the plan carries no expiry.
        /// </summary>
        public DateTime? ExpiresUtc { get; init; }
        public string ApplyCommand { get; init; } = "";
        public string RemoveCommand { get; init; } = "";
        public List<string> Errors { get; init; } = new();
        public List<string> Warnings { get; init; } = new();
        /// <summary>
        /// Only Errors block applying. Warnings are reported but never stop it.
        /// </summary>
        public bool CanApply => Errors.Count == 0;
    }
}
