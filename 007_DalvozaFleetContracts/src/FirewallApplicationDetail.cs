/*
 * Holds one application's results as an immutable record with no logic of its own. It groups text
 * fields, device and traffic totals, an optional start time and several lists, and whoever builds
 * it supplies every value.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Explains one application family in the context of the selected Firewall time window.
/// </summary>
public sealed record FirewallApplicationDetail
{
    public string Name { get; init; } = string.Empty;
    public int Days { get; init; }
    /// <summary>
    /// Defaults to "Healthy" rather than empty, so an instance built without setting it reads as
    /// healthy.
    /// </summary>
    public string Health { get; init; } = "Healthy";
    public string Summary { get; init; } = string.Empty;
    public int Devices { get; init; }
    public int DevicesBlocked { get; init; }
    /// <summary>
    /// Traffic totals are long while the device counts are int.
    /// </summary>
    public long Allowed { get; init; }
    public long Blocked { get; init; }
    public DateTimeOffset? BlockingStartedUtc { get; init; }
    public string PrimaryBlock { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
    /// <summary>
    /// Lists default to empty arrays, so reading code can enumerate them without a null check
    /// unless a caller assigns null. Record equality compares these lists by reference, not by
    /// contents.
    /// </summary>
    public IReadOnlyList<FirewallApplicationDestination> Destinations { get; init; } = Array.Empty<FirewallApplicationDestination>();
    public IReadOnlyList<FirewallApplicationCount> Countries { get; init; } = Array.Empty<FirewallApplicationCount>();
    public IReadOnlyList<FirewallApplicationCount> Networks { get; init; } = Array.Empty<FirewallApplicationCount>();
    public IReadOnlyList<FirewallApplicationCount> Ports { get; init; } = Array.Empty<FirewallApplicationCount>();
    public IReadOnlyList<FirewallApplicationCount> Rules { get; init; } = Array.Empty<FirewallApplicationCount>();
    public IReadOnlyList<FirewallApplicationCount> DeviceCounts { get; init; } = Array.Empty<FirewallApplicationCount>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
