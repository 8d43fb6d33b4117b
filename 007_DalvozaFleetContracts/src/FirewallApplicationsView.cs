namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One application in the "My applications" view: a row traffic actually reached that
/// resolves to something the fleet trusts to be that application, so the view
/// recognises what is being reached without having to watch the traffic itself.
/// </summary>
public sealed record FirewallApplicationRow
{
    /// <summary>The application, by the name the fleet knows it by.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>How many of your devices reached it.</summary>
    public int Devices { get; init; }

    /// <summary>Decisions in the window the view examined, allowed ones included.</summary>
    public long Allowed { get; init; }

    /// <summary>The blocked side of <see cref="Allowed"/> (allowed plus blocked is every decision).</summary>
    public long Blocked { get; init; }

    /// <summary>
    /// Distinct (address, port, protocol) destinations in the window the view examined
    /// that are not private and not unspecified: where the application actually
    /// connects, as distinct from carrying on within your own network.
    /// </summary>
    public int ExternalDestinations { get; init; }

    /// <summary>Whether the application is healthy, or why it is not.</summary>
    public string Health { get; init; } = "Healthy";
}

/// <summary>
/// The "My applications" view: every application your devices reached over the
/// examined number of days, plus any notes about how the view was built.
/// </summary>
public sealed record FirewallApplicationsView
{
    /// <summary>How many days of traffic the view examined.</summary>
    public int Days { get; init; }

    /// <summary>One row per application reached.</summary>
    public IReadOnlyList<FirewallApplicationRow> Applications { get; init; } = [];

    /// <summary>Notes about the view, such as limits that applied while building it.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}

/// <summary>
/// One destination on an application's own page: a row of its destination table.
/// </summary>
public sealed record FirewallApplicationDestination
{
    /// <summary>The remote IP address.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>The remote port, when the protocol carries one.</summary>
    public int? Port { get; init; }

    /// <summary>The protocol's name (tcp, udp, icmp, or a registry keyword).</summary>
    public string Protocol { get; init; } = string.Empty;

    /// <summary>Which way the connection went.</summary>
    public string Direction { get; init; } = string.Empty;

    /// <summary>The country the enrichment file attributes the address to.</summary>
    public string? Country { get; init; }

    /// <summary>The autonomous system number the enrichment file attributes the address to.</summary>
    public string? Asn { get; init; }

    /// <summary>The organisation the enrichment file names for the address.</summary>
    public string? Organization { get; init; }

    /// <summary>Decisions in the window the page examined, allowed ones included.</summary>
    public long Allowed { get; init; }

    /// <summary>The blocked side of <see cref="Allowed"/> (allowed plus blocked is every decision).</summary>
    public long Blocked { get; init; }

    /// <summary>How many distinct devices contributed.</summary>
    public int Devices { get; init; }

    /// <summary>When any decision for the destination was first seen in recent history.</summary>
    public DateTimeOffset FirstUtc { get; init; }

    /// <summary>When any decision for the destination was last seen, across the full history the store retains.</summary>
    public DateTimeOffset LastUtc { get; init; }

    /// <summary>
    /// Whether the destination is one this application has not been reached on before.
    /// </summary>
    public bool IsNew { get; init; }
}

/// <summary>
/// One labelled count for an application's own page: a destination port, a country,
/// an autonomous system number, or a protocol.
/// </summary>
public sealed record FirewallApplicationCount
{
    /// <summary>What is counted: the port number for ports, the country's name or two-letter code for countries.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>The protocol number for a protocol dimension (protocol labels carry the protocol's name instead), absent otherwise.</summary>
    public string? Key { get; init; }

    /// <summary>Decisions in the window the page examined, allowed ones included.</summary>
    public long Allowed { get; init; }

    /// <summary>The blocked side of <see cref="Allowed"/> (allowed plus blocked is every decision).</summary>
    public long Blocked { get; init; }

    /// <summary>How many distinct devices contributed.</summary>
    public int Devices { get; init; }
}
