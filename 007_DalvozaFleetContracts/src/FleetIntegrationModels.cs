using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

// ---------------------------------------------------------------------------
// Backend-agnostic cloud integrations for the Security Copilot debug surface.
// Each integration (Graph, Intune, Entra, Defender for Endpoint, …) publishes
// what it can and cannot do, so the Copilot can ask the *connected backend*
// rather than inferring capability from function exports.
// ---------------------------------------------------------------------------

/// <summary>The cloud integrations one hub can reach.</summary>
public sealed record FleetIntegrationSet
{
    /// <summary>The fleet principal whose cloud this is.</summary>
    public string PrincipalId { get; init; } = string.Empty;
    /// <summary>The tenant the credential belongs to.</summary>
    public Guid TenantId { get; init; }
    /// <summary>The Graph environment ("Global", "USGov", …).</summary>
    public string GraphEndpoint { get; init; } = string.Empty;
    /// <summary>One entry per integration in the catalogue, connected or not.</summary>
    public IReadOnlyList<FleetIntegrationStatus> Integrations { get; init; } =
        Array.Empty<FleetIntegrationStatus>();

    /// <summary>How many are connected — the "can I pull device security state" question.</summary>
    [JsonIgnore]
    public int ConnectedCount => Integrations.Count(i => i.Connected);
}

/// <summary>The outcome of resolving an integration's tenant permissions from one sign-in.</summary>
public sealed record FleetIntegrationConnectReport
{
    /// <summary>The integration that was resolved.</summary>
    public string Key { get; init; } = string.Empty;
    /// <summary>Who signed in, for the audit trail — the display name, else the object id.</summary>
    public string PerformedBy { get; init; } = string.Empty;
    /// <summary>Scopes the credential now holds.</summary>
    public IReadOnlyList<string> Granted { get; init; } = Array.Empty<string>();
    /// <summary>Scopes the token already carried, left untouched.</summary>
    public IReadOnlyList<string> AlreadyGranted { get; init; } = Array.Empty<string>();
    /// <summary>Null on success; otherwise why the integration was not connected.</summary>
    public string? Problem { get; init; }
}

/// <summary>The whole per-device integration picture — one round trip instead of two.</summary>
public sealed record FleetDeviceIntegrationInsight
{
    /// <summary>Intune settings actively failing this device.</summary>
    public IReadOnlyList<FleetIntegrationFailingSetting> FailingSettings { get; init; } =
        Array.Empty<FleetIntegrationFailingSetting>();
    /// <summary>How many Intune settings are actively applied to this device.</summary>
    public int IntuneSetSettings { get; init; }
    /// <summary>Critical-severity vulnerabilities on this device.</summary>
    public int CriticalVulnerabilities { get; init; }
    /// <summary>High-severity vulnerabilities on this device.</summary>
    public int HighVulnerabilities { get; init; }
    /// <summary>Every vulnerability Defender's API reports for this device.</summary>
    public int TotalVulnerabilities { get; init; }
    /// <summary>The most severe of those vulnerabilities.</summary>
    public IReadOnlyList<FleetIntegrationVulnerability> TopVulnerabilities { get; init; } =
        Array.Empty<FleetIntegrationVulnerability>();

    /// <summary>True when Intune is connected — false is a condition, not an empty answer.</summary>
    public bool HasIntune { get; init; }
    /// <summary>True when Defender is connected.</summary>
    public bool HasDefender { get; init; }

    /// <summary>True when Intune actually knows about this device.</summary>
    public bool InIntune { get; init; }
    /// <summary>Intune's compliance verdict, verbatim.</summary>
    public string? Compliance { get; init; }
    /// <summary>Intune's ownership classification, verbatim.</summary>
    public string? Ownership { get; init; }
    /// <summary>Whether Intune reports the device encrypted.</summary>
    public bool? Encrypted { get; init; }
    /// <summary>The user Intune registered.</summary>
    public string? IntuneUser { get; init; }
    /// <summary>OS version as Intune reports it.</summary>
    public string? IntuneOsVersion { get; init; }
    /// <summary>When Intune last heard from the device.</summary>
    public DateTimeOffset? IntuneLastSyncUtc { get; init; }

    /// <summary>True when Defender for Endpoint knows about this device.</summary>
    public bool InDefender { get; init; }
    /// <summary>Defender's onboarding status, verbatim.</summary>
    public string? Onboarding { get; init; }
    /// <summary>Defender's sensor health, verbatim.</summary>
    public string? DefenderHealth { get; init; }
    /// <summary>Defender's risk score, verbatim.</summary>
    public string? Risk { get; init; }
    /// <summary>Defender's exposure level, verbatim.</summary>
    public string? Exposure { get; init; }
    /// <summary>When Defender last saw the device.</summary>
    public DateTimeOffset? DefenderLastSeenUtc { get; init; }

    /// <summary>Managed Windows profiles Intune could not apply — so not "no failures".</summary>
    public IReadOnlyList<FleetIntegrationProfileIssue> ProfileIssues { get; init; } =
        Array.Empty<FleetIntegrationProfileIssue>();
    /// <summary>Defender alerts still open on the device.</summary>
    public IReadOnlyList<FleetIntegrationAlert> OpenAlerts { get; init; } =
        Array.Empty<FleetIntegrationAlert>();

    /// <summary>Settings someone changed in Intune, newest first — read-only, no changes written.</summary>
    public IReadOnlyList<FleetIntegrationSettingChange> SettingChanges { get; init; } =
        Array.Empty<FleetIntegrationSettingChange>();

    /// <summary>Every concern as a plain sentence, worst first — what to present before numbers.</summary>
    public IReadOnlyList<FleetIntegrationConcern> Concerns { get; init; } =
        Array.Empty<FleetIntegrationConcern>();
}
