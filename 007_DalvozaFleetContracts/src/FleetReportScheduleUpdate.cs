/*
 * Immutable record holding an optional tag, named integer values and a version number.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record FleetReportScheduleUpdate
{
    public string? Tag { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary; record equality compares this by reference, not contents.
    /// </summary>
    public IReadOnlyDictionary<string, int> Values { get; init; } = new Dictionary<string, int>();
    public int Version { get; init; }
}
