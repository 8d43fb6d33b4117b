using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dalvoza.Intelligence
{
    /// <summary>
    /// Estimates what else a proposed deny rule would stop running, as a single
    /// structured value rather than a log line.
    /// </summary>
    public static class BlastRadiusAnalyzer
    {
        /// <summary>
        /// Returns the target's own counts plus every other observed application the deny would
        /// also catch; a null group list is treated as empty, so collateral is then always empty.
        /// </summary>
        public static BlastRadius Compute(
            ApplicationImpactGroup target,
            DenyRuleKind kind,
            IReadOnlyList<ApplicationImpactGroup> allGroups)
        {
            ArgumentNullException.ThrowIfNull(target);
            allGroups ??= Array.Empty<ApplicationImpactGroup>();

            // Excludes the target both by reference and by identity, so a duplicate group for the
            // same application is never reported as its own collateral.
            var others = allGroups.Where(g => g != target && !g.Identity.Equals(target.Identity)).ToList();

            List<CollateralApplication> collateral = kind switch
            {
                DenyRuleKind.Publisher => PublisherCollateral(target, others),
                DenyRuleKind.FilePath => PathCollateral(target, others),

                // Any other kind of deny is treated as having no collateral.
                _ => new List<CollateralApplication>()
            };

            // The estimate is taken after collateral is chosen, so it always reflects the rule
            // kind.
            int total = EstimateDeviceUnion(target, collateral);

            return new BlastRadius
            {
                TargetDeviceCount = target.DeviceCount,
                TargetEventCount = target.EventCount,
                Collateral = collateral,
                TotalDeviceCount = total,

                IncludesKernelMode = target.IsKernelMode || collateral.Any(c => c.IsKernelMode),

                StopsCurrentlyWorkingSoftware = target.AuditCount > 0
            };
        }

        /// <summary>Everything signed under the same certificate is denied with it.</summary>
        private static List<CollateralApplication> PublisherCollateral(
            ApplicationImpactGroup target,
            IEnumerable<ApplicationImpactGroup> others)
        {
            // Without a publisher, matching on it would pair every unsigned application with every
            // other, so none are reported.
            if (string.IsNullOrWhiteSpace(target.Identity.Publisher))
                return new List<CollateralApplication>();

            return others
                .Where(g => string.Equals(g.Identity.Publisher, target.Identity.Publisher, StringComparison.OrdinalIgnoreCase))
                .Select(g => new CollateralApplication
                {
                    DisplayName = g.DisplayName,
                    DeviceCount = g.DeviceCount,
                    IsKernelMode = g.IsKernelMode,
                    Reason = $"Also signed by {target.PublisherDisplay}."
                })
                .OrderByDescending(c => c.DeviceCount)
                .ToList();
        }

        /// <summary>
        /// A path deny covers the exact path and anything beneath it, so other
        /// applications running from the same folder are caught too.
        /// </summary>
        private static List<CollateralApplication> PathCollateral(
            ApplicationImpactGroup target,
            IEnumerable<ApplicationImpactGroup> others)
        {
            var targetPaths = target.Paths;
            // No paths means no location to match, so nothing is caught.
            if (targetPaths.Count == 0) return new List<CollateralApplication>();

            return others
                .Where(g => g.Paths.Any(p => targetPaths.Any(t => SharesLocation(t, p))))
                .Select(g => new CollateralApplication
                {
                    DisplayName = g.DisplayName,
                    DeviceCount = g.DeviceCount,
                    IsKernelMode = g.IsKernelMode,
                    Reason = "Runs from a location covered by the same path rule."
                })
                .OrderByDescending(c => c.DeviceCount)
                .ToList();
        }

        /// <summary>
        /// Matches either direction because a folder rule catches files beneath it, and a deeper
        /// target still sits in the other's folder. Trailing backslashes are dropped first, so
        /// "C:\App\" equals "C:\App"; the added separator keeps "C:\App" from matching "C:\Apple".
        /// </summary>
        private static bool SharesLocation(string a, string b)
        {
            string x = a.TrimEnd('\\');
            string y = b.TrimEnd('\\');
            return x.Equals(y, StringComparison.OrdinalIgnoreCase)
                || y.StartsWith(x + "\\", StringComparison.OrdinalIgnoreCase)
                || x.StartsWith(y + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two applications can share devices, so the union is at most the sum.
        /// Without device identifiers this is an estimate and is reported as one.
        /// </summary>
        private static int EstimateDeviceUnion(ApplicationImpactGroup target, IReadOnlyList<CollateralApplication> collateral)
        {
            // With no collateral the union is just the target.
            if (collateral.Count == 0) return target.DeviceCount;

            var counts = new List<int> { target.DeviceCount };
            counts.AddRange(collateral.Select(c => c.DeviceCount));

            int sum = counts.Sum();
            int max = counts.Max();

            // Midpoint between "fully overlapping" and "fully disjoint". Honest
            // about being a guess rather than pretending to know.
            return Math.Max((max + sum) / 2, target.DeviceCount);
        }
    }
}
