using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The platform-wide defaults for the managed App Control surface. One row,
/// upserted; a device's mode, capabilities and preferences are <i>derived</i>
/// from this when a runspace is created — nothing on the device worker is
/// hardcoded against a mode or a number.
///
/// <para>
/// <b>A default, not a lock.</b> A device's own persisted settings row — once
/// it has one — wins over everything here, so a device that is mid-rollout on
/// <c>allow-microsoft</c> when this row moves to <c>lockdown</c> is not
/// dragged across that line by a broadcast.
/// </para>
/// </summary>
public sealed record AppControlManagementSettingsRequest
{
    /// <summary><see cref="AppControlPolicyLayoutMode.Unknown"/> means "as the platform defaults say", not "no mode".</summary>
    public AppControlPolicyLayoutMode Mode { get; init; }

    /// <summary>Capabilities the default turns on. <see cref="AppControlCapability.None"/> is display-only.</summary>
    public AppControlCapability Capabilities { get; init; }

    /// <summary>
    /// <c>true</c> when two different operators must act for a deploy or a
    /// rollback to run. <c>null</c> means "derive" — on for a lockdown default,
    /// off otherwise.
    /// </summary>
    public bool? SeparationOfDuties { get; init; }

    /// <summary>In what order the rule kinds are preferred; empty means the platform default.</summary>
    public IReadOnlyList<AppControlRuleKind> RulePreference { get; init; }

    /// <summary>
    /// The level bands in index order — base first; empty means the built-in
    /// standard order. Set only by an operator editing it; nothing reads this
    /// column's emptiness as a signal, and <see cref="Mode"/> is never
    /// inferred from it.
    /// </summary>
    public IReadOnlyList<CiPolicyLevel> LevelOrder { get; init; }
}
