namespace Dalvoza.Fleet.Contracts;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

// ─── Operator scope ───────────────────────────────────────────────────────────
//
// Who an operator is allowed to see, and what they are allowed to do.
//
// Two dimensions, kept separate on purpose. A *scope* is a set of Entra tags: an
// operator assigned the scope "Cleveland branch" sees the devices wearing that tag.
// A *permission* is *what* they may do. So a junior analyst can be "Cleveland branch,
// may view and run queries" while a colleague with the same tag may also do more.
// Granting by tag is the only sensible grain on a fleet: nobody can keep a list of
// device ids current.

/// <summary>
/// One scope entry: an Entra principal, the tags it may see through, what it may do,
/// and the console it starts on.
/// </summary>
public sealed record FleetOperatorScopeRequest
{
    /// <summary>The principal's **Entra object id** - the primary key, and a GUID.</summary>
    public required string PrincipalId { get; init; }

    /// <summary>What the principal is called.</summary>
    public string? DisplayName { get; init; }

    /// <summary>The Entra tags it may see through - the scope.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>What the principal may do. Enforcement is service-side; the agent records it.</summary>
    public FleetPermission Permissions { get; init; } = FleetPermission.View | FleetPermission.RunQueries;

    /// <summary>
    /// Which console the person is dropped into. One of `cio` / `helpdesk` / `sysadmin`,
    /// or empty, which means the console asks - it is a chooser, not a decision.
    /// </summary>
    /// <remarks>
    /// This only moves where the person starts; what they may see and do is still
    /// settled by the tags and the permissions alone.
    /// </remarks>
    public string? DefaultView { get; init; }
}

/// <summary>
/// The views a person can be landed on. An empty value means the console asks.
/// </summary>
public static class FleetDefaultViews
{
    /// <summary>Normalises a stored value; **null means the console asks which view to show**.</summary>
    public static bool TryNormalize(string? value, out string? view)
    {
        // View is cleared first so every path out, including rejection, leaves it null unless a
        // listed view was matched.
        view = null;
        // Blank input is a success, not a failure: it is the stored form of "let the console ask".
        if (string.IsNullOrWhiteSpace(value)) return true;   // unset means the console asks

        // Trimming and lower-casing before the lookup keeps stored values case- and
        // space-insensitive, and the null-forgiving operator rests on the whitespace check above
        // having already returned.
        var normalised = value!.Trim().ToLowerInvariant();

        // "executive" is the former name of the "cio" view; a scope stored before the
        // rename still resolves to it without being rewritten.
        if (normalised == "executive") normalised = "cio";

        // Only "cio", "helpdesk" and "sysadmin" pass after the rename, so " HelpDesk " becomes
        // "helpdesk" while an unknown name returns false with view left null; null is therefore
        // ambiguous and the caller must check the return value.
        if (!All.Contains(normalised)) return false;
        // Only the normalised spelling is handed back, never the caller's original text.
        view = normalised;
        return true;
    }

    /// <summary>The views a person can be taken to. The console's selector reads this.</summary>
    public static IReadOnlyList<string> All { get; } = ["cio", "helpdesk", "sysadmin"];
}

/// <summary>
/// What the local agent reports back about itself: whether operators have a scope at all,
/// and every configured scope.
/// </summary>
public sealed record FleetOperatorScopeSettings
{
    /// <summary>
    /// Whether operators are held to their scopes. **Off by default.**
    /// </summary>
    public bool OperatorsRequireScope { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so a settings body with no scopes still
    /// enumerates safely.
    /// </summary>
    public IReadOnlyList<FleetOperatorScope> Scopes { get; init; } = Array.Empty<FleetOperatorScope>();

    /// <summary>
    /// Every distinct tag that appears anywhere in the scope list, so the console can
    /// offer something to pick.
    /// </summary>
    public IReadOnlyList<string> KnownTags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The tenant's display name, read from the tenant itself.
    /// </summary>
    public string? TenantDisplayName { get; init; }

    /// <summary>
    /// Travels alongside the settings so a console can see which contract shape the agent reported.
    /// </summary>
    public string? ContractVersion { get; init; }
}

// ─── Tenant name ──────────────────────────────────────────────────────────────

/// <summary>
/// Body of the request that sets a tenant's friendly name. **`DisplayName` is bounded**
/// by `MaxLength`.
/// </summary>
public sealed record FleetTenantNameRequest
{
    /// <summary>Longer than any organisation's name needs to be, short enough to bound the row.</summary>
    public const int MaxLength = 128;

    /// <summary>
    /// Callers are expected to hold this to MaxLength (128) characters; the record itself does not
    /// enforce the limit.
    /// </summary>
    public required string DisplayName { get; init; }
}

// ─── Caller scope ─────────────────────────────────────────────────────────────

/// <summary>
/// What the signed-in user is allowed to see and do.
/// </summary>
/// <remarks>
/// Every switch in the console hangs off this one object. The rule is that the console
/// **hides**, and the service **refuses** - a control that merely hides is not security.
/// </remarks>
public sealed record FleetCallerScope
{
    /// <summary>
    /// Whether the caller is held to an operator scope.
    /// </summary>
    public bool IsRestricted { get; init; }

    /// <summary>The caller's tags - what the service resolved them into.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>Every tag in the agent's scope table - the only tags that can mean anything.</summary>
    public IReadOnlyList<string> KnownTags { get; init; } = Array.Empty<string>();

    /// <summary>What the caller may do.</summary>
    public FleetPermission Permissions { get; init; } = FleetPermission.All;

    /// <summary>Whether the caller is an administrator; counts as holding every permission.</summary>
    public bool IsAdministrator { get; init; }

    /// <summary>The tenant's display name, read from the tenant itself.</summary>
    public string? TenantDisplayName { get; init; }

    /// <summary>
    /// The console the caller was scoped to open on, or empty, which means the console
    /// asks. Advisory: this says where to land, not what is allowed.
    /// </summary>
    public string? DefaultView { get; init; }

    /// <summary>
    /// Every permission the caller holds, one row each, with what it actually reaches.
    /// </summary>
    /// <remarks>
    /// `Granted=false` is a real, meaningful answer and is **not** the same as `Tags` being
    /// empty. Never infer permissions from reach, or reach from permissions.
    /// </remarks>
    public IReadOnlyList<FleetPermissionReach> Reach { get; init; } = Array.Empty<FleetPermissionReach>();

    /// <summary>Has one permission, counting administration as all of them.</summary>
    public bool Has(FleetPermission permission) =>
        IsAdministrator || (Permissions & permission) == permission;

    /// <summary>
    /// Whether the caller holds *any* administrative console section at all.
    /// </summary>
    /// <remarks>
    /// The gate is the union of the section permissions and never a single one of them, so
    /// a caller who holds only one of them still gets past it.
    /// </remarks>
    public bool HasAnyAdministration =>
        IsAdministrator || (Permissions & (FleetPermission.ManageBaselines
                                        |  FleetPermission.ManageCustomQueries
                                        |  FleetPermission.ManageEnrollment
                                        |  FleetPermission.MintEnrollmentSecrets)) != 0;
}

/// <summary>
/// One permission and what it reaches - the element of `FleetCallerScope.Reach`.
/// </summary>
/// <remarks>
/// `Granted=false` is returned rather than omitted, so a closed lane is a positive answer
/// rather than a missing row.
/// </remarks>
public sealed record FleetPermissionReach
{
    /// <summary>
    /// Rows are meant to cover every permission the caller could hold; a false Granted is still
    /// returned as its own row.
    /// </summary>
    public FleetPermission Permission { get; init; }
    public bool Granted { get; init; }
    /// <summary>
    /// When Everywhere is true the reach is not limited by tag, so Tags need not list anything;
    /// read Tags only when this is false.
    /// </summary>
    public bool Everywhere { get; init; }
    /// <summary>
    /// An empty list here does not by itself mean the permission is withheld; Granted answers that.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? Note { get; init; }
}

/// <summary>
/// One Entra principal as the directory reports it - the element of the directory search,
/// and the identity a scope is actually granted on.
/// </summary>
/// <remarks>
/// A scope is granted to a *person or a group*, not a tag and not a device.
/// </remarks>
public sealed record FleetDirectoryPrincipal
{
    /// <summary>
    /// For a principal this is the Entra object id that a scope's PrincipalId is matched against.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Kind and DisplayName default to empty rather than null, so an incomplete directory entry
    /// still serialises without nulls.
    /// </summary>
    public string Kind { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? Detail { get; init; }
}
