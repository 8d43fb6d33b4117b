using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.Models
{
    /// <summary>One ASR rule - its effective state, whether policy dictates it, and its exclusions.</summary>
    public sealed class AsrRuleState : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field so the Exclusions setter can also notify ExclusionCount and HasExclusions.
        /// </summary>
        private IReadOnlyList<string>? _exclusions;
        /// <summary>
        /// The init-only properties never change after construction, so only Exclusions raises
        /// PropertyChanged.
        /// </summary>
        public string Guid { get; init; } = "";
        public string Name { get; init; } = "";
        public string Category { get; init; } = "";

        /// <summary>The rule's *effective* state - what Defender is actually enforcing.</summary>
        public AsrMode Mode { get; init; } = AsrMode.NotConfigured;

        /// <summary>The state *policy* is dictating (registry), or null when nothing is.</summary>
        public AsrMode? PolicyMode { get; init; }

        /// <summary>The state *locally* set (Get-MpPreference), or null when nothing is.</summary>
        public AsrMode? EffectiveMode { get; init; }

        public AsrSource Source { get; init; }

        /// <summary>
        /// Disabled counts as configured. Only NotConfigured does not.
        /// </summary>
        public bool IsConfigured => Mode != AsrMode.NotConfigured;

        /// <summary>
        /// A conflict needs both values known. A null on either side is never reported as one.
        /// </summary>
        public bool HasConflict => PolicyMode.HasValue && EffectiveMode.HasValue && PolicyMode.Value != EffectiveMode.Value;

        /// <summary>
        /// The null-forgiving reads rely on HasConflict having confirmed both values. For example,
        /// policy Block with effective Audit reads "Policy requests Block but Defender is currently
        /// enforcing Audit…".
        /// </summary>
        public string ConflictDetail => HasConflict
            ? $"Policy requests {ModeLabel(PolicyMode!.Value)} but Defender is currently enforcing {ModeLabel(EffectiveMode!.Value)}. The policy may not have applied yet, or a local "
              + "change is temporarily overriding it."
            : "";

        /// <summary>Rendered value of Mode for the grid.</summary>
        public string ModeDisplay => ModeLabel(Mode);

        /// <summary>
        /// Static so it can label any AsrMode. Values outside the named members render "Unknown".
        /// </summary>
        public static string ModeLabel(AsrMode mode) => mode switch
        {
            AsrMode.Block => "Block",
            AsrMode.Audit => "Audit",
            AsrMode.Warn => "Warn",
            AsrMode.Disabled => "Disabled",
            AsrMode.NotConfigured => "Not configured",
            _ => "Unknown"
        };

        /// <summary>
        /// NotConfigured and unlisted values both show "-". Unknown is the remote-target case.
        /// </summary>
        public string SourceDisplay => Source switch
        {
            AsrSource.PolicyManager => "Intune / GPO",
            AsrSource.GroupPolicy => "Group Policy",
            AsrSource.Local => "Local",
            AsrSource.NotConfigured => "-",
            AsrSource.Unknown => "Unknown (remote)",
            _ => "-"
        };

        public string SourceDetail => Source switch
        {
            AsrSource.PolicyManager => "Managed centrally. Written to "
                + "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Policy Manager\\ASRRules by Intune/MDM or Group Policy. Local changes are reverted at the next policy refresh.",
            AsrSource.GroupPolicy => "Managed by classic Group Policy under HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Windows Defender Exploit Guard\\ASR\\Rules.",
            AsrSource.Local => "Set locally on this device (present in Get-MpPreference with no managing policy). "
                + "Not deployed centrally - it will not survive a rebuild and is not enforced fleet-wide.",
            AsrSource.Unknown => "The target is a remote machine, so Get-MpPreference could not be read. Only registry-backed policy is shown.",
            _ => "No policy and no local setting for this rule. Defender applies its default (off)."
        };

        /// <summary>
        /// Warn counts as protecting. Audit, Disabled and NotConfigured do not.
        /// </summary>
        public bool IsProtecting => Mode is AsrMode.Block or AsrMode.Warn;
        public bool IsLocalOnly => Source == AsrSource.Local;

        /// <summary>
        /// Paths excluded from this rule. Null when they could not be read, which is not the same
        /// as having none.
        /// </summary>
        public IReadOnlyList<string>? Exclusions
        {
            get => _exclusions;
            // Null and an empty list both give ExclusionCount 0. Test Exclusions for null to tell
            // "couldn't read" from "none".
            set { _exclusions = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExclusionCount)); OnPropertyChanged(nameof(HasExclusions)); }
        }

        public int ExclusionCount => _exclusions?.Count ?? 0;
        public bool HasExclusions => ExclusionCount > 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Rule states read from the target, with diagnostics.</summary>
    public sealed class AsrRuleStateResult
    {
        public List<AsrRuleState> Rules { get; init; } = new();
        public string Diagnostics { get; init; } = "";

        /// <summary>
        /// False when the effective (Get-MpPreference) state could not be read, so every rule fell
        /// back to policy-only.
        /// </summary>
        public bool EffectiveStateAvailable { get; init; }

        public string? Warning { get; init; }
    }
}
