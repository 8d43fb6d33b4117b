using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// How the expected set is <b>used</b>, not merely stored — the difference the
/// operator actually has to choose. An expected policy alone is inert: nothing
/// compares a device against it until a set might govern that device.
/// </summary>
public enum AppControlExpectedSetStrategy
{
    /// <summary>
    /// Assigned explicitly, and to each device only by its own
    /// assignment. The slice.19 behaviour, and still the safe default.
    /// </summary>
    Selective,

    /// <summary>
    /// Every device belonging to one of the set's tags
    /// that has no set of its own is compared against it. A device keeps an
    /// explicit assignment over a tag-derived one.
    /// </summary>
    ByTag,

    /// <summary>
    /// Any device without its own set is compared against this one. The set for a
    /// fleet that is expected to run the same policy set everywhere.
    /// </summary>
    Default,
}

// AppControlRequiredState is declared once in Vocabulary.cs (the superset, with Active).

/// <summary>One policy a device is expected to run — or, for <see cref="AppControlRequiredState.Absent"/>, not to run.</summary>
public sealed record AppControlExpectedPolicy
{
    /// <summary>
    /// Compared against device policy ids as given; empty until set, so a policy built without one
    /// names nothing a device could report.
    /// </summary>
    public string PolicyId { get; init; } = string.Empty;

    /// <summary>
    /// Display only; nothing here reads it for matching, so it may be null or stale without
    /// changing a finding.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Null means no version floor. Kept as a string, so how two versions compare is left to
    /// whoever computes drift, not fixed here.
    /// </summary>
    public string? MinimumVersion { get; init; }

    /// <summary>
    /// Defaults to ActiveAndEnforcing, the first member, so a policy deserialized without this
    /// field is held to the strictest state rather than Absent.
    /// </summary>
    public AppControlRequiredState Required { get; init; }
}

/// <summary>
/// The named policies a device is expected to run — <b>a set</b>, and crucially
/// one that can be <i>more than one</i>. Slice.19 modelled exactly one policy;
/// that was the capability gap behind the two-console divergence, a third
/// hard-enabled policy that was real and usable and not selectable as the
/// expected state (<c>docs/map/06-…md</c> §7.1, §13; slice 20).
///
/// <para>
/// The set is a <b>state description</b>: what each device is expected to run
/// and nothing more. Deployment is a separate concern
/// (<see cref="AppControlPolicyDeployment"/>) — which, because deployment
/// <i>writes</i> the set, is how a deployment becomes the new expected state
/// rather than a one-off event that drifts away from it.
/// </para>
/// </summary>
public sealed record AppControlExpectedSet
{
    /// <summary>Blank for a <see cref="AppControlExpectedSetStrategy.ByTag"/>/<see cref="AppControlExpectedSetStrategy.Default"/> given to a tag; set otherwise.</summary>
    public string Scope { get; init; } = string.Empty;

    /// <summary>
    /// Whether a device on the set but not in it is reported. <b>No silent mutation:</b>
    /// the default, and a finding either way.
    /// </summary>
    public bool FlagUnexpected { get; init; }

    /// <summary>How the set is used. <see cref="AppControlExpectedSetStrategy.Selective"/> is the safe default.</summary>
    public AppControlExpectedSetStrategy Strategy { get; init; } = AppControlExpectedSetStrategy.Selective;

    /// <summary>The policies, in the order given — which <i>is</i> the order they must be laid down in.</summary>
    public IReadOnlyList<AppControlExpectedPolicy> Policies { get; init; } = [];

    /// <summary>Null before the set has ever been written.</summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }

    /// <summary>Display name of the last editor, resolved in a separate pass.</summary>
    public string? UpdatedByName { get; init; }
}

/// <summary>Helpers over expected policies and expected sets.</summary>
public static class AppControlExpectedPolicies
{
    /// <summary>
    /// <c>true</c> for a policy that must NOT be present, rather than a sentinel name.
    /// </summary>
    public static bool MustBeAbsent(this AppControlExpectedPolicy policy)
    {
        // Throws on null rather than treating a missing entry as "not absent", which would quietly
        // count it as carried.
        ArgumentNullException.ThrowIfNull(policy);
        // Only Absent counts; Present and ActiveAndEnforcing are both carried, and an out-of-range
        // value read from JSON is carried too.
        return policy.Required is AppControlRequiredState.Absent;
    }

    /// <summary>The policies the set expects on a device: every one but those that must be absent.</summary>
    public static IEnumerable<AppControlExpectedPolicy> Carried(this AppControlExpectedSet set)
    {
        // Policies defaults to an empty list, so an unwritten set yields nothing carried rather
        // than throwing; a set explicitly given a null list still throws when enumerated.
        ArgumentNullException.ThrowIfNull(set);
        // Lazy and order-preserving: the carried policies keep the set's laydown order, and the
        // filter reruns on each enumeration.
        return set.Policies.Where(p => !p.MustBeAbsent());
    }

    /// <summary>Short label for the console.</summary>
    public static string Describe(AppControlRequiredState required)
    {
        // The fallback covers values outside the enum, such as a raw integer; they are labelled as
        // the active state instead of throwing.
        return required switch
        {
            AppControlRequiredState.ActiveAndEnforcing => "Active and enforcing",
            AppControlRequiredState.Present => "Present",
            AppControlRequiredState.Absent => "Must not be present",
            _ => "Active",
        };
    }
}
