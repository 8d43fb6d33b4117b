/*
 * Immutable records that carry a firewall health summary and the per-input factors behind it. They
 * hold only data: no scoring is done here, and every value is set by the builder through init-only
 * properties.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>Firewall health score summarised from agent firewall inventory.</summary>
public sealed record FirewallHealthScore
{
	/// <summary>
	/// Nullable, so a missing score stays distinct from a score of zero; it starts unset alongside
	/// the "No data" label.
	/// </summary>
	public int? Score { get; init; }

	public string Label { get; init; } = "No data";

	public int Devices { get; init; }

	public int CoveragePercent { get; init; }

	public int ProfilesProtectedPercent { get; init; }

	/// <summary>
	/// The only nullable percentage, so it can be left unset instead of reading as zero.
	/// </summary>
	public int? RuleConsistencyPercent { get; init; }

	public int TelemetryPercent { get; init; }

	public string Exposure { get; init; } = "Good";

	public int DevicesNeedingAttention { get; init; }

	/// <summary>
	/// These lists default to empty arrays, so consumers can enumerate them without null checks
	/// when they are left unset.
	/// </summary>
	public IReadOnlyList<FirewallHealthFactor> Factors { get; init; } = Array.Empty<FirewallHealthFactor>();

	public IReadOnlyList<string> Unknown { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> Improve { get; init; } = Array.Empty<string>();
}

/// <summary>Contribution of a specific input to the firewall health score.</summary>
public sealed record FirewallHealthFactor
{
	public string Name { get; init; } = string.Empty;

	public int Points { get; init; }

	public string Detail { get; init; } = string.Empty;

	public int Devices { get; init; }

	public string? Href { get; init; }
}
