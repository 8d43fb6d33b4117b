namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What the device saw. There is no delta, because yesterday's list is kept by the caller;
/// <see cref="Truncated"/> means it was some of the rows and there were more.
/// </summary>
public sealed record PersistenceInventoryResult
{
    /// <summary>
    /// The most rows a result may carry; beyond it Truncated is set instead.
    /// </summary>
    public const int MaxItems = 600;

    /// <summary>
    /// False means no inventory was taken, so an empty Items list then says nothing.
    /// </summary>
    public bool Available { get; init; }
    /// <summary>
    /// A count only; those tasks appear in no row.
    /// </summary>
    public int SkippedMicrosoftTasks { get; init; }
    /// <summary>
    /// True means Items is only part of what exists, so a missing row is not a removal.
    /// </summary>
    public bool Truncated { get; init; }
    /// <summary>Sources that could not be read: gaps, not failures.</summary>
    public IReadOnlyList<string> Unreadable { get; init; } = [];
    /// <summary>
    /// Empty with Available true means nothing was found.
    /// </summary>
    public IReadOnlyList<PersistenceItem> Items { get; init; } = [];
}
