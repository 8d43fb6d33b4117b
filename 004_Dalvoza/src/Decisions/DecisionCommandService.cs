using Dalvoza.Models;

namespace Dalvoza.Decisions;

/// <summary>
/// Guardrails for staged decisions. Permissive by default; tenants that want
/// hard rules tighten it.
/// </summary>
public sealed class DecisionValidationPolicy
{
    public bool RequireOwnerForAllow { get; init; } = false;
    public bool RequireTicketForAllow { get; init; } = false;
    public bool RequireNotesForBlock { get; init; } = false;

    public static DecisionValidationPolicy Default { get; } = new DecisionValidationPolicy();
}

/// <summary>
/// One decision as the operator experiences it: the last known server
/// snapshot, an optional staged edit, and the save lifecycle.
/// </summary>
public sealed class DecisionEntry
{
    /// <summary>
    /// Per-row single-slot gate: SaveAsync and ReapplyAfterReviewAsync try it with a zero timeout,
    /// so a second save on the same row returns at once instead of queuing a duplicate write.
    /// </summary>
    internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

    internal DecisionEntry(DecisionRecord server) { Server = server; }

    public string Key => Server.DecisionKey;
    public DecisionRecord Server { get; internal set; }
    public DecisionAdministratorValues Pending { get; internal set; }
    public DecisionRecord ConflictServer { get; internal set; }
    public IReadOnlyList<DecisionFieldConflict> Conflicts { get; internal set; } = Array.Empty<DecisionFieldConflict>();
    public DecisionRowState State { get; internal set; }
    public string Message { get; internal set; } = "";
    public bool ServerChangedSinceEdit { get; internal set; }

    /// <summary>Server values with the staged edit applied.</summary>
    public DecisionAdministratorValues Effective => Pending ?? DecisionAdministratorValues.From(Server);
    public bool HasUnsavedEdit => Pending != null;
    public bool IsBusy => State == DecisionRowState.Saving;
}

/// <summary>
/// The administrator workflow for decisions: stage, validate, save, and
/// recover from conflicts. Saving goes through DecisionSyncService.
/// </summary>
public sealed class DecisionCommandService
{
    private readonly DecisionSyncService _sync;
    private readonly IAppControlDecisionStore _store;
    private readonly Dictionary<string, DecisionEntry> _entries = new Dictionary<string, DecisionEntry>(StringComparer.Ordinal);
    private readonly object _lock = new object();

    /// <summary>The administrator recorded as making decisions (usually the signed-in user).</summary>
    public string Actor { get; }
    public DecisionValidationPolicy Policy { get; }

    /// <summary>Entry created or changed — the UI refreshes that row.</summary>
    public event EventHandler<DecisionEntry> EntryChanged;

    public DecisionCommandService(DecisionSyncService sync, IAppControlDecisionStore store, string actor, DecisionValidationPolicy policy = null)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Actor = !string.IsNullOrWhiteSpace(actor) ? actor
            : throw new ArgumentException("An actor (signed-in user) is required.", nameof(actor));
        Policy = policy ?? DecisionValidationPolicy.Default;
    }

    public IReadOnlyList<DecisionEntry> Entries
    {
        get { lock (_lock) return _entries.Values.ToList(); }
    }

    public DecisionEntry Find(string key)
    {
        lock (_lock) return _entries.TryGetValue(key, out var e) ? e : null;
    }

    public int UnsavedCount { get { lock (_lock) return _entries.Values.Count(e => e.HasUnsavedEdit); } }
    public int ConflictCount { get { lock (_lock) return _entries.Values.Count(e => e.State == DecisionRowState.Conflict); } }
    public bool HasUnsavedEdits => UnsavedCount > 0;

    /// <summary>
    /// Text for the close-with-unsaved-edits dialog, or empty when everything
    /// is saved: tells the administrator exactly what would be lost.
    /// </summary>
    public string UnsavedWarning()
    {
        int edits = UnsavedCount;
        if (edits == 0) return "";
        int conflicts = ConflictCount;
        return $"{edits} decision edit(s) have not been saved to SharePoint" +
               (conflicts > 0 ? $", including {conflicts} conflict(s) awaiting review" : "") +
               ". They will be lost if Dalvoza closes.";
    }

    /// <summary>
    /// Apply a freshly synced snapshot. Rows with a staged edit keep that edit
    /// but note when the server has moved underneath; saved/synced rows follow
    /// the server; conflict rows keep their conflict information.
    /// </summary>
    public void Load(IEnumerable<DecisionRecord> records)
    {
        var changed = new List<DecisionEntry>();
        lock (_lock)
        {
            foreach (var server in records ?? Enumerable.Empty<DecisionRecord>())
            {
                if (string.IsNullOrEmpty(server.DecisionKey)) continue;
                if (!_entries.TryGetValue(server.DecisionKey, out var entry))
                {
                    // The record is cloned so later changes to the caller's snapshot objects
                    // cannot alter the stored server baseline.
                    _entries[server.DecisionKey] = entry = new DecisionEntry(server.Clone());
                    changed.Add(entry);
                    continue;
                }
                // A row being saved is skipped so a snapshot cannot overwrite Server while the
                // write is in flight against it.
                if (entry.IsBusy) continue;
                if (entry.HasUnsavedEdit)
                {
                    // Keep the edit; remember that the server moved underneath it.
                    if (server.ETag != entry.Server.ETag)
                    {
                        entry.ServerChangedSinceEdit = true;
                        changed.Add(entry);
                    }
                }
                else
                {
                    entry.Server = server.Clone();
                    // Saved is kept so a fresh sync does not clear the "Saved to SharePoint."
                    // confirmation; other states, including Conflict, Invalid and Offline, become
                    // Synced.
                    if (entry.State != DecisionRowState.Saved) entry.State = DecisionRowState.Synced;
                    changed.Add(entry);
                }
            }
        }
        // Events are raised outside the lock so handlers can call back into Entries or Find
        // without deadlocking.
        foreach (var e in changed) Raise(e);
    }

    /// <summary>
    /// Stage a change. The edit function receives the current administrator
    /// values and returns the new ones. Staging a value equal to the server
    /// value clears the edit.
    /// </summary>
    public DecisionEntry Stage(string key, Func<DecisionAdministratorValues, DecisionAdministratorValues> edit)
    {
        var entry = Require(key);
        // Staging during a save would change Pending while the in-flight write is using it.
        if (entry.IsBusy) throw new InvalidOperationException("The decision is being saved.");
        var pending = edit(entry.Effective);
        // Staging an edit equal to the server values clears Pending, so an edit that reverts a
        // change leaves no unsaved row.
        entry.Pending = pending == DecisionAdministratorValues.From(entry.Server) ? null : pending;
        if (entry.State != DecisionRowState.Conflict) // a conflict stays until resolved
        {
            entry.State = entry.Pending != null ? DecisionRowState.Unsaved : DecisionRowState.Synced;
            entry.Message = "";
        }
        Raise(entry);
        return entry;
    }

    /// <summary>Drop the staged edit and return to the server snapshot.</summary>
    public DecisionEntry DiscardEdit(string key)
    {
        var entry = Require(key);
        if (entry.IsBusy) return entry;
        entry.Pending = null;
        entry.ConflictServer = null;
        entry.Conflicts = Array.Empty<DecisionFieldConflict>();
        entry.ServerChangedSinceEdit = false;
        entry.State = DecisionRowState.Synced;
        entry.Message = "";
        Raise(entry);
        return entry;
    }

    public Task<DecisionEntry> SetDecisionAsync(string key, AppControlDecisionState state, CancellationToken ct)
    {
        Stage(key, v => v with { Decision = state.ToString() });
        return SaveAsync(key, ct);
    }

    public Task<DecisionEntry> SetOwnerAsync(string key, string owner, CancellationToken ct) =>
        StageAndSave(key, v => v with { DecisionOwner = (owner ?? "").Trim() }, ct);

    public Task<DecisionEntry> SetTicketAsync(string key, string ticket, CancellationToken ct) =>
        StageAndSave(key, v => v with { Ticket = (ticket ?? "").Trim() }, ct);

    public Task<DecisionEntry> SetNotesAsync(string key, string notes, CancellationToken ct) =>
        StageAndSave(key, v => v with { DecisionNotes = notes ?? "" }, ct);

    public Task<DecisionEntry> SetReviewAsync(string key, string reviewStatus, DateTime? reviewDateUtc, CancellationToken ct) =>
        StageAndSave(key, v => v with { ReviewStatus = reviewStatus, ReviewDate = reviewDateUtc }, ct);

    public Task<DecisionEntry> SetArchivedAsync(string key, bool archived, CancellationToken ct) =>
        StageAndSave(key, v => v with { IsArchived = archived }, ct);

    private Task<DecisionEntry> StageAndSave(string key, Func<DecisionAdministratorValues, DecisionAdministratorValues> edit, CancellationToken ct)
    {
        Stage(key, edit);
        return SaveAsync(key, ct);
    }

    /// <summary>
    /// Save the staged edit against the current server snapshot.
    /// Re-entrant calls for the same row return its current state instead of
    /// overlapping writes. Failures keep the edit and never change the
    /// server snapshot optimistically.
    /// </summary>
    public async Task<DecisionEntry> SaveAsync(string key, CancellationToken ct)
    {
        var entry = Require(key);
        // Zero timeout means a concurrent save returns the entry in its current state; it does not
        // wait. Cancellation is still observed while trying for the gate.
        if (!await entry.Gate.WaitAsync(0, ct).ConfigureAwait(false)) return entry;
        try
        {
            if (entry.Pending == null)
            {
                if (entry.State != DecisionRowState.Saved) entry.State = DecisionRowState.Synced;
                Raise(entry);
                return entry;
            }
            // A conflict row is never saved against the stale Server baseline; only
            // KeepServerVersion or ReapplyAfterReviewAsync leave this state.
            if (entry.State == DecisionRowState.Conflict)
            {
                entry.Message = "Resolve the conflict first: keep the SharePoint version, or reapply your change after review.";
                Raise(entry);
                return entry;
            }
            var problems = Validate(entry.Server, entry.Pending);
            // Validation failures never reach the sync layer; the edit stays in Pending with the
            // problems in Message.
            if (problems.Count > 0) return Finish(entry, DecisionRowState.Invalid, string.Join(" ", problems));

            entry.State = DecisionRowState.Saving;
            entry.Message = "Saving to SharePoint...";
            Raise(entry);

            DecisionSaveResult result;
            try
            {
                result = await _sync.SaveAdministratorEditAsync(entry.Server, entry.Pending, Actor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation Server stays unchanged, so a later retry still uses the old ETag
                // and any concurrent change will be detected as a conflict.
                return Finish(entry, DecisionRowState.Unsaved, "Save cancelled; the edit is kept locally.");
            }
            return Apply(entry, result);
        }
        finally { entry.Gate.Release(); }
    }

    /// <summary>Save every unsaved, non-conflicting edit. Returns the number saved.</summary>
    public async Task<int> RetryAllAsync(CancellationToken ct)
    {
        int saved = 0;
        // Entries returns a copy, so the foreach is not affected by Load adding rows during the
        // awaits. Saves run one at a time.
        foreach (var entry in Entries.Where(x => x.HasUnsavedEdit && x.State != DecisionRowState.Conflict))
        {
            var result = await SaveAsync(entry.Key, ct).ConfigureAwait(false);
            // Only Saved counts; NoChanges, Offline, Invalid or a busy row return other states and
            // are not counted.
            if (result.State == DecisionRowState.Saved) saved++;
        }
        return saved;
    }

    /// <summary>Re-read one row's latest SharePoint value without touching a staged edit.</summary>
    public async Task<DecisionEntry> ReloadAsync(string key, CancellationToken ct)
    {
        var entry = Require(key);
        if (entry.IsBusy) return entry;
        var read = await _store.GetAsync(entry.Server.ItemId, ct).ConfigureAwait(false);
        if (!read.IsSuccess || read.Record == null)
            return Finish(entry, entry.State, "Could not reload from SharePoint: " + read.Message);

        if (entry.State == DecisionRowState.Conflict && entry.Pending != null)
        {
            // Fresh server values become the new conflict baseline.
            entry.ConflictServer = read.Record;
            // Conflicts are recomputed against the fresh read while Server stays the original
            // baseline, so the diff still shows what the administrator changed.
            entry.Conflicts = new DecisionMergeService().DetectConflicts(entry.Server, read.Record, entry.Pending);
            Raise(entry);
            return entry;
        }
        if (entry.Pending == null)
        {
            entry.Server = read.Record;
            return Finish(entry, DecisionRowState.Synced, "");
        }
        // A staged edit is kept; the flag only warns that the save will probably conflict.
        entry.ServerChangedSinceEdit = read.Record.ETag != entry.Server.ETag;
        Raise(entry);
        return entry;
    }

    /// <summary>
    /// Conflict resolution: keep the SharePoint version. The staged edit is
    /// discarded.
    /// </summary>
    public DecisionEntry KeepServerVersion(string key)
    {
        var entry = Require(key);
        if (entry.State != DecisionRowState.Conflict || entry.ConflictServer == null) return entry;
        // The choice is recorded before local state is reset, and it uses ConflictServer, the
        // version the administrator reviewed.
        _sync.RecordKeptServerVersion(entry.ConflictServer, Actor);
        entry.Server = entry.ConflictServer;
        entry.Pending = null;
        entry.ConflictServer = null;
        entry.Conflicts = Array.Empty<DecisionFieldConflict>();
        entry.ServerChangedSinceEdit = false;
        return Finish(entry, DecisionRowState.Synced, "Kept the SharePoint version.");
    }

    /// <summary>
    /// Conflict resolution: write back the staged edit against the server
    /// version the administrator has just reviewed (conflict baseline).
    /// Returns the conflict state again if another administrator changed the
    /// value in the meantime.
    /// </summary>
    public async Task<DecisionEntry> ReapplyAfterReviewAsync(string key, CancellationToken ct)
    {
        var entry = Require(key);
        // The guards run before the gate is taken, so a row that is not in conflict returns at
        // once without waiting.
        if (entry.State != DecisionRowState.Conflict || entry.ConflictServer == null || entry.Pending == null) return entry;
        if (!await entry.Gate.WaitAsync(0, ct).ConfigureAwait(false)) return entry;
        try
        {
            var problems = Validate(entry.ConflictServer, entry.Pending);
            // A validation failure keeps the Conflict state so the row still offers both
            // resolution choices.
            if (problems.Count > 0) return Finish(entry, DecisionRowState.Conflict, string.Join(" ", problems));
            entry.State = DecisionRowState.Saving;
            Raise(entry);
            DecisionSaveResult result;
            try
            {
                result = await _sync.ReapplyAfterReviewAsync(entry.ConflictServer, entry.Pending, Actor, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The row returns to Conflict so both resolution choices stay available.
                return Finish(entry, DecisionRowState.Conflict, "Reapply cancelled; the edit is kept locally.");
            }
            // reviewedServer makes a repeated conflict use the reviewed version as the new
            // baseline, so the next review compares against it instead of the older snapshot.
            return Apply(entry, result, reviewedServer: entry.ConflictServer);
        }
        finally { entry.Gate.Release(); }
    }

    private DecisionEntry Apply(DecisionEntry entry, DecisionSaveResult result, DecisionRecord reviewedServer = null)
    {
        switch (result.Outcome)
        {
            case DecisionSaveOutcome.Saved:
                // Falls back to the old snapshot when the sync layer returns no record; that
                // snapshot may carry a stale ETag.
                entry.Server = result.Record ?? entry.Server;
                entry.Pending = null;
                entry.ConflictServer = null;
                entry.Conflicts = Array.Empty<DecisionFieldConflict>();
                entry.ServerChangedSinceEdit = false;
                return Finish(entry, DecisionRowState.Saved, "Saved to SharePoint.");
            case DecisionSaveOutcome.NoChanges:
                // Server already matches the staged values (e.g. another session wrote them).
                entry.Pending = null;
                return Finish(entry, DecisionRowState.Synced, "");
            case DecisionSaveOutcome.Conflict:
                // Only the reapply path moves the baseline; a plain save keeps its original Server
                // for the conflict diff.
                if (reviewedServer != null) entry.Server = reviewedServer;
                entry.ConflictServer = result.Record;
                entry.Conflicts = result.Conflicts;
                return Finish(entry, DecisionRowState.Conflict, result.Message);
            case DecisionSaveOutcome.Invalid:
                return Finish(entry, DecisionRowState.Invalid, string.Join(" ", result.Errors));
            case DecisionSaveOutcome.Offline:
                return Finish(entry, DecisionRowState.Offline, "SharePoint is unreachable. The edit is kept locally; retry when connected.");
            case DecisionSaveOutcome.NotFound:
                return Finish(entry, DecisionRowState.Failed, "The SharePoint item no longer exists. The edit is kept locally.");
            default:
                return Finish(entry, DecisionRowState.Failed, string.IsNullOrEmpty(result.Message) ? "The save failed. The edit is kept locally." : result.Message);
        }
    }

    private List<string> Validate(DecisionRecord server, DecisionAdministratorValues v)
    {
        var problems = new List<string>();
        if (v.Decision == nameof(AppControlDecisionState.Allow))
        {
            // Allow is refused for identity-review records whatever the policy settings are; Block
            // and Undecided remain possible.
            if (server.RecordState == "NeedsIdentityReview")
                problems.Add("Allow is not available: this record's identity could not be established confidently. Review the identity first.");
            if (Policy.RequireOwnerForAllow && string.IsNullOrWhiteSpace(v.DecisionOwner))
                problems.Add("An owner is required to allow an application.");
            if (Policy.RequireTicketForAllow && string.IsNullOrWhiteSpace(v.Ticket))
                problems.Add("A ticket or change number is required to allow an application.");
        }
        if (v.Decision == nameof(AppControlDecisionState.Block))
        {
            if (Policy.RequireNotesForBlock && string.IsNullOrWhiteSpace(v.DecisionNotes))
                problems.Add("Notes are required to block an application.");
        }
        return problems;
    }

    private DecisionEntry Require(string key)
    {
        lock (_lock)
        {
            // A null key is looked up as "", so it throws KeyNotFoundException rather than
            // ArgumentNullException from the dictionary.
            if (!_entries.TryGetValue(key ?? "", out var entry))
                throw new KeyNotFoundException("Unknown decision.");
            return entry;
        }
    }

    private DecisionEntry Finish(DecisionEntry entry, DecisionRowState state, string message)
    {
        entry.State = state;
        entry.Message = message;
        Raise(entry);
        return entry;
    }

    private void Raise(DecisionEntry entry) => EntryChanged?.Invoke(this, entry);
}
