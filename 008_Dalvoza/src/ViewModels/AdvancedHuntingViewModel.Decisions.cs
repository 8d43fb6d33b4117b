/*
 * Builds and maintains the decision list for the Advanced Hunting screen. It turns query
 * evaluations into an application inventory and shows one row per application with its Allow,
 * Block, Defer or NeedInfo decision. When a SharePoint store is connected, decisions are written
 * there and mirrored into the local ledger as a cache; otherwise the ledger held in _ledger is the
 * record. Ledger import and sync change _ledger and save it to disk. Most rows, exports and the
 * rollout assessment come from BuildInventoryForExport. WriteApplicationPolicy turns one allowed
 * application's events into policy XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Dalvoza.AI;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    /// <summary>
    /// Backs the Advanced Hunting screen.
    /// </summary>
    public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Wires the SharePoint-side commands. Each of the four application decision commands comes
        /// from ApplicationDecision with a fixed state, and every command that changes store data
        /// ends by re-reading the store onto the rows.
        /// </summary>
        private void InitializeSharePointCommands()
        {
            AllowApplicationCommand = ApplicationDecision(AppControlDecisionState.Allow);
            BlockApplicationCommand = ApplicationDecision(AppControlDecisionState.Block);
            DeferApplicationCommand = ApplicationDecision(AppControlDecisionState.Defer);
            NeedInfoApplicationCommand = ApplicationDecision(AppControlDecisionState.NeedInfo);
            // Jumps from an application row to its files: the application list is switched off
            // and the text filter narrows the working list to that application's name.
            ShowApplicationFilesCommand = new RelayCommand(_ =>
            {
                var row = SelectedDecisionRow;
                // Repeats the CanExecute test, since the selection can change between the check
                // and the call.
                if (row == null || !SharePoint.IsApplicationKey(row.Key)) return;
                var name = SharePoint.ApplicationNameFor(row.Key);
                ShowApplications = false;
                DecisionSearchText = name;
            }, _ => SelectedDecisionRow != null && SharePoint.IsApplicationKey(SelectedDecisionRow.Key));
            KeepServerVersionCommand = new RelayCommand(async _ =>
            {
                var row = SelectedDecisionRow;
                if (row == null) return;
                // The flag is false here and true in ReapplyMyChangeCommand; otherwise the two
                // commands are identical. The refresh afterwards is what updates the row's sync
                // status and conflict text.
                StatusMessage = await SharePoint.ResolveConflictAsync(row.Key, false);
                RefreshDecisionRowsFromStore();
            }, _ => SelectedDecisionRow?.HasConflict ?? false);
            ReapplyMyChangeCommand = new RelayCommand(async _ =>
            {
                var row = SelectedDecisionRow;
                if (row == null) return;
                StatusMessage = await SharePoint.ResolveConflictAsync(row.Key, true);
                RefreshDecisionRowsFromStore();
            }, _ => SelectedDecisionRow?.HasConflict ?? false);
            ReloadDecisionRowCommand = new RelayCommand(async _ =>
            {
                var row = SelectedDecisionRow;
                if (row == null) return;
                // Reloads one row's data from the store; CanExecute also requires HasStore,
                // because without a store there is nothing to reload.
                await SharePoint.ReloadRowAsync(row.Key);
                RefreshDecisionRowsFromStore();
            }, _ => SelectedDecisionRow != null && SharePoint.HasStore);
        }

        // Saves the decision to the SharePoint store; clearing a decision (Undecided) also drops
        // it from the local ledger so it stops exporting.
        private async Task ApplySharePointDecisionAsync(AppControlDecisionRow row, AppControlDecisionState state)
        {
            // Shown only until the refresh at the end, which overwrites SyncStatus with the
            // store's own status for this key.
            row.SyncStatus = "Saving...";
            try
            {
                StatusMessage = await SharePoint.ApplyDecisionAsync(row.Key, state, EditOwner, EditReference, EditRationale);
            }
            catch (Exception ex)
            {
                // A failed save is reported but does not stop the method: the ledger clean-up and
                // the refresh below still run.
                StatusMessage = "SharePoint save failed: " + ex.Message;
            }
            // Runs whether or not the store save succeeded. A ledger entry is removed only when
            // one exists, so clearing an application that was never in the ledger writes nothing
            // to disk.
            if (state == AppControlDecisionState.Undecided && _ledger!.Find(row.Key) != null)
            {
                _ledger.Remove(row.Key);
                AppControlDecisionStore.Save(_ledger);
            }
            RefreshDecisionRowsFromStore();
        }

        /// <summary>
        /// Updates fields on the existing rows in place and does not rebuild the list, so the
        /// decided/undecided filter is not re-applied here. It returns early when there is no store
        /// or no rows.
        /// </summary>
        private void RefreshDecisionRowsFromStore()
        {
            if (!SharePoint.HasStore || DecisionRows.Count == 0) return;
            if (SharePoint.NeedsMap)
                SharePoint.MapInventory(DecisionRows.Select(r => r.Application).ToList(), Events.ToList());
            foreach (var row in DecisionRows)
            {
                row.Decision = SharePoint.GetDecision(row.Key, row.Application);
                row.SyncStatus = SharePoint.GetSyncStatus(row.Key);
                row.ConflictText = SharePoint.DescribeConflict(row.Key);
                row.ApplicationHeader = SharePoint.ApplicationHeaderFor(row.ApplicationGroupKey);
                row.DecisionSourceDisplay = SharePoint.GetDecisionSource(row.Key);
            }
            // Mirrors from _lastFileEntries rather than DecisionRows, so applications hidden by
            // the filter are cached in the ledger too.
            MirrorStoreIntoLedger();
            // Progress here is computed over the applications of the current rows only.
            DecisionProgress = SharePointProgress(DecisionRows.Select(r => r.Application));
            RaiseCommandsCanExecute();
        }

        // Keeps the local ledger as the SharePoint store's READ CACHE: every current
        // store decision is upserted into the ledger (so an offline/shared-folder
        // export still reflects the team's call). One save only when something
        // actually changed.
        private void MirrorStoreIntoLedger()
        {
            // Tracks whether any upsert happened, so a refresh that finds no differences does not
            // write the ledger file.
            var changed = false;
            foreach (var app in _lastFileEntries)
            {
                var d = SharePoint.GetDecision(app.Key, app);
                // Undecided store entries are skipped, so clearing a decision in the store never
                // removes it from the ledger here; that removal happens in
                // ApplySharePointDecisionAsync.
                if (d == null || !d.IsDecided) continue;
                var cached = _ledger!.Find(app.Key);
                // Only state, owner, reference and rationale are compared. A store entry that
                // differs from the cache only in rule level is not re-upserted.
                if (cached != null && cached.State == d.State && cached.Owner == d.Owner
                    && cached.Reference == d.Reference && cached.Rationale == d.Rationale) continue;
                _ledger.Upsert(app.Key, app.Publisher, app.ProductName, app.FileName, d.State,
                    d.RuleLevel, d.Rationale, d.Owner, d.Reference, app.DeviceCount);
                changed = true;
            }
            if (!changed) return;
            // A save failure is shown in the status bar rather than thrown, so the refresh that
            // called this still finishes.
            try { AppControlDecisionStore.Save(_ledger!); }
            catch (Exception ex) { StatusMessage = "Could not update the ledger: " + ex.Message; }
        }

        /// <summary>
        /// Copies the store's five counts into the same progress type the ledger produces, so
        /// DecisionProgress has one shape in both modes.
        /// </summary>
        private AppControlDecisionProgress SharePointProgress(IEnumerable<AppControlApplicationEntry> apps)
        {
            var p = SharePoint.Progress(apps);
            return new AppControlDecisionProgress
            {
                Total = p.Total, Allowed = p.Allowed, Blocked = p.Blocked,
                Deferred = p.Deferred, NeedInfo = p.NeedInfo,
            };
        }

        private void InitializeDecisionCommands()
        {
            // Building the list needs evaluations from a query; with none, the command is
            // disabled.
            BuildDecisionListCommand = new RelayCommand(_ => RebuildDecisionRows(), _ => Evaluations.Count > 0);
            // The command parameter is the decision state name, parsed later in ApplyDecision.
            SetDecisionCommand = new RelayCommand(p => ApplyDecision(p as string), p => SelectedDecisionRow != null && p is string);
            // Both export commands stay disabled while the ledger holds no decisions.
            ExportDecisionLedgerCommand = new RelayCommand(p => ExportDecisionLedger(p as string), _ => _ledger!.Decisions.Count > 0);
            ExportDecisionLedgerJsonCommand = new RelayCommand(p => ExportDecisionLedgerJson(p as string), _ => _ledger!.Decisions.Count > 0);
            // Import and sync have no CanExecute; a blank path is handled inside each method.
            ImportDecisionLedgerCommand = new RelayCommand(p => ImportDecisionLedger(p as string));
            SyncDecisionLedgerCommand = new RelayCommand(p => SyncDecisionLedger(p as string));
            SaveDecisionNotesCommand = new RelayCommand(_ => SaveDecisionNotes(), _ => SelectedDecisionRow?.Decision != null);
        }

        private void ExportDecisionLedgerJson(string? path)
        {
            // A null or blank path returns without touching the status message.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                AppControlDecisionStore.ExportTo(path, _ledger!);
                StatusMessage = $"Exported ledger '{_ledger!.Name}' ({_ledger.Decisions.Count:N0} decision(s)) to {path}.";
            }
            catch (Exception ex) { StatusMessage = "Ledger export failed: " + ex.Message; }
        }

        // Folds a teammate's exported ledger into the current one, then the merged
        // ledger is saved to disk. The current ledger keeps its name and source -
        // this is a merge, not a replace.
        private void ImportDecisionLedger(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Order matters: merge in memory, save, rebuild rows so they show merged
                // decisions, then re-raise CanExecute because the export commands depend on the
                // decision count.
                var incoming = AppControlDecisionStore.ImportFrom(path);
                var result = _ledger!.MergeFrom(incoming);
                AppControlDecisionStore.Save(_ledger);
                RebuildDecisionRows();
                RaiseCommandsCanExecute();
                // Only the first conflict is quoted; the rest are counted in the result summary.
                StatusMessage = $"Imported {incoming.Decisions.Count:N0} decision(s) from {Path.GetFileName(path)} - "
                    + result.Summary + (result.ConflictCount > 0 ? " First: " + result.Conflicts[0] : "");
            }
            catch (Exception ex) { StatusMessage = "Ledger import failed: " + ex.Message; }
        }

        // Syncs the in-memory working ledger with the ledger at the SHARED path and adopts the
        // synced result, so operators converge to one ledger.
        private void SyncDecisionLedger(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Sync returns a new ledger object, which replaces the field before it is saved
                // locally, so later reads use the synced copy.
                var (synced, result) = AppControlDecisionStore.SyncWithShared(path, _ledger!);
                _ledger = synced;
                AppControlDecisionStore.Save(_ledger);
                RebuildDecisionRows();
                RaiseCommandsCanExecute();
                StatusMessage = "Synced with " + Path.GetFileName(path) + " - " + result.Summary
                    + $" Ledger now holds {_ledger.Decisions.Count:N0} decision(s)."
                    + (result.ConflictCount > 0 ? " First conflict: " + result.Conflicts[0] : "");
            }
            catch (Exception ex) { StatusMessage = "Ledger sync failed: " + ex.Message; }
        }

        /// <summary>
        /// Builds the decision list: every application found in the query (one row each),
        /// with its decision from the SharePoint store or the ledger. When the query found
        /// nothing but a store is connected, the rows come from the ledger instead.
        /// </summary>
        public void RebuildDecisionRows()
        {
            try
            {
                // The list follows the export scope. With Export selected only on, applications
                // outside the ticked rows or publishers get no decision row.
                var inventory = BuildInventoryForExport();
                // Kept unfiltered so MirrorStoreIntoLedger can cache every application, including
                // rows hidden by the decision filter.
                _lastFileEntries = inventory.Applications.ToList();
                IReadOnlyList<AppControlApplicationEntry> apps;
                // File query came back empty but a SharePoint store is connected: the rows
                // come from the LEDGER, each under its recorded group.
                if (_lastFileEntries.Count == 0 && SharePoint.HasStore)
                {
                    DecisionRows.Clear();
                    // Each ledger entry arrives with the group key it was recorded under, used
                    // directly instead of looking it up.
                    foreach (var (entry, groupKey) in SharePoint.LedgerApplications())
                    {
                        var d = SharePoint.GetDecision(entry.Key, entry);
                        var decided = d != null && d.IsDecided;
                        // Filter index 0 keeps every row. A null decision counts as undecided, so
                        // index 1 drops it and index 2 keeps it.
                        if (DecisionFilterIndex == 1 && !decided) continue;  // Decided only
                        if (DecisionFilterIndex == 2 && decided) continue;   // Undecided only
                        DecisionRows.Add(new AppControlDecisionRow(entry, d)
                        {
                            SyncStatus = SharePoint.GetSyncStatus(entry.Key),
                            ConflictText = SharePoint.DescribeConflict(entry.Key),
                            ApplicationGroupKey = groupKey,
                            DecisionSourceDisplay = SharePoint.GetDecisionSource(entry.Key),
                        });
                    }
                    ApplyDecisionGrouping();
                    OnPropertyChanged(nameof(HasDecisionRows));
                    OnPropertyChanged(nameof(HasNoDecisionRows));
                    OnPropertyChanged(nameof(VisibleDecisionRowCount));
                    RaiseCommandsCanExecute();
                    // Counts distinct group keys as applications. For example, ten ledger rows
                    // under three group keys give "3 application(s), 10 row(s)".
                    StatusMessage = $"{DecisionRows.Select(r => r.ApplicationGroupKey).Distinct().Count():N0} " +
                        $"application(s), {DecisionRows.Count:N0} row(s) from the decision ledger. " +
                        "Run the query for events and rules.";
                    // Returns before DecisionProgress is set, so progress keeps its previous value
                    // in this ledger-only view.
                    return;
                }
                // SharePoint map runs here too, so the rebuild button onboards the list.
                if (SharePoint.NeedsMap)
                    SharePoint.MapInventory(_lastFileEntries, Events.ToList());

                apps = _lastFileEntries;
                DecisionRows.Clear();
                foreach (var app in apps)
                {
                    // Checked again on every row: if the store still reports NeedsMap, mapping
                    // runs again with the full inventory.
                    if (SharePoint.NeedsMap)
                        SharePoint.MapInventory(inventory.Applications.ToList(), Events.ToList());
                    // With a store, the store's decision is used; without one, the ledger entry
                    // is, so the same row type serves both modes.
                    var d = SharePoint.HasStore
                        ? SharePoint.GetDecision(app.Key, app)
                        : _ledger!.Find(app.Key);
                    var decided = d != null && d.IsDecided;
                    if (DecisionFilterIndex == 1 && !decided) continue;  // Decided only
                    if (DecisionFilterIndex == 2 && decided) continue;   // Undecided only
                    DecisionRows.Add(new AppControlDecisionRow(app, d)
                    {
                        SyncStatus = SharePoint.GetSyncStatus(app.Key),
                        ConflictText = SharePoint.DescribeConflict(app.Key),
                        ApplicationGroupKey = SharePoint.ApplicationGroupKeyFor(app.Key),
                        DecisionSourceDisplay = SharePoint.GetDecisionSource(app.Key),
                    });
                }
                ApplyDecisionGrouping();
                // Progress counts every application in the inventory, not just visible rows. For
                // example, with 20 applications and filter index 1 showing 5 decided rows, Total
                // is still 20.
                DecisionProgress = SharePoint.HasStore
                    ? SharePointProgress(apps)
                    : _ledger!.GetProgress(inventory.Applications.Select(a => a.Key));

                OnPropertyChanged(nameof(HasDecisionRows));
                OnPropertyChanged(nameof(HasNoDecisionRows));
                OnPropertyChanged(nameof(VisibleDecisionRowCount));
                RaiseCommandsCanExecute();
                // Runs only after DecisionProgress is set above, because the status is that
                // progress summary.
                StatusMessage = DecisionProgress.Summary;
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not build decision list: " + ex.Message;
            }
        }

        private void ApplyDecision(string? stateName)
        {
            var row = SelectedDecisionRow;
            if (row == null || string.IsNullOrWhiteSpace(stateName)) return;
            // Parsing ignores case, so "allow" and "Allow" both match. Enum.TryParse also accepts
            // numeric strings.
            if (!Enum.TryParse<AppControlDecisionState>(stateName, true, out var state))
            {
                StatusMessage = "Unknown decision: " + stateName;
                return;
            }
            // SharePoint is the source of truth once connected; the local ledger is the
            // fallback when there's no store.
            if (SharePoint.HasStore)
            {
                // The task is discarded: ApplyDecision returns at once, and the async method sets
                // the status and refreshes the rows when the save finishes.
                _ = ApplySharePointDecisionAsync(row, state);
                return;
            }
            try
            {
                if (state == AppControlDecisionState.Undecided)
                {
                    // Undecided is stored as the absence of an entry, not as an entry with an
                    // Undecided state.
                    _ledger!.Remove(row.Key);
                    row.Decision = null;
                }
                else
                {
                    // The rule level is the application's recommended rule type as text, and
                    // owner, reference and rationale come from the current edit fields.
                    row.Decision = _ledger!.Upsert(
                        row.Key, row.Application.Publisher, row.Application.ProductName,
                        row.Application.FileName, state,
                        row.Application.RecommendedRuleType.ToString(), EditRationale, EditOwner, EditReference,
                        row.Application.DeviceCount);
                }
                AppControlDecisionStore.Save(_ledger!);
                // Unlike the rebuild, this progress covers only the keys of the rows currently
                // listed.
                DecisionProgress = _ledger.GetProgress(DecisionRows.Select(r => r.Key));
                StatusMessage = $"{row.Application.Publisher} - {row.Application.FileName}: {state}. {DecisionProgress.Summary}";
                // Only a decided state triggers a rebuild; clearing a decision leaves the list as
                // it is.
                if (HideDecided && state != AppControlDecisionState.Undecided)
                    RebuildDecisionRows();   // the row leaves the filtered view
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not save decision: " + ex.Message;
            }
        }

        private void ExportDecisionLedger(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark, so readers that look for one detect
                // the CSV as UTF-8.
                File.WriteAllText(path, _ledger!.ToCsv(), new UTF8Encoding(true));
                StatusMessage = $"Exported {_ledger.Decisions.Count:N0} decision(s) to {path}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Decision export failed: " + ex.Message;
            }
        }

        public AppControlRolloutAssessment? RolloutAssessment
        {
            get => _rolloutAssessment;
            // Raises both names, because HasRolloutAssessment is derived from the same field.
            private set { _rolloutAssessment = value; OnPropertyChanged(nameof(RolloutAssessment)); OnPropertyChanged(nameof(HasRolloutAssessment)); }
        }
        public bool HasRolloutAssessment => _rolloutAssessment != null;

        // Single reader of the application inventory for the export buttons; the buttons
        // differ only in their writer + status message.
        private Dalvoza.Services.AppControlInventory BuildInventoryForExport()
        {
            // With Export selected only, evaluations are narrowed by IsInExportScope; otherwise
            // every evaluation is used.
            var source = ExportSelectedOnly
                ? Evaluations.Where(IsInExportScope)
                : Evaluations;
            return AppControlInventoryService.Build(source);
        }

        private void ExportApplicationInventory(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var inventory = BuildInventoryForExport();
                // An empty scope stops before any file is created.
                if (inventory.TotalApplications == 0)
                {
                    StatusMessage = "Nothing to export - no applications in the current scope.";
                    return;
                }
                AppControlInventoryService.WriteApplicationInventoryCsv(path, inventory);
                // Companion JSON sits beside the CSV with the .json extension, for downstream
                // automation that prefers structured data.
                var jsonPath = Path.ChangeExtension(path, ".json");
                // A JSON failure is swallowed, so the status below still reports success for the
                // CSV.
                try { AppControlInventoryService.WriteInventoryJson(jsonPath, inventory); }
                catch { /* sidecar is best-effort; the CSV is the operator's primary deliverable */ }
                StatusMessage = $"Exported {inventory.TotalApplications:N0} application(s) from {inventory.TotalPublishers:N0} " +
                    $"publisher(s) - {inventory.ApplicationsNeedingRules:N0} still need a rule. Saved to {path}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Application inventory export failed: " + ex.Message;
            }
        }

        private void ExportPublisherSummary(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var inventory = BuildInventoryForExport();
                if (inventory.TotalPublishers == 0)
                {
                    StatusMessage = "Nothing to export - no publishers in the current scope.";
                    return;
                }
                AppControlInventoryService.WritePublisherSummaryCsv(path, inventory);
                // A publisher counts as at risk when at least one of its events would still be
                // blocked.
                var atRisk = inventory.Publishers.Count(p => p.WouldStillBlockCount > 0);
                StatusMessage = $"Exported {inventory.TotalPublishers:N0} publisher(s) ({atRisk:N0} still needing a " +
                    $"decision) to {path}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Publisher summary export failed: " + ex.Message;
            }
        }

        private void GenerateRolloutPlan()
        {
            try
            {
                // The assessment is stored as well as summarised, so the screen can show its
                // findings after the status message.
                var assessment = AppControlRolloutReadinessService.Assess(BuildInventoryForExport());
                RolloutAssessment = assessment;
                StatusMessage = $"Rollout readiness {assessment.ScoreDisplay} ({assessment.Grade}). " +
                    $"{assessment.BlockerCount:N0} blocker(s), {assessment.HighCount:N0} high finding(s), " +
                    $"{assessment.Waves.Count:N0} wave(s) planned.";
            }
            catch (Exception ex)
            {
                // A failure clears the assessment, so HasRolloutAssessment turns false instead of
                // showing an older result.
                RolloutAssessment = null;
                StatusMessage = "Rollout assessment failed: " + ex.Message;
            }
        }

        private void ExportRolloutReadiness(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // The assessment is replaced before the report is written, so it stays updated
                // even if writing the file fails.
                var assessment = AppControlRolloutReadinessService.Assess(BuildInventoryForExport());
                RolloutAssessment = assessment;
                AppControlRolloutReadinessService.WriteMarkdownReport(path, assessment);
                StatusMessage = $"Rollout readiness report ({assessment.ScoreDisplay} - {assessment.Grade}) saved to {path}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Rollout readiness export failed: " + ex.Message;
            }
        }

        // ---- Policy assembly from decisions

        private bool IsInExportScope(AdvancedHuntingPolicyEvaluation ev)
        {
            // Checked again here because callers may pass evaluations without filtering first.
            if (!ExportSelectedOnly) return true;
            // In publisher scope, an event matches a ticked group when its trimmed, upper-cased
            // publisher equals the group key; for example, " example corp " compares as "EXAMPLE
            // CORP". A null publisher compares as "" and matches a group whose key is null or
            // empty. Every other scope uses the row's own tick.
            return SelectedExportScope switch
            {
                AdvancedHuntingExportScope.Publishers =>
                    PublisherGroups.Any(g => g.IsSelected &&
                        (g.PublisherKey ?? "") == (ev.Event.EffectivePublisherName ?? "").Trim().ToUpperInvariant()),
                _ => ev.IsSelected
            };
        }

        /// <summary>Ticked publishers only acts through their applications - widen the inventory pass.</summary>
        private bool IsPublisherScopedExport => ExportSelectedOnly && SelectedExportScope == AdvancedHuntingExportScope.Publishers;

        /// <summary>Writes ONE decided application's rules into an XML policy: a new policy, or added
        /// to an existing one. Only applications decided Allow are eligible. Returns the outcome
        /// message.</summary>
        public string WriteApplicationPolicy(string appGroupKey, string path, bool appendToExisting)
        {
            // The Allow check is by application group key and comes before any event lookup, so
            // other decisions never reach the policy writer.
            if (!SharePoint.IsApplicationAllowed(appGroupKey))
                return "Only an application decided Allow can be written to a policy.";
            var appRows = DecisionRows.Where(r => r.ApplicationGroupKey == appGroupKey).ToList();
            // Keys are compared ignoring case, both here and in the distinct count below.
            var appKeys = new HashSet<string>(appRows.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);
            // Events are linked to the application's rows through the identity key built from each
            // event, the same key the rows carry.
            var evs = Evaluations.Where(e => appKeys.Contains(AppControlInventoryService.BuildIdentityKey(e.Event))).ToList();
            var appName = SharePoint.ApplicationNameFor(appGroupKey);
            if (evs.Count == 0) return $"No events with rule data for {appName}; run the query again first.";
            try
            {
                // The comment records the time, application, file and event counts and the current
                // Windows user name.
                var comment = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza {(appendToExisting ? "added" : "created with")}: {appName} ({appRows.Count} files, {evs.Count} events) by {Environment.UserName}";
                // Appending reads the existing policy text and adds to it. A new policy uses the
                // selected template and base policy id, and takes its name from the file name
                // without extension.
                var result = appendToExisting
                    ? AppControlPolicyAssemblyService.AppendTo(File.ReadAllText(path), evs, comment)
                    : AppControlPolicyAssemblyService.Assemble(evs, SelectedExportTemplate,
                        EffectiveBasePolicyId, Path.GetFileNameWithoutExtension(path), comment);
                // With no usable rules nothing is written, so an existing policy file is left
                // untouched.
                if (!result.HasRules)
                    return appendToExisting
                        ? result.NothingAddedMessage(Path.GetFileName(path))
                        : $"No usable rules for {appName} ({result.SkippedManualReview} need manual review).";
                File.WriteAllText(path, result.PolicyXml, Encoding.UTF8);
                // Counts the application's files with no matching event. For example, 5 row keys
                // whose events cover 3 distinct keys give 2 missing.
                var missing = appKeys.Count - evs.Select(e => AppControlInventoryService.BuildIdentityKey(e.Event)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                return $"{(appendToExisting ? "Added" : "Wrote")} {result.RuleCount} rule(s) for {appName} to {Path.GetFileName(path)}{result.AppendQualifiers()}"
                    + (result.SkippedManualReview > 0 ? $" · {result.SkippedManualReview} skipped (manual review)" : "")
                    + (missing > 0 ? $" · {missing} file(s) have no events in this query" : "") + ".";
            }
            catch (Exception ex) { return "Policy not written: " + ex.Message; }
        }

        /// <summary>
        /// With application grouping on, this is always 0; otherwise it counts ticked evaluations
        /// that carry a recommendation.
        /// </summary>
        public int CheckedRuleRowCount => _groupByApplication
            ? 0 // When application-grouped, rule rows aren't the unit - applications carry the ticks.
            : Evaluations.Count(e => e.IsSelected && e.Recommendation != null);

        /// <summary>
        /// An empty evaluation list short-circuits to 0 without asking for export candidates.
        /// </summary>
        public int ExportCandidateCount => Evaluations.Count == 0 ? 0 : GetExportCandidates().Count;

        public string ExportScopeSummary
        {
            get
            {
                // Returns an empty summary until a query has produced evaluations.
                if (Evaluations.Count == 0) return "";
                if (!_groupByApplication)
                {
                    return ExportSelectedOnly
                        ? $"Uses {ExportCandidateCount:N0} checked row(s)."
                        : $"Uses all {ExportCandidateCount:N0} Would Still Block row(s)" +
                          (CheckedRuleRowCount > 0 ? $" - {CheckedRuleRowCount:N0} ticked row(s) are ignored unless Export selected only is checked." : ".");
                }
                // In application grouping, any ticked application limits the export to the ticked
                // ones; with none ticked, every listed application is used.
                return ApplicationGroups.Any(g => g.IsSelected)
                    ? $"Uses {ApplicationGroups.Count(g => g.IsSelected):N0} ticked application(s)."
                    : $"Uses all {ApplicationGroups.Count:N0} application(s) listed.";
            }
        }
    }
}
