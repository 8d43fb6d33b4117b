/*
 * Declares an asynchronous, cancellable decision store contract, its result statuses, the audit
 * actions, and a synchronous audit sink that records one event per call.
 */
using System.Text.Json;

namespace Dalvoza.Decisions;

public interface IAppControlDecisionStore
{
    /// <summary>
    /// Pairs the call's status with its record list in one tuple, rather than returning the list
    /// alone.
    /// </summary>
    Task<(DecisionStoreResult Result, IReadOnlyList<DecisionRecord> Records)> LoadAllAsync(CancellationToken ct);
    Task<DecisionStoreResult> GetAsync(string itemId, CancellationToken ct);
    Task<(DecisionStoreResult Result, IReadOnlyList<DecisionRecord> Records)> FindByKeyAsync(string decisionKey, CancellationToken ct);
    /// <summary>
    /// The map's value type allows a null for any field.
    /// </summary>
    Task<DecisionStoreResult> CreateAsync(IReadOnlyDictionary<string, object?> fields, CancellationToken ct);
    /// <summary>
    /// Unlike CreateAsync, an update needs the item id and an ETag string besides the field map.
    /// </summary>
    Task<DecisionStoreResult> UpdateAsync(string itemId, string ifMatchETag, IReadOnlyDictionary<string, object?> fields, CancellationToken ct);
}

public enum DecisionStoreStatus
{
    Success,
    PreconditionFailed,
    NotFound,
    Unauthorized,
    Forbidden,
    Throttled,
    Transient,
    Offline,
    Cancelled,
    Indeterminate,
    Failed
}

public enum DecisionAuditAction
{
    DecisionCreated,
    DecisionChanged,
    OwnerChanged,
    NotesChanged,
    ReviewDateChanged,
    TicketChanged,
    ItemArchived,
    TelemetryUpdated,
    ConflictDetected,
    ConflictResolved,
    QuerySyncCompleted,
    SchemaValidationFailed,
    DuplicateKeyDetected,
    SyncFailed
}

/// <summary>
/// Record returns void and takes no cancellation token, unlike the store's methods.
/// </summary>
public interface IDecisionAuditSink
{
    void Record(DecisionAuditEvent auditEvent);
}
