namespace Dalvoza.Decisions;

/// <summary>A key that already has its own decision in two sites. Nothing is changed; the presentation should show both.</summary>
public sealed class DecisionMergeConflict
{
    public string DecisionKey { get; init; } = "";
    public string Title { get; init; } = "";
    public string SourceDecision { get; init; } = "";
    public string TargetDecision { get; init; } = "";

    /// <summary>
    /// Reads as the target decision being kept, because the merge never overwrites it.
    /// </summary>
    public override string ToString() => $"{Title}: {TargetDecision} kept (incoming {SourceDecision})";
}

/// <summary>Everything <see cref="DecisionStoreMerger"/> did, and anything it could not.</summary>
public sealed class DecisionMergeReport
{
    public int Total { get; set; }
    public int Evaluated { get; set; }

    /// <summary>Items that existed only in the source, now created in the target.</summary>
    public int Created { get; set; }

    /// <summary>Existing items that had new telemetry folded in.</summary>
    public int TelemetryUpdated { get; set; }

    /// <summary>Items the target had not decided but the source had.</summary>
    public int DecisionsFilled { get; set; }

    public int Unchanged { get; set; }
    public int Failed { get; set; }
    public int SkippedForeignTenant { get; set; }

    /// <summary>
    /// Keys that have an item in BOTH sites, so the source item is already covered by
    /// the target one. Created, updated and identical items qualify; items that failed
    /// or hold a conflict do not.
    /// </summary>
    public List<string> CompletedKeys { get; } = new();
    public List<DecisionMergeConflict> Conflicts { get; } = new();
    public string FatalMessage { get; set; } = "";
    public List<string> Errors { get; } = new();

    /// <summary>True when nothing failed and the merge was not stopped.</summary>
    public bool IsComplete => FatalMessage.Length == 0 && Failed == 0;

    /// <summary>
    /// Counts the item as failed and records why; the error list itself stays capped by AddError.
    /// </summary>
    internal void Fail(string key, string message)
    {
        Failed++;
        AddError(key, message);
    }

    internal void AddError(string key, string message)
    {
        // A blank message becomes a fixed phrase so the error line never ends in just the key.
        var reason = string.IsNullOrWhiteSpace(message) ? "no reason returned" : message.Trim();
        // At most five errors are kept, and a reason already listed (matched on the line's ending)
        // is not repeated under another key.
        if (Errors.Count < 5 && !Errors.Exists(e => e.EndsWith(reason, StringComparison.Ordinal)))
            Errors.Add(key + ": " + reason);
    }

    public string Describe()
    {
        if (FatalMessage.Length > 0) return "Merge stopped: " + FatalMessage;
        return $"{Evaluated:N0} evaluated · {Created:N0} added · {DecisionsFilled:N0} decisions filled · {TelemetryUpdated:N0} telemetry updated · {Unchanged:N0} unchanged · {Conflicts.Count:N0} conflict(s) kept · {Failed:N0} failed"
            + (SkippedForeignTenant > 0 ? $" · {SkippedForeignTenant:N0} skipped (other tenant)" : "");
    }
}

/// <summary>
/// Copies decisions from one decision store into another. Never deletes and never
/// overwrites a decision either side has already made.
/// </summary>
public sealed class DecisionStoreMerger
{
    private const string Undecided = "Undecided";

    // Bounds a pathological case (the same key keeps being rewritten). Each retry
    // re-reads this item first.
    public int MaxConcurrencyRetries { get; init; } = 3;

    public async Task<DecisionMergeReport> MergeAsync(
        IAppControlDecisionStore source,
        IAppControlDecisionStore target,
        string tenantId,          // ours only. Items recorded against another tenant are skipped, not edited.
        CancellationToken ct,
        IProgress<DecisionMergeReport>? progress = null,
        Func<DecisionRecord, bool>? sourceFilter = null)
    {
        // Normalised once so every item's tenant can be compared as a "D"-format GUID string.
        var tenant = DecisionIdentityService.NormalizeTenant(tenantId);
        var report = new DecisionMergeReport();

        // Either read failing stops the merge before anything is written, so a partial view of a
        // site never drives creates.
        var (src, srcRecords) = await source.LoadAllAsync(ct).ConfigureAwait(false);
        if (!src.IsSuccess)
        {
            report.FatalMessage = "Could not read the source: " + src.Message;
            return report;
        }
        var (dst, dstRecords) = await target.LoadAllAsync(ct).ConfigureAwait(false);
        if (!dst.IsSuccess)
        {
            report.FatalMessage = "Could not read the target: " + dst.Message;
            return report;
        }

        // The filter narrows only the source; the target is always indexed in full so a
        // filtered-out key is still seen as existing.
        var incoming = sourceFilter == null
            ? srcRecords
            : srcRecords.Where(sourceFilter).ToList();

        // Total counts filtered items, including ones later skipped for an empty key, so Evaluated
        // can end below Total.
        report.Total = incoming.Count;
        progress?.Report(report);

        // Grouped, not dictionary-built: the target can already hold the same key twice,
        // which would otherwise throw and abort the whole copy. Two items for one key is
        // ambiguous, so it is reported and left for someone to resolve in the list.
        var targetByKey = dstRecords.Where(r => r.DecisionKey.Length > 0)
            .GroupBy(r => r.DecisionKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        foreach (var item in incoming)
        {
            ct.ThrowIfCancellationRequested();
            // An item without a key cannot be matched, so it is skipped without being counted as
            // evaluated.
            if (string.IsNullOrEmpty(item.DecisionKey)) continue;

            report.Evaluated++;
            // Reports every tenth item, plus after each merge, so a long run shows movement
            // without reporting on every skip.
            if (report.Evaluated % 10 == 0) progress?.Report(report);

            // One tenant per item. Without this, copying a site can change tenant under a key.
            if (!Guid.TryParse(item.TenantId, out var sTid) || sTid.ToString("D") != tenant)
            {
                report.SkippedForeignTenant++;
                continue;
            }

            // A miss here means the key was absent when the target was read; a create made
            // meanwhile by someone else is only caught through an indeterminate create or a later
            // conflict.
            if (!targetByKey.TryGetValue(item.DecisionKey, out var existing))
            {
                var create = await target.CreateAsync(CreateFields(item), ct).ConfigureAwait(false);
                if (create.IsSuccess)
                {
                    report.Created++;
                    report.CompletedKeys.Add(item.DecisionKey);
                    // An empty entry marks the key as created here; a later item with it re-reads the target.
                    targetByKey[item.DecisionKey] = new List<DecisionRecord>();
                    continue;
                }
                // Anything but "unknown" failed before the item existed, so it is reported.
                if (create.Status != DecisionStoreStatus.Indeterminate)
                {
                    report.Fail(Name(item), $"create failed ({create.Status}): {create.Message}");
                    continue;
                }
                // The create may have succeeded and only the response was lost. One
                // existing item means it worked; none means it did not; more than one
                // is a key conflict either way.
                var (lookup, after) = await target.FindByKeyAsync(item.DecisionKey, ct).ConfigureAwait(false);
                if (!lookup.IsSuccess || after.Count != 1)
                {
                    report.Fail(Name(item), lookup.IsSuccess
                        ? $"create was indeterminate and {after.Count} item(s) have this key"
                        : $"lookup failed ({lookup.Status}): {lookup.Message}");
                    continue;
                }
                // The one found item is merged like any existing one, so source telemetry newer
                // than the created copy is still folded in.
                targetByKey[item.DecisionKey] = new List<DecisionRecord>();
                existing = after.ToList();
            }

            // A key created during this run is read back so this item merges into the created one.
            if (existing.Count == 0)
            {
                var (found, items) = await target.FindByKeyAsync(item.DecisionKey, ct).ConfigureAwait(false);
                if (!found.IsSuccess || items.Count == 0)
                {
                    report.Fail(Name(item), found.IsSuccess
                        ? "the item created for this key could not be found"
                        : $"lookup failed ({found.Status}): {found.Message}");
                    continue;
                }
                existing = items.ToList();
            }

            // With two or more items for one key, none is edited, since picking one would be a
            // guess.
            if (existing.Count > 1)
            {
                report.Fail(Name(item), $"{existing.Count} items share this DecisionKey; remove the duplicates in the list");
                continue;
            }

            // Existing items are never recreated; only a patch of differing fields is sent.
            await MergeIntoAsync(target, existing[0], item, report, ct).ConfigureAwait(false);
            progress?.Report(report);
        }

        return report;
    }

    private async Task MergeIntoAsync(IAppControlDecisionStore target, DecisionRecord current, DecisionRecord src,
                                      DecisionMergeReport report, CancellationToken ct)
    {
        // The read that found the target may already be out of date. If the ETag has
        // moved, re-read this item and merge again rather than guessing. The conflict
        // is recorded only on the first pass.
        for (int attempt = 0; attempt <= MaxConcurrencyRetries; attempt++)
        {
            // The patch is rebuilt on every attempt from the latest read, so a retry never sends
            // values computed against a stale record.
            var patch = BuildPatch(current, src, out var filled, out var conflict);
            // Only the first pass records the conflict so that retries do not list it twice.
            if (conflict && attempt == 0)
                report.Conflicts.Add(new DecisionMergeConflict
                {
                    DecisionKey = src.DecisionKey, Title = current.Title.Length > 0 ? current.Title : src.Title,
                    SourceDecision = src.Decision, TargetDecision = current.Decision,
                });

            // An empty patch means the target already holds everything the source can add.
            if (patch.Count == 0)
            {
                // A conflict is unchanged but not complete: it needs an operator, so
                // its source item must not be removed.
                report.Unchanged++;
                if (!conflict) report.CompletedKeys.Add(src.DecisionKey);
                return;
            }

            // The ETag makes the update fail with PreconditionFailed if the item changed since it
            // was read.
            var r = await target.UpdateAsync(current.ItemId, current.ETag, patch, ct).ConfigureAwait(false);
            if (r.IsSuccess && r.NoOp)
            {
                report.Unchanged++;
                if (!conflict) report.CompletedKeys.Add(src.DecisionKey);
                return;
            }
            if (r.IsSuccess)
            {
                // A patch that fills a decision counts only as filled, even if it also carries
                // telemetry.
                if (filled) report.DecisionsFilled++; else report.TelemetryUpdated++;
                if (!conflict) report.CompletedKeys.Add(src.DecisionKey);
                return;
            }
            // Only a precondition failure is retried; any other failure is final for this item.
            if (r.Status != DecisionStoreStatus.PreconditionFailed)
            {
                report.Fail(Name(src), $"update failed ({r.Status}): {r.Message}");
                return;
            }

            var reread = await target.GetAsync(current.ItemId, ct).ConfigureAwait(false);
            if (!reread.IsSuccess || reread.Record == null)
            {
                report.Fail(Name(src), $"re-read failed ({reread.Status}): {reread.Message}");
                return;
            }
            current = reread.Record;
        }

        // Reached after MaxConcurrencyRetries + 1 rejected updates; with the default 3 that is
        // four attempts.
        report.Fail(Name(src), "the item kept changing while it was being updated");
    }

    /// <summary>
    /// Falls back from application name to title to key so every error line names something.
    /// </summary>
    private static string Name(DecisionRecord r) =>
        r.ApplicationName.Length > 0 ? r.ApplicationName : r.Title.Length > 0 ? r.Title : r.DecisionKey;

    private static Dictionary<string, object?> CreateFields(DecisionRecord src)
    {
        var f = src.ToFields();
        // New items are written with the current schema version.
        f["SchemaVersion"] = 2;
        return f;
    }

    /// <summary>
    /// Idempotent merge of <paramref name="source"/> into <paramref name="target"/>:
    /// union the date range, take the larger counters, combine the version lists, and
    /// respect a decision already made on either side.
    /// </summary>
    public static Dictionary<string, object?> BuildPatch(
        DecisionRecord target,
        DecisionRecord source,
        out bool filledDecision,
        out bool conflict)
    {
        filledDecision = false;
        conflict = false;
        var p = new Dictionary<string, object?>(StringComparer.Ordinal);

        // --- key-owned ranges and counters -------------------------------------------
        Put(p, target, "FirstSeen", DecisionCandidateFactory.Min(target.FirstSeen, source.FirstSeen));
        Put(p, target, "LastSeen", DecisionCandidateFactory.Max(target.LastSeen, source.LastSeen));
        // Maximum, not sum: both sites may have counted the same queries, and summing would double
        // them on every sync.
        Put(p, target, "QueryCount", Math.Max(target.QueryCount, source.QueryCount));
        Put(p, target, "ObservedVersions", DecisionMergeService.JoinVersions(
            DecisionMergeService.SplitVersions(target.ObservedVersions)
                .Concat(DecisionMergeService.SplitVersions(source.ObservedVersions))));

        // --- last-observed telemetry is taken as one coherent snapshot, newest wins --
        if ((source.LastSeen ?? DateTime.MinValue) > (target.LastSeen ?? DateTime.MinValue))
        {
            Put(p, target, "DeviceCount", source.DeviceCount);
            Put(p, target, "EventCount", source.EventCount);
            Put(p, target, "LastQueryId", source.LastQueryId);
            Put(p, target, "LastQueryTime", source.LastQueryTime);
            Put(p, target, "ObservedDeviceSummary", source.ObservedDeviceSummary);
            Put(p, target, "LastObservedActionType", source.LastObservedActionType);
            Put(p, target, "LastObservedDisposition", source.LastObservedDisposition);
            Put(p, target, "LastRecommendedRuleType", source.LastRecommendedRuleType);
            Put(p, target, "LastTelemetryUpdatedBy", source.LastTelemetryUpdatedBy);
        }

        // --- the human decision: a decision already made must never be overwritten ---
        bool targetUndecided = target.Decision == Undecided || string.IsNullOrEmpty(target.Decision);
        bool sourceDecided = source.Decision != Undecided && !string.IsNullOrEmpty(source.Decision);

        if (targetUndecided && sourceDecided)
        {
            filledDecision = true;
            // All the decision-owned fields move together — never just the Decision
            // column, which would leave a stale owner and date behind.
            Put(p, target, "Decision", source.Decision);
            Put(p, target, "DecisionDate", source.DecisionDate);
            Put(p, target, "DecidedBy", source.DecidedBy);
            // The larger revision is kept so the adopted decision never moves the revision
            // backwards.
            Put(p, target, "DecisionRevision", Math.Max(target.DecisionRevision, source.DecisionRevision));

            // The title reflects the decision, so it is recomputed from the target
            // record with the adopted decision.
            var adopted = target.Clone();
            adopted.Decision = source.Decision;
            Put(p, target, "Title", DecisionTitle.For(adopted));
        }
        else if (!targetUndecided && sourceDecided && target.Decision != source.Decision)
        {
            // Both have decided and they disagree. Nothing is changed; surfaced so the
            // list view can show it.
            conflict = true;
        }

        // --- analyst metadata may be filled, but never silently overwritten ----------
        if (!conflict)
        {
            FillString(p, target, "DecisionOwner", target.DecisionOwner, source.DecisionOwner);
            FillString(p, target, "Ticket", target.Ticket, source.Ticket);
            FillString(p, target, "DecisionNotes", target.DecisionNotes, source.DecisionNotes);
            // Moves away from "NotReviewed" only; any other review status in the target is kept.
            if (target.ReviewStatus == "NotReviewed" && source.ReviewStatus != "NotReviewed")
                Put(p, target, "ReviewStatus", source.ReviewStatus);
            if (target.ReviewDate == null && source.ReviewDate != null)
                Put(p, target, "ReviewDate", source.ReviewDate);

            // Only archive when the decision is adopted too, so the archive goes with
            // the decision.
            if (!target.IsArchived && source.IsArchived && filledDecision)
                Put(p, target, "IsArchived", true);
        }

        return p;
    }

    private static void FillString(IDictionary<string, object?> p, DecisionRecord target, string field, string? current, string? incoming)
    {
        if (string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(incoming))
            Put(p, target, field, incoming);
    }

    private static void Put(IDictionary<string, object?> p, DecisionRecord target, string field, object? value)
    {
        // Only differing fields go into the patch, which keeps an unchanged item at an empty patch
        // and no write.
        if (!DecisionMergeService.FieldEquals(target.GetField(field), value))
            p[field] = value;
    }

}
