using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Intelligence;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Enforcement readiness: scores the hunted policy evaluations with
/// <see cref="AppControlRolloutReadinessService"/>, keeps each live score in the readiness history
/// so the trend shows whether the estate is getting closer to enforcement, and builds the
/// enforcement briefing from the events.
/// </summary>
public sealed class AppControlReadinessViewModel : INotifyPropertyChanged
{
    private readonly ReadinessHistoryStore _history;
    private object? _lastAssessed;
    private AppControlRolloutAssessment? _assessment;
    private ReadinessTrend _trend;
    private EnforcementBriefing? _briefing;
    private string _status = "Run a hunt with a policy comparison on Investigate > Advanced Hunting, then assess.";
    private bool _isSample;

    public AppControlReadinessViewModel() : this(new ReadinessHistoryStore(ReadinessHistoryStore.DefaultPath)) { }

    internal AppControlReadinessViewModel(ReadinessHistoryStore history)
    {
        _history = history;
        _trend = ReadinessHistoryStore.BuildTrend(_history.Load());
    }

    public AppControlRolloutAssessment? Assessment
    {
        get => _assessment;
        private set { _assessment = value; OnPropertyChanged(); }
    }

    /// <summary>The live scores so far, first to latest; sample runs never enter it.</summary>
    public ReadinessTrend Trend
    {
        get => _trend;
        private set { _trend = value; OnPropertyChanged(); }
    }

    public EnforcementBriefing? Briefing
    {
        get => _briefing;
        private set { _briefing = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); }
    }

    public bool IsSample
    {
        get => _isSample;
        private set { _isSample = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Assesses live evaluations when there are any and they are not the ones already assessed,
    /// so reopening the page does not add the same score to the history again.
    /// </summary>
    public void RefreshIfDataAvailable(IEnumerable<AdvancedHuntingPolicyEvaluation>? evaluations)
    {
        if (evaluations is null || ReferenceEquals(evaluations, _lastAssessed) || !evaluations.Any()) return;
        Assess(evaluations, isSample: false);
    }

    public void Assess(IEnumerable<AdvancedHuntingPolicyEvaluation>? evaluations, bool isSample)
    {
        var list = evaluations?.ToList();
        if (list is null || list.Count == 0)
        {
            Status = "No policy evaluations loaded. Run a hunt with a policy comparison on Investigate > Advanced Hunting, then return here.";
            return;
        }

        _lastAssessed = evaluations;
        var inventory = AppControlInventoryService.Build(list);
        var assessment = AppControlRolloutReadinessService.Assess(inventory);
        IsSample = isSample;
        Assessment = assessment;

        if (isSample)
        {
            Status = $"Sample data: {assessment.ScoreDisplay} ({assessment.Grade}). {assessment.Verdict}";
            return;
        }

        try
        {
            Trend = ReadinessHistoryStore.BuildTrend(_history.Append(new ReadinessSnapshot
            {
                TakenUtc = assessment.GeneratedUtc,
                Score = assessment.Score,
                Grade = assessment.Grade,
                PolicyCoverage = assessment.PolicyCoverage,
                SignedShare = assessment.SignedShare,
                DurableRuleShare = assessment.DurableRuleShare,
                ApplicationsObserved = inventory.TotalApplications,
                ApplicationsNeedingRules = inventory.ApplicationsNeedingRules,
                BlockerCount = assessment.BlockerCount,
                CoverageKnown = assessment.CoverageKnown,
            }));
            Status = $"{assessment.ScoreDisplay} ({assessment.Grade}). {assessment.Verdict}"
                     + (Trend.HasTrend ? $" {Trend.ScoreChange:+0;-0;0} since {Trend.First!.TakenUtc.ToLocalTime():d}." : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = $"{assessment.ScoreDisplay} ({assessment.Grade}). The readiness history could not be saved: {ex.Message}";
        }
    }

    public void BuildBriefing(IEnumerable<AdvancedHuntingEvent> events, IEnumerable<AdvancedHuntingPolicyEvaluation>? evaluations)
    {
        Briefing = EnforcementBriefingOrchestrator.PrepareForEnforcement(events, evaluations ?? Array.Empty<AdvancedHuntingPolicyEvaluation>());
        Status = Briefing.Headline;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
