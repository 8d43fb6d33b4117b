namespace Dalvoza.Fleet.Contracts;

/// <summary>Picks the baseline a device actually reports against.</summary>
/// <remarks>
/// One tag at most: a device is in one group. The device's own tag wins, then its
/// organisational unit, then its environment, because the finest grouping is the one
/// whose owner knows the device's posture best. Every consumer must take this ahead
/// of the default, or the posture it displays and the counts it rolls up are two
/// different answers about the same device.
/// </remarks>
public static class PostureBaselineSelector
{
    /// <summary>The most tagged baselines an enrollment receipt will carry.</summary>
    public const int MaxTaggedBaselines = 100;

    /// <summary>
    /// Returns the first baseline that matches, trying the candidate tags in the order
    /// FleetTags.AllOf yields them. The position of a baseline in the list never decides
    /// precedence, except between two baselines with the same tag, where the earlier one with
    /// settings wins. Returns null when nothing matches.
    /// </summary>
    public static FleetPostureBaseline? TaggedFor(
        IReadOnlyList<FleetPostureBaseline>? tagged,
        string? deviceTag,
        string? orgUnit,
        string? environment)
    {
        // A null or empty list returns null before any tag is examined, so callers fall back to
        // the default.
        if (tagged is not { Count: > 0 }) return null;
        // Null or blank arguments may come through here; the check below drops them.
        foreach (var tag in FleetTags.AllOf(deviceTag, orgUnit, environment))
        {
            // A blank candidate is skipped, so a baseline saved with an empty tag is never picked
            // for a device with no tag.
            if (string.IsNullOrEmpty(tag)) continue;
            // Tags compare ordinally and ignore case, so "env:Prod" matches "ENV:prod".
            foreach (var baseline in tagged)
            {
                // An empty baseline falls through, the same way a blank tag does.
                if (string.Equals(baseline.Tag, tag, StringComparison.OrdinalIgnoreCase)
                    && baseline.Settings.Count > 0)
                    return baseline;
            }
        }
        // No tag matched a baseline that has settings; the caller uses the default alone.
        return null;
    }

    /// <summary>
    /// Every baseline that applies to a device distinguished by any of these tags,
    /// in precedence order, nearest first.
    /// </summary>
    /// <remarks><para>
    /// Where <see cref="TaggedFor"/> returns the one a device actually reports
    /// against, this returns the lot, because a device may meet several.
    /// </para><para>
    /// Enforcement uses this rather than the one. Units nest, so a device can fall
    /// under several tagged baselines at once, and a first-match lookup misses every
    /// one behind the first.
    /// </para></remarks>
    public static IReadOnlyList<FleetPostureBaseline> AllTaggedFor(
        IReadOnlyList<FleetPostureBaseline>? tagged,
        string? deviceTag,
        string? orgUnit,
        string? environment)
    {
        // Returns a shared empty array rather than a fresh list, so callers must not cast it and
        // add to it.
        if (tagged is not { Count: > 0 }) return Array.Empty<FleetPostureBaseline>();

        // Sized for the three candidate tags; the list still grows if more are yielded.
        var found = new List<FleetPostureBaseline>(3);
        // Same candidate order as TaggedFor, so the first entry found here is the baseline
        // TaggedFor would return.
        foreach (var tag in FleetTags.AllOf(deviceTag, orgUnit, environment))
        {
            // A blank candidate is skipped, for the same reason as in TaggedFor.
            if (string.IsNullOrEmpty(tag)) continue;
            foreach (var baseline in tagged)
            {
                // An empty baseline never counts, and no baseline is listed twice:
                // a tag can repeat across lists without becoming a duplicate here.
                if (string.Equals(baseline.Tag, tag, StringComparison.OrdinalIgnoreCase)
                    && baseline.Settings.Count > 0 && !found.Contains(baseline))
                {
                    // Contains uses record equality, so a baseline already reached through an
                    // earlier tag is not added again.
                    found.Add(baseline);
                    // At most one baseline per candidate tag, the first one listed, which is the
                    // same pick TaggedFor makes for that tag.
                    break;
                }
            }
        }
        // The result is nearest first, ready to pass as the specifics to Layer.
        return found;
    }

    /// <summary>The settings a device is held to, in the order it is checked.</summary>
    /// <remarks>
    /// The tagged baseline's settings first, then the default's. The same arithmetic
    /// the Intune device query uses, because a report that enumerates one list and
    /// then layers the other takes the opposite winner and the two numbers disagree.
    /// An empty list with no default is itself an answer: nothing is enforced.
    /// </remarks>
    public static IReadOnlyList<PostureBaselineSetting> Layer(
        FleetPostureBaseline? defaultBaseline,
        IReadOnlyList<FleetPostureBaseline> specifics)
    {
        // Specifics must not be null, but the default may be; an empty specifics list layers the
        // default alone.
        ArgumentNullException.ThrowIfNull(specifics);

        // Specifics bind before the default, and among several each is bound in
        // order. A group need not list a key at all — absence is an answer — and
        // when it does, that is the one its devices are reported against.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var layered = new List<PostureBaselineSetting>();
        // Specifics' settings come first, in list order, then the default's, and the first
        // occurrence of a key wins. Example: group has fw.enabled=true; default has
        // fw.enabled=false and bl.on=true. The result is fw.enabled=true, bl.on=true.
        foreach (var setting in specifics.SelectMany(b => b.Settings)
                                         .Concat(defaultBaseline?.Settings ?? []))
        {
            // Keys compare ignoring case, so "FW.Enabled" and "fw.enabled" count as one key,
            // matching the duplicate check in PostureBaselineLimits.
            if (seen.Add(setting.Key)) layered.Add(setting);
        }
        // The order of the result is the checking order; a setting's position reflects which
        // baseline supplied it.
        return layered;
    }

    /// <summary>The single baseline the rollup counts a device against.</summary>
    /// <remarks>
    /// A device tagged for a group counts against that group's baseline, with the
    /// default's settings layered beneath it for every key the group does not list.
    /// Where its tag misses, it counts against the default alone. Where neither
    /// holds any setting, there is no baseline.
    /// </remarks>
    public static FleetPostureBaseline? EffectiveFor(
        FleetPostureBaseline? defaultBaseline,
        IReadOnlyList<FleetPostureBaseline>? tagged,
        string? deviceTag,
        string? orgUnit,
        string? environment)
    {
        // Only a tagged baseline with at least one setting counts as a group here.
        var group = TaggedFor(tagged, deviceTag, orgUnit, environment);
        // No group: the default if it holds settings, otherwise null. An empty default never
        // becomes a baseline.
        if (group is null) return defaultBaseline is { Settings.Count: > 0 } ? defaultBaseline : null;
        // With an empty default there is nothing to layer, so the group is returned unchanged.
        if (defaultBaseline is not { Settings.Count: > 0 }) return group;
        // Specifics bind before the default; a key the group does not list falls
        // through to the default, so nothing drops off the rollup.
        return group with { Settings = Layer(defaultBaseline, [group]) };
    }
}
