namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One device's snapshot of one binary: its reported path and how many
/// processes it appeared in on that device.
/// </summary>
public sealed class FleetSoftwareObservation
{
    /// <summary>
    /// The reporting device's agent id, with its display name below.
    /// </summary>
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// How many processes the binary appeared in on this device.
    /// </summary>
    public int Processes { get; init; }
    /// <summary>False once this device no longer reports this binary.</summary>
    public bool Present { get; init; }
    /// <summary>
    /// First and last time this device reported the binary.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }

    /// <summary>The WDAC disposition; "NotEvaluated" when not evaluated.</summary>
    public string WdacDisposition { get; init; } = "NotEvaluated";
}
