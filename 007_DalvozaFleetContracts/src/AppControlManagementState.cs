namespace Dalvoza.Fleet.Contracts;

/// <summary>Per-server settings for the application control lifecycle.</summary>
///
/// <remarks><para>
/// A <em>mode</em> says how far Dalvoza may go, and a <em>switch</em> per capability says what is turned on.
/// The effective set is the intersection of the two.
/// </para><para>
/// <b>Nothing here is a substitute for verifying a device.</b> The office decides how much Dalvoza may do;
/// the device decides what its policy actually is.
/// </para></remarks>
public sealed record AppControlManagementSettings
{
    /// <summary>How far Dalvoza may go.</summary>
    public AppControlManagementMode Mode { get; init; }

    /// <summary>Switches, each under <see cref="Mode"/>. <see cref="Effective"/> is what counts.</summary>
    public AppControlCapability Capabilities { get; init; }

    /// <summary><see cref="Mode"/> narrowed by <see cref="Capabilities"/>. Stored and served so every
    /// client sees the answer without recomputing it.</summary>
    public AppControlCapability Effective { get; init; }

    /// <summary>The most this server is ready for, served with everything else.</summary>
    public AppControlManagementMode HighestSupportedMode { get; init; } = AppControlCapabilities.HighestSupportedMode;

    /// <summary>
    /// What this build implements, served so a client can tell a switch the server cannot honour
    /// from one that is merely off.
    /// </summary>
    public AppControlCapability SupportedCapabilities { get; init; } = AppControlCapabilities.Supported;

    /// <summary>
    /// Null until a change to these settings is saved.
    /// </summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    /// <summary>
    /// Shown beside UpdatedAtUtc; null until a change is saved.
    /// </summary>
    public string? UpdatedByName { get; init; }

    /// <summary>When a saved file was imported, reported by the agent, per category.</summary>
    public DateTimeOffset? InventoryRefreshedAtUtc { get; init; }
    /// <summary>
    /// Same meaning as InventoryRefreshedAtUtc, for the application category. Null when nothing has
    /// been imported for it.
    /// </summary>
    public DateTimeOffset? ApplicationsRefreshedAtUtc { get; init; }

    /// <summary>The same person cannot both record a review answer and take the decision it asks them to
    /// make. On by default.</summary>
    public bool SeparationOfDuties { get; init; } = true;

    // ---- Rule preference

    /// <summary>The order suggested rule types compete in when several would allow a program: most
    /// accurate first. <see cref="RulePreferenceCustomized"/> says whether the organisation chose it.</summary>
    public IReadOnlyList<AppControlRuleKind> RulePreference { get; init; } = AppControlRules.DefaultPreference;
    /// <summary>
    /// False while RulePreference is still the default list, so a client can tell a deliberate
    /// choice from the default.
    /// </summary>
    public bool RulePreferenceCustomized { get; init; }

    // ---- Level order

    /// <summary>The policy levels a policy may be combined with, strictest first.
    /// <see cref="LevelOrderCustomized"/> says whether the organisation chose it.</summary>
    public IReadOnlyList<CiPolicyLevel> LevelOrder { get; init; } = CiPolicyLevels.DefaultOrder;
    /// <summary>
    /// False while LevelOrder is still the default order, so a client can tell a deliberate choice
    /// from the default.
    /// </summary>
    public bool LevelOrderCustomized { get; init; }

    /// <summary>API version.</summary>
    public required string ContractVersion { get; init; }

    /// <summary>
    /// Defaults are set here. An object initializer runs after the constructor, so values given
    /// there override them. ContractVersion is required and must still be supplied by every caller.
    /// </summary>
    public AppControlManagementSettings()
    {
        // Default mode for a server whose settings have not been saved yet.
        Mode = AppControlManagementMode.FullLifecycle;
        // The default switches match Supported bit for bit. IntuneMetadata and
        // PostDeploymentValidation are left off; being outside Supported, they would fail
        // IsAllowed even if switched on.
        Capabilities = AppControlCapability.PolicyInventory | AppControlCapability.ApplicationInventory
            | AppControlCapability.LocalEvents | AppControlCapability.AdvancedHunting | AppControlCapability.Governance
            | AppControlCapability.Notifications | AppControlCapability.RuleRecommendation
            | AppControlCapability.PolicySimulation | AppControlCapability.PackageGeneration
            | AppControlCapability.Deployment | AppControlCapability.ApplicationFiles;
    }
}

/// <summary>Pure mapping from capabilities and modes to what Dalvoza may do, and from there to
/// the label a person reads. Nothing here runs on a device.</summary>
public static class AppControlCapabilities
{
    /// <summary>The highest mode this build supports.</summary>
    public const AppControlManagementMode HighestSupportedMode = AppControlManagementMode.DeployByRings;

    /// <summary>The capabilities this build actually implements.</summary>
    public const AppControlCapability Supported =
        AppControlCapability.PolicyInventory | AppControlCapability.ApplicationInventory | AppControlCapability.LocalEvents
        | AppControlCapability.AdvancedHunting | AppControlCapability.Governance | AppControlCapability.Notifications
        | AppControlCapability.RuleRecommendation | AppControlCapability.PolicySimulation
        | AppControlCapability.PackageGeneration | AppControlCapability.Deployment
        | AppControlCapability.ApplicationFiles;

    /// <summary>The capabilities that provide evidence about applications.</summary>
    public const AppControlCapability ApplicationEvidence =
        AppControlCapability.ApplicationInventory | AppControlCapability.LocalEvents | AppControlCapability.AdvancedHunting;

    /// <summary>The lowest mode that includes this capability.</summary>
    public static AppControlManagementMode MinimumMode(AppControlCapability capability) => capability switch
    {
        AppControlCapability.PolicyInventory or AppControlCapability.ApplicationInventory
            or AppControlCapability.LocalEvents or AppControlCapability.AdvancedHunting
            or AppControlCapability.IntuneMetadata or AppControlCapability.ApplicationFiles
            => AppControlManagementMode.VisibilityOnly,
        AppControlCapability.Notifications => AppControlManagementMode.VisibilityOnly,
        AppControlCapability.Governance => AppControlManagementMode.Governance,
        AppControlCapability.RuleRecommendation or AppControlCapability.PolicySimulation
            => AppControlManagementMode.Recommend,
        AppControlCapability.PackageGeneration => AppControlManagementMode.Generate,
        AppControlCapability.Deployment => AppControlManagementMode.DeployToLab,
        AppControlCapability.PostDeploymentValidation => AppControlManagementMode.FullLifecycle,
        _ => AppControlManagementMode.FullLifecycle,
    };

    /// <summary>Whether a capability is switched on, supported by this build and allowed by the current
    /// mode. None counts as nothing: asking about it would otherwise be trivially true for every mode.</summary>
    public static bool IsAllowed(AppControlCapability capability, AppControlManagementMode mode,
        AppControlCapability switches) =>
        capability != AppControlCapability.None
        && (switches & capability) == capability
        && (Supported & capability) == capability
        && mode >= MinimumMode(capability)
        && mode != AppControlManagementMode.Disabled;

    /// <summary>
    /// Labels for single capabilities. A combination of flags, or a value with no arm, falls back
    /// to ToString.
    /// </summary>
    public static string Describe(AppControlCapability capability) => capability switch
    {
        AppControlCapability.PolicyInventory => "Effective policy inventory",
        AppControlCapability.ApplicationInventory => "Application inventory",
        AppControlCapability.LocalEvents => "Local App Control events",
        AppControlCapability.AdvancedHunting => "Defender Advanced Hunting events (CSV import)",
        AppControlCapability.ApplicationFiles => "Application file scans",
        AppControlCapability.IntuneMetadata => "Intune policy metadata",
        AppControlCapability.Governance => "Application Control Board",
        AppControlCapability.Notifications => "Notifications",
        AppControlCapability.RuleRecommendation => "Rule recommendations",
        AppControlCapability.PolicySimulation => "Policy simulation",
        AppControlCapability.PackageGeneration => "Policy package generation",
        AppControlCapability.Deployment => "Deployment tracking (you deploy, Dalvoza verifies rings)",
        AppControlCapability.PostDeploymentValidation => "Post-deployment validation",
        _ => capability.ToString(),
    };

    /// <summary>
    /// Labels only. The order of the modes still matters, because IsAllowed compares them with
    /// &gt;= against MinimumMode, and Disabled is refused outright whatever its position.
    /// </summary>
    public static string Describe(AppControlManagementMode mode) => mode switch
    {
        AppControlManagementMode.Disabled => "Disabled",
        AppControlManagementMode.VisibilityOnly => "Visibility only",
        AppControlManagementMode.Governance => "Governance",
        AppControlManagementMode.Recommend => "Recommend",
        AppControlManagementMode.Generate => "Generate",
        AppControlManagementMode.DeployToLab => "Deploy to lab",
        AppControlManagementMode.DeployByRings => "Deploy by rings",
        AppControlManagementMode.FullLifecycle => "Full lifecycle",
        _ => mode.ToString(),
    };

    /// <summary>Every individually useful capability, for UI that lists them rather than implying a jump.</summary>
    public static IReadOnlyList<AppControlCapability> All { get; } =
    [
        AppControlCapability.PolicyInventory, AppControlCapability.ApplicationInventory,
        AppControlCapability.LocalEvents, AppControlCapability.AdvancedHunting, AppControlCapability.ApplicationFiles,
        AppControlCapability.IntuneMetadata, AppControlCapability.Governance, AppControlCapability.Notifications,
        AppControlCapability.RuleRecommendation, AppControlCapability.PolicySimulation,
        AppControlCapability.PackageGeneration, AppControlCapability.Deployment, AppControlCapability.PostDeploymentValidation,
    ];
}
