/*
 * Describes each column of a list-backed decision store and how it maps onto DecisionRecord:
 * ownership, column kind, length limit, allowed choices, indexing and the schema version that
 * introduced it. The setters accept loosely typed values and coerce them before storing them in
 * the record. DecisionTitle builds the display title from record values, and DecisionFingerprint
 * hashes catalog values, read through the getters in catalog order, to tell whether a record
 * changed. DecisionStoreResult carries the outcome of a store call. All catalog state is static
 * and built once during type initialization, so the order in which the static fields are declared
 * matters.
 */
using System.Text;
using Dalvoza.Models;

namespace Dalvoza.Decisions;

// ---------------------------------------------------------------------------
// DecisionFieldCatalog — the typed mapping from the flat record onto list
// columns, with explicit ownership and version introduction.
// ---------------------------------------------------------------------------

public static class DecisionFieldCatalog
{
    /// <summary>
    /// Matches the highest ver value passed to any entry in All, which is 2 for the additive fields
    /// further down.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const string DefaultListName = "Dalvoza App Control Decisions";
    public const string Title = "Title";
    public const string DecisionKeyName = "DecisionKey";
    /// <summary>
    /// Shared limit: Text setters truncate to it, titles are truncated to it, and Choice, Number,
    /// Boolean and DateTime definitions report it as their maxLength, while Note reports 0.
    /// </summary>
    public const int MaxTextLength = 255;

    /// <summary>
    /// Choice values are the enum member names in declaration order, so renaming or adding an
    /// AppControlDecisionState member changes the allowed choices for Decision and
    /// EffectiveDecision. It must be declared above All, because static initializers run in textual
    /// order.
    /// </summary>
    public static IReadOnlyList<string> DecisionChoices { get; } =
        Enum.GetNames(typeof(AppControlDecisionState));

    /// <summary>
    /// Entry order is significant beyond display: DecisionFingerprint walks this array in order, so
    /// reordering, adding or removing a non-excluded entry changes every record's fingerprint.
    /// </summary>
    public static IReadOnlyList<DecisionFieldDefinition> All { get; } = new[]
    {
        // Identity, product and file metadata.
        Text("Title", DecisionFieldOwnership.Sync, r => r.Title, (r, v) => r.Title = v),
        Text("DecisionKey", DecisionFieldOwnership.Identity, r => r.DecisionKey, (r, v) => r.DecisionKey = v, indexed: true),
        Int("SchemaVersion", DecisionFieldOwnership.Identity, r => r.SchemaVersion, (r, v) => r.SchemaVersion = v),
        Text("TenantId", DecisionFieldOwnership.Identity, r => r.TenantId, (r, v) => r.TenantId = v, indexed: true),
        Text("CloudEnvironment", DecisionFieldOwnership.Identity, r => r.CloudEnvironment, (r, v) => r.CloudEnvironment = v),
        Text("DecisionScope", DecisionFieldOwnership.Identity, r => r.DecisionScope, (r, v) => r.DecisionScope = v),
        Text("ApplicationName", DecisionFieldOwnership.Telemetry, r => r.ApplicationName, (r, v) => r.ApplicationName = v),
        Text("ProductName", DecisionFieldOwnership.Identity, r => r.ProductName, (r, v) => r.ProductName = v),
        Text("FileName", DecisionFieldOwnership.Identity, r => r.FileName, (r, v) => r.FileName = v),
        Text("OriginalFileName", DecisionFieldOwnership.Identity, r => r.OriginalFileName, (r, v) => r.OriginalFileName = v),
        Text("InternalName", DecisionFieldOwnership.Identity, r => r.InternalName, (r, v) => r.InternalName = v),
        Text("FileDescription", DecisionFieldOwnership.Identity, r => r.FileDescription, (r, v) => r.FileDescription = v),
        Text("PublisherName", DecisionFieldOwnership.Identity, r => r.PublisherName, (r, v) => r.PublisherName = v),
        Text("IssuerName", DecisionFieldOwnership.Identity, r => r.IssuerName, (r, v) => r.IssuerName = v),
        Text("PublisherTBSHash", DecisionFieldOwnership.Identity, r => r.PublisherTBSHash, (r, v) => r.PublisherTBSHash = v),
        Text("IssuerTBSHash", DecisionFieldOwnership.Identity, r => r.IssuerTBSHash, (r, v) => r.IssuerTBSHash = v),
        Text("SHA256", DecisionFieldOwnership.Identity, r => r.SHA256, (r, v) => r.SHA256 = v),
        Text("RecommendedRuleType", DecisionFieldOwnership.Identity, r => r.RecommendedRuleType, (r, v) => r.RecommendedRuleType = v),
        Text("PolicyId", DecisionFieldOwnership.Identity, r => r.PolicyId, (r, v) => r.PolicyId = v),
        Text("PolicyName", DecisionFieldOwnership.Identity, r => r.PolicyName, (r, v) => r.PolicyName = v),
        Note("IdentityMaterial", DecisionFieldOwnership.Identity, r => r.IdentityMaterial, (r, v) => r.IdentityMaterial = v),

        // Administrator decision fields.
        Choice("Decision", DecisionFieldOwnership.Administrator, DecisionChoices,
            r => r.Decision, (r, v) => r.Decision = v),
        Text("DecisionOwner", DecisionFieldOwnership.Administrator, r => r.DecisionOwner, (r, v) => r.DecisionOwner = v),
        Text("Ticket", DecisionFieldOwnership.Administrator, r => r.Ticket, (r, v) => r.Ticket = v),
        Note("DecisionNotes", DecisionFieldOwnership.Administrator, r => r.DecisionNotes, (r, v) => r.DecisionNotes = v),
        Choice("ReviewStatus", DecisionFieldOwnership.Administrator, DecisionReviewStatus.All,
            r => r.ReviewStatus, (r, v) => r.ReviewStatus = v),
        Date("ReviewDate", DecisionFieldOwnership.Administrator, r => r.ReviewDate, (r, v) => r.ReviewDate = v),
        Date("DecisionDate", DecisionFieldOwnership.Administrator, r => r.DecisionDate, (r, v) => r.DecisionDate = v),
        Text("DecidedBy", DecisionFieldOwnership.Administrator, r => r.DecidedBy, (r, v) => r.DecidedBy = v),
        Int("DecisionRevision", DecisionFieldOwnership.Administrator, r => r.DecisionRevision, (r, v) => r.DecisionRevision = v),
        Bool("IsArchived", DecisionFieldOwnership.Administrator, r => r.IsArchived, (r, v) => r.IsArchived = v),

        // Telemetry counters.
        Date("FirstSeen", DecisionFieldOwnership.Telemetry, r => r.FirstSeen, (r, v) => r.FirstSeen = v),
        Date("LastSeen", DecisionFieldOwnership.Telemetry, r => r.LastSeen, (r, v) => r.LastSeen = v),
        Long("DeviceCount", DecisionFieldOwnership.Telemetry, r => r.DeviceCount, (r, v) => r.DeviceCount = v),
        Long("EventCount", DecisionFieldOwnership.Telemetry, r => r.EventCount, (r, v) => r.EventCount = v),
        Int("QueryCount", DecisionFieldOwnership.Telemetry, r => r.QueryCount, (r, v) => r.QueryCount = v),
        Text("LastQueryId", DecisionFieldOwnership.Telemetry, r => r.LastQueryId, (r, v) => r.LastQueryId = v),
        Date("LastQueryTime", DecisionFieldOwnership.Telemetry, r => r.LastQueryTime, (r, v) => r.LastQueryTime = v),
        Note("ObservedVersions", DecisionFieldOwnership.Telemetry, r => r.ObservedVersions, (r, v) => r.ObservedVersions = v),
        Note("ObservedDeviceSummary", DecisionFieldOwnership.Telemetry, r => r.ObservedDeviceSummary, (r, v) => r.ObservedDeviceSummary = v),
        Text("LastObservedActionType", DecisionFieldOwnership.Telemetry, r => r.LastObservedActionType, (r, v) => r.LastObservedActionType = v),
        Text("LastObservedDisposition", DecisionFieldOwnership.Telemetry, r => r.LastObservedDisposition, (r, v) =>
            r.LastObservedDisposition = v),
        Text("LastRecommendedRuleType", DecisionFieldOwnership.Telemetry, r => r.LastRecommendedRuleType, (r, v) =>
            r.LastRecommendedRuleType = v),
        Text("LastTelemetryUpdatedBy", DecisionFieldOwnership.Telemetry, r => r.LastTelemetryUpdatedBy, (r, v) => r.LastTelemetryUpdatedBy = v),

        // Additive version-2 fields.
        Text("ApplicationKey", DecisionFieldOwnership.Telemetry, r => r.ApplicationKey, (r, v) => r.ApplicationKey = v, indexed: true, ver: 2),
        Text("ApplicationVersion", DecisionFieldOwnership.Telemetry, r => r.ApplicationVersion, (r, v) => r.ApplicationVersion = v, ver: 2),
        Int("FileCount", DecisionFieldOwnership.Telemetry, r => r.FileCount, (r, v) => r.FileCount = v, ver: 2),
        Note("RuleSummary", DecisionFieldOwnership.Telemetry, r => r.RuleSummary, (r, v) => r.RuleSummary = v, ver: 2),
        Choice("EffectiveDecision", DecisionFieldOwnership.Sync, DecisionChoices, r => r.EffectiveDecision, (r, v) => r.EffectiveDecision = v, ver: 2),
        Choice("DecisionSource", DecisionFieldOwnership.Sync, DecisionSourceValues.All, r => r.DecisionSource, (r, v) => r.DecisionSource = v, ver: 2),

        // Dalvoza traceability.
        Text("DalvozaVersion", DecisionFieldOwnership.Sync, r => r.DalvozaVersion, (r, v) => r.DalvozaVersion = v),
        Date("LastDalvozaSync", DecisionFieldOwnership.Sync, r => r.LastDalvozaSync, (r, v) => r.LastDalvozaSync = v),
        Choice("RecordState", DecisionFieldOwnership.Sync, DecisionRecordState.All, r => r.RecordState, (r, v) => r.RecordState = v),
        Text("Source", DecisionFieldOwnership.Sync, r => r.Source, (r, v) => r.Source = v),
        Text("LastSyncCorrelationId", DecisionFieldOwnership.Sync, r => r.LastSyncCorrelationId, (r, v) => r.LastSyncCorrelationId = v),
    };

    /// <summary>
    /// Built from All during type initialization, so it must stay below All. A duplicate Name makes
    /// ToDictionary throw and the whole class fail to initialize. Lookups are ordinal and
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, DecisionFieldDefinition> ByName =
        All.ToDictionary(f => f.Name, StringComparer.Ordinal);

    public static bool TryGet(string name, out DecisionFieldDefinition field)
    {
        return ByName.TryGetValue(name, out field);
    }

    /// <summary>
    /// Lazily filters All on each enumeration, yielding entries in catalog order.
    /// </summary>
    public static IEnumerable<DecisionFieldDefinition> Owned(DecisionFieldOwnership ownership)
    {
        return All.Where(f => f.Ownership == ownership);
    }

    /// <summary>
    /// True only for Identity and Telemetry columns. Sync-owned columns such as Title,
    /// Administrator columns and unknown names all return false.
    /// </summary>
    public static bool IsSyncWritable(string name)
    {
        return TryGet(name, out var f) && (f.Ownership == DecisionFieldOwnership.Identity ||
                                           f.Ownership == DecisionFieldOwnership.Telemetry);
    }

    /// <summary>
    /// Unknown names return false rather than throwing.
    /// </summary>
    public static bool IsAdministratorField(string name)
    {
        return TryGet(name, out var f) && f.Ownership == DecisionFieldOwnership.Administrator;
    }

    // -- definition builders -------------------------------------------------

    private static DecisionFieldDefinition Text(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, string> g, Action<DecisionRecord, string> s, bool indexed = false, int ver = 1)
    {
        // The setter stringifies the incoming value, then cuts it to MaxTextLength. A null value
        // is stored as an empty string, and a 300-character value keeps its first 255 characters.
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Text,
            r => g(r), (r, v) => s(r, Truncate(AsString(v), MaxTextLength)), indexed, MaxTextLength, null, ver);
    }

    private static DecisionFieldDefinition Note(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, string> g, Action<DecisionRecord, string> s, int ver = 1)
    {
        // Notes are stringified but never truncated, and maxLength 0 is passed to mark them as
        // unlimited.
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Note,
            r => g(r), (r, v) => s(r, AsString(v)), indexed: false, maxLength: 0, choices: null, ver);
    }

    private static DecisionFieldDefinition Choice(string n, DecisionFieldOwnership o,
        IReadOnlyList<string> choices, Func<DecisionRecord, string> g, Action<DecisionRecord, string> s, int ver = 1)
    {
        // The setter does not check the value against choices, so any string is stored as given.
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Choice,
            r => g(r), (r, v) => s(r, AsString(v)), indexed: false, MaxTextLength, choices, ver);
    }

    private static DecisionFieldDefinition Int(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, int> g, Action<DecisionRecord, int> s, int ver = 1)
    {
        // Parses through AsLong and then narrows to int, so "12.7" becomes 12 and null becomes 0.
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Number,
            r => g(r), (r, v) => s(r, (int)AsLong(v)), indexed: false, MaxTextLength, null, ver);
    }

    private static DecisionFieldDefinition Long(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, long> g, Action<DecisionRecord, long> s)
    {
        // Unlike Int, Long, Bool and Date have no ver parameter, so every column they define is a
        // version-1 column.
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Number,
            r => g(r), (r, v) => s(r, AsLong(v)), indexed: false, MaxTextLength, null, 1);
    }

    private static DecisionFieldDefinition Bool(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, bool> g, Action<DecisionRecord, bool> s)
    {
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.Boolean,
            r => g(r),
            (r, v) =>
            {
                // A real bool is used directly. A string counts as true only if bool.TryParse
                // accepts it as true, such as "true" or " True ". "1", "yes", null and anything
                // unparseable all give false.
                var b = v is bool bv ? bv : bool.TryParse(AsString(v), out var p) && p;
                s(r, b);
            }, indexed: false, MaxTextLength, null, 1);
    }

    private static DecisionFieldDefinition Date(string n, DecisionFieldOwnership o,
        Func<DecisionRecord, DateTime?> g, Action<DecisionRecord, DateTime?> s)
    {
        return new DecisionFieldDefinition(n, o, DecisionFieldKind.DateTime,
            r => g(r), (r, v) => s(r, AsDate(v)), indexed: false, MaxTextLength, null, 1);
    }

    /// <summary>
    /// Formats IFormattable values with the invariant culture, so a double 1.5 gives "1.5" whatever
    /// the machine culture. Null gives an empty string.
    /// </summary>
    internal static string AsString(object? v) => v switch
    {
        null => "",
        string s => s,
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    private static long AsLong(object? v)
    {
        // Numeric types are cast, with doubles and decimals truncated toward zero (3.9 gives 3).
        // Other values are stringified and parsed with NumberStyles.Any, which accepts "1,234" as
        // 1234. If the long parse fails, for example on "12.7", the value is parsed as a double
        // and truncated to 12. If both parses fail, the result is 0.
        return v switch
        {
            null => 0L,
            long l => l,
            int i => i,
            double d => (long)d,
            decimal m => (long)m,
            _ => long.TryParse(AsString(v), System.Globalization.NumberStyles.Any,
                     System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : (long)(double.TryParse(
                     AsString(v), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                     out var d) ? d : 0),
        };
    }

    private static DateTime? AsDate(object? v)
    {
        switch (v)
        {
            case null:
                return null;
            case DateTime dt:
                // Only Local values are shifted to UTC. Unspecified and Utc values keep their
                // clock time and are relabelled as Utc.
                return DateTime.SpecifyKind(dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt, DateTimeKind.Utc);
            case DateTimeOffset dto:
                return dto.UtcDateTime;
        }

        // A string with no offset is taken as UTC, and one with an offset is converted to UTC. An
        // empty or unparseable string gives null rather than a default date.
        return DateTime.TryParse(AsString(v), System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var p)
            ? DateTime.SpecifyKind(p, DateTimeKind.Utc)
            : null;
    }

    internal static string Truncate(string s, int max)
    {
        // A max of zero or less leaves the string unchanged, which is why Note's maxLength of 0
        // means no limit.
        return max > 0 && s.Length > max ? s[..max] : s;
    }
}

// ---------------------------------------------------------------------------
// Title and a restart-stable fingerprint.
// ---------------------------------------------------------------------------

public static class DecisionTitle
{
    /// <summary>Title = Decision / file identifier [Scope].</summary>
    public static string Build(string decision, string originalFileName, string fileName, string scope, string sha256)
    {
        // The file identifier falls back from the original file name to the file name, then to the
        // first 12 characters of the hash. A hash shorter than 12 characters is not used and gives
        // "(no file)". For example, "Allow", "", "setup.exe", "File" gives "Allow / setup.exe
        // [File]".
        var d = string.IsNullOrWhiteSpace(decision) ? "Undecided" : decision.Trim();
        var ident = !string.IsNullOrWhiteSpace(originalFileName) ? originalFileName.Trim()
            : !string.IsNullOrWhiteSpace(fileName) ? fileName.Trim()
            : !string.IsNullOrWhiteSpace(sha256) && sha256.Length >= 12 ? sha256[..12]
            : "(no file)";
        // A blank scope drops the bracketed suffix entirely.
        var scopeText = string.IsNullOrWhiteSpace(scope) ? "" : $" [{scope.Trim()}]";
        return DecisionFieldCatalog.Truncate($"{d} / {ident}{scopeText}", DecisionFieldCatalog.MaxTextLength);
    }

    public static string For(DecisionRecord r)
    {
        // The scope comparison is exact and case-sensitive, so only "Application" selects the
        // application form, and every other scope, including blank, uses the file form.
        return r.DecisionScope == "Application"
            ? BuildApplication(r.Decision, r.ApplicationName, r.ApplicationVersion, r.FileCount)
            : Build(r.Decision, r.OriginalFileName, r.FileName, r.DecisionScope, r.SHA256);
    }

    public static string BuildApplication(string decision, string name, string version, int fileCount)
    {
        var d = string.IsNullOrWhiteSpace(decision) ? "Undecided" : decision.Trim();
        var n = string.IsNullOrWhiteSpace(name) ? "(unnamed application)" : name.Trim();
        var v = string.IsNullOrWhiteSpace(version) ? "" : $" v{version.Trim()}";
        // Only a count of exactly 1 is singular. Zero and negative counts use the plural, so "",
        // "Tool", "", 1 gives "Undecided / Tool [1 file]", and a count of 0 gives "[0 files]".
        var files = fileCount == 1 ? "1 file" : $"{fileCount} files";
        return DecisionFieldCatalog.Truncate($"{d} / {n}{v} [{files}]", DecisionFieldCatalog.MaxTextLength);
    }
}

/// <summary>
/// The hash depends only on record values, the catalog order and invariant formatting, never on
/// process state, so equal records give equal hashes across runs.
/// </summary>
public static class DecisionFingerprint
{
    // Counter and query-identity fields never dirty a record.
    private static readonly HashSet<string> Excluded =
        new HashSet<string>(StringComparer.Ordinal) { "QueryCount", "LastQueryId", "LastQueryTime" };

    /// <summary>Hex SHA-256 over the catalog's field values.</summary>
    public static string Of(DecisionRecord r)
    {
        // Builds one "Name=value" line per included field and hashes the concatenation.
        var sb = new StringBuilder();
        foreach (var f in DecisionFieldCatalog.All)
        {
            if (Excluded.Contains(f.Name))
            {
                continue;
            }

            // Sync-owned fields such as LastDalvozaSync and LastSyncCorrelationId change on every
            // run, so hashing them would mark every record as changed. Title is the one Sync field
            // kept, because it reflects the decision and file identity. EffectiveDecision and
            // DecisionSource are skipped by this rule as well.
            if (f.Ownership == DecisionFieldOwnership.Sync && f.Name != "Title")
            {
                continue;
            }

            var v = f.Get(r);
            // Dates are normalized to UTC and cut to whole seconds, so changes below one second
            // and differences in Kind between Utc and Unspecified values with the same clock time
            // do not change the hash. Other values use invariant formatting, and null hashes the
            // same as an empty string.
            var text = v switch
            {
                null => "",
                DateTime dt => (dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt)
                    .ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable fm => fm.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => v.ToString() ?? "",
            };
            // Prefixing each value with its field name keeps a value from being attributed to a
            // neighbouring field when one is empty.
            sb.Append(f.Name).Append('=').Append(text).Append('\n');
        }

        // Produces an uppercase hex string of 64 characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(sb.ToString())));
    }
}

// ---------------------------------------------------------------------------
// Store result model.
// ---------------------------------------------------------------------------

public sealed class DecisionStoreResult
{
    /// <summary>
    /// Set through the Ok and Fail factories, or directly through the object initializer.
    /// </summary>
    public DecisionStoreStatus Status { get; init; }
    public string Message { get; init; } = "";
    public DecisionRecord? Record { get; init; }
    /// <summary>
    /// Only Fail sets this, and it stays null unless the caller passes a delay.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// Derived from Status alone, so it is independent of NoOp and Record.
    /// </summary>
    public bool IsSuccess => Status == DecisionStoreStatus.Success;
    /// <summary>
    /// Neither factory sets this, so callers mark a no-op result through an object initializer.
    /// </summary>
    public bool NoOp { get; init; }

    public static DecisionStoreResult Ok(DecisionRecord? record = null)
    {
        // Message stays empty, and Record may be null when nothing is returned.
        return new DecisionStoreResult { Status = DecisionStoreStatus.Success, Record = record };
    }

    public static DecisionStoreResult Fail(DecisionStoreStatus status, string message, TimeSpan? retryAfter = null)
    {
        // No record is attached, and nothing stops a caller from passing Success as the status.
        return new DecisionStoreResult { Status = status, Message = message, RetryAfter = retryAfter };
    }
}
