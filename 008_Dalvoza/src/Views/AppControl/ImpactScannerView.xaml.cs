using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services.Demo;
using Dalvoza.ViewModels;

namespace Dalvoza.Views.AppControl;

public partial class ImpactScannerView : UserControl
{
    private readonly ImpactScannerViewModel _vm;

    public ImpactScannerView()
    {
        _vm = new ImpactScannerViewModel();
        InitializeComponent();
        DataContext = _vm;
        DemoAffordance.Apply(DemoButton);
    }

    /// <summary>Supplies the shared advanced-hunting policy evaluation results.</summary>
    public Func<IEnumerable<AdvancedHuntingPolicyEvaluation>>? EvaluationSource { get; set; }

    public void RefreshIfDataAvailable() => _vm.RefreshIfDataAvailable(EvaluationSource?.Invoke());

    /// <summary>
    /// The live scan passes no disposition index, while the sample scan passes 99 with the sample
    /// evaluations that carry dispositions; this view does not show what the index selects.
    /// </summary>
    private void Scan_Click(object sender, RoutedEventArgs e)
        => _vm.Scan(EvaluationSource?.Invoke(), dispositionIndex: null, isSample: false);

    private void Demo_Click(object sender, RoutedEventArgs e)
        => _vm.Scan(AppControlDemoData.EvaluationsWithDispositions(),
            99, isSample: true);
}
