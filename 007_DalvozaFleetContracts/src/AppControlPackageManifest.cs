namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The manifest of a package, so a reviewer can see what the machine will be told to do
/// before approving anything.
/// </summary>
public sealed record AppControlPackageManifest
{
    /// <summary>
    /// The manifest is plain data with no checks; an unapproved package leaves ApprovedAtUtc and
    /// ApprovedBy null.
    /// </summary>
    public Guid PackageId { get; init; }
    public AppControlPackageKind Kind { get; init; }
    public string Name { get; init; } = string.Empty;
    public string PolicyId { get; init; } = string.Empty;

    public string BasePolicyId { get; init; } = string.Empty;
    public string VersionEx { get; init; } = string.Empty;
    public bool AuditMode { get; init; }

    /// <summary>The SHA-256 of the signed .cip.</summary>
    public string Sha256 { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? CreatedBy { get; init; }
    public DateTimeOffset? ApprovedAtUtc { get; init; }
    public string? ApprovedBy { get; init; }

    /// <summary>
    /// Rules and Warnings default to empty arrays, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<AppControlPackageRule> Rules { get; init; } = Array.Empty<AppControlPackageRule>();

    /// <summary>Shown before approval.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string Instructions { get; init; } = string.Empty;
}
