namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The portal's accountable statement before a query bundle may leave it. Names the bundle,
/// the redaction profile and the justification — never the bundle contents.
/// </summary>
public sealed record FleetModelEgressRequest
{
    /// <summary>
    /// Version of the egress contract the statement was written against, so the receiver can refuse
    /// shapes it does not support.
    /// </summary>
    public required string ContractVersion { get; init; }
    public required Guid QueryId { get; init; }
    /// <summary>
    /// Hash that identifies the bundle without carrying its contents, so the request can name
    /// exactly what leaves without exposing it.
    /// </summary>
    public required string BundleHash { get; init; }
    public int DeviceCount { get; init; }
    public int BundleCharacterCount { get; init; }
    /// <summary>
    /// Defaults to FleetAnalysisRedaction.All when the sender does not set it.
    /// </summary>
    public FleetAnalysisRedaction Redaction { get; init; } = FleetAnalysisRedaction.All;
    public required string Justification { get; init; }
    /// <summary>
    /// Required per request, so a statement can be told apart from a repeat of an earlier one.
    /// </summary>
    public required string Nonce { get; init; }
    /// <summary>
    /// Not required and not defaulted, so an unset value stays at default(DateTimeOffset), which is
    /// year 1, offset zero.
    /// </summary>
    public DateTimeOffset IssuedAtUtc { get; init; }
    public Guid CorrelationId { get; init; }
}
