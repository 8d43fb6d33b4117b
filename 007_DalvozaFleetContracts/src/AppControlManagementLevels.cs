using System;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// How a device's Code Integrity policies are laid on disk — and how far the
/// product can go about reordering them. The three managed shapes are the ones
/// Microsoft publishes as <c>default_windows</c>, <c>allow_microsoft</c> and
/// <c>lockdown</c>; <see cref="Custom"/> is everything else, kept verbatim.
///
/// <para>
/// This is the axis that <see cref="CiPolicyLevel"/> is not: a level value says
/// <em>where</em> in the order a given policy sits, the mode says whether the
/// policies in the store are a shape the product manages at all.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppControlPolicyLayoutMode>))]
public enum AppControlPolicyLayoutMode
{
    /// <summary>
    /// The mode has not been reported. <b>No action is offered against an
    /// unknown mode</b> — the reorder and the deploy both turn on the product
    /// knowing what it would be acting on, and "a profile with a base of zero
    /// and a supplemental of one" is not knowledge.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Microsoft's <c>default_windows_mode</c>: one base, no supplementals.
    /// The product manages these menus directly.
    /// </summary>
    DefaultWindows,

    /// <summary>
    /// Microsoft's <c>allow_microsoft</c>: base plus Windows supplementals.
    /// The product manages these menus directly.
    /// </summary>
    AllowMicrosoft,

    /// <summary>
    /// Microsoft's <c>lockdown</c>: exactly one policy, the base. The product
    /// manages these menus directly.
    /// </summary>
    Lockdown,

    /// <summary>
    /// A set the product does not manage: more than one base, or a base in the
    /// supplemental position, or no base at all. <b>Visible and expectable —
    /// never actionable.</b> There is no ordering the product would derive, and
    /// so nothing it could offer without guessing.
    /// </summary>
    Custom,
}

/// <summary>
/// What the device agent is capable of doing. Turning every capability off
/// turns the platform into <b>display only</b>: the worker still collects and
/// shows, but nothing can write the store, lay a file down, or redirect a link.
///
/// <para>
/// This is the agent's own switch, not the console's. The console already
/// hides the buttons that would call it; the switch is what makes the agent
/// refuse on its own account, so that composing the request by hand — or
/// replaying one — cannot do what the button being absent implied was not
/// possible.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppControlAgentCapability>))]
[Flags]
public enum AppControlAgentCapability
{
    /// <summary>Everything off: display only.</summary>
    None = 0,

    /// <summary>The new ordering may be applied.</summary>
    Reorder = 1,

    /// <summary>The new ordering may be requested for review, not applied.</summary>
    ReorderReview = 2,

    /// <summary>A set may be imported and deployed.</summary>
    DeploySet = 4,

    /// <summary>A deployment may be unwound to its snapshot.</summary>
    Rollback = 8,
}
