/*
 * Immutable snapshot of a fleet query: its status, counts of targets by outcome, timing and
 * per-agent results. Only the id, operation and contract version are required. Omitted strings
 * default to empty and Results to an empty array, so they start non-null.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record FleetQueryResult
{
    public required Guid QueryId { get; init; }
    public required string Operation { get; init; }
    public FleetQueryStatus Status { get; init; }
    public bool IsComplete { get; init; }
    public bool IsPartial { get; init; }
    public int TargetCount { get; init; }
    public int SucceededCount { get; init; }
    public int FailedCount { get; init; }
    public int ExpiredCount { get; init; }
    public int OutstandingCount { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>
    /// This is nullable, unlike the other timestamps, so it can stay null until a completion time
    /// is set.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public IReadOnlyList<FleetQueryAgentResult> Results { get; init; } = Array.Empty<FleetQueryAgentResult>();
    public bool ResultsTruncated { get; init; }
    public Guid CorrelationId { get; init; }
    public required string ContractVersion { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// This is optional; an omitted selector takes the enum's zero value.
    /// </summary>
    public FleetQueryTargetSelector TargetSelector { get; init; }
    public string TargetTag { get; init; } = string.Empty;
    public string SubmittedBy { get; init; } = string.Empty;
    public string SubmittedByName { get; init; } = string.Empty;
    public string Parameters { get; init; } = string.Empty;
}
