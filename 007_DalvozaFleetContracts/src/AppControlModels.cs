/*
 * Immutable data records describe application-control file scans, the files they find and the
 * rules built over those files, with no behaviour of their own. Every property is init-only, so
 * values are fixed once an object initializer runs, and the required Status, Path, Kind and Title
 * must be set there or construction does not compile.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlFileScan
{
    public Guid AgentId { get; init; }
    public string? DeviceName { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset RequestedAtUtc { get; init; }
    /// <summary>
    /// Unlike RequestedAtUtc, this is nullable, so a scan record can carry no completion time.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public string? Folder { get; init; }
    public int FilesInspected { get; init; }
    public bool Truncated { get; init; }
    public string? Reason { get; init; }
    public string? RequestedByName { get; init; }
}

public sealed record AppControlApplicationFile
{
    public required string Path { get; init; }
    public required string Kind { get; init; }
    public string? OriginalFileName { get; init; }
    public string? Product { get; init; }
    public string? Version { get; init; }
    public long Size { get; init; }
    public string? Sha256 { get; init; }
    public string? AuthenticodeSha256 { get; init; }
    public string? Publisher { get; init; }
    public string? Issuer { get; init; }
    public string? IssuerTbsHash { get; init; }
    public string? PublisherTbsHash { get; init; }
    /// <summary>
    /// Nullable, so a third state, null, sits beside true and false.
    /// </summary>
    public bool? UserWritable { get; init; }
    /// <summary>
    /// Nothing here ties BlockDevices or AuditDevices to Devices.
    /// </summary>
    public int Devices { get; init; }
    public int BlockDevices { get; init; }
    public int AuditDevices { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    public int? PlanRule { get; init; }
    public string? ApprovedRule { get; init; }
}

public sealed record AppControlFileRule
{
    public int Number { get; init; }
    public AppControlRuleKind Kind { get; init; }
    public required string Title { get; init; }
    public int Files { get; init; }
    public bool InPlan { get; init; }
    public bool RequiresRiskAcceptance { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a rule built without Items reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Items { get; init; } = [];
}
