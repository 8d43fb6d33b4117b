/*
 * Turns compliance states, collection-gap flags and strategies into display text, and converts
 * compliance states to and from short lowercase slugs. Parse works by scanning All and comparing
 * each state's Slug with the input, so a state left out of All, or one whose Slug is empty, can
 * never be parsed back from its slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Fleet.Contracts;

public static class AppControlStates
{
    /// <summary>Short sentence fragment for a banner or lead line, not a column label.</summary>
    public static string Describe(AppControlComplianceState state)
        => state switch
        {
            AppControlComplianceState.Matching => "Up to date",
            AppControlComplianceState.Drifted => "Different",
            AppControlComplianceState.PendingConvergence => "Catching up",
            AppControlComplianceState.Stale => "No recent report",
            AppControlComplianceState.Incomplete => "Incomplete",
            AppControlComplianceState.Unknown => "Not judged (no expected set)",
            AppControlComplianceState.CollectionFailed => "Could not read policies",
            _ => state.ToString()
        };

    /// <summary>
    /// Names the flag(s) set, in enum order.
    /// </summary>
    public static string Describe(AppControlCollectionGap gaps)
    {
        // Phrases are added in the order they are checked here, whatever flags are combined. For
        // example, PolicyHashesMissing together with ModeUnknown gives "policy hashes not
        // reported, audit/enforce mode not reported", and no flags set gives an empty string.
        var parts = new List<string>();
        if ((gaps & AppControlCollectionGap.PolicyListTruncated) != 0) parts.Add("policy list truncated");
        if ((gaps & AppControlCollectionGap.PolicyHashesMissing) != 0) parts.Add("policy hashes not reported");
        if ((gaps & AppControlCollectionGap.PolicyOptionsMissing) != 0) parts.Add("policy options not reported");
        if ((gaps & AppControlCollectionGap.ModeUnknown) != 0) parts.Add("audit/enforce mode not reported");
        if ((gaps & AppControlCollectionGap.OsBuildMissing) != 0) parts.Add("Windows build not reported");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Any value other than the two named strategies reads "Not stated".
    /// </summary>
    public static string Describe(AppControlStrategy strategy) => strategy switch
    {
        AppControlStrategy.AllowList => "Allow-list",
        AppControlStrategy.DenyList => "Deny-list",
        _ => "Not stated"
    };

    /// <summary>Wire/query slug.</summary>
    public static string Slug(AppControlComplianceState state)
        => state switch
        {
            AppControlComplianceState.Matching => "matching",
            AppControlComplianceState.Drifted => "drifted",
            AppControlComplianceState.PendingConvergence => "pending",
            AppControlComplianceState.Stale => "stale",
            AppControlComplianceState.Incomplete => "incomplete",
            AppControlComplianceState.Unknown => "unknown",
            AppControlComplianceState.CollectionFailed => "failed",
            _ => string.Empty
        };

    /// <summary>
    /// Casting to nullable makes FirstOrDefault return null when nothing matches, instead of the
    /// first enum value, so a null, empty or unknown slug yields null. Matching ignores case, so
    /// "Pending" parses to PendingConvergence.
    /// </summary>
    public static AppControlComplianceState? Parse(string? slug)
        => All.Cast<AppControlComplianceState?>()
            .FirstOrDefault(s => string.Equals(Slug(s!.Value), slug, StringComparison.OrdinalIgnoreCase));

    /// <summary>Closed set, no invented states.</summary>
    public static IReadOnlyList<AppControlComplianceState> All { get; } =
    [
        AppControlComplianceState.Matching,
        AppControlComplianceState.Drifted,
        AppControlComplianceState.PendingConvergence,
        AppControlComplianceState.Stale,
        AppControlComplianceState.Incomplete,
        AppControlComplianceState.Unknown,
        AppControlComplianceState.CollectionFailed,
    ];
}
