namespace Dalvoza.Fleet.Contracts;

/// <summary>One deviation from the fleet-majority firewall baseline, for one device and one rule.</summary>
public sealed record FirewallBaselineDifference
{
	/// <summary>
	/// Together with Rule, identifies which device and which rule this one deviation is about.
	/// </summary>
	public Guid AgentId { get; init; }
	public string DeviceName { get; init; } = string.Empty;
	/// <summary>Missing / Added / UncommonRule.</summary>
	public string Kind { get; init; } = "UncommonRule";
	/// <summary>Rule name (URI, normalized — unique on the device).</summary>
	public string Rule { get; init; } = string.Empty;
	/// <summary>Fingerprint the majority of devices carry.</summary>
	public string Fingerprint { get; init; } = string.Empty;
	/// <summary>What the baseline (majority) looks like.</summary>
	public string Expected { get; init; } = string.Empty;
	/// <summary>What this device has instead (empty for Missing).</summary>
	public string Observed { get; init; } = string.Empty;
	/// <summary>Number of compared devices that carry this rule.</summary>
	public int DevicesWithRule { get; init; }
	/// <summary>Number of devices the baseline was compared across.</summary>
	public int ComparedDevices { get; init; }
	/// <summary>When this difference was first seen, if known.</summary>
	public DateTimeOffset? FirstSeenUtc { get; init; }
	/// <summary>Snapshot-provable risk words — allow-with-remote-address → High.</summary>
	public string Risk { get; init; } = "Low";
	/// <summary>
	/// Explanation says why the device differs; Recommendation says what to do; both stay empty
	/// unless filled.
	/// </summary>
	public string Explanation { get; init; } = string.Empty;
	public string Recommendation { get; init; } = string.Empty;
}

/// <summary>Fleet deviation from the majority firewall baseline (5.6.0), computed on read from the latest snapshots.</summary>
public sealed record FirewallBaselineView
{
	/// <summary>
	/// Matching, Minor and Significant sort devices by how far they drift; HighRisk counts devices
	/// whose differences carry High risk.
	/// </summary>
	public int Devices { get; init; }
	public int Matching { get; init; }
	public int Minor { get; init; }
	public int Significant { get; init; }
	public int HighRisk { get; init; }
	/// <summary>
	/// One entry per device and rule; empty when every compared device matches the baseline.
	/// </summary>
	public IReadOnlyList<FirewallBaselineDifference> Differences { get; init; } = Array.Empty<FirewallBaselineDifference>();
	/// <summary>What is included/excluded + baseline stability (a tied or minority baseline is stated, never hidden).</summary>
	public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
	/// <summary>What this diff was computed across — "Whole fleet" or a tag (5.7.0).</summary>
	public string Scope { get; init; } = "Whole fleet";
	/// <summary>Per-group exposure change vs the previous window (5.7.0); empty without baseline data.</summary>
	public IReadOnlyList<FirewallBaselineGroup> Groups { get; init; } = Array.Empty<FirewallBaselineGroup>();
}
