namespace Dalvoza.Decisions;

/// <summary>Progress of a synchronisation, so a list client can show "Synchronising n of N".</summary>
public sealed class DecisionSyncProgress
{
    public int Total { get; init; }
    public int Evaluated { get; init; }
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Unchanged { get; init; }
    public int Conflicts { get; init; }
    public int Failures { get; init; }
}

/// <summary>Everything a synchronisation did, and nothing it invented.</summary>
public sealed class DecisionSyncSummary
{
    public int Evaluated { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int Conflicts { get; set; }
    public int Failures { get; set; }
    /// <summary>
    /// Counted on their own and added to Describe only when there are any.
    /// </summary>
    public int DuplicateKeys { get; set; }

    /// <summary>Items the reconciler would not consume — counted, never guessed at.</summary>
    public int NeedsIdentityReview { get; set; }

    /// <summary>Set when listing the store itself failed.</summary>
    public DecisionStoreStatus? FatalStatus { get; set; }
    public string FatalMessage { get; set; } = "";

    /// <summary>Request ids only — never tenant, publisher, user or location data.</summary>
    public string CorrelationId { get; init; } = "";
    public List<string> FailedKeys { get; } = new();
    public List<string> Errors { get; } = new();

    /// <summary>One representative record per key, for the caller to merge into its local reconciler.</summary>
    public Dictionary<string, DecisionRecord> Records { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike the merge report, a conflict here makes the synchronisation incomplete.
    /// </summary>
    public bool IsComplete => FatalStatus == null && Failures == 0 && Conflicts == 0;

    public string Describe()
    {
        // Once listing failed, counts are not shown since they describe only part of the store.
        if (FatalStatus != null) return "Synchronisation stopped: " + FatalMessage;
        return $"{Evaluated:N0} evaluated · {Created:N0} new · {Updated:N0} updated · {Unchanged:N0} unchanged · {Conflicts:N0} conflicts · {Failures:N0} failed"
            + (DuplicateKeys > 0 ? $" · {DuplicateKeys:N0} duplicate keys" : "");
    }
}
