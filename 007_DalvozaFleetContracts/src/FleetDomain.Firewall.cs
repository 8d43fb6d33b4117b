/*
 * Declares immutable firewall data records: one for a rule change, one for a group of flows with a
 * count and first and last times, and one for a single event sample with process, record and
 * filter-lookup details. The records hold data only and have no logic linking them.
 */
namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Kind falls back to "Modified" when an initializer leaves it out.
/// </summary>
public sealed record FirewallRuleChangeAudit
{
    public const int MaxAudits = 40;
    public DateTimeOffset TimeUtc { get; init; }
    public string Kind { get; init; } = "Modified";
    public string RuleName { get; init; } = string.Empty;
    public string? User { get; init; }
    public string? Application { get; init; }
}

public sealed record FirewallFlowGroup
{
    /// <summary>
    /// Hour, Action and Direction are required, so any object initializer that omits one fails to
    /// compile.
    /// </summary>
    public required string Hour { get; init; }
    public required string Action { get; init; }
    public required string Direction { get; init; }
    public string Protocol { get; init; } = "Any";
    /// <summary>
    /// Ports are nullable, so an absent port stays distinct from port zero.
    /// </summary>
    public int? LocalPort { get; init; }
    public int? RemotePort { get; init; }
    public string? RemoteAddress { get; init; }
    public string? Application { get; init; }
    public string? Layer { get; init; }
    public long? FilterId { get; init; }
    public string? FilterName { get; init; }
    public string? Provider { get; init; }
    public string? RuleName { get; init; }
    /// <summary>
    /// Attribution defaults to "InsufficientEvidence" unless the creator supplies a value.
    /// </summary>
    public string Attribution { get; init; } = "InsufficientEvidence";
    public string? Profile { get; init; }
    public int Count { get; init; }
    public DateTimeOffset FirstUtc { get; init; }
    public DateTimeOffset LastUtc { get; init; }
}

public sealed record FirewallEventSample
{
    public DateTimeOffset TimeUtc { get; init; }
    public required string Action { get; init; }
    public required string Direction { get; init; }
    public string Protocol { get; init; } = "Any";
    public string? LocalAddress { get; init; }
    public int? LocalPort { get; init; }
    public string? RemoteAddress { get; init; }
    public int? RemotePort { get; init; }
    public int? ProcessId { get; init; }
    public string? Application { get; init; }
    public string? Layer { get; init; }
    public long? FilterId { get; init; }
    public string? FilterName { get; init; }
    public string? Provider { get; init; }
    public string? RuleName { get; init; }
    public string Attribution { get; init; } = "InsufficientEvidence";
    public int EventId { get; init; }
    public long? RecordId { get; init; }
    /// <summary>
    /// FilterLookupUtc stays null when no time is set.
    /// </summary>
    public DateTimeOffset? FilterLookupUtc { get; init; }
}
