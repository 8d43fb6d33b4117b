/*
 * Plain data contracts with no behavior apart from one computed property. One group covers
 * persistence entries: a raw item, a finding that adds agent, device, classification, operator
 * decision and sighting times, a paged list of findings, and a request that carries a decision and
 * note. The other group covers policy provenance: channels, stores with value counts, per-setting
 * entries with source attribution and confidence, and provider identity.
 */
using System.Text.Json;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// As a record, two items are equal when all ten properties match by value.
/// </summary>
public sealed record PersistenceItem
{
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Location has no initializer, so it stays null unless set, while Category and Name default to
    /// empty strings.
    /// </summary>
    public string Location { get; init; }
    public string? Account { get; init; }
    public string? Command { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Sha256 { get; init; }
    public string? Signature { get; init; }
    public string? Publisher { get; init; }
    public string? Detail { get; init; }
}

public sealed class FleetPersistenceFinding
{
    public Guid FindingId { get; init; }
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Location { get; init; }
    public string? Account { get; init; }
    public string? Command { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Sha256 { get; init; }
    public string? Signature { get; init; }
    public string? Publisher { get; init; }
    /// <summary>
    /// An unset classification reads "Unknown", and Effective falls back to that value.
    /// </summary>
    public string Classification { get; init; } = "Unknown";
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Effective returns Classification only while Decision is null; an empty-string decision is
    /// not null, so Effective returns the empty string.
    /// </summary>
    public string? Decision { get; init; }
    public string? DecisionBy { get; init; }
    public DateTimeOffset? DecisionAtUtc { get; init; }
    public string? DecisionNote { get; init; }
    public string? Detail { get; init; }
    /// <summary>Effective operator decision first; otherwise the classification.</summary>
    public string Effective => Decision ?? Classification;
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
    public bool Present { get; init; }
    public Guid EvidenceMessageId { get; init; }
}

public sealed class FleetPersistenceFindingList
{
    /// <summary>
    /// Findings defaults to an empty collection and HasMore to false, so an unset list reads as one
    /// empty final page.
    /// </summary>
    public IReadOnlyList<FleetPersistenceFinding> Findings { get; init; } = [];
    public bool HasMore { get; init; }
}

public sealed class FleetPersistenceDecisionRequest
{
    /// <summary>
    /// Decision defaults to an empty string rather than null.
    /// </summary>
    public string Decision { get; init; } = string.Empty;
    public string? Note { get; init; }
}

public sealed record PolicyChannel
{
    public string Name { get; init; } = string.Empty;
    public bool Present { get; init; }
    public string Evidence { get; init; } = string.Empty;
}

public sealed record PolicyAreaStore
{
    public string Area { get; init; } = string.Empty;
    public string Store { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public int ValueCount { get; init; }
}

public sealed record PolicyProvenanceResult
{
    public bool Available { get; init; }
    /// <summary>
    /// Both collections default to empty arrays, so they are empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<PolicyChannel> Channels { get; init; } = Array.Empty<PolicyChannel>();
    public IReadOnlyList<PolicyAreaStore> Stores { get; init; } = Array.Empty<PolicyAreaStore>();
}

public sealed record PolicySettingEntry
{
    public string Area { get; init; } = string.Empty;
    public string Store { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    /// <summary>
    /// An unset entry reads Source "Not attributed" and Confidence "Unknown" rather than empty
    /// strings.
    /// </summary>
    public string Source { get; init; } = "Not attributed";
    public string SourceDetail { get; init; } = string.Empty;
    public string Confidence { get; init; } = "Unknown";
}

public sealed record PolicyProviderInfo
{
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}
