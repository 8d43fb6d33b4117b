namespace Dalvoza.Fleet.Contracts;

/// <summary>One Intune setting actively failing on a device (FleetDeviceIntegrationInsight.FailingSettings).</summary>
public sealed record FleetIntegrationFailingSetting
{
    public string Profile { get; init; } = string.Empty;
    public string Setting { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset? ReportedUtc { get; init; }
}

/// <summary>One vulnerability Defender reports for a device (FleetDeviceIntegrationInsight.TopVulnerabilities).</summary>
public sealed record FleetIntegrationVulnerability
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public double? CvssScore { get; init; }
    public DateTimeOffset? PublishedUtc { get; init; }
}

/// <summary>One setting someone changed in Intune (FleetDeviceIntegrationInsight.SettingChanges); read-only.</summary>
public sealed record FleetIntegrationSettingChange
{
    public string Profile { get; init; } = string.Empty;
    public string Setting { get; init; } = string.Empty;
    public string? ChangedBy { get; init; }
    public DateTimeOffset? ChangedUtc { get; init; }
}
