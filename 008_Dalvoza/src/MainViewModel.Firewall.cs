using System.Collections.ObjectModel;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.ViewModels;
using Microsoft.Win32;

namespace Dalvoza;

/// <summary>
/// Firewall rules (FirewallRuleService), profiles, the firewall log's drops and the WFP filter
/// count, with the filters the Firewall pages offer.
/// </summary>
public partial class MainViewModel
{
    private string _firewallFilterText = "";
    private string _firewallRuleFilterText = "";
    private string _firewallRuleDirectionFilter = "All";
    private string _firewallRuleActionFilter = "All";
    private bool _isLoadingFirewallRules;
    private string _firewallLoggingStatusMessage = "";
    private int? _wfpFilterCount;

    public ObservableCollection<FirewallRule> FirewallRules { get; } = new();
    public ObservableCollection<FirewallLogEntry> FirewallEvents { get; } = new();
    private readonly ObservableCollection<FirewallProfileStatus> _firewallProfiles = new();

    /// <summary>Each firewall profile's state and default actions.</summary>
    public IReadOnlyList<FirewallProfileStatus> FirewallProfileStatusesDisplay => _firewallProfiles;

    public bool IsLoadingFirewallRules { get => _isLoadingFirewallRules; private set => SetField(ref _isLoadingFirewallRules, value); }
    public string FirewallLoggingStatusMessage { get => _firewallLoggingStatusMessage; private set => SetField(ref _firewallLoggingStatusMessage, value); }

    /// <summary>Null when the count was not read, which is kept apart from a real count of zero.</summary>
    public int? WfpFilterCount { get => _wfpFilterCount; private set => SetField(ref _wfpFilterCount, value); }

    public string FirewallFilterText
    {
        get => _firewallFilterText;
        set { if (SetField(ref _firewallFilterText, value ?? "")) OnPropertyChanged(nameof(FilteredFirewallEvents)); }
    }

    public string FirewallRuleFilterText
    {
        get => _firewallRuleFilterText;
        set { if (SetField(ref _firewallRuleFilterText, value ?? "")) OnPropertyChanged(nameof(FilteredFirewallRules)); }
    }

    /// <summary>All, Inbound or Outbound.</summary>
    public string FirewallRuleDirectionFilter
    {
        get => _firewallRuleDirectionFilter;
        set { if (SetField(ref _firewallRuleDirectionFilter, string.IsNullOrWhiteSpace(value) ? "All" : value)) OnPropertyChanged(nameof(FilteredFirewallRules)); }
    }

    /// <summary>All, Allow or Block.</summary>
    public string FirewallRuleActionFilter
    {
        get => _firewallRuleActionFilter;
        set { if (SetField(ref _firewallRuleActionFilter, string.IsNullOrWhiteSpace(value) ? "All" : value)) OnPropertyChanged(nameof(FilteredFirewallRules)); }
    }

    public IEnumerable<FirewallLogEntry> FilteredFirewallEvents => FirewallEvents.Where(e =>
        Matches(FirewallFilterText, e.Action, e.Protocol, e.SourceIp, e.DestinationIp, e.Path,
            e.SourcePort?.ToString(), e.DestinationPort?.ToString()));

    public IEnumerable<FirewallRule> FilteredFirewallRules => FirewallRules.Where(r =>
        (FirewallRuleDirectionFilter == "All" || string.Equals(r.Direction, FirewallRuleDirectionFilter, StringComparison.OrdinalIgnoreCase))
        && (FirewallRuleActionFilter == "All" || string.Equals(r.Action, FirewallRuleActionFilter, StringComparison.OrdinalIgnoreCase))
        && Matches(FirewallRuleFilterText, r.DisplayName, r.Name, r.Group, r.Profile, r.Protocol, r.LocalPort, r.RemotePort, r.RemoteAddress));

    private async Task LoadFirewallRulesAsync(string? target)
    {
        IsLoadingFirewallRules = true;
        try
        {
            var rules = await Task.Run(() => new FirewallRuleService().GetRules(target));
            Replace(FirewallRules, rules);
            OnPropertyChanged(nameof(FilteredFirewallRules));
        }
        finally
        {
            IsLoadingFirewallRules = false;
        }
    }

    private void SetFirewallEvents(IEnumerable<FirewallLogEntry> events)
    {
        Replace(FirewallEvents, events);
        OnPropertyChanged(nameof(FilteredFirewallEvents));
    }

    /// <summary>
    /// The Security log's filtering platform connection events (002's WfpAuditReader, over the Wfp
    /// Events page's window) and what the audit policy lets it see. The reader sees this machine only.
    /// </summary>
    private async Task LoadFirewallDropsAsync(string? target)
    {
        SetFirewallEvents([]);
        if (target is not null)
        {
            FirewallLoggingStatusMessage = "Firewall events are read from this machine's Security log only.";
            return;
        }
        var result = await Task.Run(() => WfpAuditReader.Read(WfpEventsViewModel.WindowHours, WfpEventsViewModel.MaxEvents, CancellationToken.None));
        SetFirewallEvents(result.Entries.Select(ToFirewallLogEntry));
        FirewallLoggingStatusMessage = result.Status.Readiness switch
        {
            FirewallReadiness.Unsupported or FirewallReadiness.Error => "Firewall events cannot be read here. " + string.Join(" ", result.Notes),
            FirewallReadiness.NotEnabled => "Filtering platform auditing is off, so no firewall events are recorded (see Wfp Events).",
            _ => $"{result.Entries.Count:N0} firewall event(s) in the last {WfpEventsViewModel.WindowHours} hours"
                 + (result.Truncated ? " (newest shown)" : "")
                 + (result.Status.BlocksAudited ? "" : "; blocked connections are not audited") + ".",
        };
    }

    /// <summary>
    /// One audit event as a firewall log row. The reader keeps the local side in Local*; the row,
    /// like pfirewall.log, names the sender as the source, so an inbound event swaps the sides.
    /// </summary>
    internal static FirewallLogEntry ToFirewallLogEntry(WfpAuditReader.Entry e)
    {
        var inbound = e.Direction == "Inbound";
        return new FirewallLogEntry
        {
            Timestamp = e.Time.LocalDateTime,
            Action = e.Action,
            Protocol = e.Protocol,
            SourceIp = inbound ? e.RemoteAddress : e.LocalAddress,
            DestinationIp = inbound ? e.LocalAddress : e.RemoteAddress,
            SourcePort = inbound ? e.RemotePort : e.LocalPort,
            DestinationPort = inbound ? e.LocalPort : e.RemotePort,
            Info = inbound ? "RECEIVE" : e.Direction == "Outbound" ? "SEND" : "",
            Path = e.Application,
            Pid = e.ProcessId,
        };
    }

    private const string FirewallPolicyPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    private const string FirewallGroupPolicyPath = @"SOFTWARE\Policies\Microsoft\WindowsFirewall";

    /// <summary>
    /// Each profile's local settings, with Group Policy values (when set) as the effective ones.
    /// </summary>
    private async Task LoadFirewallProfilesAsync(string? target)
    {
        var profiles = await Task.Run(() =>
        {
            using var hive = target is null
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            var list = new List<FirewallProfileStatus>();
            foreach (var (name, key) in new[] { ("Domain", "DomainProfile"), ("Private", "StandardProfile"), ("Public", "PublicProfile") })
            {
                using var local = hive.OpenSubKey(FirewallPolicyPath + "\\" + key);
                using var policy = hive.OpenSubKey(FirewallGroupPolicyPath + "\\" + key);
                list.Add(ToProfileStatus(name,
                    local?.GetValue("EnableFirewall"), local?.GetValue("DefaultInboundAction"), local?.GetValue("DefaultOutboundAction"),
                    policy?.GetValue("EnableFirewall"), policy?.GetValue("DefaultInboundAction"), policy?.GetValue("DefaultOutboundAction")));
            }
            return list;
        });
        Replace(_firewallProfiles, profiles);
    }

    /// <summary>
    /// One profile from its registry values (DWORDs; 1 = on / block, 0 = off / allow). A Group
    /// Policy value, when present, wins over the local one.
    /// </summary>
    internal static FirewallProfileStatus ToProfileStatus(string profile,
        object? localEnabled, object? localInbound, object? localOutbound,
        object? policyEnabled, object? policyInbound, object? policyOutbound)
    {
        static string Action(object? v) => v is int i ? (i == 1 ? "Block" : "Allow") : "";
        var fromPolicy = policyEnabled is int || policyInbound is int || policyOutbound is int;
        return new FirewallProfileStatus
        {
            Profile = profile,
            Enabled = (policyEnabled ?? localEnabled) is int e && e != 0,
            InboundPolicy = Action(localInbound),
            OutboundPolicy = Action(localOutbound),
            EffectiveInbound = Action(policyInbound ?? localInbound),
            EffectiveOutbound = Action(policyOutbound ?? localOutbound),
            Source = fromPolicy ? "Group Policy" : "Local",
        };
    }
}
