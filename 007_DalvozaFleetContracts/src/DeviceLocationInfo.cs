using System;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One of a device's remote endpoints, with where it is and who runs the network it belongs to,
/// and when the device first and last reported it.
/// </summary>
public sealed record DeviceLocationInfo
{
    /// <summary>The remote endpoint, as the device reported it.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>The ISO two-letter code where the address is, or empty when no data covers it (most private address space).</summary>
    public string Country { get; init; }

    /// <summary>
    /// The subdivision within the country where the data reaches it, when it does — state,
    /// province, oblast; empty where it doesn't.
    /// </summary>
    public string Region { get; init; }

    /// <summary>The city, where the data reaches it that far — empty where it doesn't, as with <see cref="Region"/>.</summary>
    public string City { get; init; }

    /// <summary>
    /// The registered network — "AS15169 Google LLC" for an ASN lookup — when the data covers the
    /// address.
    /// </summary>
    public string Asn { get; init; }

    /// <summary>
    /// The commercial organization behind the netblock, when one is registered, or empty when none is.
    /// </summary>
    public string Organization { get; init; }

    /// <summary>When this device first reported the address.</summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    /// <summary>When it last did.</summary>
    public DateTimeOffset LastSeenUtc { get; init; }
}
