using System.Collections.ObjectModel;
using System.Text.Json;
using System.Xml.Linq;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;

namespace Dalvoza;

/// <summary>
/// Device Control: its events, the policy groups and rules held in the Defender Policy Manager
/// configuration, and the edit / new-policy panels that DeviceControlPolicyWriterService writes back.
/// </summary>
public partial class MainViewModel
{
    private const string DeviceControlPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows Defender\Policy Manager";

    private string _dcFilter = "All";
    private string? _deviceControlPolicyStatus;
    private DeviceControlPolicyRule? _selectedDeviceControlRule;
    private bool _isDeviceEditorOpen;
    private bool _isAddPolicyPanelOpen;
    private int _addPolicyStep = 1;
    private string _addPolicyName = "";

    public ObservableCollection<DeviceControlEvent> DeviceControlEvents { get; } = new();
    public ObservableCollection<DeviceControlPolicyGroup> DeviceControlPolicyGroups { get; } = new();
    public ObservableCollection<DeviceControlPolicyRule> DeviceControlPolicyRules { get; } = new();

    /// <summary>Entries of the rule being edited.</summary>
    public ObservableCollection<EditablePolicyEntry> EditEntries { get; } = new();

    /// <summary>Entries of the policy being created.</summary>
    public ObservableCollection<EditablePolicyEntry> AddPolicyEntries { get; } = new();

    /// <summary>The events page's chip: All, Granted (some access granted) or Denied (some access denied).</summary>
    public string DcFilter
    {
        get => _dcFilter;
        set { if (SetField(ref _dcFilter, string.IsNullOrWhiteSpace(value) ? "All" : value)) OnPropertyChanged(nameof(FilteredDeviceControlEvents)); }
    }

    public IEnumerable<DeviceControlEvent> FilteredDeviceControlEvents => DcFilter switch
    {
        "Granted" => DeviceControlEvents.Where(e => !string.IsNullOrWhiteSpace(e.GrantedAccess)),
        "Denied" => DeviceControlEvents.Where(e => !string.IsNullOrWhiteSpace(e.DeniedAccess)),
        _ => DeviceControlEvents,
    };

    public string? DeviceControlPolicyStatus { get => _deviceControlPolicyStatus; private set => SetField(ref _deviceControlPolicyStatus, value); }

    public DeviceControlPolicyRule? SelectedDeviceControlRule { get => _selectedDeviceControlRule; set => SetField(ref _selectedDeviceControlRule, value); }

    public bool IsDeviceEditorOpen { get => _isDeviceEditorOpen; set => SetField(ref _isDeviceEditorOpen, value); }
    public bool IsAddPolicyPanelOpen { get => _isAddPolicyPanelOpen; set => SetField(ref _isAddPolicyPanelOpen, value); }

    /// <summary>1 = name and groups, 2 = entries.</summary>
    public int AddPolicyStep { get => _addPolicyStep; private set => SetField(ref _addPolicyStep, value); }

    public string AddPolicyName { get => _addPolicyName; set => SetField(ref _addPolicyName, value ?? ""); }

    /// <summary>
    /// The Security log's device events (002's DeviceControlEvents); its reader sees this machine only.
    /// </summary>
    private async Task LoadDeviceControlEventsAsync(string? target)
    {
        Replace(DeviceControlEvents, []);
        try
        {
            if (target is null)
                Replace(DeviceControlEvents, ToDeviceControlEvents(await Task.Run(() => Dalvoza.Services.Fleet.DeviceControlEvents.Collect(DateTimeOffset.UtcNow))));
        }
        finally
        {
            OnPropertyChanged(nameof(FilteredDeviceControlEvents));
        }
    }

    /// <summary>
    /// The reader's recent events (its JSON form, as the agent reports it) as the events page's rows:
    /// a device installation refused by policy (6423) is denied, a recognized device (6416) granted.
    /// </summary>
    internal static List<DeviceControlEvent> ToDeviceControlEvents(object collected)
    {
        var json = JsonSerializer.SerializeToElement(collected);
        if (!json.GetProperty("available").GetBoolean())
            throw new InvalidOperationException("the Security log could not be read (" + json.GetProperty("reason").GetString() + ")");
        return json.GetProperty("recent").EnumerateArray().Select(e =>
        {
            var blocked = e.GetProperty("blocked").GetBoolean();
            var time = e.GetProperty("timeUtc");
            return new DeviceControlEvent
            {
                Timestamp = time.ValueKind == JsonValueKind.Null ? default : time.GetDateTime().ToLocalTime(),
                InstancePathId = string.Join(" · ", new[] { e.GetProperty("Description").GetString(), e.GetProperty("ClassName").GetString() }.Where(v => v is not null)),
                GrantedAccess = blocked ? "" : "Recognized",
                DeniedAccess = blocked ? "Installation" : "",
            };
        }).ToList();
    }

    // ---- edit panel ------------------------------------------------------------------------------

    public void OpenEditPanel()
    {
        var rule = SelectedDeviceControlRule ?? DeviceControlPolicyRules.FirstOrDefault();
        if (rule is null)
        {
            StatusText = "There is no Device Control policy rule to edit.";
            return;
        }
        SelectedDeviceControlRule = rule;
        Replace(EditEntries, rule.Entries.Select(CopyEntry));
        IsAddPolicyPanelOpen = false;
        IsDeviceEditorOpen = true;
    }

    public void CloseEditPanel()
    {
        IsDeviceEditorOpen = false;
        EditEntries.Clear();
    }

    public void AddEditEntry() => EditEntries.Add(new EditablePolicyEntry());

    public void RemoveEditEntry(EditablePolicyEntry entry) => EditEntries.Remove(entry);

    public async Task SavePolicyChangesAsync()
    {
        if (SelectedDeviceControlRule is not { } rule) return;
        var (success, message) = await new DeviceControlPolicyWriterService().UpdatePolicyRuleAsync(
            rule.Id, rule.Name, rule.IncludedGroupIds, rule.ExcludedGroupIds, EditEntries.ToList());
        StatusText = message;
        if (!success) return;
        CloseEditPanel();
        await LoadDeviceControlPolicyAsync(IsRemote ? EffectiveTargetMachine : null);
    }

    // ---- new-policy panel ------------------------------------------------------------------------

    public void OpenAddPolicyPanel()
    {
        AddPolicyName = "";
        AddPolicyEntries.Clear();
        AddPolicyStep = 1;
        IsDeviceEditorOpen = false;
        IsAddPolicyPanelOpen = true;
    }

    public void CloseAddPolicyPanel()
    {
        IsAddPolicyPanelOpen = false;
        AddPolicyEntries.Clear();
    }

    public void AddPolicyNextStep()
    {
        if (AddPolicyStep == 1 && string.IsNullOrWhiteSpace(AddPolicyName))
        {
            StatusText = "Give the new policy a name first.";
            return;
        }
        AddPolicyStep = Math.Min(2, AddPolicyStep + 1);
    }

    public void AddPolicyPreviousStep() => AddPolicyStep = Math.Max(1, AddPolicyStep - 1);

    public void AddPolicyAddEntry() => AddPolicyEntries.Add(new EditablePolicyEntry());

    public void AddPolicyRemoveEntry(EditablePolicyEntry entry) => AddPolicyEntries.Remove(entry);

    /// <summary>Creates the rule over the selected rule's groups (or none) with the new entries.</summary>
    public async Task CreatePolicyAsync()
    {
        if (string.IsNullOrWhiteSpace(AddPolicyName))
        {
            StatusText = "Give the new policy a name first.";
            return;
        }
        var included = SelectedDeviceControlRule?.IncludedGroupIds ?? new List<string>();
        var excluded = SelectedDeviceControlRule?.ExcludedGroupIds ?? new List<string>();
        var (success, message) = await new DeviceControlPolicyWriterService().CreatePolicyRuleAsync(
            AddPolicyName.Trim(), included, excluded, AddPolicyEntries.ToList());
        StatusText = message;
        if (!success) return;
        CloseAddPolicyPanel();
        await LoadDeviceControlPolicyAsync(IsRemote ? EffectiveTargetMachine : null);
    }

    private static EditablePolicyEntry CopyEntry(EditablePolicyEntry e) => new()
    {
        OriginalId = e.OriginalId,
        AccessLevel = e.AccessLevel,
        AccessMask = e.AccessMask,
        ComputerSid = e.ComputerSid,
        UserSid = e.UserSid,
    };

    // ---- loading ---------------------------------------------------------------------------------

    private async Task LoadDeviceControlPolicyAsync(string? target)
    {
        var (groupsXml, rulesXml) = await Task.Run(() =>
        {
            using var hive = target is null
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, target);
            using var key = hive.OpenSubKey(DeviceControlPolicyPath);
            return (key?.GetValue("PolicyGroups") as string, key?.GetValue("PolicyRules") as string);
        });

        var groups = ParseDeviceControlGroups(groupsXml);
        var rules = ParseDeviceControlRules(rulesXml);
        Replace(DeviceControlPolicyGroups, groups);
        Replace(DeviceControlPolicyRules, rules);
        DeviceControlPolicyStatus = rules.Count == 0 && groups.Count == 0
            ? "No Device Control policy is configured."
            : $"{rules.Count} policy rule(s) over {groups.Count} group(s).";
    }

    /// <summary>The Group elements of a PolicyGroups document; empty for blank text.</summary>
    internal static List<DeviceControlPolicyGroup> ParseDeviceControlGroups(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return new List<DeviceControlPolicyGroup>();
        return XDocument.Parse(xml).Descendants("Group").Select(g => new DeviceControlPolicyGroup
        {
            Id = (string?)g.Attribute("Id") ?? "",
            MatchType = (string?)g.Element("MatchType") ?? "",
            Descriptors = g.Element("DescriptorIdList")?.Elements().Select(d => $"{d.Name.LocalName}={d.Value}").ToList() ?? new List<string>(),
        }).ToList();
    }

    /// <summary>The PolicyRule elements of a PolicyRules document, in the form the writer writes back.</summary>
    internal static List<DeviceControlPolicyRule> ParseDeviceControlRules(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return new List<DeviceControlPolicyRule>();
        return XDocument.Parse(xml).Descendants("PolicyRule").Select(r => new DeviceControlPolicyRule
        {
            Id = (string?)r.Attribute("Id") ?? "",
            Name = (string?)r.Element("Name") ?? "",
            IncludedGroupIds = r.Element("IncludedIdList")?.Elements("GroupId").Select(g => g.Value).ToList() ?? new List<string>(),
            ExcludedGroupIds = r.Element("ExcludedIdList")?.Elements("GroupId").Select(g => g.Value).ToList() ?? new List<string>(),
            Entries = r.Elements("Entry").Select(e => new EditablePolicyEntry
            {
                OriginalId = (string?)e.Attribute("Id") ?? "",
                AccessLevel = ((string?)e.Element("Type")) switch
                {
                    "Deny" => 1,
                    "AuditAllowed" => 2,
                    "AuditDenied" => 3,
                    _ => 0,
                },
                AccessMask = int.TryParse((string?)e.Element("AccessMask"), out var mask) ? mask : 0,
                ComputerSid = (string?)e.Element("ComputerSid") ?? "",
                UserSid = (string?)e.Element("Sid") ?? "",
            }).ToList(),
        }).ToList();
    }
}
