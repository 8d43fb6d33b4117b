/*
 * Turns application-control alerts into text and back: AppControlAlerts is a stateless helper that
 * lists the open triage states, tests whether a state is open, maps each alert type, state and
 * severity to a display label and parses names back into those enums, while AppControlAlertRow
 * carries one alert. IsOpen compares enum values numerically, so it agrees with OpenStates only
 * while New through Waiting stay contiguous and in that order. Unlisted values fall back to
 * ToString. Parsing trims and ignores case, and gives null for blank text, undefined values and
 * integer strings, so "investigating" gives Investigating but "3" gives null.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Helpers for an <see cref="AppControlAlertRow"/>'s transitional states.
/// </summary>
public static class AppControlAlerts
{
    /// <summary>
    /// The states in which the alert still needs triage.
    /// </summary>
    public static IReadOnlyList<AppControlAlertState> OpenStates { get; } =
    [
        AppControlAlertState.New,
        AppControlAlertState.Acknowledged,
        AppControlAlertState.Assigned,
        AppControlAlertState.Investigating,
        AppControlAlertState.Waiting
    ];

    /// <summary>True for states that still need triage.</summary>
    public static bool IsOpen(AppControlAlertState state)
        => state >= AppControlAlertState.New && state <= AppControlAlertState.Waiting;

    /// <summary>Human-readable alert type label.</summary>
    public static string Describe(AppControlAlertType type) => type switch
    {
        AppControlAlertType.PolicyDriftDetected          => "Policy drift",
        AppControlAlertType.MissingExpectedPolicy        => "Missing expected policy",
        AppControlAlertType.UnexpectedPolicy             => "Unexpected policy",
        AppControlAlertType.PolicyVersionMismatch        => "Policy version mismatch",
        AppControlAlertType.EnforcementModeMismatch      => "Enforcement mode mismatch",
        AppControlAlertType.DeploymentNotConverged       => "Rollout not converged",
        AppControlAlertType.CollectionStale              => "Collection stale",
        AppControlAlertType.CollectorFailure             => "Collection failing",
        AppControlAlertType.ApprovedButBlocked           => "Approved but still blocked",
        AppControlAlertType.DeniedButRunning             => "Denied but still running",
        AppControlAlertType.RecertificationDue           => "Approval due for recertification",
        AppControlAlertType.ExceptionExpiring            => "Temporary exception ending",
        _                                                => type.ToString()
    };

    /// <summary>Human-readable alert state label.</summary>
    public static string Describe(AppControlAlertState state) => state switch
    {
        AppControlAlertState.New          => "New",
        AppControlAlertState.Acknowledged => "Acknowledged",
        AppControlAlertState.Assigned     => "Assigned",
        AppControlAlertState.Investigating => "Investigating",
        AppControlAlertState.Waiting      => "Waiting",
        AppControlAlertState.Resolved     => "Resolved",
        AppControlAlertState.Suppressed   => "Suppressed",
        AppControlAlertState.Closed       => "Closed",
        _                                 => state.ToString()
    };

    /// <summary>Human-readable alert severity label.</summary>
    public static string Describe(AppControlAlertSeverity severity) => severity switch
    {
        AppControlAlertSeverity.Low      => "Low",
        AppControlAlertSeverity.Medium   => "Medium",
        AppControlAlertSeverity.High     => "High",
        AppControlAlertSeverity.Critical => "Critical",
        _                                => severity.ToString()
    };

    /// <summary>
    /// Parses an alert type by name; blank, numeric or unknown values give
    /// <c>null</c>.
    /// </summary>
    public static AppControlAlertType? ParseType(string? value)
        => string.IsNullOrWhiteSpace(value)
           || !Enum.TryParse<AppControlAlertType>(value.Trim(), ignoreCase: true, out var parsed)
           || !Enum.IsDefined(parsed)
           || int.TryParse(value, out _)
               ? null : parsed;

    /// <summary>See <see cref="ParseType(string?)"/>.</summary>
    public static AppControlAlertState? ParseState(string? value)
        => string.IsNullOrWhiteSpace(value)
           || !Enum.TryParse<AppControlAlertState>(value.Trim(), ignoreCase: true, out var parsed)
           || !Enum.IsDefined(parsed)
           || int.TryParse(value, out _)
               ? null : parsed;

    /// <summary>See <see cref="ParseType(string?)"/>.</summary>
    public static AppControlAlertSeverity? ParseSeverity(string? value)
        => string.IsNullOrWhiteSpace(value)
           || !Enum.TryParse<AppControlAlertSeverity>(value.Trim(), ignoreCase: true, out var parsed)
           || !Enum.IsDefined(parsed)
           || int.TryParse(value, out _)
               ? null : parsed;
}

/// <summary>One drift / collection alert presented to an operator.</summary>
public sealed record AppControlAlertRow
{
    /// <summary>
    /// As a record, a row equals another only when every property matches, so two rows with the
    /// same AlertId but different values elsewhere are not equal.
    /// </summary>
    public Guid AlertId { get; init; }
    /// <summary>
    /// Type, Severity and State get their labels from the Describe overloads and are read from text
    /// by the matching Parse methods.
    /// </summary>
    public AppControlAlertType Type { get; init; }
    public AppControlAlertSeverity Severity { get; init; }
    /// <summary>
    /// A row still needs triage when AppControlAlerts.IsOpen holds for this value.
    /// </summary>
    public AppControlAlertState State { get; init; }
    /// <summary>
    /// Starts as an empty string, so a row built without it still has a non-null value.
    /// </summary>
    public string ExpectedSet { get; init; } = "";
    /// <summary>
    /// ApplicationId and ApplicationName are nullable, so a row may carry neither, either or both.
    /// </summary>
    public Guid? ApplicationId { get; init; }
    public string? ApplicationName { get; init; }
    /// <summary>
    /// PolicyId and PolicyName are nullable in the same way.
    /// </summary>
    public string? PolicyId { get; init; }
    public string? PolicyName { get; init; }
    /// <summary>
    /// Starts as an empty string, like ExpectedSet.
    /// </summary>
    public string Summary { get; init; } = "";
    /// <summary>
    /// These counts are plain ints; nothing in the record keeps AffectedDevices within ScopeDevices
    /// or any count non-negative.
    /// </summary>
    public int AffectedDevices { get; init; }
    public int ScopeDevices { get; init; }
    public int Occurrences { get; init; }
    public bool ConditionActive { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset FirstObservedUtc { get; init; }
    public DateTimeOffset LastObservedUtc { get; init; }
    public string? AssigneeName { get; init; }
    /// <summary>
    /// DueAtUtc, SuppressedUntilUtc and EscalatedAtUtc are nullable and stay null unless set.
    /// </summary>
    public DateTimeOffset? DueAtUtc { get; init; }
    public DateTimeOffset? SuppressedUntilUtc { get; init; }
    public DateTimeOffset? EscalatedAtUtc { get; init; }
    public Guid CorrelationId { get; init; }
    /// <summary>
    /// Properties are init-only, so a row with a new stamp or state is made with a with-expression,
    /// which keeps every other value.
    /// </summary>
    public Guid ConcurrencyStamp { get; init; }
}
