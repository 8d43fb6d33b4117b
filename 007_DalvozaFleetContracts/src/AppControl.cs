/*
 * Immutable records for app-control notification settings, a channel test request and its result,
 * and a per-application summary row. Properties are init-only, so values are fixed once an object
 * initializer finishes, and records compare by value.
 */
namespace Dalvoza.Fleet.Contracts;

public sealed record AppControlNotificationSettings
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Collections default to empty arrays, so settings built without them still enumerate cleanly;
    /// nothing here stops an initializer from assigning null.
    /// </summary>
    public IReadOnlyList<AppControlNotificationChannel> Channels { get; init; } = Array.Empty<AppControlNotificationChannel>();
    public IReadOnlyList<AppControlNotificationSubscription> Subscriptions { get; init; } = Array.Empty<AppControlNotificationSubscription>();
    public IReadOnlyList<AppControlNotificationDeliveryRow> Deliveries { get; init; } = Array.Empty<AppControlNotificationDeliveryRow>();
    public int Pending { get; init; }
    public int DeadLetters { get; init; }
    /// <summary>
    /// Because it is required, the compiler rejects any initializer that omits the contract
    /// version.
    /// </summary>
    public required string ContractVersion { get; init; }
}

public sealed record AppControlNotificationTestRequest
{
    /// <summary>
    /// Defaults to empty text rather than null when no channel is given.
    /// </summary>
    public string Channel { get; init; } = string.Empty;
}

public sealed record AppControlNotificationTestResult
{
    public bool Delivered { get; init; }
    public string? Error { get; init; }
}

public sealed record AppControlApplicationRow
{
    public required Guid ApplicationId { get; init; }
    public required string Name { get; init; }
    public string? Publisher { get; init; }
    public AppControlIdentityKind Kind { get; init; }
    public AppControlIdentityConfidence Confidence { get; init; }
    public int MergedRecords { get; init; }
    public int InstalledDevices { get; init; }
    public int Versions { get; init; }
    public int Hashes { get; init; }
    public int AuditEvents { get; init; }
    public int AuditDevices { get; init; }
    public int BlockEvents { get; init; }
    public int BlockDevices { get; init; }
    /// <summary>
    /// Nullable, so "unknown" stays distinct from signed and unsigned.
    /// </summary>
    public bool? Signed { get; init; }
    public int ScannedFiles { get; init; }
    public int ScannedUnsigned { get; init; }
    public int ScannedUserWritable { get; init; }
    public string? ScannedSigner { get; init; }
    public DateTimeOffset? ScannedUtc { get; init; }
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    public Guid? ReviewId { get; init; }
    /// <summary>
    /// Null means no review state is recorded for this application.
    /// </summary>
    public AppControlReviewState? ReviewState { get; init; }
}
