namespace Dalvoza.Fleet.Contracts;

/// <summary>Summarizes the delivery, execution, and change state for one scheduled afterwards message.</summary>
public enum FleetMessageStatus
{
    /// <summary>A device's last-seen time is absent or malformed.</summary>
    Unknown = 0,

    /// <summary>Device check-in has not reached the message's expiry window.</summary>
    Pending = 1,

    /// <summary>Reserved.</summary>
    Dispatched = 2,

    /// <summary>Reserved.</summary>
    Succeeded = 3,

    /// <summary>The server-side 24-hour wait passed with no answer.</summary>
    Failed = 4,

    /// <summary>Device check-in reached expiry without receiving the message.</summary>
    Expired = 5,
}
