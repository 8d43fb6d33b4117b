/*
 * Data records for the application-control catalog: where an application was seen and with what
 * audit and block counts, a detail view gathering one application's related lists and flags, a
 * request to merge one application into another, and a CSV event import with size caps. They hold
 * data only and do no checking of their own.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>A device on which a catalogued application was seen, with its event counts.</summary>
public sealed record AppControlApplicationDevice
{
    /// <summary>
    /// Nullable, so a device row can exist without an agent identifier.
    /// </summary>
    public Guid? AgentId { get; init; }

    public string DeviceName { get; init; }

    public string Group { get; init; }

    public string Version { get; init; }

    public int AuditEvents { get; init; }

    public int BlockEvents { get; init; }

    public DateTimeOffset LastSeenUtc { get; init; }
}

/// <summary>Application detail with distributions and recent update evidence.</summary>
public sealed record AppControlApplicationDetail
{
    /// <summary>
    /// Marked required, so any object initializer must set this and NormalizedKey.
    /// </summary>
    public required AppControlApplicationRow Application { get; init; }

    public required string NormalizedKey { get; init; }

    public string? Evidence { get; init; }

    public Guid? MergedIntoId { get; init; }

    /// <summary>
    /// Each list defaults to an empty collection, so a detail built without it can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<AppControlApplicationRow> Merged { get; init; } = [];

    public IReadOnlyList<AppControlApplicationVersion> Versions { get; init; } = [];

    public IReadOnlyList<AppControlApplicationVersion> InstallSources { get; init; } = [];

    public IReadOnlyList<AppControlApplicationEvent> Events { get; init; } = [];

    public IReadOnlyList<AppControlApplicationDevice> Devices { get; init; } = [];

    public IReadOnlyList<AppControlBreakdown> Groups { get; init; } = [];

    public IReadOnlyList<AppControlReviewRow> Reviews { get; init; } = [];

    public bool CanOpenReview { get; init; }

    public bool CanMerge { get; init; }

    public IReadOnlyList<string> InstallFolders { get; init; } = [];

    public IReadOnlyList<string> Programs { get; init; } = [];
    public int FootprintEvents { get; init; }
    public int FootprintRecords { get; init; }
}

/// <summary>Request to merge an application into another one.</summary>
public sealed record AppControlApplicationMergeRequest
{
    public Guid? IntoApplicationId { get; init; }
    public string? Reason { get; init; }
}

/// <summary>A CSV event file sent for import.</summary>
public sealed record AppControlEventImportRequest
{
    /// <summary>
    /// 8 * 1024 * 1024 is 8,388,608 characters of Csv text; MaxRows caps parsed rows at 50,000.
    /// </summary>
    public const int MaxCharacters = 8 * 1024 * 1024;
    public const int MaxRows = 50_000;
    public string? FileName { get; init; }
    public string? Csv { get; init; }
}
