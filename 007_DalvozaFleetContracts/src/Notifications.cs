namespace Dalvoza.Fleet.Contracts;

/// <summary>Operator action applied to a fleet alert.</summary>
public sealed record AppControlAlertActionRequest
{
    public AppControlAlertAction Action { get; init; }

    public string? Note { get; init; }

    public string? Assignee { get; init; }

    public DateTimeOffset? DueAtUtc { get; init; }

    public DateTimeOffset? SuppressUntilUtc { get; init; }

    /// <summary>
    /// Defaults to an all-zero Guid when the caller does not set it.
    /// </summary>
    public Guid ConcurrencyStamp { get; init; }
}

/// <summary>One notification channel.</summary>
public sealed record AppControlNotificationChannel
{
    public string Name { get; init; } = string.Empty;

    public AppControlChannelKind Kind { get; init; }

    /// <summary>Host only.</summary>
    public string Host { get; init; } = string.Empty;

    public bool Signed { get; init; }

    /// <summary>Whether the channel passed validation and is active.</summary>
    public bool Valid { get; init; }

    /// <summary>Problem text when the channel is invalid; null when valid.</summary>
    public string? Problem { get; init; }
}

/// <summary>One operator route from fleet alerts to a channel.</summary>
public sealed record AppControlNotificationSubscription
{
    public Guid SubscriptionId { get; init; }

    public string Channel { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to High when omitted, so a subscription created without a severity skips any lower
    /// severity levels.
    /// </summary>
    public AppControlAlertSeverity MinimumSeverity { get; init; } = AppControlAlertSeverity.High;

    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null check
    /// when it is omitted.
    /// </summary>
    public IReadOnlyList<AppControlAlertType> Types { get; init; } = Array.Empty<AppControlAlertType>();

    public bool IncludeResolved { get; init; }

    /// <summary>
    /// Escalations and delivery default to on, while resolved alerts default to off; only explicit
    /// values change this.
    /// </summary>
    public bool IncludeEscalations { get; init; } = true;

    public bool Enabled { get; init; } = true;

    public DateTimeOffset? UpdatedAtUtc { get; init; }

    public string? UpdatedByName { get; init; }
}

/// <summary>One delivery row for health and dead-letter views.</summary>
public sealed record AppControlNotificationDeliveryRow
{
    public Guid DeliveryId { get; init; }

    public Guid AlertId { get; init; }

    public AppControlAlertType AlertType { get; init; }

    public string Channel { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public AppControlDeliveryState State { get; init; }

    /// <summary>
    /// Stays zero until the first attempt is counted.
    /// </summary>
    public int Attempts { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Null when no further attempt is scheduled.
    /// </summary>
    public DateTimeOffset? NextAttemptUtc { get; init; }

    public DateTimeOffset? DeliveredAtUtc { get; init; }

    public string? LastError { get; init; }
}
