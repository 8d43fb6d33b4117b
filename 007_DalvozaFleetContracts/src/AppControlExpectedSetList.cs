using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The read shape behind the <i>Expected policies</i> tab: the sets, every
/// distinct tag in use, and the fleet's policy inventory.
///
/// <para>
/// The inventory exists because an expected policy has to be picked — a typed
/// GUID is a way to describe an intention, not a way to state one. Each entry is
/// the <b>newest</b> version any device in scope reports, which is what
/// <see cref="AppControlExpectedPolicy.MinimumVersion"/> and a drift computation
/// both want: nobody should write a new set below a version that is already
/// installed somewhere.
/// </para>
/// </summary>
public sealed record AppControlExpectedSetList
{
    /// <summary>
    /// Each list defaults to empty so a reply with none of them still deserializes to something a
    /// console can iterate.
    /// </summary>
    public IReadOnlyList<AppControlExpectedSet> Sets { get; init; } = [];

    /// <summary>
    /// Every distinct tag in use, offered for picking a ByTag scope.
    /// </summary>
    public IReadOnlyList<string> KnownTags { get; init; } = [];

    /// <summary>
    /// One entry per policy, carrying the newest version any device in scope reports, so a new
    /// minimum can be chosen at or above what is already installed.
    /// </summary>
    public IReadOnlyList<AppControlPolicyChoice> KnownPolicies { get; init; } = [];

    /// <summary>
    /// Required, so no list can be built without stating which contract shape it follows.
    /// </summary>
    public required string ContractVersion { get; init; }
}

/// <summary>A policy somewhere in the fleet, with the newest version reported for it.</summary>
public sealed record AppControlPolicyChoice(
    string PolicyId,
    string Name,
    string NewestVersion,
    /// <summary>How many devices in scope report it — a reason to include it, not a filter.</summary>
    int Devices);
