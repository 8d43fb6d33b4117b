namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A SQL query for the agent to run; the answer comes back as a
/// <see cref="FleetDataQueryResult"/>.
/// </summary>
public sealed record FleetDataQueryRequest
{
    /// <summary>SQL text.</summary>
    public required string Query { get; init; }

    /// <summary>Look-back window in hours; <c>null</c> leaves it to the agent.</summary>
    public int? LookBackHours { get; init; }
}

/// <summary>
/// Result of a <see cref="FleetDataQueryRequest"/>; a failed query is reported
/// in <see cref="Error"/>.
/// </summary>
public sealed record FleetDataQueryResult
{
    /// <summary>
    /// Both lists start empty, so a result built without them never exposes a null Columns or Rows.
    /// </summary>
    public FleetDataQueryResult()
    {
        // An empty array lets readers enumerate Columns without a null check.
        Columns = System.Array.Empty<string>();
        // The same applies to Rows, which may stay empty while Error is set.
        Rows = System.Array.Empty<System.Collections.Generic.IReadOnlyList<string>>();
    }

    /// <summary>Result column names in the order returned. Empty unless set.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Columns { get; init; }

    /// <summary>Rows returned, one list of cell texts per row. Empty unless set.</summary>
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> Rows { get; init; }

    /// <summary>Whether more rows were read than <see cref="Rows"/> carries.</summary>
    public bool Truncated { get; init; }

    /// <summary>The row cap that was applied.</summary>
    public int RowLimit { get; init; }

    /// <summary>Time the query took, in milliseconds.</summary>
    public long ElapsedMs { get; init; }

    /// <summary>The statement that ran.</summary>
    public string? Sql { get; init; }

    /// <summary>The time filter that was applied, if any.</summary>
    public string? TimeFilter { get; init; }

    /// <summary>
    /// The error message when the query failed; <c>null</c> on success.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>Column metadata of a query result.</summary>
public sealed record FleetDataColumn
{
    /// <summary>Result column name as returned by SQL Server.</summary>
    public required string Name { get; init; }

    /// <summary>SQL Server type name, such as <c>nvarchar</c> or
    /// <c>datetime2</c>.</summary>
    public required string Type { get; init; }
}
