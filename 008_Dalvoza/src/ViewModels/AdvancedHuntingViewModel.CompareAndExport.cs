/*
 * Loads policy files from a folder, compares the queried events against those policies and exports
 * the visible rows as CSV with a context note beside it; it also drives the decision-ledger part
 * of the Advanced Hunting screen. CompareAsync fills Evaluations from Events and PolicySources,
 * writes per-policy coverage back onto each source, then calls NotifyAggregateChanged so counts,
 * groups and summaries are recomputed. The export reads the filtered view of Evaluations and uses
 * HasCompared to decide whether to add the comparison columns. Selecting a decision row copies its
 * notes into the Edit fields, and SaveDecisionNotes writes them either through the SharePoint
 * store or to the local ledger. ActiveView is derived from the decision, grouping and fleet-impact
 * flags, and setting it changes those flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A blank folder argument falls back to CustomPolicyDir. If both are blank the method
        /// returns before IsBusy is touched. Otherwise the folder is stored back into
        /// CustomPolicyDir, so a later call with no argument rescans the same place.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCustomFolderAsync(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                folder = CustomPolicyDir;
            if (string.IsNullOrWhiteSpace(folder))
                return;

            CustomPolicyDir = folder;

            // IsBusy is set before the try and cleared in the finally. The early return on an
            // empty folder and any exception from scanning or parsing therefore still release the
            // busy state.
            IsBusy = true;
            try
            {
                // The old list is cleared before scanning. A folder with no matching files leaves
                // PolicySources empty instead of still showing the policies from the previous
                // folder.
                PolicySources.Clear();
                foreach (var s in _comparer.EnumeratePolicyFiles(folder, RecursivePolicyScan))
                    PolicySources.Add(s);

                if (PolicySources.Count == 0)
                {
                    StatusMessage = $"No .cip / .p7b / .xml files found under {folder}.";
                    return;
                }

                StatusMessage = $"Parsing {PolicySources.Count} policy file(s) from {folder}…";
                // Parsing runs over the same PolicySources collection that was just filled, so the
                // sources must be enumerated before they are loaded.
                await _comparer.LoadPolicySourcesAsync(PolicySources);
                StatusMessage = $"Loaded {PolicySources.Count} policy file(s).";

                // Base-policy options are rebuilt only after parsing succeeds. KQL exclusions are
                // reapplied only when that option is switched on, so the query text follows the
                // newly loaded rules.
                RebuildBasePolicyOptions();
                if (ExcludePolicyRulesFromKql)
                    ApplyPolicyExclusionsToKql();
            }
            catch (Exception ex) { StatusMessage = "Failed loading custom folder: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Sets IsSelected on each loaded policy source to the same value. The export context later
        /// lists only the sources whose IsSelected is true.
        /// </summary>
        private void SetAllSelection(bool value)
        {
            foreach (var ps in PolicySources)
                ps.IsSelected = value;
        }

        /// <summary>
        /// Refuses to run without queried events. The evaluation itself runs on the thread pool,
        /// and Evaluations is refilled after the await, back on the calling context.
        /// </summary>
        private async System.Threading.Tasks.Task CompareAsync()
        {
            if (Events.Count == 0) { StatusMessage = "Run an Advanced Hunting query first."; return; }
            IsBusy = true;
            try
            {
                StatusMessage = "Comparing events against selected policies…";
                // The rule-level order is read on the calling thread before Task.Run, so the
                // background evaluation gets a fixed value.
                var levelOrder = GetActiveRuleLevelOrder();
                var result = await Task.Run(() =>
                    _comparer.Evaluate(Events, PolicySources, levelOrder));

                // Results replace the previous evaluation completely; nothing is merged with an
                // earlier compare.
                Evaluations.Clear();
                foreach (var ev in result) Evaluations.Add(ev);

                // Any existing sort is removed, so Disposition ascending is the only sort key
                // after a compare.
                EvaluationsView.SortDescriptions.Clear();
                EvaluationsView.SortDescriptions.Add(new SortDescription(nameof(AdvancedHuntingPolicyEvaluation.Disposition), ListSortDirection.Ascending));

                // --- per-policy coverage percentage --------------------------
                // Denominator is the number of rows actually evaluated (the
                // same set the per-row policy-match columns were compared
                // against).
                var evaluatedRowCount = Evaluations.Count;
                // Counts, per policy file path, the rows that at least one rule from that file
                // matched; the lookup ignores case. Example: with 200 evaluated rows and policy A
                // matching 50 of them, A gets CoverageCount 50 and CoveragePercent 25.0.
                var coverage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var evEval in Evaluations)
                {
                    if (evEval.MatchedBy == null || evEval.MatchedBy.Count == 0) continue;
                    // Distinct within a single row too: two MatchedBy entries
                    // can both contribute the same PolicyFile if both matched.
                    var seenInRow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var match in evEval.MatchedBy)
                    {
                        if (string.IsNullOrEmpty(match.PolicyFile)) continue;
                        if (!seenInRow.Add(match.PolicyFile)) continue;
                        // The first matching row for a file stores 1, and each later row adds one
                        // to the stored count.
                        coverage[match.PolicyFile] = coverage.TryGetValue(match.PolicyFile, out var rowCount) ? rowCount + 1 : 1;
                    }
                }

                foreach (var ps in PolicySources)
                {
                    // The source's FilePath must equal the PolicyFile recorded on the matches
                    // (ignoring case), or the source shows 0. A policy that matched no row also
                    // shows 0 rather than being left unchanged.
                    var count = coverage.TryGetValue(ps.FilePath, out var c) ? c : 0;
                    ps.CoverageCount = count;
                    // Guards against dividing by zero when the evaluation returned no rows.
                    ps.CoveragePercent = evaluatedRowCount == 0 ? 0 : (count * 100.0 / evaluatedRowCount);
                }

                NotifyAggregateChanged();
                StatusMessage = $"Evaluated {Evaluations.Count:N0} event(s). " +
                                $"WouldStillBlock={WouldStillBlockCount}  Allowed={AllowedCount}  Denied={ExplicitDenyCount}.";
                // HasCompared is set only after a compare succeeds. If Evaluate throws, the flag
                // keeps its earlier value, and the CSV export relies on that flag to add its
                // comparison columns.
                HasCompared = true;
            }
            catch (Exception ex) { StatusMessage = "Compare failed: " + ex.Message; }
            finally { IsBusy = false; }
        }

        // Single place that re-raises every dependent computed property.
        private void NotifyAggregateChanged()
        {
            OnPropertyChanged(nameof(TotalEvents));
            OnPropertyChanged(nameof(WouldStillBlockCount));
            OnPropertyChanged(nameof(HasEvents));
            OnPropertyChanged(nameof(HasNoEvents));
            RaiseCommandsCanExecute();
            // Decision rows are rebuilt only while the decision view is showing. Entering decision
            // mode rebuilds them anyway.
            if (IsDecisionMode) RebuildDecisionRows();
            OnPropertyChanged(nameof(AllowedCount));
            OnPropertyChanged(nameof(ExplicitDenyCount));
            OnPropertyChanged(nameof(UniqueSignedPublishers));
            OnPropertyChanged(nameof(UniqueDevices));
            OnPropertyChanged(nameof(VisibleEventCount));
            RecomputeActionPlan();
            // Publisher and application groups are rebuilt only when that grouping is turned on.
            if (_groupByPublisher) RebuildPublisherGroups();
            if (_groupByApplication) RebuildApplicationGroups();
            RecomputeFleetImpactSummary();
            OnPropertyChanged(nameof(ShowFleetImpactSummary));
        }

        // CSV at the point of authoring, so later analysis can reconstruct
        // *why* a row was unauthorised rather than only *that* it was.
        //
        // Exports what's currently on screen - the filtered/sorted view of the
        // ICollectionView, not the raw Evaluations collection. Falls back to the
        // full collection only if the evaluations view was never wired up.
        //
        // When the rows were fleet-aggregated, also includes the Devices and
        // Events count columns so reporting off the export doesn't silently
        // lose that information. That choice is keyed off the actual loaded
        // data, not off the current checkbox value.
        private void ExportCsv(string path)
        {
            // A blank path (for example, a cancelled save dialog) returns without changing the
            // status message.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Enumerating the ICollectionView yields rows in their current filtered and sorted
                // order. The cast is needed because the view is not typed.
                IEnumerable<AdvancedHuntingPolicyEvaluation> source = _evaluationsView == null
                    ? (IEnumerable<AdvancedHuntingPolicyEvaluation>)Evaluations
                    : _evaluationsView.Cast<AdvancedHuntingPolicyEvaluation>();
                // The rows are copied into a list once, so the empty check, the written rows and
                // the reported count all come from the same set.
                var rows = source.ToList();
                if (rows.Count == 0)
                {
                    StatusMessage = "Nothing to export - no rows are currently visible.";
                    return;
                }

                // HasCompared is read once. The header and every row then make the same choice
                // about the comparison columns, even if the flag changes during the export.
                var compared = HasCompared;
                // Aggregated mode is detected from the rows themselves. One aggregated row is
                // enough to add the Devices and Events columns to the whole file.
                var fleet = rows.Any(r => r.Event.AggregatedSource);

                var sb = new StringBuilder();
                var header = new List<string>
                {
                    "Timestamp", "DeviceId", "DeviceName", "ActionType", "FileName", "FolderPath",
                    "SHA1", "SHA256", "IssuerName", "IssuerTBSHash", "PublisherName", "PublisherTBSHash",
                    "AuthenticodeHash", "PolicyId", "PolicyName", "OriginalFileName", "ProductName",
                    "InternalName", "FileDescription", "FileVersion", "EtwCorrelationId"
                };
                if (fleet)
                {
                    header.Add("Devices");
                    header.Add("Events");
                }
                if (compared)
                {
                    header.Add("Disposition");
                    header.Add("MatchedPolicy");
                    header.Add("MatchedPolicyId");
                    header.Add("MatchedRule");
                    header.Add("RecommendedRuleType");
                    header.Add("RecommendedRuleSummary");
                    header.Add("RecommendedRuleRationale");
                    header.Add("Risky");
                }
                // The optional columns are appended in the same order here and in the row loop
                // (fleet first, then comparison). If that order changes in one place, the values
                // fall under the wrong headers.
                sb.AppendLine(string.Join(",", header));

                foreach (var row in rows)
                {
                    var ev = row.Event;
                    var cells = new List<string>
                    {
                        Csv(ev.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss")),
                        Csv(ev.DeviceId),
                        Csv(ev.DeviceName),
                        Csv(ev.ActionType),
                        Csv(ev.FileName),
                        Csv(ev.FolderPath),
                        Csv(ev.SHA1),
                        Csv(ev.SHA256),
                        Csv(ev.IssuerName),
                        Csv(ev.IssuerTBSHash),
                        Csv(ev.PublisherName),
                        Csv(ev.PublisherTBSHash),
                        Csv(ev.AuthenticodeHash),
                        Csv(ev.PolicyId),
                        Csv(ev.PolicyName),
                        Csv(ev.OriginalFileName),
                        Csv(ev.ProductName),
                        Csv(ev.InternalName),
                        Csv(ev.FileDescription),
                        Csv(ev.FileVersion),
                        Csv(ev.EtwCorrelationId)
                    };
                    if (fleet)
                    {
                        // The counts are numbers, so they are written without the Csv helper. A
                        // missing count becomes an empty cell.
                        cells.Add(ev.DeviceCount?.ToString() ?? "");
                        cells.Add(ev.EventCount?.ToString() ?? "");
                    }
                    if (compared)
                    {
                        cells.Add(Csv(row.Disposition.ToString()));
                        cells.Add(Csv(row.MatchedPolicy));
                        cells.Add(Csv(row.MatchedPolicyId));
                        cells.Add(Csv(row.MatchedRuleSummary));
                        cells.Add(Csv(row.RecommendedRuleType));
                        cells.Add(Csv(row.RecommendedRuleSummary));
                        cells.Add(Csv(row.RecommendedRuleRationale));
                        // Risk is written as a literal Yes or No.
                        cells.Add(row.IsRisky ? "Yes" : "No");
                    }
                    sb.AppendLine(string.Join(",", cells));
                }

                // The UTF-8 byte-order mark goes at the start of the file, the same way as for the
                // context note.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                // The context file is written only after the CSV succeeds. Its own failures are
                // swallowed inside the method.
                TryWriteExportContext(path, rows.Count, compared, fleet);

                var what = compared ? "compared event(s)" : "event(s)";
                // The status message notes when filtering removed rows. For example, 30 exported
                // rows out of 120 evaluations adds " (filtered from 120)".
                var filtered = rows.Count < Evaluations.Count ? $" (filtered from {Evaluations.Count:N0})" : "";
                StatusMessage = $"Exported {rows.Count:N0} {what}{filtered} to {path}." +
                                (compared
                                    ? " Includes disposition and recommended rule."
                                    : " Run Compare first if you also want disposition and rule recommendations.");
            }
            catch (Exception ex) { StatusMessage = "CSV export failed: " + ex.Message; }
        }

        // One sidecar file describing the conditions the rows were gathered under.
        //
        // A collection period is only readable against a stated lookback and
        // source; without that note, the export is just a bag of timestamps.
        private void TryWriteExportContext(string csvPath, int rowCount, bool compared, bool fleet)
        {
            // Builds a plain-text description of the query, view, filters and compared policies.
            // It is saved beside the CSV with the extension removed and "-context.txt" added, so
            // "hunt.csv" gets "hunt-context.txt".
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Dalvoza - Advanced Hunting export");
                sb.AppendLine("==================================");
                // The time is given both in local time and in UTC, so readers in other time zones
                // can place it.
                sb.AppendLine($"Generated        : {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                sb.AppendLine($"Data file        : {System.IO.Path.GetFileName(csvPath)}");
                sb.AppendLine($"Rows exported    : {rowCount:N0}");
                // The count of all evaluations is shown next to the exported count, which makes
                // any filtering visible in the note.
                sb.AppendLine($"Rows in result   : {Evaluations.Count:N0}");

                sb.AppendLine();
                sb.AppendLine($"View             : {AhViewMode}");
                // The aggregation line appears only when the exported rows were aggregated,
                // matching the extra CSV columns.
                if (fleet)
                    sb.AppendLine($"Aggregation      : {SelectedAggregationLevel.DisplayName} - {SelectedAggregationLevel.Description}");
                sb.AppendLine($"Lookback (days)  : {LookbackDays}");
                sb.AppendLine($"Row limit        : {RowLimit:N0}");
                // When no environment is selected, "(unknown)" is written instead.
                sb.AppendLine($"Tenant / cloud   : {(SelectedEnvironment?.DisplayName ?? "(unknown)")}");
                sb.AppendLine($"Sign-in status   : {AuthStatus}");

                sb.AppendLine();
                var filters = new System.Collections.Generic.List<string>();
                // Only filters that differ from their defaults are listed. "All" counts as no
                // filter for the action-type and disposition filters.
                if (!string.IsNullOrWhiteSpace(SearchText)) filters.Add($"search='{SearchText}'");
                if (ActionTypeFilter != "All")              filters.Add($"actionType={ActionTypeFilter}");
                if (DispositionFilter != "All")             filters.Add($"disposition={DispositionFilter}");
                if (HideMicrosoftSigned)                    filters.Add("hiding Microsoft-signed");
                sb.AppendLine($"Filters applied  : {(filters.Count == 0 ? "none" : string.Join(", ", filters))}");

                sb.AppendLine();
                if (compared)
                {
                    // Only sources with IsSelected true are listed here.
                    var policies = PolicySources.Where(p => p.IsSelected).ToList();
                    sb.AppendLine($"Compared against : {policies.Count:N0} policy/policies");
                    foreach (var p in policies)
                        sb.AppendLine($"  - {p.FriendlyName} [{p.PolicyId}] ({p.FileName})");
                    sb.AppendLine();
                    sb.AppendLine("Disposition column meaning:");
                    sb.AppendLine("  AllowedBySelectedPolicy - already authorised by the policies above");
                    sb.AppendLine("  DeniedBySelectedPolicy  - explicitly denied");
                    sb.AppendLine("  WouldStillBlock         - not covered; needs a rule");
                }
                else
                {
                    sb.AppendLine("Compared against : (not compared)");
                    sb.AppendLine("Disposition and recommended-rule columns are absent because Compare was not run.");
                }

                // UTF8Encoding(true) emits the byte-order mark, so non-ASCII text
                // does not corrupt silently when the file is opened elsewhere.
                File.WriteAllText(
                    System.IO.Path.ChangeExtension(csvPath, null) + "-context.txt",
                    sb.ToString(),
                    new UTF8Encoding(true));
            }
            catch
            {
                // Best-effort - never let a side file mask the export itself succeeding.
            }
        }

        public Dalvoza.Models.AppControlDecisionProgress DecisionProgress
        {
            get => _decisionProgress;
            // The setter is private, so only this view model replaces the progress object. Each
            // assignment raises a change notification.
            private set { _decisionProgress = value; OnPropertyChanged(nameof(DecisionProgress)); }
        }

        // Selecting a row pulls its notes into the editor.

        public AppControlDecisionRow SelectedDecisionRow
        {
            get => _selectedDecisionRow;
            set
            {
                // The backing fields are written directly, not through the Edit setters, and each
                // change is then raised once. Clearing the selection (null) resets all three edit
                // fields to empty strings.
                _selectedDecisionRow = value;
                OnPropertyChanged(nameof(SelectedDecisionRow));
                var d = value?.Decision;
                _editOwner     = d?.Owner     ?? "";
                _editReference = d?.Reference ?? "";
                _editRationale = d?.Rationale ?? "";
                OnPropertyChanged(nameof(EditOwner));
                OnPropertyChanged(nameof(EditReference));
                OnPropertyChanged(nameof(EditRationale));
                // Command enablement is queried again because the selected row has changed.
                RaiseCommandsCanExecute();
            }
        }

        public string EditOwner
        {
            get => _editOwner;
            // Null becomes an empty string. There is no equality check, so every assignment raises
            // a notification.
            set { _editOwner = value ?? ""; OnPropertyChanged(nameof(EditOwner)); }
        }

        public string EditReference
        {
            get => _editReference;
            set { _editReference = value ?? ""; OnPropertyChanged(nameof(EditReference)); }
        }

        public string EditRationale
        {
            get => _editRationale;
            set { _editRationale = value ?? ""; OnPropertyChanged(nameof(EditRationale)); }
        }

        // Explicit Save, not save-on-every-keystroke.
        public ICommand SaveDecisionNotesCommand { get; private set; }

        /// <summary>
        /// Notes can only be attached to a row that already has a decision. Its state and rule
        /// level are kept, and only the owner, reference and rationale come from the edit fields.
        /// </summary>
        private void SaveDecisionNotes()
        {
            var row = SelectedDecisionRow;
            if (row?.Decision == null)
            {
                StatusMessage = "Record a decision first - notes attach to a decision.";
                return;
            }

            // With a SharePoint store, the current state is sent through
            // ApplySharePointDecisionAsync. The call is not awaited, and the local ledger is not
            // written on this path.
            if (SharePoint.HasStore)
            {
                // Notes go through the same mutation path as a state change.
                ApplySharePointDecisionAsync(row, row.Decision.State);
                return;
            }

            try
            {
                // Upsert gets the existing state and rule level together with the edited notes,
                // and its result replaces the row's decision. The final argument is passed as
                // null.
                row.Decision = _ledger.Upsert(
                    row.Key,
                    row.Application.Publisher,
                    row.Application.ProductName,
                    row.Application.FileName,
                    row.Decision.State,
                    row.Decision.RuleLevel,
                    EditRationale,
                    EditOwner,
                    EditReference,
                    row.Application.DeviceCount,
                    null);
                // The whole ledger is saved after each note save. A failure in Upsert or Save is
                // shown in the status message and not thrown.
                AppControlDecisionStore.Save(_ledger);
                StatusMessage = "Notes saved for " + row.Application.FileName + ".";
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not save notes: " + ex.Message;
            }
        }

        public bool HideDecided
        {
            get => _hideDecided;
            set
            {
                // Rebuilds the decision rows only when the value actually changes.
                if (_hideDecided == value) return;
                _hideDecided = value;
                OnPropertyChanged(nameof(HideDecided));
                RebuildDecisionRows();
            }
        }

        public int DecisionFilterIndex
        {
            get => _decisionFilterIndex;
            set
            {
                // Only indexes 0 to 2 are accepted. Any other value, such as 3 or -1, is ignored
                // without a notification.
                if (value < 0 || value > 2 || _decisionFilterIndex == value) return;
                _decisionFilterIndex = value;
                OnPropertyChanged(nameof(DecisionFilterIndex));
                RebuildDecisionRows();
            }
        }

        public bool HasDecisionRows => DecisionRows.Count > 0;
        public ICollectionView DecisionRowsView
        {
            get
            {
                // The default view of DecisionRows is created on first use and its filter is
                // attached once. Later reads return the same view.
                if (_decisionRowsView == null)
                {
                    _decisionRowsView = CollectionViewSource.GetDefaultView(DecisionRows);
                    _decisionRowsView.Filter = DecisionSearchPredicate;
                }
                return _decisionRowsView;
            }
        }

        // A plain filter the decision view reads directly.
        public string DecisionSearchText
        {
            get => _decisionSearchText;
            set
            {
                // Null is treated as an empty string, so clearing the search box does not raise a
                // second change notification.
                if (value == null) value = "";
                if (_decisionSearchText == value) return;
                _decisionSearchText = value;
                OnPropertyChanged(nameof(DecisionSearchText));
                // Refreshing the view applies the filter again; the visible count is raised after
                // that, so it matches the refreshed view.
                DecisionRowsView.Refresh();
                OnPropertyChanged(nameof(VisibleDecisionRowCount));
            }
        }

        /// <summary>
        /// Runs the same predicate over DecisionRows instead of counting the view. A blank search
        /// counts every row.
        /// </summary>
        public int VisibleDecisionRowCount =>
            string.IsNullOrWhiteSpace(_decisionSearchText)
                ? DecisionRows.Count
                : DecisionRows.Count(r => DecisionSearchPredicate(r));

        /// <summary>
        /// A row matches when the trimmed search text appears anywhere in any of seven text fields,
        /// ignoring case; empty fields are skipped. For example, "adobe" matches a publisher of
        /// "Adobe Inc.". Items that are not decision rows are filtered out.
        /// </summary>
        private bool DecisionSearchPredicate(object item)
        {
            if (string.IsNullOrWhiteSpace(_decisionSearchText)) return true;
            if (!(item is AppControlDecisionRow r)) return false;
            var q = _decisionSearchText.Trim();
            return (r.Publisher        != null && r.Publisher.IndexOf(q,        StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.ProductName      != null && r.ProductName.IndexOf(q,      StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.FileName         != null && r.FileName.IndexOf(q,         StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.ApplicationHeader!= null && r.ApplicationHeader.IndexOf(q,StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.Owner            != null && r.Owner.IndexOf(q,            StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.Rationale        != null && r.Rationale.IndexOf(q,        StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (r.StateDisplay     != null && r.StateDisplay.IndexOf(q,     StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public bool HasNoDecisionRows => DecisionRows.Count == 0;

        public bool IsDecisionMode
        {
            get => _isDecisionMode;
            set
            {
                // IsEventsMode is derived from this flag, so it is raised as well. Side drawers
                // are closed and rows rebuilt only when entering decision mode; leaving it
                // rebuilds nothing.
                if (_isDecisionMode == value) return;
                _isDecisionMode = value;
                OnPropertyChanged(nameof(IsDecisionMode));
                OnPropertyChanged(nameof(IsEventsMode));
                RaiseActiveViewChanged();
                if (_isDecisionMode)
                {
                    CloseAllSideDrawers();
                    RebuildDecisionRows();
                }
            }
        }

        public bool IsEventsMode => !_isDecisionMode;

        // ---- explicit view selection ----
        // This is the single enumeration of presentation; the checkboxes stay, as capabilities that
        // modify a view rather than replace it.
        public AhView ActiveView
        {
            // Precedence decides the view: decisions, then publisher grouping, then application
            // grouping, then fleet impact, then plain events. If both grouping flags are on, the
            // view reports Publishers.
            get
            {
                if (_isDecisionMode) return AhView.Decisions;
                if (_groupByPublisher) return AhView.Publishers;
                if (_groupByApplication) return AhView.Applications;
                return _isFleetImpactMode ? AhView.FleetImpact : AhView.Events;
            }
            set
            {
                if (ActiveView == value) return;

                // Choosing Decisions leaves the grouping and fleet flags as they were, because
                // decision mode outranks them. Any other choice turns decision mode off first.
                IsDecisionMode = value == AhView.Decisions;
                if (value != AhView.Decisions)
                {
                    // Exactly one grouping flag, or neither, ends up set for the chosen view. The
                    // fleet-impact flag changes only for Events or FleetImpact and stays as it was
                    // for Publishers or Applications.
                    GroupByPublisher = value == AhView.Publishers;
                    GroupByApplication = value == AhView.Applications;
                    if (value == AhView.Events) IsFleetImpactMode = false;
                    else if (value == AhView.FleetImpact) IsFleetImpactMode = true;
                }
                // Raised again here because, in this code, only the IsDecisionMode setter raises
                // the view notifications, and only when its flag actually changes.
                RaiseActiveViewChanged();
            }
        }

        /// <summary>
        /// These act like radio buttons: a true value switches the view, and a false value is
        /// ignored, since choosing another view clears this one.
        /// </summary>
        public bool IsEventsView { get => ActiveView == AhView.Events; set { if (value) ActiveView = AhView.Events; } }
        public bool IsFleetImpactView { get => ActiveView == AhView.FleetImpact; set { if (value) ActiveView = AhView.FleetImpact; } }
        public bool IsApplicationsView { get => ActiveView == AhView.Applications; set { if (value) ActiveView = AhView.Applications; } }
        public bool IsPublishersView { get => ActiveView == AhView.Publishers; set { if (value) ActiveView = AhView.Publishers; } }
        public bool IsDecisionsView { get => ActiveView == AhView.Decisions; set { if (value) ActiveView = AhView.Decisions; } }

        private void RaiseActiveViewChanged()
        {
            // Raises all five Is…View properties together with ActiveView, because any flag change
            // can move the active view.
            OnPropertyChanged(nameof(ActiveView));
            OnPropertyChanged(nameof(IsEventsView));
            OnPropertyChanged(nameof(IsFleetImpactView));
            OnPropertyChanged(nameof(IsPublishersView));
            OnPropertyChanged(nameof(IsApplicationsView));
            OnPropertyChanged(nameof(IsDecisionsView));
        }

        public ICommand BuildDecisionListCommand { get; private set; }

        public ICommand SetDecisionCommand       { get; private set; }
        public ICommand ExportDecisionLedgerCommand  { get; private set; }
        public ICommand ExportDecisionLedgerJsonCommand { get; private set; }
        public ICommand ImportDecisionLedgerCommand  { get; private set; }

        public ICommand SyncDecisionLedgerCommand  { get; private set; }

        // The verification dialog is owned by the view layer (it needs the window
        // handle and the busy state) so the view model only raises the question.
        public Func<int, Task> OfferLocalVerificationBeforeSync { get; set; }

        public bool CheckUnsignedAfterQuery
        {
            get => _checkUnsignedAfterQuery;
            set
            {
                if (_checkUnsignedAfterQuery == value) return;
                _checkUnsignedAfterQuery = value;
                OnPropertyChanged(nameof(CheckUnsignedAfterQuery));
            }
        }

        private async System.Threading.Tasks.Task SyncDecisionsAfterQueryAsync()
        {
            try
            {
                // Unverified candidates are counted only when the option is on and the view has
                // supplied a verification callback. Otherwise the sync goes straight ahead.
                var candidates = CheckUnsignedAfterQuery && OfferLocalVerificationBeforeSync != null
                    ? Dalvoza.Services.BulkLocalVerifier.SelectCandidates(Events.ToList()).Count
                    : 0;
                if (candidates > 0)
                {
                    // The flag stays set while the verification dialog is pending and is cleared
                    // in the finally, even if the callback throws.
                    _verifyingBeforeSync = true;
                    try { await OfferLocalVerificationBeforeSync(candidates); }
                    finally { _verifyingBeforeSync = false; }
                }

                // The inventory is built after the optional verification step, and the SharePoint
                // store gets copies of the applications and events as lists.
                var inventory = BuildInventoryForExport();
                SharePoint.OnQueryCompleted(
                    inventory.Applications.ToList(),
                    Events.ToList());
                SharePoint.OnSignedIn();
            }
            catch (Exception ex)
            {
                // A read-back failure must never read as a query failure - the
                // evaluations were already computed and displayed by the caller.
                Trace.WriteLine(
                    "Decision sync after query not started: " + ex.GetType().Name);
            }
        }

        public bool ShowApplications
        {
            get => _showApplications;
            set
            {
                // Decision rows are rebuilt only while in decision mode, because grouping only
                // applies to that view.
                if (_showApplications == value) return;
                _showApplications = value;
                OnPropertyChanged(nameof(ShowApplications));
                if (IsDecisionMode) RebuildDecisionRows();
            }
        }

        public ICommand ShowApplicationFilesCommand { get; private set; }

        public ICommand KeepServerVersionCommand { get; private set; }

        public ICommand ReapplyMyChangeCommand { get; private set; }

        public ICommand ReloadDecisionRowCommand { get; private set; }

        private void ApplyDecisionGrouping()
        {
            var view = DecisionRowsView;
            // Grouping is for orientation only; sort descriptions are left alone.
            var group = ShowApplications && SharePoint.HasStore;
            // A group description is added only when none exists, so calling this repeatedly does
            // not stack duplicate groupings.
            if (group && view.GroupDescriptions.Count == 0)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AppControlDecisionRow.ApplicationGroupKey)));
            else if (!group && view.GroupDescriptions.Count > 0)
                view.GroupDescriptions.Clear();

            // Each row gets its header from the store when grouping is on. The search predicate
            // also matches against this header.
            if (group)
                foreach (var r in DecisionRows)
                    r.ApplicationHeader = SharePoint.ApplicationHeaderFor(r.ApplicationGroupKey);
        }
        public ICommand AllowApplicationCommand    { get; private set; }
        public ICommand BlockApplicationCommand    { get; private set; }
        public ICommand DeferApplicationCommand    { get; private set; }
        public ICommand NeedInfoApplicationCommand { get; private set; }

        /// <summary>
        /// Builds one command per decision state. The parameter must be a string the store
        /// recognises as an application key, and CanExecute applies the same test. After the store
        /// update, its message becomes the status and the rows are refreshed from the store.
        /// </summary>
        private ICommand ApplicationDecision(AppControlDecisionState state) =>
            new RelayCommand(async p =>
            {
                if (!(p is string key) || !SharePoint.IsApplicationKey(key)) return;
                var message = await SharePoint.ApplyApplicationStateAsync(key, state);
                StatusMessage = message;
                RefreshDecisionRowsFromStore();
            }, p => p is string key && SharePoint.IsApplicationKey(key));
    }
}
