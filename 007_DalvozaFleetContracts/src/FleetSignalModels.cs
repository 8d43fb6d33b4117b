/*
 * Immutable record types for fleet device signals: one summary of sync state and counts from two
 * integrations, plus entries for concerns, profile issues and alerts. Properties are init-only, so
 * values are set once in object initializers and changed copies come from with-expressions.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// As a record, two instances are equal when every property value matches.
/// </summary>
public sealed record FleetIntegrationInsights
{
    public bool HasIntune { get; init; }
    public bool HasDefender { get; init; }
    /// <summary>
    /// Stays null unless assigned.
    /// </summary>
    public DateTimeOffset? IntuneSyncedUtc { get; init; }
    public DateTimeOffset? DefenderSyncedUtc { get; init; }

    public int Devices { get; init; }
    public int NotInIntune { get; init; }
    public int NotInDefender { get; init; }
    public int IntuneNonCompliant { get; init; }
    public int IntuneNotEncrypted { get; init; }
    public int OpenAlertDevices { get; init; }
    public int ProfileProblemDevices { get; init; }
    public int RecentIntuneChanges { get; init; }
    public int DevicesWithFailingSettings { get; init; }
    public int AppsWithFailedInstalls { get; init; }
    public int FailedAppInstalls { get; init; }
    public int CriticalVulnerabilityDevices { get; init; }
    public int ExploitableVulnerabilities { get; init; }
    /// <summary>
    /// Null here is distinct from a score of zero.
    /// </summary>
    public double? ExposureScore { get; init; }
    public double? ExposureScoreChange { get; init; }
    public bool HasVulnerabilities { get; init; }
    public bool HasApps { get; init; }
}

public sealed record FleetIntegrationConcern
{
    /// <summary>
    /// Unset Tone reads "Info"; the other strings here start empty rather than null.
    /// </summary>
    public string Tone { get; init; } = "Info";
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

public sealed record FleetIntegrationProfileIssue
{
    public string Profile { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset? ReportedUtc { get; init; }
    public DateTimeOffset? ProfileModifiedUtc { get; init; }
    /// <summary>
    /// The only nullable string in these records, so readers must check for null.
    /// </summary>
    public string? ChangedBy { get; init; }
}

public sealed record FleetIntegrationAlert
{
    public string Title { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Not nullable, so an unset value reads as default(DateTimeOffset), not null.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }
}
