/*
 * Immutable records that carry values for saving, previewing and importing internal networks and
 * for summarizing grouped firewall findings; they hold no logic.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record InternalNetworkSaveResult
{
    public bool Saved { get; init; }
    public InternalNetworkInfo? Network { get; init; }
    /// <summary>
    /// Starts as a new instance, so readers need no null check unless a caller sets it to null.
    /// </summary>
    public InternalNetworkValidation Validation { get; init; } = new();
}

public sealed record InternalNetworkPreview
{
    /// <summary>
    /// Being required, Address and Class must be set in every object initializer or the code will
    /// not compile.
    /// </summary>
    public required string Address { get; init; }
    public required string Class { get; init; }
    public string? Network { get; init; }
    public string? Range { get; init; }
    public string? Reason { get; init; }
}

public sealed record InternalNetworkImportRequest
{
    public string? Csv { get; init; }
    public bool DryRun { get; init; }
}

public sealed record InternalNetworkImportResult
{
    public int Created { get; init; }
    public int Updated { get; init; }
    /// <summary>
    /// Skipped and Warnings default to empty lists, so a result built without them can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record FirewallFindingGroup
{
    public required string Type { get; init; }
    public required string Lens { get; init; }
    public required string Severity { get; init; }
    public int Findings { get; init; }
    public int Devices { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
}
