using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Demo;

namespace Dalvoza;

/// <summary>
/// Demo data (DemoDataFactory) in place of the machine's own state, for showing the pages without
/// a managed device. Switching it off refreshes from the machine again.
/// </summary>
public partial class MainViewModel
{
    private bool _isDemoDataLoaded;

    /// <summary>Set by the header's Demo data toggle; the toggle then loads demo or live data.</summary>
    public bool IsDemoDataLoaded
    {
        get => _isDemoDataLoaded;
        set { if (SetField(ref _isDemoDataLoaded, value)) OnPropertyChanged(nameof(RunModeDisplay)); }
    }

    public void LoadDemoData()
    {
        SetAsrRules(DemoDataFactory.AsrRuleStates().Rules);
        Replace(AsrRecentEvents, DemoDataFactory.AsrEvents().OrderByDescending(e => e.Timestamp).Take(10));
        Replace(DefenderPolicies, DemoDataFactory.DefenderPolicies());
        OnPropertyChanged(nameof(FilteredDefenderPolicies));
        Replace(DeviceControlEvents, DemoDataFactory.DeviceControlEvents());
        OnPropertyChanged(nameof(FilteredDeviceControlEvents));
        SetFirewallEvents(DemoDataFactory.FirewallEvents());
        Replace(FirewallRules, DemoDataFactory.FirewallRules());
        OnPropertyChanged(nameof(FilteredFirewallRules));
        WfpFilterCount = (int)DemoDataFactory.WfpFilters().TotalFilterCount;
        CurrentSystem = new SystemInfo { MachineName = "DEMO-WORKSTATION", CurrentUser = "DEMO\\analyst", JoinType = "Demo" };
        LastRefreshed = DateTime.Now;
        StatusText = "Demo data loaded. Switch Demo data off to read this machine again.";
    }
}
