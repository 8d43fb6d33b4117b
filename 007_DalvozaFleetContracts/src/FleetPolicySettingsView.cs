/*
 * Defines immutable data records that carry fleet policy-setting summaries: a per-setting trend
 * row, a fleet-wide view that collects several lists of those rows together with recent changes
 * and a catalog, and a grouping of devices by the value they hold. The records contain no logic.
 * Every property is init-only and starts as an empty string, an empty array, zero or false, so an
 * unset collection reads as empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record PolicySettingTrend
{
    public string Area { get; init; } = string.Empty;

    public string Key { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public int Devices { get; init; }

    public int Changes { get; init; }

    public int Flips { get; init; }

    public string Before { get; init; } = string.Empty;

    public string After { get; init; } = string.Empty;

    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();

    public bool SourceConflict { get; init; }

    public bool Unattributed { get; init; }

    public DateTimeOffset LastChangedUtc { get; init; }

    public string Why { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other string properties, this defaults to "Low" rather than empty, so a trend
    /// built without it already reads as low importance.
    /// </summary>
    public string Importance { get; init; } = "Low";

    public string Section { get; init; } = string.Empty;

    public string Group { get; init; } = string.Empty;

    public bool IsNoise { get; init; }

    public string Meaning { get; init; } = string.Empty;
}

public sealed record FleetPolicySettingsView
{
    /// <summary>
    /// The default window of 168 hours is seven days (24 × 7).
    /// </summary>
    public int WindowHours { get; init; } = 168;

    public int DevicesReporting { get; init; }

    public int SettingsTracked { get; init; }

    public string Headline { get; init; } = string.Empty;

    public IReadOnlyList<PolicyNamedCount> Sources { get; init; } = Array.Empty<PolicyNamedCount>();

    public IReadOnlyList<PolicySettingTrend> TopChanging { get; init; } = Array.Empty<PolicySettingTrend>();

    public IReadOnlyList<PolicySettingTrend> Contested { get; init; } = Array.Empty<PolicySettingTrend>();

    public IReadOnlyList<PolicySettingChangeRow> Recent { get; init; } = Array.Empty<PolicySettingChangeRow>();

    public IReadOnlyList<PolicySettingCatalogRow> Catalog { get; init; } = Array.Empty<PolicySettingCatalogRow>();

    public IReadOnlyList<PolicySettingTrend> Differences { get; init; } = Array.Empty<PolicySettingTrend>();
}

public sealed record PolicySettingValueGroup
{
    public string Value { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string SourceDetail { get; init; } = string.Empty;

    public int Devices { get; init; }

    public IReadOnlyList<string> DeviceNames { get; init; } = Array.Empty<string>();

    public IReadOnlyList<Guid> DeviceIds { get; init; } = Array.Empty<Guid>();

    public string Store { get; init; } = string.Empty;
}
