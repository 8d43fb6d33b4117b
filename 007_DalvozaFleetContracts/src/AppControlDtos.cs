namespace Dalvoza.Fleet.Contracts;

// Versioned, auditable rollout rings: a ring bundles deployment controls
// around a set of published policy versions: target tag(s) + health/error
// gates + minimum observation time + rollback criteria + approvals.
public sealed record AppControlRingDefinition
{
    /// <summary>
    /// Upper bounds for ring fields; setting a property does not check them, so validation has to
    /// happen elsewhere.
    /// </summary>
    public const int MaxName = 64;
    public const int MaxTags = 20;
    public const int MaxCritical = 20;
    public const int MaxRollbackPlan = 1_000;
    public const int MaxObservationHours = 720; // 30 days
    public const int MaxApprovals = 3;

    public string Name { get; init; } = string.Empty;

    // Target tags. Empty = no tag filter, which makes the ring BROAD.
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to 24 hours when unset; MaxObservationHours caps it at 720.
    /// </summary>
    public int MinimumObservationHours { get; init; } = 24;
    /// <summary>
    /// MaxNewBlocks and MaxAffectedDevices default to 0 when left unset.
    /// </summary>
    public int MaxNewBlocks { get; init; }
    public int MaxAffectedDevices { get; init; }
    /// <summary>
    /// Defaults to 90 when unset.
    /// </summary>
    public int MinimumConvergedPercent { get; init; } = 90;
    public IReadOnlyList<Guid> CriticalApplicationIds { get; init; } = Array.Empty<Guid>();
    public string? RollbackPlan { get; init; }
    public int RequiredApprovals { get; init; }

    // A ring with no tag filter targets the whole fleet.
    public bool IsBroad => Tags.Count == 0;
}

/// <summary>
/// AtUtc is a DateTimeOffset, so the offset it carries is kept as given.
/// </summary>
public sealed record AppControlRingApproval(string ByName, DateTimeOffset AtUtc, string? Note);

// A signed policy-version event pack, imported via upload.
public sealed record AppControlEventImport
{
    /// <summary>
    /// Required, so every initializer must supply it; the other fields fall back to empty or zero.
    /// </summary>
    public required Guid ImportId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string ContentSha256 { get; init; } = string.Empty;
    public string ImportedByName { get; init; } = string.Empty;
    public DateTimeOffset ImportedAtUtc { get; init; }
    public int Rows { get; init; }

    // Rows that were accepted.
    public int Accepted { get; init; }

    // Rows already present.
    public int Duplicates { get; init; }

    // Rows that were rejected.
    public int Rejected { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

// Retained history of uploaded signed event packs.
public sealed record AppControlEventImportList
{
    /// <summary>
    /// Required with no default, so an empty history must be sent as an empty list.
    /// </summary>
    public required IReadOnlyList<AppControlEventImport> Items { get; init; }
}
