namespace Dalvoza.Services;

/// <summary>
/// The evidence <see cref="OverviewTriage.Build"/> reads. Null means "not read", never "off".
/// </summary>
public sealed class OverviewInputs
{
    public string? RealTimeProtection { get; init; }
    public bool? TamperProtected { get; init; }
    public string? RunningMode { get; init; }
    public bool AvProtectionGap { get; init; }
    public string? AvCoexistenceSummary { get; init; }

    public int? OnboardingState { get; init; }
    public bool OnboardedButNotRunning { get; init; }
    public string? SenseServiceState { get; init; }
    public bool IsRemote { get; init; }
    public bool SensorHasData { get; init; }

    public DateTime? CollectedAt { get; init; }
    public string? SignatureAge { get; init; }

    public bool RestartSignificant { get; init; }
    public bool RestartDegradesProtection { get; init; }
    public string? RestartSummary { get; init; }

    public bool StorageWarning { get; init; }
    public bool StorageCritical { get; init; }
    public string? StorageSummary { get; init; }

    public int ThreatCount { get; init; }
    public int AsrBlocks24h { get; init; }
    public IReadOnlyList<string>? AppControlPolicyProblems { get; init; }
    public int AppControlBlocks24h { get; init; }
    public int AppControlAudits24h { get; init; }
    public int DeviceControlDenied24h { get; init; }
    public int? FirewallBlocks24h { get; init; }
    public bool FirewallBlocksCapped { get; init; }
}
