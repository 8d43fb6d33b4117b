namespace Dalvoza.Fleet.Contracts;

/// <summary>The user-facing category for a software activity.</summary>
public enum FleetActivityCategory
{
    /// <summary>The telemetry could not be evaluated, so no category is assigned.</summary>
    Unclassified = -1,

    /// <summary>
    /// Unknown is the zero default; Unclassified sits below it at -1.
    /// </summary>
    Unknown = 0,
    People = 1,
    Devices = 2,
    Service = 3,
}
