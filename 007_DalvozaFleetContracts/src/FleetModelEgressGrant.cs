namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A grant that authorizes Dalvoza OpenSearch Intelligence to call configured model
/// backends for one tenant query and one inference bundle.
/// </summary>
public sealed record FleetModelEgressGrant
{
    /// <summary>
    /// Required members make object initializers fail to compile unless these values are set; the
    /// other members fall back to their defaults.
    /// </summary>
    public required Guid GrantId { get; init; }
    public required Guid TenantId { get; init; }
    public required Guid QueryId { get; init; }
    /// <summary>Deterministic hash of the sanitized inference bundle.</summary>
    public required string BundleHash { get; init; }
    /// <summary>Selected redaction profile for this bundle.</summary>
    public FleetAnalysisRedaction Redaction { get; init; }
    public DateTimeOffset AuthorizedAtUtc { get; init; }
    /// <summary>
    /// No check ties this to AuthorizedAtUtc; a default value is the minimum DateTimeOffset,
    /// already in the past.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public required string ContractVersion { get; init; }
    public Guid CorrelationId { get; init; }
}
