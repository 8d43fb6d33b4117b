/*
 * Immutable firewall-collection health snapshot: readiness counts, a freshness label, two event
 * counters, guidance text and device rows, each defaulting to empty or zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

public sealed record FirewallCollectionHealth
{
    public IReadOnlyDictionary<string, int> Readiness { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// An unset freshness reads as "Stale" rather than empty.
    /// </summary>
    public string Freshness { get; init; } = "Stale";

    public long EventsRead24h { get; init; }

    public long EventsDropped24h { get; init; }

    public string Guidance { get; init; } = string.Empty;

    public IReadOnlyList<FirewallCollectionHealthRow> Devices { get; init; } = [];
}
