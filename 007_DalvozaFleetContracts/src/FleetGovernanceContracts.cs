namespace Dalvoza.Fleet.Contracts;

public sealed record FleetLicenseHistoryEntry
{
    public string LicenseId { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string LicenseType { get; init; } = string.Empty;

    public FleetLicenseState Status { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }

    public DateTimeOffset InstalledAtUtc { get; init; }

    public string? InstalledBy { get; init; }

    /// <summary>
    /// Null while this licence is still the installed one; set together with ReplacedByLicenseId
    /// when another takes its place.
    /// </summary>
    public DateTimeOffset? ReplacedAtUtc { get; init; }

    public string? ReplacedByLicenseId { get; init; }

    /// <summary>
    /// SHA-256 of the installed licence file, defaulting to empty rather than null.
    /// </summary>
    public string FileSha256 { get; init; } = string.Empty;
}

public sealed record FleetLicenseFeatureView
{
    public string Key { get; init; } = string.Empty;

    public string Group { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// False means the feature is listed but not covered by the current licence.
    /// </summary>
    public bool Licensed { get; init; }
}

/// <summary>
/// A single fleet query session: the operator intent as one record
/// rather than N independent per-target command rows.
/// </summary>
public sealed record FleetQuerySummary
{
    public required Guid QueryId { get; init; }

    /// <summary>
    /// What was asked of the fleet, stored as opaque text.
    /// </summary>
    public required string Operation { get; init; }

    public string? Label { get; init; }

    public FleetQueryStatus Status { get; init; }

    public FleetQueryTargetSelector TargetSelector { get; init; }

    /// <summary>
    /// When <see cref="TargetSelector"/> is <c>Tag</c>, the tag name the
    /// query fanned out to.
    /// </summary>
    public string? TargetTag { get; init; }

    /// <summary>
    /// Counts targets at fan-out, split across the succeeded, failed, expired and outstanding
    /// counts below.
    /// </summary>
    public int TargetCount { get; init; }

    public int SucceededCount { get; init; }

    public int FailedCount { get; init; }

    public int ExpiredCount { get; init; }

    /// <summary>
    /// Targets still pending, dispatching, or awaiting a response.
    /// </summary>
    public int OutstandingCount { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public string? SubmittedBy { get; init; }

    public string? SubmittedByName { get; init; }
}

/// <summary>
/// Stamps the page with GeneratedAtUtc, so counts in its summaries reflect that moment.
/// </summary>
public sealed record FleetQueryHistoryPage
{
    /// <summary>
    /// Defaults to an empty array, so a page built without Queries has no entries instead of a null
    /// list.
    /// </summary>
    public IReadOnlyList<FleetQuerySummary> Queries { get; init; } =
        Array.Empty<FleetQuerySummary>();

    public DateTimeOffset GeneratedAtUtc { get; init; }

    public required string ContractVersion { get; init; }
}
