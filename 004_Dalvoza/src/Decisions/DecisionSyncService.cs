/*
 * Writes query results into the shared decision store and saves administrator edits to single
 * records, using retries and optimistic concurrency. SyncCandidatesAsync checks the tenant and
 * loads every record once. It then handles each distinct candidate key at most MaxParallelism at a
 * time: it updates telemetry on the one existing row, creates a row, or skips a key held by
 * several rows. Store calls go through WithTransientRetry, which repeats Throttled and Transient
 * results with capped exponential backoff through the injectable delay. Updates carry the record's
 * ETag, and a PreconditionFailed result leads to a re-read and re-plan, never a blind overwrite.
 */
namespace Dalvoza.Decisions;

public sealed class DecisionSyncService
{
    private readonly IAppControlDecisionStore _store;
    private readonly DecisionMergeService     _merge;
    private readonly IDecisionAuditSink       _audit;
    private readonly string                   _expectedTenantId;   // the configured tenant, normalised
    /// <summary>
    /// Every backoff wait goes through this function. It defaults to Task.Delay, and a caller can
    /// pass another, for example one that returns at once.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Upper bound on candidates handled at once; the semaphore below raises values under 1 to 1.
    /// </summary>
    public int  MaxParallelism      { get; init; } = 4;
    /// <summary>
    /// Total calls per operation in WithTransientRetry, and the cap on create attempts in
    /// CreateAsync; with 4, an operation runs at most four times.
    /// </summary>
    public int  MaxTransientAttempts { get; init; } = 4;
    /// <summary>
    /// Extra update attempts after PreconditionFailed in UpdateTelemetryAsync; with 3, up to four
    /// updates are sent before the key is reported as a conflict.
    /// </summary>
    public int  MaxConcurrencyRetries { get; init; } = 3;
    /// <summary>
    /// Ceiling on every backoff, including a RetryAfter supplied by the store.
    /// </summary>
    public TimeSpan MaxRetryDelay   { get; init; } = TimeSpan.FromSeconds(60);

    public DecisionSyncService(
        IAppControlDecisionStore store,
        DecisionMergeService merge,
        string expectedTenantId,
        IDecisionAuditSink? audit = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _store            = store ?? throw new ArgumentNullException(nameof(store));
        _merge            = merge ?? throw new ArgumentNullException(nameof(merge));
        // TenantMatches compares this ordinally with the "D" form of each parsed incoming tenant
        // id, so the two must agree in form.
        _expectedTenantId = DecisionIdentityService.NormalizeTenant(expectedTenantId);
        _audit            = audit ?? NullDecisionAuditSink.Instance;
        _delay            = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    // ---- Query synchronisation --------------------------------------

    public async Task<DecisionSyncSummary> SyncCandidatesAsync(
        IReadOnlyCollection<DecisionCandidate> candidates,
        DecisionQueryContext ctx,
        IProgress<DecisionSyncProgress>? progress,
        CancellationToken ct)
    {
        if (candidates is null) throw new ArgumentNullException(nameof(candidates));
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));
        // The correlation id is copied first so that even a rejected run reports it.
        var summary = new DecisionSyncSummary { CorrelationId = ctx.CorrelationId };

        // A single candidate from another tenant rejects the whole batch before any read or write,
        // and no keys are added to FailedKeys.
        if (!TenantMatches(ctx.TenantId) ||
            candidates.Any(c => !TenantMatches(c.TenantId)))
        {
            summary.FatalStatus  = DecisionStoreStatus.Forbidden;
            summary.FatalMessage = "Tenant mismatch: the query tenant does not match the tenant configured for this decision list. Nothing was written.";
            Audit(DecisionAuditAction.SyncFailed, ctx.Actor, "", "", "TenantMismatch", ctx.CorrelationId);
            return summary;
        }

        // The load is retried on Throttled or Transient; r.Item1 picks the status out of the
        // (result, records) tuple.
        var (load, all) = await WithTransientRetry(
            () => _store.LoadAllAsync(ct), r => r.Item1, ct).ConfigureAwait(false);

        // A failed or partial load MUST NOT be treated as "nothing exists",
        // or the sync would create duplicates of every row in the list.
        if (!load.IsSuccess)
        {
            summary.FatalStatus  = load.Status;
            summary.FatalMessage = load.Message;
            // Every candidate key is marked failed, so the caller treats none of them as
            // synchronised.
            summary.FailedKeys.AddRange(candidates.Select(c => c.Identity.Key));
            Audit(DecisionAuditAction.SyncFailed, ctx.Actor, "", "", load.Status.ToString(), ctx.CorrelationId);
            return summary;
        }

        // Rows sharing a key stay grouped so that candidates for that key can be flagged as
        // duplicates; rows with an empty key are ignored.
        var groups = all
            .Where(r => !string.IsNullOrEmpty(r.DecisionKey))
            .GroupBy(r => r.DecisionKey!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        foreach (var (key, rows) in groups)
        {
            // Only unambiguous keys seed Records, so a row of a duplicated key is never returned
            // as its representative.
            if (rows.Count == 1) summary.Records[key] = rows[0];
        }

        // Identical rows inside one query must not race each other.
        var distinct = candidates
            .GroupBy(c => c.Identity.Key, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        // Filled concurrently by the tasks below and read only after all of them have finished.
        var results  = new System.Collections.Concurrent.ConcurrentBag<(string Key, Outcome O, DecisionRecord? Rec)>();
        // Changed only through Interlocked so that concurrent tasks do not lose increments.
        int evaluated = 0, created = 0, updated = 0, unchanged = 0, conflicts = 0, failures = 0;
        // Holds the first auth failure; the CompareExchange below ignores later ones.
        DecisionStoreResult? fatal = null;

        // Linked to the caller's token, so either the caller or a fatal auth failure cancels all
        // pending work.
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate  = new SemaphoreSlim(Math.Max(1, MaxParallelism));

        var tasks = distinct.Select(async c =>
        {
            // Waiting on the abort token means queued tasks stop before touching the store after a
            // fatal failure. They add no result and are later counted as failed.
            await gate.WaitAsync(abort.Token).ConfigureAwait(false);
            try
            {
                var key = c.Identity.Key;
                Outcome outcome;
                DecisionRecord? rec;
                DecisionStoreResult? failure = null;

                // A key stored in more than one row is never written; it is only audited and
                // counted.
                if (groups.TryGetValue(key, out var present) && present.Count > 1)
                {
                    Audit(DecisionAuditAction.DuplicateKeyDetected, ctx.Actor, key, "", "Skipped", ctx.CorrelationId);
                    outcome = Outcome.Duplicate; rec = null;
                }
                else if (present is { Count: 1 })
                {
                    (outcome, rec, failure) = await UpdateTelemetryAsync(present[0], c, ctx, abort.Token).ConfigureAwait(false);
                }
                else
                {
                    (outcome, rec, failure) = await CreateAsync(c, ctx, abort.Token).ConfigureAwait(false);
                }

                // 401/403 is a run-level failure: stop everything rather than
                // hammering the API for every row.
                if (failure is not null && failure.Status is DecisionStoreStatus.Forbidden or DecisionStoreStatus.Unauthorized)
                {
                    // Only the first Forbidden or Unauthorized result becomes the run's fatal
                    // status. Cancelling the linked source cancels the token that every other task
                    // passes to the store.
                    Interlocked.CompareExchange(ref fatal, failure, null);
                    abort.Cancel();
                }

                // Added even for failed outcomes, so the key counts as done and is not counted
                // again by the missing-result pass.
                results.Add((key, outcome, rec));

                if (outcome == Outcome.Failed)
                {
                    // Builds text of the form "Status: message", or "no reason returned" when no
                    // store result came back or its message is blank.
                    var what = failure is null
                        ? "no reason returned"
                        : $"{failure.Status}: {(string.IsNullOrWhiteSpace(failure.Message) ? "no reason returned" : failure.Message.Trim())}";

                    // List is not thread-safe, so additions are serialised. At most five errors
                    // are kept, and a reason already listed is not repeated, even for a different
                    // key.
                    lock (summary.Errors)
                    {
                        if (summary.Errors.Count < 5 && !summary.Errors.Exists(e => e.EndsWith(what, StringComparison.Ordinal)))
                            summary.Errors.Add(
                                (c.ApplicationName.Length > 0 ? c.ApplicationName : key) + ": " + what);
                    }
                }

                // Evaluated counts every candidate that reached this point, whatever its outcome.
                Interlocked.Increment(ref evaluated);
                switch (outcome)
                {
                    case Outcome.Created:    Interlocked.Increment(ref created);    break;
                    case Outcome.Updated:    Interlocked.Increment(ref updated);    break;
                    case Outcome.Unchanged:  Interlocked.Increment(ref unchanged);  break;
                    case Outcome.Conflict:   Interlocked.Increment(ref conflicts);  break;
                    case Outcome.Failed:     Interlocked.Increment(ref failures);   break;
                }
                // Reported after each candidate, so a client can show how many of Total have been
                // evaluated.
                progress?.Report(new DecisionSyncProgress
                {
                    Total = distinct.Count, Evaluated = evaluated, Created = created,
                    Updated = updated, Unchanged = unchanged, Conflicts = conflicts, Failures = failures
                });
            }
            finally { gate.Release(); }
        }).ToList();

        // When the abort token cancels tasks, WhenAll throws OperationCanceledException. It is
        // swallowed only when a fatal auth failure caused it and the caller did not cancel.
        try   { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) when (fatal is not null && !ct.IsCancellationRequested)
        {
            // Expected: we cancelled ourselves after a fatal auth failure.
        }
        // Throws if the caller cancelled, even when every task had already finished.
        ct.ThrowIfCancellationRequested();

        // Anything that did not come back as a result is a failure, not a
        // success.
        var done = new HashSet<string>(StringComparer.Ordinal);
        // Conflict is listed as failed here too, because its telemetry was not written.
        foreach (var (key, outcome, rec) in results)
        {
            done.Add(key);
            if (rec is not null) summary.Records[key] = rec;
            switch (outcome)
            {
                case Outcome.Conflict:
                case Outcome.Failed:    summary.FailedKeys.Add(key); break;
                case Outcome.Duplicate: summary.DuplicateKeys += 1;  break;
            }
        }
        // Keys whose tasks were cancelled before producing a result are added as failed.
        summary.FailedKeys.AddRange(distinct.Select(c => c.Identity.Key).Where(k => !done.Contains(k)));

        summary.Evaluated   = evaluated;
        summary.Created     = created;
        summary.Updated     = updated;
        summary.Unchanged   = unchanged;
        summary.Conflicts   = conflicts;
        // Failures includes those missing keys: with 10 distinct candidates and 7 results, 3 are
        // added to the failures the tasks counted.
        summary.Failures    = failures + (distinct.Count - done.Count);
        // Counted over distinct candidates only; it does not change how they were written above.
        summary.NeedsIdentityReview = distinct.Count(c => !c.Identity.IsConfident);

        if (fatal is not null)
        {
            summary.FatalStatus  = fatal.Status;
            summary.FatalMessage = fatal.Message;
        }
        // IsComplete is false on a fatal status, any failure or any conflict, and the audit then
        // records Partial.
        Audit(DecisionAuditAction.QuerySyncCompleted, ctx.Actor, "", "",
              summary.IsComplete ? "Complete" : "Partial", ctx.CorrelationId);
        return summary;
    }

    /// <summary>
    /// Plans a telemetry patch against the current record and sends it conditionally on its ETag.
    /// On PreconditionFailed it re-reads and re-plans, up to MaxConcurrencyRetries extra times.
    /// </summary>
    private async Task<(Outcome, DecisionRecord?, DecisionStoreResult?)> UpdateTelemetryAsync(
        DecisionRecord current, DecisionCandidate c, DecisionQueryContext ctx, CancellationToken ct)
    {
        var attempt = 0;
        while (attempt <= MaxConcurrencyRetries)
        {
            var patch = _merge.PlanTelemetryUpdate(current, c, ctx);
            // A null plan means the stored telemetry already matches, so no request is made.
            if (patch is null) return (Outcome.Unchanged, current, null);

            var res = await WithTransientRetry(
                () => _store.UpdateAsync(current.ItemId, current.ETag, patch, ct),
                r => r, ct).ConfigureAwait(false);

            // On a NoOp success the returned record is the current one with the patch applied
            // locally.
            if (res.IsSuccess && res.NoOp)
                return (Outcome.Unchanged, Applied(current, patch), res);

            if (res.IsSuccess)
            {
                // Prefers the record the store returned; otherwise the patch is applied to a clone
                // of the current record.
                var saved = res.Record ?? Applied(current, patch);
                Audit(DecisionAuditAction.TelemetryUpdated, ctx.Actor, c.Identity.Key, current.ItemId, "Success", ctx.CorrelationId);
                return (Outcome.Updated, saved, res);
            }

            // Any other failure, including one still transient after its retries, is final for
            // this key.
            if (res.Status != DecisionStoreStatus.PreconditionFailed)
                return (Outcome.Failed, current, res);

            // Telemetry lost the race. Re-read and re-plan against the fresh
            // record so administrator edits made in the meantime survive.
            var reload = await WithTransientRetry(
                () => _store.GetAsync(current.ItemId, ct), r => r, ct).ConfigureAwait(false);
            // A failed re-read ends the loop and returns that read's result as the failure.
            if (!reload.IsSuccess || reload.Record is null) return (Outcome.Failed, current, reload);
            current = reload.Record;
            attempt++;
        }

        Audit(DecisionAuditAction.ConflictDetected, ctx.Actor, c.Identity.Key, current.ItemId, "TelemetryRetriesExhausted", ctx.CorrelationId);
        // Exhausted retries return Conflict with no store result, so this never triggers the
        // run-level abort.
        return (Outcome.Conflict, current, null);
    }

    /// <summary>
    /// Creates a row for the candidate, retrying Throttled, Transient and Indeterminate results up
    /// to MaxTransientAttempts times in total.
    /// </summary>
    private async Task<(Outcome, DecisionRecord?, DecisionStoreResult?)> CreateAsync(
        DecisionCandidate c, DecisionQueryContext ctx, CancellationToken ct)
    {
        var fields = _merge.BuildCreateFields(c, ctx);
        // Returned unchanged only when MaxTransientAttempts is zero or less, because the loop then
        // never runs.
        DecisionStoreResult res = DecisionStoreResult.Fail(DecisionStoreStatus.Failed, "Not attempted.");
        var attempt = 0;

        while (attempt < MaxTransientAttempts)
        {
            // A timed-out POST may have created the item. Look before creating
            // again so a retry cannot duplicate it.
            if (attempt > 0)
            {
                var (find, existing) = await WithTransientRetry(
                    () => _store.FindByKeyAsync(c.Identity.Key, ct), r => r.Item1, ct).ConfigureAwait(false);
                // Exactly one row means an earlier attempt succeeded. The candidate's telemetry is
                // merged into that row instead of creating again.
                if (find.IsSuccess && existing.Count == 1)
                {
                    var viaUpdate = await UpdateTelemetryAsync(existing[0], c, ctx, ct).ConfigureAwait(false);
                    // Updated or Unchanged is reported as Created because this run made the row;
                    // Failed or Conflict passes through as returned.
                    return viaUpdate.Item1 is Outcome.Updated or Outcome.Unchanged
                        ? (Outcome.Created, viaUpdate.Item2, find)
                        : viaUpdate;
                }
                // Several rows for the key are reported as a duplicate, and the create is not
                // retried.
                if (find.IsSuccess && existing.Count > 1)
                    return (Outcome.Duplicate, null, find);
                // A lookup that still fails after its transient retries stops the loop, so the
                // create is never tried again without knowing if the row exists.
                if (!find.IsSuccess)
                    return (Outcome.Failed, null, find);
            }

            // Called directly, not through WithTransientRetry, so every retry passes the existence
            // check above first.
            res = await _store.CreateAsync(fields, ct).ConfigureAwait(false);
            if (res.IsSuccess)
            {
                Audit(DecisionAuditAction.DecisionCreated, ctx.Actor, c.Identity.Key, res.Record?.ItemId ?? "", "Success", ctx.CorrelationId);
                return (Outcome.Created, res.Record, res);
            }
            // Indeterminate is retried too, since the item may or may not exist; the next pass
            // looks it up first.
            if (!IsRetryable(res.Status) && res.Status != DecisionStoreStatus.Indeterminate)
                return (Outcome.Failed, null, res);

            // The backoff index starts at 0, giving 500 ms, then 1 s, then 2 s, unless the store
            // supplied RetryAfter.
            await _delay(Backoff(attempt, res.RetryAfter), ct).ConfigureAwait(false);
            attempt++;
        }
        // Holds the last create result once the attempts run out.
        return (Outcome.Failed, null, res);
    }

    // ---- Administrator edit / save / reapply / keep both ------------

    public async Task<DecisionSaveResult> SaveAdministratorEditAsync(
        DecisionRecord baseline,
        DecisionAdministratorValues desired,
        string actor,
        CancellationToken ct)
    {
        if (baseline is null) throw new ArgumentNullException(nameof(baseline));
        // An edit to a record of another tenant is refused before any patch is built or sent.
        if (!TenantMatches(baseline.TenantId))
            return new DecisionSaveResult { Outcome = DecisionSaveOutcome.Failed, Message = "Tenant mismatch; the edit was not sent." };

        var patch = _merge.BuildAdministratorPatch(baseline, desired, actor, DateTime.UtcNow);
        // Validation errors are returned with the unchanged baseline and nothing is sent.
        if (!patch.IsValid)
            return new DecisionSaveResult { Outcome = DecisionSaveOutcome.Invalid, Errors = patch.Errors, Record = baseline };
        // Nothing differs from the baseline, so no request is made.
        if (!patch.HasChanges)
            return new DecisionSaveResult { Outcome = DecisionSaveOutcome.NoChanges, Record = baseline };

        // First attempt is conditional on the ETag the administrator read.
        var res = await WithTransientRetry(
            () => _store.UpdateAsync(baseline.ItemId, baseline.ETag, patch.Fields, ct),
            r => r, ct).ConfigureAwait(false);

        // The first attempt succeeded, and every changed field is audited with outcome Success.
        if (res.IsSuccess)
            return Saved(baseline, patch, res, actor, "Success");

        // Failures other than 412 are mapped by FromFailure and keep the baseline record.
        if (res.Status != DecisionStoreStatus.PreconditionFailed)
            return FromFailure(res, baseline);

        // 412: someone changed the row. Pull the CURRENT record rather than
        // retrying with the stale one, and diff field by field.
        var reload = await WithTransientRetry(
            () => _store.GetAsync(baseline.ItemId, ct), r => r, ct).ConfigureAwait(false);
        // If the fresh record cannot be read, the result is a failure built from that read.
        if (!reload.IsSuccess || reload.Record is null)
            return FromFailure(reload, baseline);

        var server = reload.Record;
        // Any conflict reported by DetectConflicts stops the save: nothing is written and the
        // fresh server record is returned for review.
        var conflicts = _merge.DetectConflicts(baseline, server, desired);
        if (conflicts.Count > 0)
        {
            // Administrator edits carry no correlation id, so an empty one is recorded.
            Audit(DecisionAuditAction.ConflictDetected, actor, server.DecisionKey, server.ItemId, "SameFieldEdited", "");
            return new DecisionSaveResult
            {
                Outcome   = DecisionSaveOutcome.Conflict,
                Record    = server,                 // reviewed current value
                Conflicts = conflicts,
                Message   = "Another administrator changed this decision. Review the server values before reapplying.",
            };
        }

        // Disjoint fields only: rebase onto the server copy and save once more,
        // still conditional, so a second concurrent change is caught too.
        var rebased = _merge.RebaseOnto(baseline, server, desired);
        // Re-diffed against the server copy; if the rebased values already match, the save counts
        // as done without another request.
        var rePatch = _merge.BuildAdministratorPatch(server, rebased, actor, DateTime.UtcNow);
        if (!rePatch.HasChanges)
            return new DecisionSaveResult { Outcome = DecisionSaveOutcome.Saved, Record = server };

        var again = await WithTransientRetry(
            () => _store.UpdateAsync(server.ItemId, server.ETag, rePatch.Fields, ct),
            r => r, ct).ConfigureAwait(false);

        // Audited with outcome Rebased, so the log shows the save went through after a concurrent
        // change.
        if (again.IsSuccess) return Saved(server, rePatch, again, actor, "Rebased");

        // A second 412 is not retried. The newest record is fetched once, without transient retry,
        // and returned as a conflict.
        if (again.Status == DecisionStoreStatus.PreconditionFailed)
        {
            // If this read fails, the server record from the previous read is returned and the
            // conflict list is empty.
            var third = await _store.GetAsync(server.ItemId, ct).ConfigureAwait(false);
            return new DecisionSaveResult
            {
                Outcome   = DecisionSaveOutcome.Conflict,
                Record    = third.Record ?? server,
                Conflicts = third.Record is null ? Array.Empty<DecisionFieldConflict>()
                                                 : _merge.DetectConflicts(baseline, third.Record, desired),
                Message   = "The decision is changing rapidly on the server. Reload and review before saving.",
            };
        }
        // Any other failure of the rebased save keeps the administrator's original baseline in the
        // result.
        return FromFailure(again, baseline);
    }

    /// <summary>
    /// Reapply the administrator's edit after conflict review. <paramref name="desired"/>
    /// is built from the reviewed SERVER record by the caller, so no change is
    /// forced onto a field the administrator did not mean to touch.
    /// </summary>
    public async Task<DecisionSaveResult> ReapplyAfterReviewAsync(
        DecisionRecord reviewedServer,
        DecisionAdministratorValues desired,
        string actor,
        CancellationToken ct)
    {
        // Runs the normal conditional save with the reviewed server record as baseline, so a
        // change made after the review causes another 412 and another conflict check.
        var result = await SaveAdministratorEditAsync(reviewedServer, desired, actor, ct).ConfigureAwait(false);
        // Only a Saved outcome is audited as resolved; NoChanges, Conflict and failures are not.
        if (result.Outcome == DecisionSaveOutcome.Saved)
            Audit(DecisionAuditAction.ConflictResolved, actor, reviewedServer.DecisionKey, reviewedServer.ItemId, "Reapplied", "");
        return result;
    }

    /// <summary>
    /// Only audits that the administrator kept the server version; nothing is written to the store.
    /// </summary>
    public void RecordKeptServerVersion(DecisionRecord server, string actor)
        => Audit(DecisionAuditAction.ConflictResolved, actor, server.DecisionKey, server.ItemId, "KeptServer", "");

    // ---- helpers -----------------------------------------------------

    private DecisionSaveResult Saved(
        DecisionRecord basis, DecisionAdministratorPatch patch,
        DecisionStoreResult res, string actor, string outcome)
    {
        // Prefers the store's copy; each changed field is then audited separately under the action
        // ActionFor gives it.
        var rec = res.Record ?? Applied(basis, patch.Fields);
        foreach (var field in patch.ChangedFields)
            Audit(ActionFor(field), actor, basis.DecisionKey, basis.ItemId, outcome, "");
        return new DecisionSaveResult { Outcome = DecisionSaveOutcome.Saved, Record = rec };
    }

    /// <summary>
    /// NotFound and Offline keep their own outcome; every other status becomes Failed.
    /// </summary>
    private static DecisionSaveResult FromFailure(DecisionStoreResult res, DecisionRecord baseline) => new()
    {
        Outcome = res.Status switch
        {
            DecisionStoreStatus.NotFound => DecisionSaveOutcome.NotFound,
            DecisionStoreStatus.Offline  => DecisionSaveOutcome.Offline,
            _                            => DecisionSaveOutcome.Failed,
        },
        Record  = baseline,
        Message = res.Message,
    };

    /// <summary>
    /// Any field not listed is audited as DecisionChanged.
    /// </summary>
    private static DecisionAuditAction ActionFor(string field) => field switch
    {
        "DecisionOwner" => DecisionAuditAction.OwnerChanged,
        "DecisionNotes" => DecisionAuditAction.NotesChanged,
        "ReviewDate"    => DecisionAuditAction.ReviewDateChanged,
        "Ticket"        => DecisionAuditAction.TicketChanged,
        "IsArchived"    => DecisionAuditAction.ItemArchived,
        _               => DecisionAuditAction.DecisionChanged,
    };

    /// <summary>
    /// A null or unparsable tenant id never matches.
    /// </summary>
    private bool TenantMatches(string? tenantId)
        => Guid.TryParse(tenantId, out var g) &&
           string.Equals(g.ToString("D"), _expectedTenantId, StringComparison.Ordinal);

    /// <summary>
    /// Apply is called on the clone, not on basis.
    /// </summary>
    private static DecisionRecord Applied(DecisionRecord basis, IReadOnlyDictionary<string, object?> patch)
    {
        var rec = basis.Clone();
        rec.Apply(patch);
        return rec;
    }

    /// <summary>
    /// Indeterminate is not retryable here; only CreateAsync retries it, and only after checking
    /// whether the row exists.
    /// </summary>
    private static bool IsRetryable(DecisionStoreStatus s)
        => s is DecisionStoreStatus.Throttled or DecisionStoreStatus.Transient;

    private TimeSpan Backoff(int attempt, TimeSpan? retryAfter)
    {
        // Exponential from 500 ms: attempt 0 gives 500 ms and attempt 2 gives 2 s. Attempt 7 would
        // give 64 s and is capped at the default MaxRetryDelay of 60 s. A negative RetryAfter
        // becomes zero.
        var d = retryAfter ?? TimeSpan.FromMilliseconds(500 * Math.Pow(2, attempt));
        return d > MaxRetryDelay ? MaxRetryDelay : d < TimeSpan.Zero ? TimeSpan.Zero : d;
    }

    private async Task<T> WithTransientRetry<T>(
        Func<Task<T>> op, Func<T, DecisionStoreResult> status, CancellationToken ct)
    {
        // The first call is made before the loop, so a result is always returned even when
        // MaxTransientAttempts is 1 or less.
        var result = await op().ConfigureAwait(false);
        var attempt = 1;
        // The operation runs at most MaxTransientAttempts times in total, including the first
        // call. Only Throttled and Transient trigger another call.
        while (attempt < MaxTransientAttempts && IsRetryable(status(result).Status))
        {
            // Passing attempt - 1 makes the first wait 500 ms unless RetryAfter overrides it.
            await _delay(Backoff(attempt - 1, status(result).RetryAfter), ct).ConfigureAwait(false);
            result = await op().ConfigureAwait(false);
            attempt++;
        }
        return result;
    }

    /// <summary>
    /// A null actor is stored as empty text.
    /// </summary>
    private void Audit(DecisionAuditAction action, string actor, string key, string itemId, string outcome, string correlationId)
        => _audit.Record(new DecisionAuditEvent
        {
            Action = action, Actor = actor ?? "", DecisionKey = key, ItemId = itemId,
            Outcome = outcome, CorrelationId = correlationId,
        });

    /// <summary>
    /// Duplicate adds to DuplicateKeys and to none of the progress counters.
    /// </summary>
    private enum Outcome { Created, Updated, Unchanged, Conflict, Failed, Duplicate }
}
