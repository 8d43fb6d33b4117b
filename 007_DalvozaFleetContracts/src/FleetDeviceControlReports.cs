namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One device's aggregated DeviceControlActivity counters for a single product (notifications and
/// DeviceControlAccess denied events) over the trend window.
/// </summary>
public sealed class FleetDeviceControlProduct
{
    /// <summary>Device class the counter block was reported under, such as USBSTOR or CDROM.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Vendor id; empty where the class does not enumerate one (CDROM).</summary>
    public string VendorId { get; init; } = string.Empty;

    /// <summary>Product id; empty where the class does not enumerate one.</summary>
    public string ProductId { get; init; } = string.Empty;

    /// <summary>
    /// Empty string when no brand is known.
    /// </summary>
    public string Brand { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    /// <summary>Notifications raised for the same removable storage product.</summary>
    public int Notifications { get; init; }

    /// <summary>DeviceControlAccess denied events for the same product logged by the endpoint.</summary>
    public int Denied { get; init; }

    /// <summary>Access rights ("Read, Write, Execute") the matching events carried; null when none logged.</summary>
    public string DeniedAccess { get; init; }
}

/// <summary>One device's reported DeviceControlActivity counters, one entry per distinct product it saw blocked.</summary>
public sealed class FleetDeviceControlDevice
{
    /// <summary>
    /// Identifies the reporting agent.
    /// </summary>
    public Guid AgentId { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Summed notifications across the device's products.</summary>
    public int Notifications { get; init; }

    /// <summary>Summed DeviceControlAccess denied events logged by that device.</summary>
    public int Denied { get; init; }

    /// <summary>True when the device capped its own report; Products is then a partial list.</summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Time of the report this entry was built from.
    /// </summary>
    public DateTimeOffset ReportedUtc { get; init; }

    /// <summary>
    /// One entry per distinct product; when Truncated is true, this list holds only part of what
    /// the device saw.
    /// </summary>
    public IReadOnlyList<FleetDeviceControlProduct> Products { get; init; } = Array.Empty<FleetDeviceControlProduct>();

    /// <summary>Most recent "yyyy-MM-dd" the device denied an attempt; empty when none were logged.</summary>
    public string LastDeniedDay { get; init; } = string.Empty;
}

/// <summary>Every removable storage product the fleet logged being denied.</summary>
public sealed class FleetDeviceControlCatalog
{
    /// <summary>
    /// Number of items passed over before this page starts.
    /// </summary>
    public int Skip { get; init; }

    /// <summary>
    /// Item count across all pages, not just this one.
    /// </summary>
    public int Total { get; init; }

    /// <summary>
    /// True when items remain after this page.
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// Count of distinct products in the catalog.
    /// </summary>
    public int Distinct { get; init; }

    /// <summary>
    /// Total denied events summed across the catalog.
    /// </summary>
    public int Blocked { get; init; }

    /// <summary>
    /// Number of devices contributing to the catalog.
    /// </summary>
    public int Reporting { get; init; }

    /// <summary>
    /// Default of 50 matches the cap a device applies before it sets Truncated.
    /// </summary>
    public int PerDeviceLimit { get; init; } = 50;

    /// <summary>Period in days the counts cover.</summary>
    public int Days { get; init; } = 7;

    /// <summary>False until the first device snapshot has been recorded.</summary>
    public bool HistoryAvailable { get; init; } = true;

    /// <summary>
    /// Left null when HistoryAvailable is false.
    /// </summary>
    public string HistorySince { get; init; }

    /// <summary>
    /// The items on this page, after Skip.
    /// </summary>
    public IReadOnlyList<FleetDeviceControlCatalogItem> Items { get; init; } = Array.Empty<FleetDeviceControlCatalogItem>();
}

/// <summary>One product in the fleet catalog: the endpoint-reported counters summed across every device that reported it blocked.</summary>
public sealed class FleetDeviceControlCatalogItem
{
    public string VendorId { get; init; } = string.Empty;

    public string ProductId { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public string Brand { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    /// <summary>Summed notifications across the reporting devices.</summary>
    public int Notifications { get; init; }

    /// <summary>Summed DeviceControlAccess denied events across the reporting devices.</summary>
    public int Denied { get; init; }

    /// <summary>Access rights ("Read, Write, Execute") the matching event reported; null when none logged.</summary>
    public string DeniedAccess { get; init; }

    /// <summary>How many distinct devices reported this product blocked.</summary>
    public int Machines { get; init; }
}

/// <summary>
/// One page of the fleet DeviceControlActivity list: every agent that reported, denied or not, so the page
/// can also say which devices saw nothing.
/// </summary>
public sealed class FleetDeviceControlList
{
    /// <summary>
    /// Number of devices passed over before this page starts.
    /// </summary>
    public int Skip { get; init; }

    /// <summary>
    /// Device count across all pages.
    /// </summary>
    public int Total { get; init; }

    public bool HasMore { get; init; }

    /// <summary>Agents that have ever reported DeviceControlActivity, including the ones that saw nothing removable.</summary>
    public int Reporting { get; init; }

    /// <summary>
    /// Reporting agents with at least one denied event.
    /// </summary>
    public int DevicesWithBlocks { get; init; }

    /// <summary>
    /// Denied events summed across all reporting devices, not just this page.
    /// </summary>
    public int TotalDenied { get; init; }

    public int TotalNotifications { get; init; }

    /// <summary>Reporting agents whose trend window holds no entry at all.</summary>
    public int NoLog { get; init; }

    /// <summary>Trend window in days of the live report.</summary>
    public int WindowDays { get; init; } = 7;

    /// <summary>Period in days the counts cover.</summary>
    public int Days { get; init; } = 7;

    /// <summary>False until the first device snapshot has been recorded.</summary>
    public bool HistoryAvailable { get; init; } = true;

    /// <summary>
    /// Left null when HistoryAvailable is false.
    /// </summary>
    public string HistorySince { get; init; }

    /// <summary>
    /// Includes devices with zero counts, so the page can show which ones saw nothing.
    /// </summary>
    public IReadOnlyList<FleetDeviceControlDevice> Devices { get; init; } = Array.Empty<FleetDeviceControlDevice>();
}
