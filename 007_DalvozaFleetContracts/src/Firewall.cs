/*
 * Immutable record shapes for firewall summaries: a list of items for one dimension and action
 * over a From–To window, and block and allow count series.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Key and Label are required, so every object initializer must set them; the other members take
/// their type defaults when omitted.
/// </summary>
public sealed record FirewallTopItem
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public long Count { get; init; }
    public int Devices { get; init; }
    public int Applications { get; init; }
    public int Remotes { get; init; }
    public bool IsNew { get; init; }
    public long InboundCount { get; init; }
    public string? Context { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    public string? Link { get; init; }
}

public sealed record FirewallTopList
{
    public required string Dimension { get; init; }
    public required string Action { get; init; }
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so Items can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<FirewallTopItem> Items { get; init; } = Array.Empty<FirewallTopItem>();
    public long Total { get; init; }
    public string? Note { get; init; }
    public bool Partial { get; init; }
}

public sealed record FirewallTrend
{
    public DateTimeOffset From { get; init; }
    /// <summary>
    /// Defaults to 1 when the initializer leaves it out.
    /// </summary>
    public int BucketHours { get; init; } = 1;
    /// <summary>
    /// Blocks and Allows both start as empty arrays, not null, when not set.
    /// </summary>
    public IReadOnlyList<long> Blocks { get; init; } = Array.Empty<long>();
    public IReadOnlyList<long> Allows { get; init; } = Array.Empty<long>();
}
