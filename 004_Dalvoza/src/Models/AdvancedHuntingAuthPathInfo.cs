namespace Dalvoza.Models;

/// <summary>
/// Display metadata for the three advanced-hunting auth paths. Static so views/converters
/// can grab a record without injecting a service.
/// </summary>
public sealed class AdvancedHuntingAuthPathInfo
{
    /// <summary>Standard lookup by enum value.</summary>
    public static AdvancedHuntingAuthPathInfo For(AdvancedHuntingAuthPath p)
        => All.First(x => x.Path == p);
    /// <summary>Human-readable name for the ComboBox (bound to {Binding DisplayName}).</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>URL displayed as plain text under the dropdown.</summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// Lookup key for For(). If two entries share a Path, only the earlier one is ever returned.
    /// </summary>
    public AdvancedHuntingAuthPath Path { get; init; }

    /// <summary>
    /// For() uses First, so every AdvancedHuntingAuthPath value needs an entry here. An enum value
    /// without one makes For() throw InvalidOperationException.
    /// </summary>
    public static IReadOnlyList<AdvancedHuntingAuthPathInfo> All { get; } = new[]
    {
        new AdvancedHuntingAuthPathInfo
        {
            Path = AdvancedHuntingAuthPath.MicrosoftGraph,
            DisplayName = "Microsoft Graph (default)",
            Description = "graph.microsoft.com/v1.0/security/runHuntingQuery · scope ThreatHunting.Read.All"
        },
        new AdvancedHuntingAuthPathInfo
        {
            Path = AdvancedHuntingAuthPath.DirectMde,
            DisplayName = "Defender XDR API (retiring)",
            Description = "api.security.microsoft.com · scope AdvancedHunting.Read"
        },
        new AdvancedHuntingAuthPathInfo
        {
            Path = AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp,
            DisplayName = "Defender for Endpoint API (retiring)",
            Description = "api.securitycenter.microsoft.com · scope AdvancedQuery.Read"
        },
    };
}
