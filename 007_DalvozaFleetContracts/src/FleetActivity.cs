namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A single operator-facing fleet activity entry — one immutable record of something
/// the fleet did, who initiated it, what it targeted, and whether it was allowed.
/// </summary>
public sealed record FleetActivityEntry
{
    /// <summary>
    /// Stable numeric row id. Consumers MUST treat the value as opaque.
    /// </summary>
    public long Id { get; init; }

    /// <summary>When the source row was recorded (UTC).</summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>Machine-readable event type of the entry.</summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>Human-readable label for the entry.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Event category. Drives UI grouping and caller filters.</summary>
    public FleetActivityCategory Category { get; init; }

    /// <summary>
    /// True if the action was allowed; false otherwise. The UI filter toggles on this.
    /// </summary>
    public bool Allowed { get; init; }

    /// <summary>
    /// Subject identity of the actor. May be null for system-originated entries.
    /// </summary>
    public string? ActorIdentity { get; init; }

    /// <summary>Best-effort display name for the actor.</summary>
    public string? ActorName { get; init; }

    /// <summary>The agent the action targeted, when known. Null for non-device events.</summary>
    public Guid? AgentId { get; init; }

    /// <summary>
    /// Device name from the enrollment, when known. The UI prefers this over
    /// <see cref="AgentId"/> for display.
    /// </summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// Human-readable verb, e.g. <c>"confirm-pending-rule"</c>,
    /// <c>"device.admitted"</c>, <c>"provider.revoked"</c>.
    /// </summary>
    public string Operation { get; init; }

    /// <summary>
    /// For <see cref="FleetActivityCategory.AuthorizationRejected"/>: the error
    /// code returned to the caller. Null on other categories.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Diagnostic string with no exploit value — e.g. a failure message, the
    /// revocation reason, or a sanitised command summary. Keep nullable; never set
    /// to user-controlled bytes (they would land in a UI table).
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Correlation ID carried with the source row, when one exists.
    /// </summary>
    public Guid? CorrelationId { get; init; }
}

/// <summary>
/// Paginated view of fleet activity entries, sorted newest-first. Paging uses an
/// opaque cursor so clients can walk forward through older history without
/// re-querying the whole window.
/// </summary>
public sealed record FleetActivityPage
{
    /// <summary>The entries in this page, sorted by <see cref="FleetActivityEntry.TimestampUtc"/> descending.</summary>
    public IReadOnlyList<FleetActivityEntry> Entries { get; init; } = Array.Empty<FleetActivityEntry>();

    /// <summary>
    /// Opaque cursor token for the next page (pass back as <c>before</c>). Null when
    /// this page is the last one. Clients MUST NOT synthesise tokens from the
    /// underlying source IDs — the format is allowed to change.
    /// </summary>
    public string? NextCursor { get; init; }

    /// <summary>UTC instant this page was generated — lets the UI spot clock skew.</summary>
    public DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>Mirrors the shared fleet contract version.</summary>
    public required string ContractVersion { get; init; }
}

/// <summary>
/// Filters accepted by the activity endpoints. All parameters are optional.
/// </summary>
public sealed record FleetActivityFilter
{
    /// <summary>Restrict to a single <see cref="FleetActivityCategory"/>. Null = all.</summary>
    public FleetActivityCategory? Category { get; init; }

    /// <summary>Match against <see cref="FleetActivityEntry.ActorIdentity"/>.</summary>
    public string? Actor { get; init; }

    /// <summary>
    /// Match against <see cref="FleetActivityEntry.EventType"/>.
    /// </summary>
    public string? EventType { get; init; }

    /// <summary>Restrict to allowed = true / allowed = false. Null = both.</summary>
    public bool? Allowed { get; init; }

    /// <summary>
    /// Match against <see cref="FleetActivityEntry.DeviceName"/>.
    /// </summary>
    public string? Device { get; init; }

    /// <summary>Lower bound on <see cref="FleetActivityEntry.TimestampUtc"/>. Null = no lower bound.</summary>
    public DateTimeOffset? FromUtc { get; init; }

    /// <summary>Upper bound on <see cref="FleetActivityEntry.TimestampUtc"/>. Null = no upper bound.</summary>
    public DateTimeOffset? ToUtc { get; init; }
}
