using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What one group of devices is asked to report. Settings is a partial map so a
/// tagged set can name only the switches it changes and leave the rest to the default
/// below it. The enrolment token is never part of this; saving a set must not log
/// anyone out.
/// </summary>
/// <param name="Tag">Empty for the default set. A tag names a device's role, eg "vpn-servers".</param>
/// <param name="Settings">Switch key to value. Absence means inherit the default.</param>
/// <param name="Version">Incremented on every save, so an agent can tell what it already holds.</param>
public sealed record FleetClientConfiguration
{
    /// <summary>
    /// An empty tag marks the default set, so a tagged set must never be saved with an empty tag.
    /// </summary>
    public string Tag { get; init; } = string.Empty;
    /// <summary>
    /// Missing keys inherit from the default set; a key present with false turns a switch off
    /// rather than inheriting.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Settings { get; init; } = new Dictionary<string, bool>();
    public int Version { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }

    /// <summary>Who saved it. A name, never a principal id.</summary>
    public string? UpdatedByName { get; init; }
}
