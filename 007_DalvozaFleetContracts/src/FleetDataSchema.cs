namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The synced catalog the Agents Data panel's Schema tab shows: every table Fleet syncs to the agent, with its
/// columns, kinds and comments.
/// </summary>
public sealed record FleetDataSchema
{
    /// <summary>Every synced table, with its columns and each one's catalog Area/Description.</summary>
    public IReadOnlyList<FleetDataTable> Tables { get; init; } = [];
}
