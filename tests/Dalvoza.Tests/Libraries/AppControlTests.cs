using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Libraries;

public class AppControlCapabilitiesTests
{
    [Theory]
    [InlineData(AppControlCapability.PolicyInventory, AppControlManagementMode.VisibilityOnly, true)]
    [InlineData(AppControlCapability.PackageGeneration, AppControlManagementMode.Recommend, false)]   // mode below its minimum
    [InlineData(AppControlCapability.PackageGeneration, AppControlManagementMode.Generate, true)]
    [InlineData(AppControlCapability.IntuneMetadata, AppControlManagementMode.FullLifecycle, false)]  // not supported here
    [InlineData(AppControlCapability.Deployment, AppControlManagementMode.Disabled, false)]
    [InlineData(AppControlCapability.None, AppControlManagementMode.FullLifecycle, false)]
    public void IsAllowed_needs_the_switch_support_and_a_high_enough_mode(AppControlCapability capability, AppControlManagementMode mode, bool expected)
        => Assert.Equal(expected, AppControlCapabilities.IsAllowed(capability, mode, (AppControlCapability)0x1FFF));

    [Fact]
    public void A_switched_off_capability_is_refused_in_any_mode()
        => Assert.False(AppControlCapabilities.IsAllowed(AppControlCapability.Governance, AppControlManagementMode.FullLifecycle, AppControlCapability.PolicyInventory));
}

public class AppControlReviewWorkflowTests
{
    [Theory]
    [InlineData(AppControlReviewState.NeedsTriage, AppControlReviewAction.AssignOwner, null, AppControlReviewState.AwaitingOwner)]
    [InlineData(AppControlReviewState.AwaitingOwner, AppControlReviewAction.ProvideJustification, null, AppControlReviewState.NeedsTriage)]
    [InlineData(AppControlReviewState.NeedsTriage, AppControlReviewAction.RequestSecurityReview, null, AppControlReviewState.AwaitingSecurityReview)]
    [InlineData(AppControlReviewState.AwaitingSecurityReview, AppControlReviewAction.RecordSecurityReview, null, AppControlReviewState.AwaitingBoardDecision)]
    [InlineData(AppControlReviewState.AwaitingBoardDecision, AppControlReviewAction.Decide, AppControlDecisionOutcome.TemporaryException, AppControlReviewState.TemporaryException)]
    [InlineData(AppControlReviewState.AwaitingBoardDecision, AppControlReviewAction.Decide, null, AppControlReviewState.AwaitingBoardDecision)]
    [InlineData(AppControlReviewState.Denied, AppControlReviewAction.Reopen, null, AppControlReviewState.NeedsTriage)]
    [InlineData(AppControlReviewState.RuleApproved, AppControlReviewAction.Retire, null, AppControlReviewState.Retired)]
    [InlineData(AppControlReviewState.Approved, AppControlReviewAction.Comment, null, AppControlReviewState.Approved)]
    public void Next_moves_along_the_workflow(AppControlReviewState state, AppControlReviewAction action, AppControlDecisionOutcome? outcome, AppControlReviewState expected)
        => Assert.Equal(expected, AppControlReviewWorkflow.Next(state, action, outcome));

    [Theory]
    [InlineData(AppControlReviewState.Closed, AppControlReviewAction.Comment)]                  // final states take nothing
    [InlineData(AppControlReviewState.NeedsTriage, AppControlReviewAction.Decide)]              // only the Board stage decides
    [InlineData(AppControlReviewState.NeedsTriage, AppControlReviewAction.RecordSecurityReview)]
    [InlineData(AppControlReviewState.NeedsTriage, AppControlReviewAction.Retire)]
    [InlineData(AppControlReviewState.Approved, AppControlReviewAction.SendToBoard)]
    public void Next_refuses_a_step_the_state_does_not_allow(AppControlReviewState state, AppControlReviewAction action)
        => Assert.Null(AppControlReviewWorkflow.Next(state, action));

    [Theory]
    [InlineData(AppControlReviewAction.RecordTechnicalReview, FleetPermission.AppControlTechnicalReview)]
    [InlineData(AppControlReviewAction.Recertify, FleetPermission.AppControlBoardDecision)]
    [InlineData(AppControlReviewAction.Comment, FleetPermission.AppControlReview)]
    public void Each_action_needs_its_permission(AppControlReviewAction action, FleetPermission permission)
        => Assert.Equal(permission, AppControlReviewWorkflow.Requires(action));
}

public class AppControlRulesTests
{
    [Fact]
    public void A_level_set_flattens_to_its_non_set_parts_and_is_a_plan_only_with_steps()
    {
        var hash = new AppControlRuleDefinition { Kind = AppControlRuleKind.Hash };
        var set = new AppControlRuleDefinition { Kind = AppControlRuleKind.LevelSet, Parts = [hash, new AppControlRuleDefinition { Kind = AppControlRuleKind.LevelSet }] };
        Assert.Equal([hash], AppControlRules.Flatten(set));
        Assert.Equal([hash], AppControlRules.Flatten(hash));
        Assert.False(AppControlRules.IsPlan(set));
        Assert.True(AppControlRules.IsPlan(set with { Plan = [new AppControlRulePlanStep()] }));
        Assert.Equal("Plan (your rule order)", AppControlRules.Describe(set with { Plan = [new AppControlRulePlanStep()] }));
    }

    [Theory]
    [InlineData(AppControlDecisionOutcome.ApprovedWithConditions, AppControlRuleAction.Allow)]
    [InlineData(AppControlDecisionOutcome.TemporaryException, AppControlRuleAction.Allow)]
    [InlineData(AppControlDecisionOutcome.Denied, AppControlRuleAction.Deny)]
    [InlineData(AppControlDecisionOutcome.Deferred, null)]
    [InlineData(null, null)]
    public void The_decision_gives_the_rule_action(AppControlDecisionOutcome? decision, AppControlRuleAction? expected)
        => Assert.Equal(expected, AppControlRules.ActionFor(decision));

    [Fact]
    public void Approving_a_rule_is_a_separate_permission_from_proposing_it()
    {
        Assert.Equal(FleetPermission.AppControlRuleApproval, AppControlRules.Requires(AppControlRuleProposalAction.Reject));
        Assert.Equal(FleetPermission.AppControlRuleAuthor, AppControlRules.Requires(AppControlRuleProposalAction.Propose));
        Assert.Equal(CiPolicyLevel.FilePath, AppControlRules.LevelOf(AppControlRuleKind.ProtectedPath));
        Assert.Null(AppControlRules.LevelOf(AppControlRuleKind.LevelSet));
    }
}

public class AppControlStatesAndAlertsTests
{
    [Fact]
    public void Compliance_and_finding_slugs_parse_back_to_their_state()
    {
        Assert.All(AppControlStates.All, s => Assert.Equal(s, AppControlStates.Parse(AppControlStates.Slug(s).ToUpperInvariant())));
        Assert.All(AppControlFindings.All, f => Assert.Equal(f, AppControlFindings.Parse(AppControlFindings.Slug(f))));
        Assert.Null(AppControlStates.Parse("nope"));
        Assert.Null(AppControlFindings.Parse(""));
        Assert.Equal("policy list truncated, Windows build not reported",
            AppControlStates.Describe(AppControlCollectionGap.PolicyListTruncated | AppControlCollectionGap.OsBuildMissing));
    }

    [Theory]
    [InlineData(AppControlAlertState.Waiting, true)]
    [InlineData(AppControlAlertState.New, true)]
    [InlineData(AppControlAlertState.Resolved, false)]
    [InlineData(AppControlAlertState.Suppressed, false)]
    public void Alert_open_states(AppControlAlertState state, bool open)
    {
        Assert.Equal(open, AppControlAlerts.IsOpen(state));
        Assert.Equal(open, AppControlAlerts.OpenStates.Contains(state));
    }

    [Theory]
    [InlineData(" critical ", AppControlAlertSeverity.Critical)]
    [InlineData("3", null)]
    [InlineData("", null)]
    [InlineData("Severe", null)]
    public void Alert_parsing_takes_names_only(string value, AppControlAlertSeverity? expected)
        => Assert.Equal(expected, AppControlAlerts.ParseSeverity(value));

    [Fact]
    public void Impact_wording_depends_on_the_rule_action()
    {
        Assert.Equal("Would be unblocked", AppControlImpact.Describe(AppControlImpactOutcome.Applies, AppControlRuleAction.Allow));
        Assert.Equal("Would be blocked", AppControlImpact.Describe(AppControlImpactOutcome.Applies, AppControlRuleAction.Deny));
    }
}

public class AppControlPackagesAndDeploymentsTests
{
    [Fact]
    public void Package_lines_name_an_application_or_a_merge()
    {
        var app = Guid.NewGuid();
        var line = AppControlPackageLines.ForApplication(app);
        Assert.Equal(app, AppControlPackageLines.Application(line));
        Assert.False(AppControlPackageLines.IsMerge(line));
        Assert.True(AppControlPackageLines.IsMerge(AppControlPackageLines.NewMerge()));
        Assert.Null(AppControlPackageLines.Application("app:not-a-guid"));
        Assert.False(AppControlPackageLines.IsMerge(null));
    }

    [Theory]
    [InlineData(AppControlDeploymentState.AwaitingApproval, true)]
    [InlineData(AppControlDeploymentState.Validating, true)]
    [InlineData(AppControlDeploymentState.Completed, false)]
    [InlineData(AppControlDeploymentState.Rejected, false)]
    public void Deployment_is_open_until_validated(AppControlDeploymentState state, bool open)
        => Assert.Equal(open, AppControlDeployments.IsOpen(state));

    [Fact]
    public void Instructions_carry_the_package_hash_and_policy_for_the_channel()
    {
        Assert.Contains("ABC123", AppControlDeployments.Instructions(AppControlDeploymentChannel.Intune, "{P}", "1.0.0.1", "ABC123")[0]);
        Assert.Contains("{P}.cip", AppControlDeployments.Instructions(AppControlDeploymentChannel.LabScript, "{P}", "1.0.0.1", "ABC123")[0]);
        Assert.Contains("version 1.0.0.1", AppControlDeployments.Instructions(AppControlDeploymentChannel.CustomerProcess, "{P}", "1.0.0.1", "ABC123")[0]);
        Assert.Equal(0, AppControlDeployments.DefaultRings[0].MaxNewBlocks);
    }

    [Fact]
    public void An_expected_set_carries_every_policy_but_those_that_must_be_absent()
    {
        var keep = new AppControlExpectedPolicy { PolicyId = "a", Required = AppControlRequiredState.Present };
        var gone = new AppControlExpectedPolicy { PolicyId = "b", Required = AppControlRequiredState.Absent };
        var set = new AppControlExpectedSet { Policies = [keep, gone, keep with { PolicyId = "c", Required = AppControlRequiredState.Active }] };
        Assert.Equal(["a", "c"], set.Carried().Select(p => p.PolicyId));
        Assert.True(gone.MustBeAbsent());
        Assert.Equal("Must not be present", AppControlExpectedPolicies.Describe(AppControlRequiredState.Absent));
    }
}
