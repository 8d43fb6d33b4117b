using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Intelligence;
using Dalvoza.Models;

namespace Dalvoza.ViewModels;

/// <summary>
/// Rule recommendations: one reviewed recommendation per application in the block log, ordered by
/// risk (<see cref="AppControlRecommendationEngine"/>). Nothing here is built or deployed; it only
/// shows what was found and why each rule is suggested.
/// </summary>
public sealed class AppControlRecommendationsViewModel : INotifyPropertyChanged
{
    private string _status = "Run a hunt on Investigate > Advanced Hunting, then analyze.";
    private bool _isDemo;

    public ObservableCollection<ApplicationRecommendation> Recommendations { get; } = new();

    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    public bool IsDemo
    {
        get => _isDemo;
        private set { _isDemo = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Null means no block log is behind the page yet, which is told apart from a log with nothing
    /// in it; either leaves no recommendations. The device count is of endpoints, when known.
    /// </summary>
    public void Analyze(IEnumerable<AdvancedHuntingEvent>? events, int? fleetDeviceCount, bool isDemo)
    {
        Recommendations.Clear();
        IsDemo = isDemo;
        if (events is null)
        {
            Status = "Nothing to analyse yet: no block log is loaded. Run a hunt on Investigate > Advanced Hunting.";
            return;
        }

        var recommendations = AppControlRecommendationEngine.Recommend(events, fleetDeviceCount);
        foreach (var r in recommendations) Recommendations.Add(r);
        if (recommendations.Count == 0)
        {
            Status = "The block log holds no application that needs a rule.";
            return;
        }

        var review = recommendations.Count(r => r.RequiresReview);
        Status = $"{recommendations.Count} application(s), highest risk first"
                 + (fleetDeviceCount is int n ? $", across {n:N0} reporting endpoint(s)" : "")
                 + $". {review} need a person to review the rule."
                 + (isDemo ? " Demo data." : "");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
