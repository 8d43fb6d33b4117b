/*
 * Holds one decision document as flat mutable properties: item metadata, file and publisher
 * identity, the decision with its review state, and observed telemetry counts. Name-based access
 * goes through DecisionFieldCatalog, so the catalog decides which field names exist: Apply writes
 * a patch, GetField reads one field, and ToFields builds a map of every catalog field.
 */
namespace Dalvoza.Decisions;

/// <summary>
/// Current canonical decision document.
/// </summary>
public sealed class DecisionRecord
{
    public string ItemId { get; set; } = "";
    public string ETag { get; set; } = "";
    public DateTimeOffset? Modified { get; set; }
    public string ModifiedBy { get; set; } = "";

    public string Title { get; set; } = "";
    public string DecisionKey { get; set; } = "";
    /// <summary>
    /// A newly constructed record reports schema version 2 unless a caller or patch overwrites it.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string TenantId { get; set; } = "";
    public string CloudEnvironment { get; set; } = "";
    public string DecisionScope { get; set; } = "";
    public string ApplicationName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string InternalName { get; set; } = "";
    public string FileDescription { get; set; } = "";
    public string PublisherName { get; set; } = "";
    public string IssuerName { get; set; } = "";
    public string PublisherTBSHash { get; set; } = "";
    public string IssuerTBSHash { get; set; } = "";
    public string SHA256 { get; set; } = "";
    public string RecommendedRuleType { get; set; } = "";
    public string PolicyId { get; set; } = "";
    public string PolicyName { get; set; } = "";
    public string IdentityMaterial { get; set; } = "";
    public string ApplicationKey { get; set; } = "";
    public string ApplicationVersion { get; set; } = "";
    public int FileCount { get; set; }
    public string RuleSummary { get; set; } = "";
    /// <summary>
    /// Both the effective and the direct decision start as "Undecided", with the source set to
    /// "Direct", until something assigns them.
    /// </summary>
    public string EffectiveDecision { get; set; } = "Undecided";
    public string DecisionSource { get; set; } = "Direct";
    public string Decision { get; set; } = "Undecided";
    public string DecisionOwner { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string DecisionNotes { get; set; } = "";
    public string ReviewStatus { get; set; } = "NotReviewed";
    public int DecisionRevision { get; set; }
    public string DecidedBy { get; set; } = "";
    public DateTime? ReviewDate { get; set; }
    public DateTime? DecisionDate { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }
    public string LastQueryId { get; set; } = "";
    public long DeviceCount { get; set; }
    public long EventCount { get; set; }
    public int QueryCount { get; set; }
    public DateTime? LastQueryTime { get; set; }
    public string ObservedVersions { get; set; } = "";
    public string ObservedDeviceSummary { get; set; } = "";
    public string LastObservedActionType { get; set; } = "";
    public string LastObservedDisposition { get; set; } = "";
    public string LastRecommendedRuleType { get; set; } = "";
    public string LastTelemetryUpdatedBy { get; set; } = "";
    public string DalvozaVersion { get; set; } = "";
    public string RecordState { get; set; } = "Active";
    public string Source { get; set; } = "";
    public string LastSyncCorrelationId { get; set; } = "";
    public DateTime? LastDalvozaSync { get; set; }

    /// <summary>
    /// Shallow copy via MemberwiseClone; every property is a string or value type, so setting
    /// properties on the copy leaves the original unchanged.
    /// </summary>
    public DecisionRecord Clone()
        => (DecisionRecord)MemberwiseClone();

    /// <summary>
    /// Entries are written in the dictionary's enumeration order. If an unknown name is met, the
    /// entries before it have already been applied, so the record ends up partly patched. A null
    /// patch throws before anything is written, and an empty patch changes nothing.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, object?> patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        foreach (var (name, value) in patch)
        {
            if (!DecisionFieldCatalog.TryGet(name, out var field))
            {
                throw new ArgumentException($"Unknown decision field '{name}'.", nameof(patch));
            }

            field.Set(this, value);
        }
    }

    /// <summary>
    /// Builds one entry per catalog field, keyed case-sensitively because of the ordinal comparer.
    /// ToDictionary throws if the catalog holds two fields with the same name.
    /// </summary>
    public Dictionary<string, object?> ToFields()
        => DecisionFieldCatalog.All.ToDictionary(f => f.Name, f => f.Get(this), StringComparer.Ordinal);

    /// <summary>
    /// Uses the same catalog lookup as Apply, so any name that Apply accepts can also be read here.
    /// </summary>
    public object? GetField(string name)
    {
        if (!DecisionFieldCatalog.TryGet(name, out var field))
        {
            throw new ArgumentException($"Unknown decision field '{name}'.", nameof(name));
        }

        return field.Get(this);
    }
}
