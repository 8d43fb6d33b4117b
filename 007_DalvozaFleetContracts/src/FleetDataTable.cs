namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One table in the synced schema the agent queries against -- name, Area and Description are its catalog
/// comment, Columns carries each column's type and comment.
/// </summary>
public sealed record FleetDataTable
{
    /// <summary>The qualified table name as it appears in a query (e.g. <c>metrics</c>).</summary>
    public required string Name { get; init; }

    /// <summary>The table's Area from its catalog comment -- the grouping the panel organises tables under.</summary>
    public required string Area { get; init; }

    /// <summary>The table's description from its catalog comment.</summary>
    public required string Description { get; init; }

    /// <summary>This table's columns, each with its own name, kind and catalog comment.</summary>
    public IReadOnlyList<FleetDataColumn> Columns { get; init; } = [];
}
