using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlDevicePage
{
    /// <summary>
    /// Defaults to an empty list, so a page with no devices carries an empty list rather than null.
    /// </summary>
    public IReadOnlyList<AppControlDeviceRow> Devices { get; init; } = Array.Empty<AppControlDeviceRow>();

    /// <summary>
    /// Opaque continuation cursor. A client must round-trip it verbatim and never parse or
    /// order by it.
    /// </summary>
    public string? NextCursor { get; init; }

    /// <summary>
    /// Required, so every page states the contract version it was built against.
    /// </summary>
    public required string ContractVersion { get; init; }
}
