using Dalvoza.Intelligence;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Block applications: groups the hunted events into applications, recommends the narrowest deny
/// rule that resists evasion for the chosen one (<see cref="DenyRuleRecommender"/>, measured
/// against every other observed application) and writes it as a deny policy.
/// </summary>
public sealed class BlockApplicationsViewModel : ApplicationPolicyViewModel<DenyRecommendation>
{
    /// <summary>
    /// A deny policy deployed beside other base policies must not block what it does not name:
    /// the allow-everything rule lets the rest through in both scenarios, and deny wins over it.
    /// </summary>
    internal const string AllowAllRuleId = "ID_ALLOW_A_1";
    private const string AllowAllRule = "<Allow ID=\"" + AllowAllRuleId + "\" FriendlyName=\"Allow everything not denied\" FileName=\"*\" />";

    private bool _isSample;

    public BlockApplicationsViewModel() : base("Run a hunt on Investigate > Advanced Hunting, or load the sample.") { }

    /// <summary>True while the list comes from the built-in sample rather than a hunt.</summary>
    public bool IsSample
    {
        get => _isSample;
        private set { _isSample = value; OnPropertyChanged(); }
    }

    /// <summary>Loads live events when there are any; none leaves what is shown in place.</summary>
    public void RefreshIfDataAvailable(IEnumerable<AdvancedHuntingEvent>? events)
    {
        var list = events?.ToList();
        if (list is { Count: > 0 }) Load(list, isSample: false);
    }

    public void Load(IEnumerable<AdvancedHuntingEvent> events, bool isSample)
    {
        var groups = AppControlEventAnalyzer.Analyze(events);
        IsSample = isSample;
        Show(groups);
        Status = groups.Count == 0
            ? "The events hold no application to block."
            : $"{groups.Count} application(s) observed{(isSample ? " (sample data)" : "")}. Choose one and generate its deny policy.";
    }

    /// <summary>
    /// Plans the recommended deny and writes it into a new base policy (audit mode, from the
    /// Default Windows template) that allows everything else.
    /// </summary>
    public void GeneratePolicy()
    {
        var target = SelectedApplication;
        var chosen = Recommendation?.Recommended;
        if (target is null) { Status = "Choose an application first."; return; }
        if (chosen is null)
        {
            Status = "No deny rule can be recommended for this application. " + Recommendation?.Rationale;
            return;
        }

        var plan = DenyPolicyPlanner.Plan(target, chosen);
        if (plan.IsEmpty) { Status = "The recommended rule produced nothing to write."; return; }

        var policyId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        GeneratedPolicyXml = AppControlPolicyTemplateService.BuildPolicy(
            AppControlPolicyTemplate.DefaultWindows,
            plan.FileRuleElements.Append(AllowAllRule),
            plan.SignerBlocks,
            plan.UmciFileRuleIds.Append(AllowAllRuleId),
            plan.KmciFileRuleIds.Append(AllowAllRuleId),
            Array.Empty<string>(),
            Array.Empty<string>(),
            plan.FriendlyName,
            policyId,
            policyId,
            plan.Provenance,
            plan.UmciDeniedSignerIds,
            plan.KmciDeniedSignerIds);
        Status = $"Generated {plan.FriendlyName}: {chosen.Title}." + (IsSample ? " Built from sample data." : "");
    }

    public void ReportCompileResult(bool success, string message) =>
        Status = (success ? "" : "Error: ") + message;

    /// <summary>
    /// The narrowest deny rule that resists evasion (<see cref="DenyRuleRecommender"/>), measured
    /// against every other observed application.
    /// </summary>
    protected override DenyRecommendation Recommend(ApplicationImpactGroup application)
        => DenyRuleRecommender.Recommend(application, Groups);
}
