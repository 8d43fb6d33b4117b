using System.Collections.ObjectModel;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>
/// The Compliance page: the Defender antivirus and firewall STIG checks against the target.
/// </summary>
public partial class MainViewModel
{
    private string _complianceSummaryDisplay = "";

    public ObservableCollection<ComplianceItem> ComplianceItems { get; } = new();

    /// <summary>Share of the configured controls that comply, or null before a check has run.</summary>
    public double? CompliancePercentage => ComputeCompliancePercentage(ComplianceItems);

    public string ComplianceSummaryDisplay { get => _complianceSummaryDisplay; private set => SetField(ref _complianceSummaryDisplay, value); }

    /// <summary>Starts the compliance check; the page's Reload button calls this.</summary>
    public void LoadCompliancePolicy() => _ = LoadComplianceAsync();

    internal async Task LoadComplianceAsync()
    {
        var target = IsRemote ? EffectiveTargetMachine : null;
        var domainJoined = CurrentSystem?.JoinType?.Contains("Domain", StringComparison.OrdinalIgnoreCase) == true;
        string? avError = null, fwError = null;
        var items = await Task.Run(() =>
        {
            var av = DefenderAvStigComplianceService.Evaluate(target!, out avError).ToList();
            var fw = DefenderFirewallStigComplianceService.Evaluate(domainJoined, isWorkstation: true, target, out fwError).ToList();
            return av.Concat(fw).ToList();
        });
        SetComplianceItems(items);
        var error = string.Join(" ", new[] { avError, fwError }.Where(e => !string.IsNullOrWhiteSpace(e)));
        if (error.Length > 0) ComplianceSummaryDisplay += " " + error;
    }

    private void SetComplianceItems(IEnumerable<ComplianceItem> items)
    {
        Replace(ComplianceItems, items);
        OnPropertyChanged(nameof(CompliancePercentage));
        ComplianceSummaryDisplay = BuildComplianceSummary(ComplianceItems);
    }

    /// <summary>Controls marked "Not configured" as required are left out of the share.</summary>
    internal static double? ComputeCompliancePercentage(IReadOnlyCollection<ComplianceItem> items)
    {
        var counted = items.Where(i => i.RequiredDisplay != "Not configured").ToList();
        return counted.Count == 0 ? null : 100.0 * counted.Count(i => i.Compliant) / counted.Count;
    }

    internal static string BuildComplianceSummary(IReadOnlyCollection<ComplianceItem> items)
    {
        var pct = ComputeCompliancePercentage(items);
        if (pct is null) return "No compliance check has run.";
        var failing = items.Count(i => i.RequiredDisplay != "Not configured" && !i.Compliant);
        return $"{pct:0}% compliant: {failing} of {items.Count(i => i.RequiredDisplay != "Not configured")} control(s) need attention.";
    }
}
