namespace Dalvoza.Decisions;

/// <summary>One thing that happened. Append-only, never edited.</summary>
public sealed class DecisionAuditEvent
{
    /// <summary>
    /// Defaults to the moment the event object is built, not when it is stored.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Who performed the action. Set by the caller, which has the principal.</summary>
    public string Actor { get; init; } = "";

    public DecisionAuditAction Action { get; init; }

    /// <summary>Cross-cutting identities only — never rule or query content.</summary>
    public string DecisionKey { get; init; } = "";
    public string ItemId { get; init; } = "";

    public string Outcome { get; init; } = "";

    /// <summary>Ties requests for one operation together. Never a tenant or user id.</summary>
    public string CorrelationId { get; init; } = "";
}

/// <summary>Safe while the log is not wired up: discards. Preserves the current silent behaviour.</summary>
public sealed class NullDecisionAuditSink : IDecisionAuditSink
{
    /// <summary>
    /// Shared instance; it holds no state, so one is enough.
    /// </summary>
    public static readonly NullDecisionAuditSink Instance = new();
    public void Record(DecisionAuditEvent auditEvent) { }
}
