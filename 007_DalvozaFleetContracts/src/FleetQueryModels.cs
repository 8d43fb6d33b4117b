namespace Dalvoza.Fleet.Contracts;

/// <summary>States a fleet query can reach.</summary>
/// <remarks>
/// Persisted and serialized as its name, so it must never be renumbered; removing a state would
/// reinterpret already-stored rows.
/// </remarks>
public enum FleetQueryStatus
{
    /// <summary>The stored value was unrecognized, which also covers rows that predate query lifecycle tracking.</summary>
    Unknown = 0,

    /// <summary>The query is still gathering results and accepting new ones.</summary>
    Running,

    /// <summary>The window elapsed and every targeted device reported.</summary>
    Completed,

    /// <summary>The window elapsed without every targeted device reporting, including when no device was targeted at all.</summary>
    PartiallyCompleted,

    /// <summary>The query was stopped and no longer accepts results.</summary>
    Cancelled,

    /// <summary>The query was stopped because its time limit elapsed.</summary>
    Expired,
}

/// <summary>How a query chose its targets, independent of any current inventory.</summary>
/// <remarks>
/// Persisted and serialized as its name, so it must never be renumbered. Removing a value would
/// reinterpret stored query rows.
/// </remarks>
public enum FleetQueryTargetSelector
{
    /// <summary>The stored value was unrecognized, including the historical fan-out query.</summary>
    Unspecified = 0,

    /// <summary>Every registered device whose posture is past its first-boot fixture.</summary>
    AllCapableAgents,

    /// <summary>A caller-supplied list of device ids. New callers must use this rather than first reading inventory.</summary>
    ExplicitAgents,

    /// <summary>Every device carrying one named tag, resolved at issue time.</summary>
    TaggedAgents,
}
