/*
 * Immutable records holding firewall rule exposure findings and free-text notes. Each finding
 * describes one rule through display-ready strings and a device count, not parsed values.
 */
using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Firewall rule exposure findings with accompanying notes.
/// </summary>
public sealed record FirewallRuleExposureView
{
	/// <summary>
	/// Both lists start as empty arrays, so an unset view enumerates as no findings and no notes.
	/// </summary>
	public IReadOnlyList<FirewallRuleExposureFinding> Findings { get; init; } = Array.Empty<FirewallRuleExposureFinding>();

	public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record FirewallRuleExposureFinding
{
	public string Kind { get; init; } = string.Empty;

	public string Title { get; init; } = string.Empty;

	public string Rule { get; init; } = string.Empty;

	/// <summary>
	/// The only optional string on a finding; the other strings have non-null defaults.
	/// </summary>
	public string? Fingerprint { get; init; }

	public string Direction { get; init; } = string.Empty;

	public string Protocol { get; init; } = string.Empty;

	public string Ports { get; init; } = string.Empty;

	public string RemoteScope { get; init; } = string.Empty;

	public string Profiles { get; init; } = string.Empty;

	public int Devices { get; init; }

	/// <summary>
	/// Starts at "Medium" when not set, unlike the other strings, which start empty.
	/// </summary>
	public string Risk { get; init; } = "Medium";

	public bool RecentlyChanged { get; init; }

	public string Concern { get; init; } = string.Empty;

	public string Recommendation { get; init; } = string.Empty;
}
