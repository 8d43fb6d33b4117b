namespace Dalvoza;

/// <summary>
/// The main window's pages: each navigation tag and the name of the panel element (in
/// MainWindow.xaml) that NavigateToPanel shows for it.
/// </summary>
internal static class MainWindowPanels
{
    /// <summary>The 47 pages, in the order the navigation tree lists them.</summary>
    internal static readonly string[] PageTags =
    [
        "Overview", "DeviceDetails", "SecurityScore", "QuickActions", "HealthSnapshot", "LiveEvents", "Diagnostics",
        "AVStatus", "AVEvents", "AVThreats",
        "AsrDashboard", "AsrEvents",
        "DCOverview", "DCEvents", "DCPolicies",
        "Firewall", "FirewallPolicies", "WfpFilters", "WfpEvents", "FwMigration", "Networking",
        "AppControlOverview", "AppControlLogs", "AppControlDeviceStatus", "AppControlLocalPolicies",
        "AppControlPolicyComparison", "AppControlPolicyMerge", "AppControlAdvancedHunting", "AppControlBlock",
        "AppControlAllow", "AppControlRuleRecommendations", "AppControlReadiness", "AppControlImpact",
        "AppLockerMigration", "PolicyAnalyzer", "WdacPolicies", "CiTool", "FileScanner",
        "MdePolicies", "AllPolicies", "Compliance", "ComplianceSettings",
        "KnowledgeBase", "MachineInvestigator", "AiAnalysis", "Settings", "AppUpdates",
    ];

    /// <summary>
    /// Every page tag with its panel's name: <c>&lt;Tag&gt;Panel</c>, except FwMigration, whose
    /// panel is FwMigrationPanel2 (the name the code-behind finds it by).
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildPanelMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var tag in PageTags)
        {
            map[tag] = tag == "FwMigration" ? "FwMigrationPanel2" : tag + "Panel";
        }
        return map;
    }
}
