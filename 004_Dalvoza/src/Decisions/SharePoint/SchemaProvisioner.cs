namespace Dalvoza.Decisions.SharePoint;

/// <summary>A managed column whose type on the list differs from the one expected.</summary>
public sealed class SchemaColumnIssue
{
    public string Name { get; init; } = "";

    public string Expected { get; init; } = "";

    public string Actual { get; init; } = "";

    public override string ToString() => $"{Name}: expected {Expected}, found {Actual}";
}

/// <summary>The outcome of comparing the list's columns with the managed schema.</summary>
public sealed class SchemaValidationResult
{
    public SchemaValidationStatus Status { get; init; }

    public int ServerSchemaVersion { get; init; }

    /// <summary>
    /// Set when validation could not reach the list, so the transport failure can be told apart
    /// from a schema verdict.
    /// </summary>
    public DecisionStoreStatus? TransportStatus { get; init; }

    public bool CanSynchronize => Status == SchemaValidationStatus.Valid;

    /// <summary>Synchronisation may go on when only non-essential columns are missing and nothing else is wrong.</summary>
    public bool CanSynchronizeDegraded =>
        Status == SchemaValidationStatus.NeedsUpgrade
        && WrongTypeColumns.Count == 0
        && MissingColumns.All(c => !SharePointSchemaService.EssentialFields.Contains(c))
        && !NotIndexedColumns.Contains("DecisionKey")
        && HiddenColumns.Count == 0;

    public IReadOnlyList<string> MissingColumns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SchemaColumnIssue> WrongTypeColumns { get; init; } = Array.Empty<SchemaColumnIssue>();

    public IReadOnlyList<string> NotIndexedColumns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> HiddenColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unknown columns do not block synchronisation in either mode.
    /// </summary>
    public IReadOnlyList<string> UnknownColumns { get; init; } = Array.Empty<string>();

    public string Message { get; init; } = "";
}
