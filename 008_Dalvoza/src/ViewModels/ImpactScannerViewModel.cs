using System.Collections.ObjectModel;
using System.ComponentModel;
using Dalvoza.Intelligence;
using Dalvoza.Models;

namespace Dalvoza.ViewModels;

/// <summary>
/// Computed projection of how many fleet devices would fail if the loaded
/// baseline is enforced. Derived exclusively from AdvancedHuntingPolicyEvaluation.
/// </summary>
public sealed class ImpactScannerViewModel : INotifyPropertyChanged
{
    public ObservableCollection<FailedApplication>    FailedApplications { get; } = new();
    public ObservableCollection<EnforcementIssue>     Issues              { get; } = new();

    private DeploymentImpactReport? _report;
    public  DeploymentImpactReport? Report
    {
        get => _report;
        // Raises HasReport and ShowEmptyState too, because both are computed from Report and would
        // otherwise go stale in bindings.
        private set { _report = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasReport)); OnPropertyChanged(nameof(ShowEmptyState)); }
    }

    /// <summary>True only when a Compare has run and produced a real report.</summary>
    public bool HasReport => Report is { CoverageKnown: true };

    /// <summary>Empty state shows until there is a report to show.</summary>
    public bool ShowEmptyState => !HasReport;

    private string _status = "Run Compare on Investigate > Advanced Hunting, then scan here to see what enforcing would do.";
    public  string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    /// <summary>True when the report comes from the built-in demo fleet.</summary>
    private bool _isDemo;
    public bool IsDemo
    {
        get => _isDemo;
        private set { _isDemo = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Run the analyzer. fleetDeviceCount is the deployment cohort's total
    /// device count when known; pass null to leave it unknown.
    /// </summary>
    public void Scan(IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations,
                     int? fleetDeviceCount = null,
                     bool isDemo = false)
    {
        // Clears before analyzing, so a scan with no usable coverage leaves both lists empty
        // rather than showing the previous results.
        FailedApplications.Clear();
        Issues.Clear();
        // Set before the coverage check, so the demo flag reflects the latest scan even when no
        // report is produced.
        IsDemo = isDemo;

        DeploymentImpactReport report = DeploymentImpactAnalyzer.Analyze(evaluations, fleetDeviceCount);
        // A report without known coverage is dropped, which keeps HasReport false and the empty
        // state visible, with the analyzer's reason shown as the status.
        if (!report.CoverageKnown)
        {
            Report = null;
            Status = report.UnavailableReason;
            return;
        }

        foreach (FailedApplication app in report.FailedApplications) FailedApplications.Add(app);
        foreach (EnforcementIssue issue in report.Issues) Issues.Add(issue);
        // Assigned after the lists are filled so that anything reacting to Report sees complete
        // collections.
        Report = report;
        Status = $"{report.ApplicationsEvaluated:N0} application(s) evaluated at {report.GeneratedUtc:u}. " +
                 $"Verdict: {report.Verdict}.";
    }

    /// <summary>
    /// Rescan with new evaluation data if any is present. Intended for the
    /// evaluations-changed hook so the page updates without forcing navigation.
    /// </summary>
    public void RefreshIfDataAvailable(
        IEnumerable<AdvancedHuntingPolicyEvaluation>? evaluations)
    {
        // Null or empty input leaves the current report in place instead of clearing it to the
        // empty state.
        if (evaluations is not null && evaluations.Any())
        {
            // Rescans use the default unknown fleet count and non-demo mode, so a demo report
            // turns into a non-demo one.
            Scan(evaluations);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
