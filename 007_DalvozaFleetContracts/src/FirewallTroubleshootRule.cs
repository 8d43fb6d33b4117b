namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Plain-English summary of one firewall rule for the 5.9.0 operator view (e.g. "Allow TCP port 8443
/// from Any → Any").
/// </summary>
public sealed record FirewallTroubleshootRule
{
	public string Name { get; init; } = string.Empty;
	/// <summary>Normalized machine fingerprint.</summary>
	public string Fingerprint { get; init; } = string.Empty;
	/// <summary>
	/// Defaults to Block, so an unset action never reads as Allow.
	/// </summary>
	public string Action { get; init; } = "Block";
	/// <summary>
	/// How many devices carry this rule fingerprint.
	/// </summary>
	public int Devices { get; init; }
	/// <summary>e.g. "Allow TCP port 8443 from Any → Any".</summary>
	public string Summary { get; init; } = string.Empty;
}
