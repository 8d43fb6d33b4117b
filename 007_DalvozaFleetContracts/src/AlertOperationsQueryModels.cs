namespace Dalvoza.Fleet.Contracts;

/// <summary>One page of the alert list plus the header digest: open alerts by severity and alerts by
/// lifecycle state across the whole filtered population (T1099).</summary>
public sealed record AppControlAlertPage
{
    /// <summary>The page's alerts, in query order.</summary>
    public IReadOnlyList<AppControlAlertRow> Alerts { get; init; } = [];

    /// <summary>The opaque continuation token for the next page, or null when there is none.</summary>
    public string? Next { get; init; }

    /// <summary>Open alerts by severity over the filtered population (T1084).</summary>
    public IReadOnlyList<AppControlAlertCount> OpenBySeverity { get; init; } = [];

    /// <summary>Alerts by lifecycle state over the same filtered population.</summary>
    public IReadOnlyList<AppControlAlertStateCount> ByState { get; init; } = [];

    /// <summary>When the digest was evaluated, so an operator can judge its freshness. Optional, so a
    /// payload without it still deserializes.</summary>
    public DateTimeOffset? EvaluatedAtUtc { get; init; }

    /// <summary>The <see cref="FleetContractVersions.AlertOperationsQuery"/> contract version for this
    /// payload (T246).</summary>
    public required string ContractVersion { get; init; }
}

/// <summary>Open alerts of one severity in the filtered page's population.</summary>
public sealed record AppControlAlertCount(AppControlAlertSeverity Severity, int Alerts);

/// <summary>Alerts of one lifecycle state in the filtered page's population.</summary>
public sealed record AppControlAlertStateCount(AppControlAlertState State, int Alerts);

/// <summary>One entry of an alert's lifecycle history (T1100).</summary>
public sealed record AppControlAlertHistoryEntry
{
    /// <summary>When the transition happened, UTC.</summary>
    public DateTimeOffset AtUtc { get; init; }

    /// <summary>Who acted — the service identity name behind the change.</summary>
    public string Actor { get; init; } = string.Empty;

    /// <summary>The control plane's record of what happened (e.g. <c>acknowledged</c>, <c>resolved</c>).</summary>
    public string Event { get; init; } = string.Empty;

    /// <summary>The lifecycle state the alert moved to.</summary>
    public AppControlAlertState State { get; init; }

    /// <summary>The operator's note for a manual action; null for an engine transition.</summary>
    public string? Note { get; init; }
}

/// <summary>An alert's full lifecycle detail (T1100) — the row being actioned, the lifecycle history, the
/// matching notification deliveries (T1096), and what the caller is allowed to do.</summary>
public sealed record AppControlAlertDetail
{
    /// <summary>The alert being actioned.</summary>
    public required AppControlAlertRow Alert { get; init; }

    /// <summary>Why the alert resolved.</summary>
    public string? Resolution { get; init; }

    /// <summary>Why suppression is in effect.</summary>
    public string? SuppressionReason { get; init; }

    /// <summary>Display name of the acknowledging identity.</summary>
    public string? AcknowledgedByName { get; init; }

    /// <summary>When the alert was acknowledged.</summary>
    public DateTimeOffset? AcknowledgedAtUtc { get; init; }

    /// <summary>When the alert resolved.</summary>
    public DateTimeOffset? ResolvedAtUtc { get; init; }

    /// <summary>The deep link for the alert's device or group, or null when there is none.</summary>
    public string? DevicesLink { get; init; }

    /// <summary>The lifecycle history, oldest first.</summary>
    public IReadOnlyList<AppControlAlertHistoryEntry> History { get; init; } = [];

    /// <summary>The notification deliveries that reference this alert, newest first (T1096).</summary>
    public IReadOnlyList<AppControlNotificationDeliveryRow> Deliveries { get; init; } = [];

    /// <summary>Whether the signed-in operator may perform lifecycle actions on this alert.</summary>
    public bool CanAct { get; init; }

    /// <summary>The <see cref="FleetContractVersions.AlertOperationsQuery"/> contract version for this
    /// payload (T246).</summary>
    public required string ContractVersion { get; init; }
}
