namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Effective Windows Defender Firewall profile state (Domain, Private, Public, or other).
/// </summary>
public sealed record FirewallProfileInfo
{
    /// <summary>Firewall profile name such as Domain, Private, or Public.</summary>
    public required string Name { get; init; }

    /// <summary>True when this firewall profile is enabled.</summary>
    public bool Enabled { get; init; }

    /// <summary>Default action for inbound traffic that does not match an explicit allow rule for this profile.</summary>
    public string? DefaultInboundAction { get; init; }

    /// <summary>
    /// Default action for outbound traffic that does not match an explicit block rule for this profile.
    /// </summary>
    public string? DefaultOutboundAction { get; init; }
}
