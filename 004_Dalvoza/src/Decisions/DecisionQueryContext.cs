namespace Dalvoza.Decisions;

/// <summary>
/// Query-level provenance that must be snapshotted before an asynchronous
/// decision operation begins. UI selectors take values from this context rather
/// than reading mutable fields while discovery or execution is still running.
/// </summary>
public sealed class DecisionQueryContext
{
    public string TenantId { get; init; } = "";
    public string CloudEnvironment { get; init; } = "";
    public string QueryId { get; init; } = "";
    public DateTime QueryTimeUtc { get; init; } = DateTime.UtcNow;
    public string Actor { get; init; } = "";
    public string DalvozaVersion { get; init; } = "";
    /// <summary>
    /// Each context gets a fresh 32-character hex identifier without hyphens unless one is
    /// supplied.
    /// </summary>
    public string CorrelationId { get; init; } = Guid.NewGuid().ToString("N");
    public string Source { get; init; } = "AdvancedHunting";
}
