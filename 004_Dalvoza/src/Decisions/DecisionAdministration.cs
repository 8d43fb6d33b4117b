using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Decisions;

/// <summary>
/// The set of values a decision administrator may edit, taken as a unit. Deliberately immutable
/// and compared by value, so that detection, resolution and conflict comparison operate on plain
/// snapshots, with no dependency on a UI control or a SharePoint list item.
/// </summary>
public sealed record DecisionAdministratorValues
{
    /// <summary>The fields a decision administrator may edit. Telemetry-owned fields are excluded.</summary>
    internal static readonly string[] EditableFields =
    [
        nameof(Decision),
        nameof(DecisionOwner),
        nameof(Ticket),
        nameof(DecisionNotes),
        nameof(ReviewStatus),
        nameof(ReviewDate),
        nameof(IsArchived)
    ];

    public string Decision { get; init; } = "Undecided";
    public string DecisionOwner { get; init; } = "";
    public string Ticket { get; init; } = "";
    public string DecisionNotes { get; init; } = "";
    public string ReviewStatus { get; init; } = DecisionReviewStatus.NotReviewed;
    public DateTime? ReviewDate { get; init; }
    public bool IsArchived { get; init; }

    /// <summary>Snapshot of the editable fields of a record. Telemetry fields are not copied.</summary>
    public static DecisionAdministratorValues From(DecisionRecord r) =>
        new()
        {
            Decision = r.Decision,
            DecisionOwner = r.DecisionOwner,
            Ticket = r.Ticket,
            DecisionNotes = r.DecisionNotes,
            ReviewStatus = r.ReviewStatus,
            ReviewDate = r.ReviewDate,
            IsArchived = r.IsArchived
        };

    internal object? Get(string field) => field switch
    {
        nameof(Decision) => Decision,
        nameof(DecisionOwner) => DecisionOwner,
        nameof(Ticket) => Ticket,
        nameof(DecisionNotes) => DecisionNotes,
        nameof(ReviewStatus) => ReviewStatus,
        nameof(ReviewDate) => ReviewDate,
        nameof(IsArchived) => IsArchived,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    internal DecisionAdministratorValues With(string field, object? value) => field switch
    {
        nameof(Decision) => this with { Decision = (string)value! },
        nameof(DecisionOwner) => this with { DecisionOwner = (string)value! },
        nameof(Ticket) => this with { Ticket = (string)value! },
        nameof(DecisionNotes) => this with { DecisionNotes = (string)value! },
        nameof(ReviewStatus) => this with { ReviewStatus = (string)value! },
        nameof(ReviewDate) => this with { ReviewDate = (DateTime?)value },
        nameof(IsArchived) => this with { IsArchived = (bool)value! },
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };
}

/// <summary>
/// A single field that was edited both locally and on the server since the administrator
/// opened the record. The administrator is offered a choice rather than silently losing work.
/// </summary>
public sealed class DecisionFieldConflict
{
    public string Field { get; init; } = "";
    public object? BaseValue { get; init; }
    public object? ServerValue { get; init; }
    public object? LocalValue { get; init; }
}

/// <summary>
/// The precise set of changes to apply for an administrator save. Built field by field against a
/// known baseline, so fields the administrator did not touch are never written back stale.
/// Validation failures are collected here rather than raised, so a bad save does not throw away
/// a partly prepared change set.
/// </summary>
public sealed class DecisionAdministratorPatch
{
    public Dictionary<string, object?> Fields { get; } = new(StringComparer.Ordinal);
    public List<string> ChangedFields { get; } = new();
    public List<string> Errors { get; } = new();
    public bool IsValid => Errors.Count == 0;
    public bool HasChanges => ChangedFields.Count > 0;
}

/// <summary>
/// Pure, deterministic decision logic that can run, and be tested, without SharePoint.
///
/// The host supplies the candidate, the context, and the persisted record; it receives back the
/// set of writes to perform, expressed in the public <see cref="DecisionCandidate"/> and
/// <see cref="DecisionRecord"/> shapes.
///
/// This type does no I/O and holds no state.
/// </summary>
public sealed class DecisionMergeService
{
    /// <summary>The Observed Versions column holds at most this many version strings.</summary>
    public const int MaxObservedVersions = 100;

    /// <summary>
    /// Fields a newly discovered application starts with. Telemetry-owned columns take the
    /// context's values; administrator-owned columns take their defaults.
    /// </summary>
    public Dictionary<string, object?> BuildCreateFields(DecisionCandidate c, DecisionQueryContext ctx)
    {
        if (c is null) throw new ArgumentNullException(nameof(c));
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));

        var d = new DecisionRecord
        {
            Title = "",
            DecisionKey = c.Identity.Key,
            SchemaVersion = 2,
            TenantId = c.TenantId,
            CloudEnvironment = c.CloudEnvironment,

            DecisionScope = c.Identity.Scope.ToString(),
            ApplicationName = c.ApplicationName.Length > 0 ? c.ApplicationName
                            : string.IsNullOrWhiteSpace(c.ProductName) ? c.FileName : c.ProductName,
            ProductName = c.ProductName,
            FileName = c.FileName,
            OriginalFileName = c.OriginalFileName,
            InternalName = c.InternalName,
            FileDescription = c.FileDescription,
            PublisherName = c.PublisherName,
            IssuerName = c.IssuerName,
            PublisherTBSHash = c.PublisherTBSHash,
            IssuerTBSHash = c.IssuerTBSHash,
            SHA256 = c.SHA256,
            RecommendedRuleType = c.RecommendedRuleType,
            PolicyId = c.PolicyId,
            PolicyName = c.PolicyName,
            IdentityMaterial = c.Identity.CanonicalMaterial,
            ApplicationKey = c.ApplicationKey,
            ApplicationVersion = c.ApplicationVersion,
            FileCount = c.FileCount,
            RuleSummary = c.RuleSummary,

            EffectiveDecision = "Undecided",
            DecisionSource = DecisionSourceValues.Direct,
            Decision = "Undecided",
            ReviewStatus = DecisionReviewStatus.NotReviewed,
            DecisionRevision = 0,

            FirstSeen = c.FirstSeen ?? ctx.QueryTimeUtc,
            LastSeen = c.LastSeen ?? ctx.QueryTimeUtc,

            DeviceCount = c.DeviceCount,
            EventCount = c.EventCount,
            QueryCount = 1,
            LastQueryId = ctx.QueryId,
            LastQueryTime = ctx.QueryTimeUtc,
            ObservedVersions = JoinVersions(c.Versions),
            ObservedDeviceSummary = DeviceSummary(c.DeviceCount),
            LastObservedActionType = c.LastObservedActionType,
            LastObservedDisposition = c.LastObservedDisposition,
            LastRecommendedRuleType = c.RecommendedRuleType,
            LastTelemetryUpdatedBy = ctx.Actor,

            DalvozaVersion = ctx.DalvozaVersion,
            LastDalvozaSync = ctx.QueryTimeUtc,

            RecordState = c.Identity.IsConfident
                          ? DecisionRecordState.Active
                          : DecisionRecordState.NeedsIdentityReview,
            Source = ctx.Source,
            LastSyncCorrelationId = ctx.CorrelationId
        };

        d.Title = DecisionTitle.For(d);
        return d.ToFields();
    }

    /// <summary>
    /// Compute the telemetry changes a given query would apply to an existing record, without
    /// writing them. Returns null when nothing is worth writing.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="existing"/> has a different DecisionKey. Telemetry may only update the
    /// item that owns the decision.
    /// </exception>
    public IReadOnlyDictionary<string, object?>? PlanTelemetryUpdate(
        DecisionRecord existing, DecisionCandidate c, DecisionQueryContext ctx)
    {
        if (existing is null) throw new ArgumentNullException(nameof(existing));
        if (c is null) throw new ArgumentNullException(nameof(c));
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));

        if (!string.Equals(existing.DecisionKey, c.Identity.Key, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Telemetry can only be merged into the item with the same DecisionKey.");

        // A replayed query with the same non-empty QueryId must not bump QueryCount or
        // LastQueryTime twice. An empty QueryId never matches, so each such query is counted
        // again.
        var alreadyCounted = !string.IsNullOrEmpty(ctx.QueryId)
                             && string.Equals(existing.LastQueryId, ctx.QueryId, StringComparison.Ordinal);

        var update = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["FirstSeen"] = DecisionCandidateFactory.Min(existing.FirstSeen, c.FirstSeen ?? ctx.QueryTimeUtc),
            ["LastSeen"] = DecisionCandidateFactory.Max(existing.LastSeen, c.LastSeen ?? ctx.QueryTimeUtc),

            ["DeviceCount"] = c.DeviceCount,
            ["EventCount"] = c.EventCount,
            ["QueryCount"] = existing.QueryCount + (alreadyCounted ? 0 : 1),
            ["LastQueryId"] = ctx.QueryId,
            ["LastQueryTime"] = alreadyCounted ? existing.LastQueryTime : ctx.QueryTimeUtc,
            ["ObservedVersions"] = JoinVersions(SplitVersions(existing.ObservedVersions).Concat(c.Versions)),
            ["ObservedDeviceSummary"] = DeviceSummary(c.DeviceCount),
            ["LastObservedActionType"] = c.LastObservedActionType,
            ["LastObservedDisposition"] = c.LastObservedDisposition,
            ["LastRecommendedRuleType"] = c.RecommendedRuleType,

            // Identity could have improved since the record was created. Never downgrade to an
            // empty value.
            ["ApplicationKey"] = c.ApplicationKey.Length > 0 ? c.ApplicationKey : existing.ApplicationKey,
            ["ApplicationName"] = c.ApplicationName.Length > 0 ? c.ApplicationName : existing.ApplicationName,
            ["ApplicationVersion"] = c.ApplicationKey.Length > 0 ? c.ApplicationVersion : existing.ApplicationVersion,
            ["FileCount"] = c.FileCount > 0 ? c.FileCount : existing.FileCount,
            ["RuleSummary"] = c.RuleSummary.Length > 0 ? c.RuleSummary : existing.RuleSummary,

            ["Title"] = TitleAfter(existing, c)
        };

        // Only fields that actually differ should be written, so an unchanged poll does not
        // rewrite the row or advance its modified time.
        var changed = update
            .Where(kv => !FieldEquals(existing.GetField(kv.Key), kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        if (changed.Count == 0) return null;

        // Only query counters moved, and LastSeen by less than a day if at all: nothing worth
        // the write, and no sync timestamps are refreshed.
        var onlyCounters = new HashSet<string>(StringComparer.Ordinal)
        {
            "QueryCount", "LastQueryId", "LastQueryTime", "LastSeen"
        };
        // LastSeen alone may suppress the write only if it advanced by under a day; a jump of a
        // day or more (for example 10:00 one day to 10:00 the next) is written. A record with no
        // LastSeen compares against DateTime.MinValue, so any candidate date counts as a large
        // jump and is written.
        if (changed.Keys.All(onlyCounters.Contains)
            && (!changed.ContainsKey("LastSeen")
                || (update["LastSeen"] is DateTime seen
                    && (seen - (existing.LastSeen ?? DateTime.MinValue)) < TimeSpan.FromDays(1))))
        {
            return null;
        }

        changed["LastTelemetryUpdatedBy"] = ctx.Actor;
        changed["DalvozaVersion"] = ctx.DalvozaVersion;
        // This is the wall clock, not ctx.QueryTimeUtc, so two plans for the same query can differ
        // here. The counter-only early return above keeps that from forcing writes on idle polls.
        changed["LastDalvozaSync"] = DateTime.UtcNow;
        changed["LastSyncCorrelationId"] = ctx.CorrelationId;

        // The sync stamps added just above pass through the guard too, so each of them must be
        // sync-writable in the catalog or every telemetry update throws.
        AssertSyncWritable(changed);
        return changed;
    }

    /// <summary>
    /// Title after the telemetry is applied. The title holds an application's name, so it must
    /// follow that name even when an update improves on the one the record was created with.
    /// </summary>
    static string TitleAfter(DecisionRecord existing, DecisionCandidate c)
    {
        var after = existing.Clone();
        if (c.ApplicationName.Length > 0) after.ApplicationName = c.ApplicationName;
        // ApplicationVersion follows ApplicationKey, not its own length, so a blank version that
        // arrives with a key overwrites the old version. This mirrors the same rule in the update
        // dictionary so the title matches what is written.
        if (c.ApplicationKey.Length > 0) after.ApplicationVersion = c.ApplicationVersion;
        if (c.FileCount > 0) after.FileCount = c.FileCount;
        return DecisionTitle.For(after);
    }

    /// <summary>
    /// Hard guard: a sync write must never include administrator-owned or system fields.
    /// Enforced at the write boundary so a future column cannot quietly become writable.
    /// </summary>
    public static void AssertSyncWritable(IReadOnlyDictionary<string, object?> patch)
    {
        var forbidden = patch.Keys.Where(k => !DecisionFieldCatalog.IsSyncWritable(k)).ToList();
        if (forbidden.Count > 0)
            throw new InvalidOperationException(
                "Query synchronisation attempted to write protected fields: " + string.Join(", ", forbidden));
    }

    /// <summary>
    /// Build the exact set of changes to apply for an administrator save.
    ///
    /// Deliberately field by field against the loaded baseline: a whole-object merge would
    /// write back every administrator field with whatever stale value was loaded, which is how
    /// concurrent saves end up clobbering each other's work. Here only the fields that changed
    /// are included.
    ///
    /// Validation failures are returned in the patch rather than thrown, so a bad save does not
    /// lose the prepared change set.
    /// </summary>
    public DecisionAdministratorPatch BuildAdministratorPatch(
        DecisionRecord baseline, DecisionAdministratorValues desired,
        string? actor, DateTime nowUtc)
    {
        if (baseline is null) throw new ArgumentNullException(nameof(baseline));
        if (desired is null) throw new ArgumentNullException(nameof(desired));

        var patch = new DecisionAdministratorPatch();
        Validate(desired, patch.Errors);
        // On any validation error the patch carries errors and no fields, so the host must check
        // IsValid before writing.
        if (!patch.IsValid) return patch;

        var before = DecisionAdministratorValues.From(baseline);

        foreach (var field in DecisionAdministratorValues.EditableFields)
        {
            var after = desired.Get(field);
            if (FieldEquals(before.Get(field), after)) continue;

            patch.Fields[field] = after;
            patch.ChangedFields.Add(field);
        }

        if (!patch.HasChanges) return patch;

        // Decision is administrator-owned but feeds dependent columns. Maintain them only when
        // the decision itself changed, so an unrelated edit leaves them untouched.
        if (patch.Fields.ContainsKey(nameof(DecisionAdministratorValues.Decision)))
        {
            // Setting the decision back to "Undecided" clears DecisionDate and DecidedBy rather
            // than stamping them, so an undone decision carries no decider.
            var undecided = desired.Decision == "Undecided";
            patch.Fields["DecisionDate"] = undecided ? null : nowUtc;
            patch.Fields["DecidedBy"] = undecided ? "" : actor ?? "";

            // The title is rebuilt from a clone with only Decision swapped in, so other pending
            // admin edits in this patch do not feed into it.
            var titleAfter = baseline.Clone();
            titleAfter.Decision = desired.Decision;
            patch.Fields["Title"] = DecisionTitle.For(titleAfter);
        }

        // Advance the revision once per save that changed something.
        patch.Fields["DecisionRevision"] = baseline.DecisionRevision + 1;
        return patch;
    }

    /// <summary>
    /// Fields that were edited both locally and on the server since the baseline was loaded.
    /// Returned rather than resolved, so the host shows the administrator a choice instead of
    /// silently overwriting someone else's work.
    /// </summary>
    public IReadOnlyList<DecisionFieldConflict> DetectConflicts(
        DecisionRecord baseline, DecisionRecord server, DecisionAdministratorValues desired)
    {
        var b = DecisionAdministratorValues.From(baseline);
        var s = DecisionAdministratorValues.From(server);
        var conflicts = new List<DecisionFieldConflict>();

        foreach (var field in DecisionAdministratorValues.EditableFields)
        {
            var edited = !FieldEquals(b.Get(field), desired.Get(field));
            var moved = !FieldEquals(b.Get(field), s.Get(field));
            // A field changed only on the server, or only locally, is not a conflict; RebaseOnto
            // carries the local edits over.
            if (!(edited && moved)) continue;

            // Both edited, and to different values: a real conflict the administrator must decide.
            if (FieldEquals(s.Get(field), desired.Get(field))) continue;

            conflicts.Add(new DecisionFieldConflict
            {
                Field = field,
                BaseValue = b.Get(field),
                ServerValue = s.Get(field),
                LocalValue = desired.Get(field)
            });
        }

        return conflicts;
    }

    /// <summary>
    /// Apply this administrator's edits, the fields that differ from the loaded baseline, onto
    /// the server's current values.
    /// </summary>
    public DecisionAdministratorValues RebaseOnto(
        DecisionRecord baseline, DecisionRecord server, DecisionAdministratorValues desired)
    {
        var b = DecisionAdministratorValues.From(baseline);
        var merged = DecisionAdministratorValues.From(server);

        foreach (var field in DecisionAdministratorValues.EditableFields)
        {
            if (FieldEquals(b.Get(field), desired.Get(field))) continue;
            // Only locally edited fields override the server copy. If DetectConflicts found a
            // conflict, this still takes the local value, so resolve conflicts before rebasing.
            merged = merged.With(field, desired.Get(field));
        }

        return merged;
    }

    static void Validate(DecisionAdministratorValues v, List<string> errors)
    {
        // Choices are matched case-sensitively, so "undecided" is rejected even though "Undecided"
        // is valid.
        if (!DecisionFieldCatalog.DecisionChoices.Contains(v.Decision, StringComparer.Ordinal))
            errors.Add($"Decision '{v.Decision}' is not a recognised value.");
        if (!DecisionReviewStatus.All.Contains(v.ReviewStatus, StringComparer.Ordinal))
            errors.Add($"Review status '{v.ReviewStatus}' is not a recognised value.");
        // SharePoint text columns; truncate-or-reject is the host's call, the limit is ours.
        if ((v.DecisionOwner ?? "").Length > 255) errors.Add("Owner must be 255 characters or fewer.");
        if ((v.Ticket ?? "").Length > 255) errors.Add("Ticket must be 255 characters or fewer.");
        if ((v.DecisionNotes ?? "").Length > 63000) errors.Add("Notes are too long for a SharePoint multi-line column.");
    }

    /// <summary>
    /// Value comparison that tolerates the shapes SharePoint returns: numbers arrive as double,
    /// text as string, and absent values as "" or null interchangeably.
    /// </summary>
    internal static bool FieldEquals(object? a, object? b)
    {
        // Empty and absent are the same thing on a SharePoint text column.
        if (a is string || b is string || a is null || b is null)
            if (a is null or string && b is null or string)
                return string.Equals((string?)a ?? "", (string?)b ?? "", StringComparison.Ordinal);

        // DateTimes within one second count as equal, absorbing sub-second precision lost on a
        // round trip. An Unspecified kind is treated as UTC, not local.
        if (a is DateTime da && b is DateTime db)
            return Math.Abs((Utc(da) - Utc(db)).TotalSeconds) < 1;

        // Comparing through decimal makes 3 (int) equal 3.0 (double) as returned by SharePoint. A
        // double too large for decimal makes Convert.ToDecimal throw.
        if (a is IConvertible && b is IConvertible && IsNumeric(a) && IsNumeric(b))
            return Convert.ToDecimal(a, System.Globalization.CultureInfo.InvariantCulture)
                == Convert.ToDecimal(b, System.Globalization.CultureInfo.InvariantCulture);

        return Equals(a, b);
    }

    static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);

    static bool IsNumeric(object? o) => o is int or long or double or decimal or float or short;

    static string DeviceSummary(long devices) =>
        $"{devices.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} device(s) in last observation";

    /// <summary>
    /// The join uses "; " but the split trims entries, so join and split round-trip.
    /// </summary>
    internal static IEnumerable<string> SplitVersions(string? joined) =>
        string.IsNullOrWhiteSpace(joined)
            ? Enumerable.Empty<string>()
            : joined.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>De-duplicated, numerically ordered where parseable, capped at <see cref="MaxObservedVersions"/>.</summary>
    internal static string JoinVersions(IEnumerable<string> versions)
    {
        var distinct = versions
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0))
            .ThenBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Over the cap, the lowest-sorted entries are dropped and the highest 100 kept. For
        // example, 105 versions lose their first 5 after sorting, which are unparseable ones
        // first.
        if (distinct.Count > MaxObservedVersions)
            distinct = distinct.Skip(distinct.Count - MaxObservedVersions).ToList();

        return string.Join("; ", distinct);
    }
}
