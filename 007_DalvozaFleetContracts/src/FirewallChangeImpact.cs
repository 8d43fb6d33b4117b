/*
 * Holds the result of a before/after comparison of hourly rates as an immutable, data-only record.
 * It also carries optional control rates and text conclusions, but computes none of them.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Compares retained firewall evidence before and after a known rule change.
/// </summary>
public sealed record FirewallChangeImpact
{
    public string Subject { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Fingerprint { get; init; } = string.Empty;
    public int Devices { get; init; }
    /// <summary>
    /// Non-nullable, so an instance that never sets it holds default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset ChangedUtc { get; init; }
    /// <summary>
    /// Defaults to "Insufficient evidence" instead of empty when no assessment is set.
    /// </summary>
    public string Assessment { get; init; } = "Insufficient evidence";
    public string Reason { get; init; } = string.Empty;
    public int ComparedHours { get; init; }
    public double BeforePerHour { get; init; }
    public double AfterPerHour { get; init; }
    /// <summary>
    /// Null means no control value was supplied, whereas the non-nullable rates above default to 0.
    /// </summary>
    public double? ControlBeforePerHour { get; init; }
    public double? ControlAfterPerHour { get; init; }
    public string TopApplication { get; init; } = string.Empty;
    public string TopDestination { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
}
