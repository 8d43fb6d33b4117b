namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A named, shared SQL query over a host's synced fleet database.
/// </summary>
public sealed record FleetSavedDataQuery
{
    /// <summary>The most queries that can be stored.</summary>
    public const int MaxPerPerson = 100;

    /// <summary>The longest name a query can have.</summary>
    public const int MaxNameLength = 80;

    /// <summary>The query's identifier.</summary>
    public Guid Id { get; init; }

    /// <summary>The query's display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The SQL text itself.</summary>
    public string Query { get; init; } = string.Empty;

    /// <summary>The look-back window, in hours, the panel applies before running.</summary>
    public int LookBackHours { get; init; }

    /// <summary>Whether the query is shared with other accounts.</summary>
    public bool Shared { get; init; }

    /// <summary>The account that last saved this query; empty when none was recorded.</summary>
    public string Owner { get; init; } = string.Empty;

    /// <summary>Whether the query belongs to the requesting account.</summary>
    public bool Mine { get; init; }

    /// <summary>When the query was last saved.</summary>
    public DateTimeOffset UpdatedUtc { get; init; }
}
