namespace Dalvoza.Fleet.Contracts;

/// <summary>All of a person's saved queries, as the Agents Data panel's query dropdown lists them.</summary>
public sealed record FleetSavedDataQueryList
{
    /// <summary>Every query the requesting person can see.</summary>
    public IReadOnlyList<FleetSavedDataQuery> Items { get; init; } = [];
}
