/*
 * Immutable records for saved fleet queries: the stored query with its id, authorship, timestamps
 * and version, a request record holding only the caller-supplied fields, and a list wrapper that
 * pairs the queries with a contract version.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record FleetSavedQuery
{
    public required Guid SavedQueryId { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string Operation { get; init; }
    /// <summary>
    /// When unset, the target selector is AllCapableAgents.
    /// </summary>
    public FleetQueryTargetSelector TargetSelector { get; init; } = FleetQueryTargetSelector.AllCapableAgents;
    public string? TargetTag { get; init; }
    public string? Parameters { get; init; }
    public bool IncludeInPosture { get; init; }
    public string CreatedBy { get; init; }
    public string? CreatedByName { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? UpdatedByName { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public int Version { get; init; }
}

/// <summary>
/// Carries the same editable fields as FleetSavedQuery but has no id, authorship, timestamp or
/// Version properties.
/// </summary>
public sealed record FleetSavedQueryRequest
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string Operation { get; init; }
    public FleetQueryTargetSelector TargetSelector { get; init; } = FleetQueryTargetSelector.AllCapableAgents;
    public string? TargetTag { get; init; }
    public string? Parameters { get; init; }
    public bool IncludeInPosture { get; init; }
}

public sealed record FleetSavedQueryList
{
    /// <summary>
    /// Defaults to an empty array, so Queries is non-null when no queries are given.
    /// </summary>
    public IReadOnlyList<FleetSavedQuery> Queries { get; init; } = Array.Empty<FleetSavedQuery>();
    public required string ContractVersion { get; init; }
}
