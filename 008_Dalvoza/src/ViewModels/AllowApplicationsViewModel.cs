using Dalvoza.Intelligence;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Allow applications: groups the block / audit events an existing policy produced into
/// applications, recommends the most durable allow rule for the chosen one
/// (<see cref="AllowRuleRecommender"/>) and writes it as a supplemental policy for the policy that
/// blocked it.
/// </summary>
public sealed class AllowApplicationsViewModel : ApplicationPolicyViewModel<AllowRecommendation>
{
    private bool _isDemo;

    public AllowApplicationsViewModel() : base("Run a hunt on Investigate > Advanced Hunting, or load the demo data.") { }

    /// <summary>True while the list comes from the demo data rather than a hunt.</summary>
    public bool IsDemo
    {
        get => _isDemo;
        private set { _isDemo = value; OnPropertyChanged(); }
    }

    /// <summary>Loads live events when there are any; none leaves what is shown in place.</summary>
    public void RefreshIfDataAvailable(IEnumerable<AdvancedHuntingEvent>? events)
    {
        var list = events?.ToList();
        if (list is { Count: > 0 }) Load(list, withDemoFlag: false);
    }

    public void Load(IEnumerable<AdvancedHuntingEvent> events, bool withDemoFlag)
    {
        var groups = AppControlEventAnalyzer.Analyze(events);
        IsDemo = withDemoFlag;
        Show(groups);
        Status = groups.Count == 0
            ? "The events hold no blocked or audited application."
            : $"{groups.Count} application(s) observed{(withDemoFlag ? " (demo data)" : "")}. Choose one and generate its allow policy.";
    }

    /// <summary>
    /// Plans the recommended allow rule and writes it into a new supplemental policy whose base is
    /// the policy that blocked the application; without a recorded policy ID the base is the SDK
    /// AllowAll ID, which has to be replaced before deploying.
    /// </summary>
    public void GeneratePolicy()
    {
        var target = SelectedApplication;
        var chosen = Recommendation?.Recommended;
        if (target is null) { Status = "Choose an application first."; return; }
        if (chosen is null)
        {
            Status = "No allow rule can be recommended for this application. " + Recommendation?.Rationale;
            return;
        }

        var plan = AllowPolicyPlanner.Plan(target, chosen);
        if (plan.IsEmpty) { Status = "The recommended rule produced nothing to write."; return; }

        var blockingPolicy = Guid.TryParse(target.Representative.PolicyId, out var pid)
            ? "{" + pid.ToString().ToUpperInvariant() + "}"
            : null;
        GeneratedPolicyXml = AppControlPolicyTemplateService.BuildPolicy(
            AppControlPolicyTemplate.EmptySupplemental,
            plan.FileRuleElements,
            plan.SignerBlocks,
            plan.UmciFileRuleIds,
            plan.KmciFileRuleIds,
            plan.UmciAllowedSignerIds,
            plan.KmciAllowedSignerIds,
            plan.FriendlyName,
            "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
            blockingPolicy ?? AdvancedHuntingViewModel.AllowAllBasePolicyId,
            plan.Provenance);
        Status = $"Generated {plan.FriendlyName}: {chosen.Title}, supplementing "
                 + (blockingPolicy is null
                     ? "the SDK AllowAll base - REPLACE the BasePolicyID before deploying."
                     : $"{target.Representative.PolicyName ?? blockingPolicy} {blockingPolicy}.")
                 + (IsDemo ? " Built from demo data." : "");
    }

    public void ReportResult(string message) => Status = message;

    /// <summary>The most durable allow rule for the application (<see cref="AllowRuleRecommender"/>).</summary>
    protected override AllowRecommendation Recommend(ApplicationImpactGroup application)
        => AllowRuleRecommender.Recommend(application);
}
