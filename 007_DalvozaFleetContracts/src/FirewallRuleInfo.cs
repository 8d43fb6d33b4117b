using System;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One Windows Defender Firewall rule as reported by the host.
/// </summary>
public sealed record FirewallRuleInfo
{
    /// <summary>
    /// Stable logical fingerprint that correlates a rule across machines or inventory refreshes.
    /// </summary>
    public string? Fingerprint { get; init; }

    /// <summary>Local firewall policy identifier, distinct from <see cref="Group"/>.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable rule name.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Optional rule description or custom note.</summary>
    public string? Description { get; init; }

    /// <summary>Windows Firewall rule group or Group Policy/display group.</summary>
    public string? Group { get; init; }

    /// <summary>True when the rule is enabled. Disabled rules are preserved and disclosed.</summary>
    public bool Enabled { get; init; }

    /// <summary>Evaluation direction. Defaults to inbound because most Fleet consumers diagnose inbound access to hosted services.</summary>
    public string Direction { get; init; } = "Inbound";

    /// <summary>Rule action such as Allow, Block, Bypass, or Allow if secure.</summary>
    public string Action { get; init; } = "Allow";

    /// <summary>Transport protocol, such as TCP, UDP, ICMPv4, ICMPv6, any numeric protocol, or Any.</summary>
    public string Protocol { get; init; } = "Any";

    /// <summary>Local port selector. This is a concise selector, not every expanded value in a long range list.</summary>
    public string? LocalPorts { get; init; }

    /// <summary>Remote port selector. This is a concise selector, not every expanded value in a long range list.</summary>
    public string? RemotePorts { get; init; }

    /// <summary>Local address selector. This is a concise selector, not every expanded value in a long subnet list.</summary>
    public string? LocalAddresses { get; init; }

    /// <summary>Remote address selector. This is a concise selector, not every expanded value in a long subnet list.</summary>
    public string? RemoteAddresses { get; init; }

    /// <summary>Application selector or inspected application path.</summary>
    public string? Application { get; init; }

    /// <summary>Service selector or inspected service identity, including NT SERVICE\* names.</summary>
    public string? Service { get; init; }

    /// <summary>Application container AppX or Microsoft Store package selector.</summary>
    public string? PackageId { get; init; }

    /// <summary>Network profiles selector, normally All or a comma-separated Domain/Private/Public list.</summary>
    public string? Profiles { get; init; }

    /// <summary>Interface-type selector such as Wired, Wireless, RemoteAccess, or All.</summary>
    public string? InterfaceTypes { get; init; }

    /// <summary>True when edge traversal is allowed for this rule.</summary>
    public bool EdgeTraversal { get; init; }

    /// <summary>Connection security and local IPsec authorization requirement state when available.</summary>
    public string? Security { get; init; }

    /// <summary>Policy store the rule was read from.</summary>
    public string? PolicySource { get; init; }

    /// <summary>Classification of <see cref="PolicySource"/>.</summary>
    public string? PolicySourceType { get; init; }

    /// <summary>Primary operator triage label: Enabled, Disabled, ProfileDisabled, NotApplicable, or Unknown.</summary>
    public string? PrimaryStatus { get; init; }

    /// <summary>Independent enforcement status of the rule when it can be determined.</summary>
    public string? EnforcementStatus { get; init; }

    /// <summary>Origin classification for this rule.</summary>
    public string? Owner { get; init; }
}
