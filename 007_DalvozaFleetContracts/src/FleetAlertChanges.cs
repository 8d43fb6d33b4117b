namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One fleet-wide change, one person and one time: everything a
/// notification names.
/// </summary>
public sealed class FleetWideChangeItem
{
    /// <summary>What changed: "defenses", or a portal setting.</summary>
    public string Setting { get; set; } = string.Empty;

    /// <summary>
    /// The change location group it was made in, "" for Default.
    /// Changes never cross a location group's bounds, so one
    /// group's changes are never another group's notification.
    /// </summary>
    public string Group { get; set; } = string.Empty;

    /// <summary>
    /// Setting values before and after the change, as text.
    /// </summary>
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string By { get; set; } = string.Empty;
    /// <summary>
    /// Devices this change reached; compared against the threshold for FleetSize to decide whether
    /// it is fleet-wide.
    /// </summary>
    public int Devices { get; set; }

    /// <summary>Devices counting as everywhere since last seen, in the fleet.</summary>
    public int FleetSize { get; set; }

    /// <summary>
    /// Outcome of the notification as text, such as Failed.
    /// </summary>
    public string Notification { get; set; } = string.Empty;
    /// <summary>
    /// First and last time the change was seen; the quiet period runs from LastSeenUtc.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }

    /// <summary>
    /// Set when the change closed without a notification: it
    /// reached some devices but never the whole fleet before it
    /// went quiet, or its notification failed (Notification =
    /// Failed, whatever closed first). Null while it is still open.
    /// </summary>
    public DateTimeOffset? ClosedUtc { get; set; }
}

/// <summary>
/// The fleet-wide change log, newest first, open and closed. It
/// starts empty: nothing counts a change before the portal has
/// recorded one, per-device changes stay per-device.
/// </summary>
public sealed class FleetWideChangeLog
{
    /// <summary>
    /// Newest first; the list's order is the only ordering, nothing here sorts it.
    /// </summary>
    public List<FleetWideChangeItem> Items { get; set; } = new();
}
