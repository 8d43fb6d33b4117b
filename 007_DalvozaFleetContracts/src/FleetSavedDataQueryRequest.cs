namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A request to create or update one of a person's saved fleet data queries. With an <see cref="Id"/> it replaces
/// that query's name, SQL and options; without one it creates a new query.
/// </summary>
public sealed record FleetSavedDataQueryRequest
{
    /// <summary>The existing query to replace, or <see langword="null"/> to create a new one.</summary>
    public Guid? Id { get; init; }

    /// <summary>The display name for the query.</summary>
    public required string Name { get; init; }

    /// <summary>The SQL text to store.</summary>
    public required string Query { get; init; }

    /// <summary>The look-back window the panel applies before running; <see langword="null"/> means no limit.</summary>
    public int? LookBackHours { get; init; }

    /// <summary>Whether to share this query with other accounts.</summary>
    public bool Shared { get; init; }
}
