namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What one operator is allowed to do in the dashboard — a forest+tenant pair per
/// operator. Identity stays in the host platform's <c>wi_tenants</c>; this is the layer
/// the fleet owns on top of it. Three dimensions, never collapsed into one scope:
/// <para>
/// 1. <b>Kind</b> — <see cref="Permissions"/>, what they may do at all.
/// 2. <b>Scope</b> — <see cref="Tags"/>, which devices they may do it to. An empty
///    list means the whole fleet; anything else is an OU or an environment, and a
///    device enrolled under a tag outside it is invisible to them.
/// </para>
/// <para>
/// Forests stay separate because permissions vary per forest (one may reveal a
/// BitLocker key where another may not) and the fleet carries no cross-forest side-channel.
/// </para>
/// </summary>
/// <remarks>
/// Matching the scope against device and event tags is the consuming slice's job.
/// This type is the stored shape and never interprets the tags — an unknown one
/// simply matches nothing.
/// </remarks>
public sealed record FleetOperatorScope
{
    /// <summary>
    /// Identifies the grant itself, separate from the principal it is for.
    /// </summary>
    public required Guid ScopeId { get; init; }

    /// <summary>The principal this scope is for — a stable tenant id, never an email.</summary>
    public required string PrincipalId { get; init; }

    /// <summary>The principal's display name, captured when the scope was granted.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Which devices the operator may see and act on. Empty means all of them. Tags beginning <c>oru:</c>, <c>agency:</c> or <c>env:</c> are organisational units and environments.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What the operator may do. It is the widest scope, so it is what the dashboard
    /// shows a new session, and the tier below which leaving every operator on is not
    /// the posture a least-privilege change prints.
    /// </summary>
    public FleetPermission Permissions { get; init; } = FleetPermission.View | FleetPermission.RunQueries;

    /// <summary>The page the operator lands on when they open the console, unless they have chosen one. Empty means the Fleet page.</summary>
    public string? DefaultView { get; init; }

    /// <summary>Who recorded this grant. Never an enrollment secret or a cookie.</summary>
    public string? CreatedByName { get; init; }

    /// <summary>
    /// Defaults to DateTimeOffset's default value when the writer leaves it unset.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
