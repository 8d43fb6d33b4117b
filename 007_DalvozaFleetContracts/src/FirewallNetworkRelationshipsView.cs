using System.Diagnostics.CodeAnalysis;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Read-only relationships graph between firewall devices and the
/// networks they live on. Surfaces unusual / new relationships
/// observed over the view window.
/// </summary>
public sealed record FirewallNetworkRelationshipsView
{
    /// <summary>Window width in days for the projection.</summary>
    public int Days { get; init; }

    /// <summary>Count of unusual relationships in the window.</summary>
    public int Unusual { get; init; }

    /// <summary>Count of newly-observed relationships in the window.</summary>
    public int New { get; init; }

    /// <summary>Individual relationship rows.</summary>
    public IReadOnlyList<FirewallNetworkRelationship> Relationships { get; init; }
        = Array.Empty<FirewallNetworkRelationship>();

    /// <summary>Count of firewalls reporting interfaces not yet classified to a network.</summary>
    public int DevicesWithUnknownNetwork { get; init; }

    /// <summary>Operator-facing notes accompanying the projection (e.g. data-source caveats).</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
