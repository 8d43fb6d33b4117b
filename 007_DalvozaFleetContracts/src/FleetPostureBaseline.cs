/*
 * Immutable records for a fleet posture baseline: an optional tag, a list of expected key/value
 * settings, each with an optional severity, and version and update details.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record PostureBaselineSetting
{
    public required string Key { get; init; }
    public required string Expected { get; init; }
    public string? Severity { get; init; }
}

public sealed record FleetPostureBaseline
{
    public string? Tag { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Settings is non-null when no settings are given.
    /// </summary>
    public IReadOnlyList<PostureBaselineSetting> Settings { get; init; } = Array.Empty<PostureBaselineSetting>();
    public int Version { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public string? UpdatedByName { get; init; }
    public string ContractVersion { get; init; }
}
