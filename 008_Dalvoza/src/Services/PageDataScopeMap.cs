/*
 * Holds one table that tells, for each page tag, whether the page's data follows a remote target,
 * stays on this machine, mixes both, or is not tied to any machine, with an optional note. For is
 * the only reader: it matches tags case-insensitively and gives FollowsTarget with no note for
 * blank or unlisted tags. Every entry whose scope is not FollowsTarget carries a note, while most
 * FollowsTarget entries have none. Since listed and unlisted tags can both yield FollowsTarget, a
 * page that reads local data must be added explicitly or it will be shown as following the target.
 */
namespace Dalvoza.Services;

/// <summary>
/// The single source of truth for "what does each page do when a remote target is selected".
///
/// Keys are page tags, not page names, because tags are the stable identifier.
/// Pages missing from the table follow the target.
/// </summary>
public static class PageDataScopeMap
{
    /// <summary>
    /// The keys are compared ordinal-ignore-case, so "overview" and "Overview" find the same entry.
    /// Entries go in through index initialisers, so a tag written twice silently replaces the
    /// earlier value instead of throwing at type load. Section headers group tags for reading only;
    /// lookup ignores them. Notes are plain sentences stored beside the scope and returned
    /// unchanged by For, so wording changes here reach callers without any other edit. Several
    /// tags, such as "Settings", have the same scope and note text, and each copy must be edited
    /// separately.
    /// </summary>
    private static readonly Dictionary<string, (PageDataScope Scope, string? Note)> _map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ---------------------------------------------------- device: live queries
            ["Overview"]                       = (PageDataScope.FollowsTarget, null),
            ["DeviceDetails"]                  = (PageDataScope.FollowsTarget, null),

            // ---------------------------------------------------- Device Control
            ["DCOverview"]                     = (PageDataScope.FollowsTarget, null),
            ["DCEvents"]                       = (PageDataScope.FollowsTarget, null),
            ["DCPolicies"]                     = (PageDataScope.FollowsTarget, null),
            ["Firewall"]                       = (PageDataScope.FollowsTarget, null),
            ["WfpEvents"]                      = (PageDataScope.LocalOnly,     "Reads the Security log on this computer."),
            ["WfpFilters"]                     = (PageDataScope.FollowsTarget, null),
            ["FirewallPolicies"]               = (PageDataScope.FollowsTarget, null),

            // ---------------------------------------------------- App Control
            ["AppControlOverview"]             = (PageDataScope.FollowsTarget, null),
            ["AppControlLogs"]                 = (PageDataScope.FollowsTarget, null),
            ["AppControlPolicyComparison"]     = (PageDataScope.FollowsTarget, null),
            ["AppControlPolicyMerge"]          = (PageDataScope.FollowsTarget, null),
            ["AppControlDeviceStatus"]         = (PageDataScope.FollowsTarget, null),
            ["WdacPolicies"]                   = (PageDataScope.FollowsTarget, null),
            ["MdePolicies"]                    = (PageDataScope.FollowsTarget, null),
            ["AllPolicies"]                    = (PageDataScope.FollowsTarget, null),

            // ---------------------------------------------------- Antivirus
            ["AVStatus"]                       = (PageDataScope.FollowsTarget, null),
            ["AVEvents"]                       = (PageDataScope.FollowsTarget, null),
            ["AVThreats"]                      = (PageDataScope.FollowsTarget, null),
            ["AsrEvents"]                      = (PageDataScope.FollowsTarget, null),
            ["LiveEvents"]                     = (PageDataScope.FollowsTarget, null),
            ["FwMigration"]                    = (PageDataScope.FollowsTarget, null),

            // ---------------------------------------------------- Posture & health (derived)
            ["AsrDashboard"]                   = (PageDataScope.PartiallyLocal,
                "Rule state and exclusions come from the target's registry. Get-MpPreference cannot be read remotely, so locally-set rules on the target are not shown."),
            ["SecurityScore"]                  = (PageDataScope.FollowsTarget,
                "Scored from the target's registry, WMI and admin share. Anything that cannot be read is marked 'Not determined' and excluded from the score rather than assumed."),
            ["Compliance"]                     = (PageDataScope.FollowsTarget,
                "STIG rules are evaluated against the target's registry."),
            ["Diagnostics"]                    = (PageDataScope.PartiallyLocal,
                "An existing support bundle is read from the target's admin share, but generating a new one is not supported remotely - 'Run MpCmdRun' always collects this machine. Imported MDEClientAnalyzer results describe whichever machine produced them."),
            ["HealthSnapshot"]                 = (PageDataScope.PartiallyLocal,
                "Derived from the data already loaded for the target, so any local-only inputs (such as Endpoint Posture Score checks) still reflect this machine."),

            // ---------------------------------------------------- Local-only by design
            ["FileScanner"]                    = (PageDataScope.LocalOnly,  "Scans this machine's file system against locally loaded policies."),
            ["CiTool"]                         = (PageDataScope.LocalOnly,  "Runs CiTool.exe from this machine's System32."),
            ["AppControlLocalPolicies"]        = (PageDataScope.LocalOnly,  "Enumerates the App Control policies active on this machine."),
            ["QuickActions"]                   = (PageDataScope.LocalOnly,  "Service control, scans, gpupdate and Intune sync all execute on this machine. They are disabled while a remote target is selected."),
            ["Networking"]                     = (PageDataScope.LocalOnly,  "Remote capture is not supported on this page - netsh trace runs on this machine. Use Tools > Advanced Networking to capture from the target."),

            // ---------------------------------------------------- Cloud / tenant-wide Advanced Hunting
            ["AppControlAdvancedHunting"]      = (PageDataScope.NotMachineSpecific, "Queries the Microsoft Defender cloud."),
            ["AppControlBlock"]                = (PageDataScope.NotMachineSpecific, "Analyses tenant-wide Advanced Hunting data from the Microsoft Defender cloud."),
            ["AppControlAllow"]                = (PageDataScope.NotMachineSpecific, "Analyses tenant-wide Advanced Hunting data from the Microsoft Defender cloud."),
            ["AppControlReadiness"]            = (PageDataScope.NotMachineSpecific, "Scores enforcement readiness from tenant-wide Advanced Hunting data and the loaded policies."),
            ["AppControlImpact"]               = (PageDataScope.NotMachineSpecific, "Simulates enforcement across the tenant using Advanced Hunting data and the loaded policies."),
            ["AppControlRuleRecommendations"]  = (PageDataScope.NotMachineSpecific, "Derived from Advanced Hunting events already loaded."),

            // ---------------------------------------------------- Files the operator supplies
            ["AppLockerMigration"]             = (PageDataScope.NotMachineSpecific, "Reads the AppLocker policy of this PC or an imported file. Nothing is changed."),
            ["PolicyAnalyzer"]                 = (PageDataScope.NotMachineSpecific, "Reads the policy files you import. Nothing is changed."),
            ["MachineInvestigator"]            = (PageDataScope.NotMachineSpecific, "Queries the Microsoft Defender cloud for the device you specify on this page."),

            // ---------------------------------------------------- Data already collected
            ["AiAnalysis"]                     = (PageDataScope.NotMachineSpecific, "Analyses data already collected."),

            // ---------------------------------------------------- Reference / configuration
            ["KnowledgeBase"]                  = (PageDataScope.NotMachineSpecific, "Reference documentation."),
            ["ComplianceSettings"]             = (PageDataScope.NotMachineSpecific, "Toolkit configuration."),
            ["Settings"]                       = (PageDataScope.NotMachineSpecific, "Toolkit configuration."),
        };

    /// <summary>
    /// Returns the scope for a page tag. Unknown tags follow the target rather than throwing:
    /// failing one page's badge lookup must never break navigation.
    /// </summary>
    public static (PageDataScope Scope, string? Note) For(string? pageTag)
        => !string.IsNullOrWhiteSpace(pageTag) && _map.TryGetValue(pageTag, out var v)
            ? v
            : (PageDataScope.FollowsTarget, null);
}
