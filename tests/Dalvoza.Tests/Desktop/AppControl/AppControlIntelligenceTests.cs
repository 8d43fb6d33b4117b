using System.Xml.Linq;
using Dalvoza.Intelligence;
using Dalvoza.Models;

namespace Dalvoza.Tests.Desktop.AppControl;

public class AppControlIntelligenceTests
{
    private static IReadOnlyList<ApplicationImpactGroup> Groups() =>
        AppControlEventAnalyzer.Analyze(AppControlCoreTests.Evaluations().Select(e => e.Event));

    [Fact]
    public void Events_are_grouped_into_applications_that_get_a_risk_score_and_allow_and_deny_recommendations()
    {
        var groups = Groups();
        var signed = Assert.Single(groups, g => g.Representative.FileName == "app.exe");
        var unsigned = Assert.Single(groups, g => g.Representative.FileName == "tool.exe");

        var unsignedRisk = ApplicationRiskScorer.Score(unsigned);
        Assert.True(unsignedRisk.Score > ApplicationRiskScorer.Score(signed).Score, unsignedRisk.Summary);
        Assert.Contains(unsignedRisk.Factors, f => f.Points > 0);

        var allow = AllowRuleRecommender.Recommend(signed);
        Assert.Equal(AppControlRuleType.Publisher, allow.Recommended!.Kind);
        Assert.Contains(AppControlCoreTests.IssuerTbs, allow.Recommended.Xml);
        var allowPlan = AllowPolicyPlanner.Plan(signed, allow.Recommended);
        Assert.NotEmpty(allowPlan.SignerBlocks);

        var deny = DenyRuleRecommender.Recommend(unsigned, groups);
        Assert.NotNull(deny.Recommended);
        Assert.True(deny.Recommended!.IsAvailable);
    }

    [Fact]
    public void Deployment_impact_and_enforcement_briefing_count_the_files_that_would_break()
    {
        var evaluations = AppControlCoreTests.Evaluations();
        var impact = DeploymentImpactAnalyzer.Analyze(evaluations, fleetDeviceCount: 20);
        Assert.True(impact.CoverageKnown);
        Assert.True(impact.ExpectedBlocks >= 2);
        Assert.Contains(impact.FailedApplications, f => f.DisplayName.Contains("tool", StringComparison.OrdinalIgnoreCase) || !f.IsSigned);
        Assert.Contains(impact.Issues, i => i.Severity == EnforcementIssueSeverity.Blocker || i.Severity == EnforcementIssueSeverity.High);

        var briefing = EnforcementBriefingOrchestrator.PrepareForEnforcement(evaluations.Select(e => e.Event), evaluations, 20);
        Assert.False(string.IsNullOrWhiteSpace(briefing.Headline));
        Assert.NotEmpty(briefing.Sections);
        Assert.NotEmpty(briefing.NextActions);
    }

    [Fact]
    public void Deny_plan_is_merged_into_a_policy_scenario()
    {
        var groups = Groups();
        var unsigned = groups.Single(g => g.Representative.FileName == "tool.exe");
        var deny = DenyRuleRecommender.Recommend(unsigned, groups);
        var plan = DenyPolicyPlanner.Plan(unsigned, deny.Recommended!);
        Assert.NotEmpty(plan.UmciFileRuleIds);
        Assert.Empty(plan.KmciFileRuleIds);

        XNamespace ns = "urn:schemas-microsoft-com:sipolicy";
        var policy = new XElement(ns + "SiPolicy", new XElement(ns + "SigningScenarios",
            new XElement(ns + "SigningScenario", new XAttribute("Value", "131"), new XAttribute("ID", "ID_KMCI"))));
        PolicyScenarioMerger.Merge(policy, ns, 12, "User mode", "ID_SIGNINGSCENARIO_UMCI", Array.Empty<string>(), plan.UmciFileRuleIds);
        PolicyScenarioMerger.Merge(policy, ns, 12, "User mode", "ID_SIGNINGSCENARIO_UMCI", Array.Empty<string>(), plan.UmciFileRuleIds);

        var scenarios = policy.Descendants(ns + "SigningScenario").ToList();
        Assert.Equal(2, scenarios.Count);
        var umci = scenarios.Single(s => (string?)s.Attribute("Value") == "12");
        Assert.Equal(plan.UmciFileRuleIds, umci.Descendants(ns + "FileRuleRef").Select(r => (string)r.Attribute("RuleID")!));
        Assert.Empty(scenarios.Single(s => (string?)s.Attribute("Value") == "131").Descendants(ns + "FileRuleRef"));
    }
}
