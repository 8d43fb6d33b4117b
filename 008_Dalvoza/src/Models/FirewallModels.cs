/*
 * Wraps firewall rules in observable models so a migration screen can tick rules one by one or a
 * whole source group at once, and defines the JSON shape of a rule sent to Intune.
 * MigrationFirewallRule holds one FirewallRule, passes its fields through read-only and adds a
 * selection flag. FirewallRuleSourceGroup owns a list of these wrappers and pushes its own
 * selection down to every one of them. Counts and headers in a group are computed on each read, so
 * a change to one rule's flag only reaches the group's SelectedCount after RefreshSelectedCount is
 * called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Dalvoza.Services;

namespace Dalvoza.Models;

/// <summary>
/// Observable wrapper around FirewallRule with a checkbox for selective migration.
/// </summary>
public sealed class MigrationFirewallRule : INotifyPropertyChanged
{
    /// <summary>
    /// Every wrapped rule starts selected, so by default a migration includes everything until the
    /// user unticks it.
    /// </summary>
    private bool _isSelected = true;

    public FirewallRule Rule { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    // Proxy properties for binding
    public string DisplayName => Rule.DisplayName;
    /// <summary>
    /// These pass-throughs raise no PropertyChanged of their own; only IsSelected notifies
    /// bindings.
    /// </summary>
    public string Direction => Rule.Direction;
    public string Action => Rule.Action;
    public string Profile => Rule.Profile;
    public string Protocol => Rule.Protocol;
    public string LocalPort => Rule.LocalPort;
    public string RemotePort => Rule.RemotePort;
    public string Program => Rule.Program;
    public bool Enabled => Rule.Enabled;
    public string EnabledDisplay => Rule.EnabledDisplay;

    public MigrationFirewallRule(FirewallRule rule)
    {
        Rule = rule;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A source group showing all rules from a specific software/component.
/// </summary>
public sealed class FirewallRuleSourceGroup : INotifyPropertyChanged
{
    public string SourceName { get; set; } = "";
    public string SourceType { get; set; } = "";
    /// <summary>
    /// Replacing the list raises no notification, so bindings on RuleCount, SelectedCount or
    /// DisplayHeader keep their old values until something else refreshes them.
    /// </summary>
    public List<MigrationFirewallRule> Rules { get; set; } = new();

    /// <summary>
    /// The group starts selected, like the wrappers' own default, so the group flag and its members
    /// agree when the group is built; groups start collapsed.
    /// </summary>
    private bool _isSelected = true;
    private bool _isExpanded;

    public int RuleCount => Rules.Count;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                // Each member's own setter fires, so the rule rows redraw too; e.g. unticking a
                // group of 5 leaves SelectedCount at 0.
                foreach (var rule in Rules) rule.IsSelected = value;
                OnPropertyChanged();
                // SelectedCount is computed, so it has to be announced explicitly after the
                // cascade.
                OnPropertyChanged(nameof(SelectedCount));
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Walks Rules on every read, e.g. 3 of 5 ticked gives 3.
    /// </summary>
    public int SelectedCount => Rules.Count(r => r.IsSelected);

    /// <summary>
    /// An empty SourceName falls back to the source type in brackets, e.g. "" with type "Service"
    /// and 12 rules gives "[Service] (12 rules)".
    /// </summary>
    public string DisplayHeader => !string.IsNullOrEmpty(SourceName)
        ? $"{SourceName} ({RuleCount} rules)"
        : $"[{SourceType}] ({RuleCount} rules)";

    /// <summary>
    /// Strictly greater than 150: a group of exactly 150 gets no warning, 151 does.
    /// </summary>
    public bool HasWarning => RuleCount > 150;
    public string WarningText => HasWarning
        ? $"⚠ This source has {RuleCount} rules which exceeds the Intune limit of 150 per policy. Rules will be split into multiple policies."
        : "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Call after toggling a single rule; it re-announces SelectedCount only and leaves the group's
    /// IsSelected unchanged.
    /// </summary>
    public void RefreshSelectedCount() => OnPropertyChanged(nameof(SelectedCount));
}

/// <summary>
/// Result of pushing a firewall policy to Intune.
/// </summary>
public sealed class MigrationPushResult
{
    public bool Success { get; set; }
    public string PolicyId { get; set; }
    public string PolicyName { get; set; } = "";
    public int RuleCount { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Intune-compatible firewall rule setting value.
/// </summary>
public sealed class IntuneFirewallRuleSetting
{
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "";

    /// <summary>
    /// Defaults to an action whose Type is "allowed".
    /// </summary>
    [JsonPropertyName("action")]
    public IntuneFirewallAction Action { get; set; } = new();

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Whether these null properties are written as JSON nulls or left out depends on the
    /// serializer options used.
    /// </summary>
    [JsonPropertyName("protocol")]
    public int? Protocol { get; set; }

    [JsonPropertyName("localPortRanges")]
    public List<string>? LocalPortRanges { get; set; }

    [JsonPropertyName("remotePortRanges")]
    public List<string>? RemotePortRanges { get; set; }

    [JsonPropertyName("localAddressRanges")]
    public List<string>? LocalAddressRanges { get; set; }

    [JsonPropertyName("remoteAddressRanges")]
    public List<string>? RemoteAddressRanges { get; set; }

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("profileTypes")]
    public string ProfileTypes { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public sealed class IntuneFirewallAction
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "allowed";
}
