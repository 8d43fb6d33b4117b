using System;

namespace Dalvoza.Models;

/// <summary>
/// One Windows Firewall rule as FirewallRuleService reads it (WMI, PowerShell, netsh or the GPO
/// registry store). Enumerated values are kept as their readable names ("Inbound", "Allow", "Domain, Private").
/// </summary>
public sealed class FirewallRule
{
    /// <summary>The rule's unique ID (InstanceID, or the registry value name for GPO rules).</summary>
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Group { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Action { get; set; } = "";
    public bool Enabled { get; set; }
    public string Profile { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string LocalPort { get; set; } = "";
    public string RemotePort { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
    public string Program { get; set; } = "";
    public string InterfaceType { get; set; } = "";
    public string PolicyStoreSource { get; set; } = "";
    public string PolicyStoreSourceType { get; set; } = "";

    public string EnabledDisplay => Enabled ? "Yes" : "No";
}
