namespace Dalvoza.Models;

/// <summary>State of one firewall profile (Domain, Private, Public) on the target machine.</summary>
public sealed class FirewallProfileStatus
{
    public string Profile { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>Configured default inbound action ("Block", "Allow", "NotConfigured").</summary>
    public string InboundPolicy { get; set; } = "";
    public string OutboundPolicy { get; set; } = "";
    /// <summary>The inbound action in force after policy is applied.</summary>
    public string EffectiveInbound { get; set; } = "";
    public string EffectiveOutbound { get; set; } = "";
    /// <summary>Where the setting comes from (Local, Group Policy, MDM).</summary>
    public string Source { get; set; } = "";
}
