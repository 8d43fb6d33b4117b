using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Services;

namespace Dalvoza.Intelligence
{
    /// <summary>
    /// The allow policy planned for one application group: the rule fragments,
    /// their IDs sorted into the user-mode or kernel-mode slots, a friendly name,
    /// and a provenance text.
    /// </summary>
    public sealed class AllowPolicyPlan
    {
        /// <summary>The Allow fragments, as complete XML elements.</summary>
        public IReadOnlyList<string> FileRuleElements { get; init; } = Array.Empty<string>();

        /// <summary>The remaining (non-Allow) fragments, as complete XML elements.</summary>
        public IReadOnlyList<string> SignerBlocks { get; init; } = Array.Empty<string>();

        /// <summary>IDs of the Allow fragments when the application runs in user mode; empty otherwise.</summary>
        public IReadOnlyList<string> UmciFileRuleIds { get; init; } = Array.Empty<string>();

        /// <summary>IDs of the Allow fragments when the application runs in kernel mode; empty otherwise.</summary>
        public IReadOnlyList<string> KmciFileRuleIds { get; init; } = Array.Empty<string>();

        /// <summary>IDs of the remaining fragments when the application runs in user mode; empty otherwise.</summary>
        public IReadOnlyList<string> UmciAllowedSignerIds { get; init; } = Array.Empty<string>();

        /// <summary>IDs of the remaining fragments when the application runs in kernel mode; empty otherwise.</summary>
        public IReadOnlyList<string> KmciAllowedSignerIds { get; init; } = Array.Empty<string>();

        /// <summary>Plain-language name shown at consent.</summary>
        public string FriendlyName { get; init; } = "";

        /// <summary>
        /// Human-readable account of what this policy does and where it came from.
        /// </summary>
        public string Provenance { get; init; } = "";

        /// <summary>
        /// The ID lists are not checked here; a plan counts as empty when it has no fragments at
        /// all, as it does when a strategy is not applied.
        /// </summary>
        public bool IsEmpty => FileRuleElements.Count == 0 && SignerBlocks.Count == 0;
    }

    /// <summary>
    /// Derives an allow-policy plan from the chosen group and strategy.
    /// </summary>
    public static class AllowPolicyPlanner
    {
        public static AllowPolicyPlan Plan(ApplicationImpactGroup target, AllowStrategy strategy)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(strategy);

            // Strategies that are unavailable, policy options, or carry no XML still get a plan.
            // That plan is named but has no rules and no provenance text, so IsEmpty is true.
            if (!strategy.IsAvailable || strategy.IsPolicyOption || !strategy.HasXml)
                return new AllowPolicyPlan { FriendlyName = NameFor(target) };

            var (allows, denies) = PolicyFragmentSplitter.Split(strategy.Xml!);
            // Only the Allow fragments are filtered for IDs under the "Allow" argument; all the
            // remaining fragments contribute their IDs unfiltered.
            var allowIds = PolicyFragmentSplitter.IdsOf(allows, "Allow");
            var denyIds = PolicyFragmentSplitter.IdsOf(denies);

            // Each ID list goes into exactly one slot, and the other slot gets an empty array, so
            // a group is never listed as both user mode and kernel mode.
            bool kernel = target.IsKernelMode;

            return new AllowPolicyPlan
            {
                FileRuleElements = allows.Select(element => element.ToString()).ToList(),
                SignerBlocks      = denies.Select(element => element.ToString()).ToList(),

                // Kernel-mode applications get their IDs in the kernel slots, all others in the user-mode slots.
                UmciFileRuleIds     = kernel ? Array.Empty<string>() : allowIds,
                KmciFileRuleIds     = kernel ? allowIds : Array.Empty<string>(),
                UmciAllowedSignerIds = kernel ? Array.Empty<string>() : denyIds,
                KmciAllowedSignerIds = kernel ? denyIds : Array.Empty<string>(),

                FriendlyName = NameFor(target),
                Provenance   = BuildProvenance(target, strategy),
            };
        }

        private static string NameFor(ApplicationImpactGroup target)
        {
            // The fallback order is the product name, then the representative's file name, then
            // the literal "application".
            var subject = string.IsNullOrWhiteSpace(target.ProductDisplay)
                ? (target.Representative.FileName ?? "application")
                : target.ProductDisplay;
            return "Dalvoza allow - " + subject;
        }

        /// <summary>
        /// Describes what the plan authorises, with which strategy and on how many devices, plus warnings for
        /// broad scope, unsigned and kernel-mode applications. No timestamps - the same inventory and strategy
        /// always give the same text.
        /// </summary>
        private static string BuildProvenance(ApplicationImpactGroup target, AllowStrategy strategy)
        {
            // The text contains no time or random values, so the same inventory and strategy
            // produce byte-identical provenance text.
            var text = $"Generated by Dalvoza. Authorises: {target.DisplayName}. " +
                       $"Strategy: {strategy.Title} ({strategy.DurabilityDisplay}, " +
                       $"scope {strategy.PermissionDisplay}). " +
                       $"Observed on {target.DeviceCount:N0} device(s).";
            // Warnings are appended in a fixed order: broad scope, then unsigned, then kernel
            // mode. More than one can apply at once.
            if (strategy.Permission == Intelligence.OverPermission.Broad)
                text += " WARNING: " + strategy.PermissionReason;
            if (!target.IsSigned) text += " WARNING: this application is unsigned.";
            if (target.IsKernelMode) text += " WARNING: kernel-mode binary; this grants the highest level of trust.";
            return text;
        }
    }
}
