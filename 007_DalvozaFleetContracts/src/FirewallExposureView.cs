namespace Dalvoza.Fleet.Contracts;

/// <summary>Explainable findings from listening-socket snapshots for a fleet and time window (5.3.0).</summary>
public sealed record FirewallExposureView
{
	/// <summary>
	/// Window bounds for the snapshots considered; the UtcNow-style names imply both are UTC
	/// instants.
	/// </summary>
	public DateTimeOffset FromUtc { get; init; }
	public DateTimeOffset ToUtc { get; init; }
	/// <summary>Number of devices included in the audit scope.</summary>
	public int Devices { get; init; }
	/// <summary>
	/// Devices that sent any listening-socket data, never more than Devices; the gap is devices the
	/// audit cannot speak for.
	/// </summary>
	public int DevicesReportingListening { get; init; }
	/// <summary>
	/// Defaults to an empty array so consumers can enumerate without a null check when nothing was
	/// found.
	/// </summary>
	public IReadOnlyList<FirewallExposureFinding> Findings { get; init; } = Array.Empty<FirewallExposureFinding>();
	public IReadOnlyList<FirewallExposureRow> Rows { get; init; } = Array.Empty<FirewallExposureRow>();
	/// <summary>Devices with at least one broad listening finding.</summary>
	public int DevicesWithBroadInbound { get; init; }
	/// <summary>What is included or excluded so the report is honest about what the agent can prove.</summary>
	public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
