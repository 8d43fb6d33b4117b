using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models
{
    /// <summary>
    /// A security product registered with Windows Security Center.
    /// </summary>
    public sealed class SecurityProduct
    {
        public string DisplayName { get; init; } = string.Empty;
        public string? PathToSignedProductExe { get; init; }
        public string? PathToSignedReportingExe { get; init; }
        public string? InstanceGuid { get; init; }
        public DateTime? Timestamp { get; init; }

        /// <summary>The raw three-byte ProductState. Health below is a decode of it, not gospel.</summary>
        public uint ProductState { get; init; }
        /// <summary>
        /// X6 zero-pads to six hex digits, e.g. 4096 gives "0x001000".
        /// </summary>
        public string ProductStateHex => "0x" + ProductState.ToString("X6");

        /// <summary>
        /// This flag alone splits Products into Defender and ThirdParty.
        /// </summary>
        public bool IsDefender { get; init; }
        /// <summary>
        /// Null means not determined, not false.
        /// </summary>
        public bool? RealTimeProtectionEnabled { get; init; }
        public bool? SignaturesUpToDate { get; init; }
        /// <summary>
        /// Unknown health never counts toward HasProtectionGap. Only Disabled, SignaturesOutOfDate
        /// and Expired do.
        /// </summary>
        public SecurityProductHealth Health { get; init; }

        public string HealthDisplay => Health switch
        {
            SecurityProductHealth.Healthy => "Enabled, up to date",
            SecurityProductHealth.SignaturesOutOfDate => "Enabled, signatures OUT OF DATE",
            SecurityProductHealth.Disabled => "Registered but DISABLED",
            SecurityProductHealth.Expired => "Expired / not protecting",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Defender's running mode combined with the Security Center product list, to spot a missing
    /// active AV.
    /// </summary>
    public sealed class AvCoexistenceStatus
    {
        /// <summary>False when nothing could be queried at all - displayed as "couldn't query", never "no AV".</summary>
        public bool? QuerySucceeded { get; init; }
        public string? Error { get; init; }

        /// <summary>Defender's AMRunningMode verbatim. Null when it couldn't be read.</summary>
        public string? DefenderRunningMode { get; init; }

        /// <summary>
        /// Empty rather than null by default, so ThirdParty and HasThirdParty work before any
        /// query.
        /// </summary>
        public IReadOnlyList<SecurityProduct> Products { get; init; } = Array.Empty<SecurityProduct>();
        /// <summary>
        /// Re-evaluated over Products on every access.
        /// </summary>
        public IEnumerable<SecurityProduct> ThirdParty => Products.Where(p => !p.IsDefender);
        public bool HasThirdParty => ThirdParty.Any();

        /// <summary>True when Defender stood down for another AV (passive, EDR block or side-by-side mode).</summary>
        public bool DefenderStoodDown =>
            !string.IsNullOrWhiteSpace(DefenderRunningMode) &&
            (DefenderRunningMode.Contains("Passive", StringComparison.OrdinalIgnoreCase)
             || DefenderRunningMode.Contains("EDR Block", StringComparison.OrdinalIgnoreCase)
             || DefenderRunningMode.Contains("SxS", StringComparison.OrdinalIgnoreCase));

        /// <summary>Defender stood down for a third-party product that is installed but NOT protecting - no active AV anywhere, the dangerous combination.</summary>
        public bool HasProtectionGap =>
            DefenderStoodDown && !ThirdParty.Any(p => p.Health == SecurityProductHealth.Healthy) && ThirdParty.Any(p =>
                p.Health is SecurityProductHealth.Disabled or SecurityProductHealth.SignaturesOutOfDate or SecurityProductHealth.Expired);

        /// <summary>
        /// Order matters. A failed query wins, then no third party, then a gap, then stood-down.
        /// The gap check comes before stood-down because a gap always implies stood-down.
        /// </summary>
        public string Summary
        {
            get
            {
                // Only an explicit false stops here. A null QuerySucceeded falls through to the
                // product checks.
                if (QuerySucceeded == false) return "Security Center could not be queried";
                // Reported even when Defender itself stood down or its running mode is unknown.
                if (!HasThirdParty) return "Microsoft Defender only";

                var names = string.Join(", ", ThirdParty.Select(p => p.DisplayName));
                if (HasProtectionGap)
                    return $"PROTECTION GAP: Defender is {DefenderRunningMode}, and {names} is not protecting";
                if (DefenderStoodDown)
                    return $"{names} is primary; Defender is {DefenderRunningMode}";
                // Reached when Defender didn't stand down, including when DefenderRunningMode
                // could not be read.
                return $"{names} registered alongside Defender";
            }
        }
    }
}
