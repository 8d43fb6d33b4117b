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
    /// The live scan leaves the fleet device count unknown, while the sample scan passes a cohort
    /// of 99 devices with the sample evaluations that carry dispositions.
    /// </summary>
    private void Scan_Click(object sender, RoutedEventArgs e)
        => _vm.Scan(EvaluationSource?.Invoke(), fleetDeviceCount: null, isDemo: false);

    private void Demo_Click(object sender, RoutedEventArgs e)
        => _vm.Scan(AppControlDemoData.EvaluationsWithDispositions(),
            99, isDemo: true);
}
