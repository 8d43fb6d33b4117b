namespace Dalvoza.Fleet.Contracts;

// One firewall rule as the fleet server reports it:
// the rule's own settings, how many devices carry it,
// and anything worth flagging about it.
public sealed record FirewallRuleRow
{
    // The rule's identity across devices.
    public required string Fingerprint { get; init; }

    /// <summary>
    /// Optional; the fingerprint, not this id, is what ties the rule together across devices.
    /// </summary>
    public string? RuleId { get; init; }
    public required string Name { get; init; }

    public string? Group { get; init; }

    /// <summary>
    /// Defaults to false when a report leaves it unset.
    /// </summary>
    public bool Enabled { get; init; }

    // The rule's effective outcome; "Unknown" when
    // none was recorded.
    public string Effective { get; init; } = "Unknown";

    // "Allow" or "Block": the firewall's own
    // word for the action.
    public string Action { get; init; } = "Allow";

    // "Inbound" or "Outbound".
    public string Direction { get; init; } = "Inbound";

    /// <summary>
    /// Unset fields fall back to readable words such as "Any" and "any port", so the UI can show
    /// them as they are.
    /// </summary>
    public string Protocol { get; init; } = "Any";
    public string Ports { get; init; } = "any port";

    // The addresses the rule covers.
    public string Scope { get; init; } = "any address";

    // A program path, or "Any program".
    public string Program { get; init; } = "Any program";

    // The firewall profiles the rule applies to.
    public string Profiles { get; init; } = "All";

    /// <summary>
    /// Starts as "Unknown" until a report supplies a value.
    /// </summary>
    public string Source { get; init; } = "Unknown";

    // How many devices reported this rule, and
    // their share as a percentage.
    public int Devices { get; init; }

    /// <summary>
    /// Meant as a whole-number percentage; the record itself does not check its range.
    /// </summary>
    public int Percent { get; init; }

    // Everything worth flagging about this rule.
    public IReadOnlyList<string> Flags { get; init; } = [];

    // When the rule last changed, if known.
    public DateTimeOffset? ChangedUtc { get; init; }

    // The owning device, when there is one.
    public Guid? AgentId { get; init; }
}
