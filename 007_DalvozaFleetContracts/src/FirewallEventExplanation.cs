namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Local, human-readable interpretation of one stored firewall record.
/// </summary>
/// <param name="Event">Blocked inbound event being explained.</param>
/// <param name="Summary">One-line answer instead of raw Windows numbers.</param>
/// <param name="Reason">Plain-language explanation.</param>
/// <param name="Lens">Whether the record proves an active rule, passive telemetry/history, or both.</param>
/// <param name="NextStep">Clear user action.</param>
/// <param name="Profile">Windows firewall profile when present.</param>
/// <param name="Layer">WFP layer when present.</param>
/// <param name="FilterName">Named Windows Filtering Platform rule when present.</param>
/// <param name="Provider">WFP provider/vendor name when present.</param>
/// <param name="FilterId">Small WFP filter id that can be looked up on this PC; not a stable registry key.</param>
/// <param name="FilterLookupUtc">When the named Defender WFP filter was last looked up, if available.</param>
/// <param name="Rule">Firewall rule currently loaded locally, when the exposed id map confirms one.</param>
/// <param name="Organization">ISP/organization from active Fleet geo-ownership telemetry, when installed.</param>
/// <param name="Asn">BGP network number from active Fleet geo-ownership telemetry, when installed.</param>
/// <param name="Region">Country and nearest map City/Metro/Regional area from Fleet telemetry, when installed.</param>
/// <param name="LocationNote">User-facing limitation for geographic telemetry.</param>
/// <param name="WindowsEventId">Structured Windows Security policy-change id, restored-record id, or 0 when this is ordinary filtering.</param>
/// <param name="CorrelationId">Groups records from one blocking action or policy workflow, when Windows supplies it.</param>
/// <param name="Related">Policy, restored-record, or correlated records shown as supporting evidence.</param>
public sealed record FirewallEventExplanation
{
    /// <summary>
    /// Required, so an explanation cannot be built without the event it explains; every other
    /// member has a default or may be null.
    /// </summary>
    public required FirewallEventRow Event { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Neither" rather than empty, so a record built without a lens still reads as
    /// proving no active rule and no passive history.
    /// </summary>
    public string Lens { get; init; } = "Neither";
    public string NextStep { get; init; } = string.Empty;
    public string? Profile { get; init; }
    public string? Layer { get; init; }
    public string? FilterName { get; init; }
    public string? Provider { get; init; }
    /// <summary>
    /// Nullable because no filter id may be present; when set, it is only meaningful for lookup on
    /// this PC.
    /// </summary>
    public long? FilterId { get; init; }
    public DateTimeOffset? FilterLookupUtc { get; init; }
    public FirewallRuleRow? Rule { get; init; }
    public string? Organization { get; init; }
    public string? Asn { get; init; }
    public string? Region { get; init; }
    public string? LocationNote { get; init; }
    /// <summary>
    /// Zero, the default, marks ordinary filtering rather than a policy-change or restored record.
    /// </summary>
    public int WindowsEventId { get; init; }
    /// <summary>
    /// Empty rather than null when Windows supplies no correlation id, so callers test for empty.
    /// </summary>
    public string CorrelationId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, never null, so the supporting evidence can be enumerated without
    /// a check.
    /// </summary>
    public IReadOnlyList<FirewallEventRow> Related { get; init; } = [];
}
