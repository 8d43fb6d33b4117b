namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One device's snapshot of one binary: its reported path and how many
/// processes it appeared in on that device.
/// </summary>
public sealed class FleetDeviceSoftwareItem
{
    /// <summary>
    /// The fleet-wide record for this item's SHA256, shared across devices.
    /// </summary>
    public FleetSoftwareBinary Binary { get; init; } = new();
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// How many processes the binary appeared in on this device.
    /// </summary>
    public int Processes { get; init; }

    /// <summary>False once this device no longer reports this binary.</summary>
    public bool Present { get; init; }

    /// <summary>The WDAC disposition; "NotEvaluated" when not evaluated.</summary>
    public string WdacDisposition { get; init; } = "NotEvaluated";
}

/// <summary>
/// The software items reported by one device.
/// </summary>
public sealed class FleetDeviceSoftwareList
{
    /// <summary>
    /// Empty when the device has reported nothing.
    /// </summary>
    public IReadOnlyList<FleetDeviceSoftwareItem> Items { get; init; } = [];
}

/// <summary>
/// An operator-managed, fleet-wide watch definition.
/// </summary>
public sealed record FleetWatchConfig
{
    /// <summary>
    /// The definition's version number.
    /// </summary>
    public int Version { get; init; }
    public string? UpdatedBy { get; init; }
    public DateTimeOffset? UpdatedUtc { get; init; }
    /// <summary>
    /// The watch rules; empty means nothing is watched.
    /// </summary>
    public IReadOnlyList<WatchEntry> Entries { get; init; } = [];
}
