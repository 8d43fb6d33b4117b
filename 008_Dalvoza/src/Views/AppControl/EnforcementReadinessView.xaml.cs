using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services.Demo;
using Dalvoza.ViewModels;

namespace Dalvoza.Views.AppControl;

public partial class EnforcementReadinessView : UserControl
{
    private readonly AppControlReadinessViewModel _vm;

    public EnforcementReadinessView()
    {
        _vm = new AppControlReadinessViewModel();
        InitializeComponent();
        DataContext = _vm;
        DemoAffordance.Apply(DemoButton);
    }

    /// <summary>Supplies the advanced-hunting policy evaluation results.</summary>
    public Func<IEnumerable<AdvancedHuntingPolicyEvaluation>>? EvaluationSource { get; set; }

    /// <summary>Supplies the advanced-hunting events that back the briefing sections.</summary>
    public Func<IEnumerable<AdvancedHuntingEvent>>? EventSource { get; set; }

    public void RefreshIfDataAvailable() => _vm.RefreshIfDataAvailable(EvaluationSource?.Invoke());

    private void Assess_Click(object sender, RoutedEventArgs e)
        => _vm.Assess(EvaluationSource?.Invoke(), isSample: false);

    private void Demo_Click(object sender, RoutedEventArgs e)
        => _vm.Assess(AppControlDemoData.Evaluations(), isSample: true);

    private void Briefing_Click(object sender, RoutedEventArgs e)
    {
        var events = EventSource?.Invoke();
        // An empty sequence is treated like a missing one, so the briefing is never built from
        // zero events.
        if (events is null || !events.Any())
        {
            // No live events (the user did not run a hunt this session). With
            // demo data turned on, show the full sections rather than an empty
            // briefing, so the demo environment shows every section.
            if (!DemoAffordance.IsEnabled)
            {
                _vm.Status = "No events loaded. Run a hunt on Investigate > Advanced Hunting, then return here.";
                return;
            }
            // The demo path uses sample evaluations that carry dispositions, so the sections
            // depending on them are filled too.
            _vm.BuildBriefing(AppControlDemoData.Events(), AppControlDemoData.EvaluationsWithDispositions());
            return;
        }

        // Here the evaluations come from the live source and may be null if no source is set.
        _vm.BuildBriefing(events, EvaluationSource?.Invoke());
    }
}
