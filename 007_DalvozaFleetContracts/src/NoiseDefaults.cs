namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What to leave out of an evaluation summary by default, and why: each of these is a
/// routine action that the watch records, not a change somebody made. Windows and
/// management tools run them constantly, so the unfiltered summary is mostly this.
/// </summary>
public static class NoiseDefaults
{
    /// <summary>
    /// Shared key fragment, matched as a substring, for the sensor's own settings.
    /// </summary>
    private const string Atp = "Windows Advanced Threat Protection";
    /// <summary>
    /// Shared key fragment; the rules using it also hide the Controls, EcsConfigs, UpdateControl
    /// and SCC subkeys that contain it.
    /// </summary>
    private const string Features = @"Windows Defender\Features";

    // (Id, key, value-name pattern, reason, flag).
    //
    // A pattern is matched against the value NAME with * as a wildcard. A key is matched as a
    // substring of the path, so a rule with an empty key applies wherever the name appears.
    private static readonly (string Id, string Key, string Name, string Note, bool ForDefaults)[] Seeds =
    [
        ("intune-dirty", "PolicyManager", "*_Dirty", "Intune marks a setting dirty on every device sync. The value is not changing.", false),
        ("mde-heartbeat", "", "LastHeartbeatSystime", "Defender and MDE write the time of their last heartbeat.", false),
        ("mde-dlp-policy-sync", "", "dlpPolicyLastSuccessfulSyncTime", "MDE data-loss-prevention sync timestamp.", false),
        ("mde-dlp-config-sync", "", "dlpServiceConfigSyncTime", "MDE data-loss-prevention sync timestamp.", false),
        ("mde-sit-hashes", Atp, "ScopedVersionedSensitiveInfoTypesHashes", "MDE rewrites these hashes on every sync.", false),
        ("mde-epoch", "", "EpochResetCount", "Defender internal counter.", false),
        ("mde-mpfc", Features, "MpFC_*", "Defender feature-control state.", false),
        ("mde-features-tag", Features, "Tag", "Defender configuration ETag.", false),
        ("mde-features-config", Features, "Configuration", "Defender configuration hash.", false),
        ("mde-features-controls", @"Windows Defender\Features\Controls", "", "Defender feature-control state.", false),
        ("mde-features-ecs", @"Windows Defender\Features\EcsConfigs", "", "Defender cloud configuration state.", false),
        ("mde-features-update", @"Windows Defender\Features\UpdateControl", "", "Defender update-control state.", false),
        ("mde-sense-state", Atp, "SenseResourceManagerState", "MDE sensor resource state.", false),
        ("mde-lsa-diffs", Atp, "LsaAccountPolicyDiffs", "MDE account-policy snapshot.", false),
        ("mde-config-modules", @"Windows Advanced Threat Protection\ConfigurationModules", "", "MDE module version hashes.", false),
        ("fw-appcontainer", @"FirewallPolicy\RestrictedServices\AppIso", "", "Windows creates these firewall rules for Store apps.", false),
        ("mde-manifest-backup", @"Windows Defender\ManifestBackup", "", "Defender keeps a copy of its event-log manifest and rewrites it as it updates.", false),
        ("mde-dsroot", @"Windows Defender\DsRoot", "", "Defender's data-science engine writes its handles and endpoints each time it starts.", false),
        ("mde-service-start", @"Windows Defender", "ServiceStartStates", "Defender records its service start states.", false),
        ("mde-maps-failure", @"Windows Defender\Spynet", "LastMAPSFailureTime*", "Defender records when a cloud check last failed.", false),
        ("mde-scc-import", @"Windows Defender\Features\SCC", "", "Defender records when it last imported compliance data.", false),
        ("mde-dlp-print", Features, "DlpDisablePrintDetours", "Defender data-loss-prevention internal flag.", false),
        ("mde-dlp-epoch", Atp, "*EpochResetCount", "MDE data-loss-prevention internal counter.", false),
        ("mde-kernel-check", Atp, "KernelIntegrityCheckReportTime", "MDE writes the time of its last kernel integrity check.", false),
        ("mde-crash-recovery", Atp, "CrashRecovery", "MDE sensor crash-recovery state.", false),
        ("mde-update-endpoint", Atp, "SenseUpdateEndpointObjectId", "MDE sensor update state.", false),
        ("mde-capabilities", Atp, "Capabilities", "MDE sensor capability flags, rewritten on sync.", false),
        ("mde-aad-sid-cache", @"Windows Defender\Device Control", "AadSidCache", "Defender caches Entra account SIDs for Device Control.", false),
    ];

    /// <summary>
    /// Built once on first use; every fleet shares this one list and switches entries off by Id.
    /// </summary>
    public static IReadOnlyList<NoiseRule> Rules { get; } = Build();

    /// <summary>
    /// Each seed gives a registry rule, and except for fw- seeds a setting rule too, so 28 seeds
    /// with one fw- give 55 rules.
    /// </summary>
    private static List<NoiseRule> Build()
    {
        // Ids get the scope as prefix, e.g. registry:mde-epoch, so one seed can be switched off in
        // one scope only.
        var list = new List<NoiseRule>();
        foreach (var seed in Seeds)
        {
            // A firewall app-container rule is a registry rule only. Offering it in the setting
            // list too would find nothing there and look like a dead default.
            list.Add(new NoiseRule
            {
                Id = $"registry:{seed.Id}", Scope = NoiseScopes.Registry, Key = seed.Key,
                Name = seed.Name, Note = seed.Note, IsDefault = true,
            });
            // An fw- seed gets a registry rule only, so its setting rule is never built.
            if (!seed.Id.StartsWith("fw-", StringComparison.Ordinal))
            {
                list.Add(new NoiseRule
                {
                    Id = $"setting:{seed.Id}", Scope = NoiseScopes.Setting, Key = seed.Key,
                    Name = seed.Name, Note = seed.Note, IsDefault = true,
                });
            }
        }
        // Ids must stay stable: a fleet's DisabledDefaults refers to them.
        return list;
    }
}
