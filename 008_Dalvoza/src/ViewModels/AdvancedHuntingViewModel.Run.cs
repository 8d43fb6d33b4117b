/*
 * Turns Defender Advanced Hunting results into a grid of policy evaluations and summary figures,
 * and drives the browser sign-in and local policy loading. RunQueryAsync fills Events and
 * Evaluations in step: each kept event gets one evaluation that starts NotEvaluated. CompareAsync
 * later fills in dispositions, and RunQueryAsync calls it right away when policies are already
 * selected. RecomputeActionPlan and the count properties read both collections. The selected
 * evaluation and the detail drawer are linked: closing the drawer clears the selection. The
 * long-running operations set IsBusy while they run and report progress through StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds a new action plan in two passes. Event totals come from Events, and rule counts come
    /// from the evaluations that still need a rule. Each rule count is the number of distinct keys
    /// compared without regard to case, not the number of rows: three events from one folder that
    /// all need a FilePath rule count as one rule.
    /// </summary>
    private void RecomputeActionPlan()
    {
        // A file's identity is its SHA256 plus its file name. Two events with the same hash and
        // names that differ only in case count as one unique file.
        var plan = new AppControlActionPlan
        {
            MicrosoftSignedEvents = Events.Count(e => e.IsMicrosoftSigned),
            KernelModeEvents      = Events.Count(e => e.IsKernelMode),
            ScriptEvents          = Events.Count(e => e.IsScript),
            UnsignedEvents        = Events.Count(e => !e.IsSigned),
            UniqueFiles           = Events.Select(e => (e.SHA256 ?? "") + "|" + (e.FileName ?? "")).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            UniqueDevices         = Events.Select(e => e.DeviceName ?? e.DeviceId ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count()
        };

        // Evaluations already allowed or explicitly denied by the selected policies need no new
        // rule and are left out. So are those without a recommendation. Every other disposition,
        // such as NotEvaluated or WouldStillBlock, stays in.
        var recs = Evaluations.Where(e => e.Disposition != AppControlDisposition.AllowedBySelectedPolicy
                                        && e.Disposition != AppControlDisposition.DeniedBySelectedPolicy
                                        && e.Recommendation is not null).ToList();

        // Deduplicate by policy rule type, not by event-list entry.
        plan.PublisherRulesNeeded     = recs.Where(e => e.Recommendation!.RuleType == AppControlRuleType.Publisher)
                                                 .Select(e => (e.Event.EffectivePublisherName ?? "") + "|" + (e.Event.ProductName ?? ""))
                                                 .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // The `??` chain falls back only on null. An empty but non-null OriginalFileName gives an
        // empty key, which the whitespace filter then drops, instead of falling back to
        // FileDescription.
        plan.FileAttributeRulesNeeded = recs.Where(e => e.Recommendation!.RuleType == AppControlRuleType.FileAttribute)
                                                 .Select(e => e.Event.OriginalFileName ?? e.Event.FileDescription ?? e.Event.FileName ?? "")
                                                 .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // FilePath rules are keyed by folder only, so many files in one folder need a single rule.
        plan.FilePathRulesNeeded      = recs.Where(e => e.Recommendation!.RuleType == AppControlRuleType.FilePath)
                                                 .Select(e => e.Event.FolderOnly ?? "")
                                                 .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // SHA256 is preferred and the Authenticode hash is used only when SHA256 is null.
        plan.HashRulesNeeded          = recs.Where(e => e.Recommendation!.RuleType == AppControlRuleType.Hash)
                                                 .Select(e => e.Event.SHA256 ?? e.Event.AuthenticodeHash ?? "")
                                                 .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // The total is the sum of the four typed counts. A recommendation of any other rule type
        // adds nothing here.
        plan.UniqueRulesNeeded        = plan.PublisherRulesNeeded + plan.FileAttributeRulesNeeded + plan.FilePathRulesNeeded + plan.HashRulesNeeded;
        // The whole plan object is replaced rather than mutated, so bindings see one property
        // change.
        ActionPlan = plan;
    }

    /// <summary>
    /// Reference equality means that setting the same instance again raises nothing. A real change
    /// also re-raises HasSelectedEvaluation and CanExecuteChanged across the command set.
    /// </summary>
    public AdvancedHuntingPolicyEvaluation? SelectedEvaluation
    {
        get => _selectedEvaluation;
        set
        {
            if (!ReferenceEquals(_selectedEvaluation, value))
            {
                _selectedEvaluation = value;
                OnPropertyChanged(nameof(SelectedEvaluation));
                OnPropertyChanged(nameof(HasSelectedEvaluation));
                RaiseCommandsCanExecute();
            }
        }
    }

    /// <summary>Opens the floating detail drawer for the currently selected row.</summary>
    public void OpenDetailDrawer()
    {
        // With nothing selected this does nothing, so the drawer never opens empty.
        if (_selectedEvaluation is not null)
            IsDetailDrawerOpen = true;
    }

    public bool IsDetailDrawerOpen
    {
        get => _isDetailDrawerOpen;
        set
        {
            if (_isDetailDrawerOpen != value)
            {
                _isDetailDrawerOpen = value;
                OnPropertyChanged(nameof(IsDetailDrawerOpen));
                // Closing the drawer clears the selection through the SelectedEvaluation setter,
                // so that setter's notifications fire as well. Opening the drawer leaves the
                // selection unchanged.
                if (!value) SelectedEvaluation = null;
            }
        }
    }

    public double DrawerWidth
    {
        get => _drawerWidth;
        set
        {
            // Width is kept between 380 and 1000, so a request for 1200 stores 1000. Changes of
            // 0.5 or less are ignored: going from 500 to 500.3 neither notifies nor calls
            // PersistPrefs, which avoids saving on every tiny drag step.
            double clamped = Math.Clamp(value, 380d, 1000d);
            if (Math.Abs(_drawerWidth - clamped) > 0.5)
            {
                _drawerWidth = clamped;
                OnPropertyChanged(nameof(DrawerWidth));
                PersistPrefs();
            }
        }
    }

    /// <summary>Moves the grid's selected row up/down without requiring the user to close/reopen the drawer.</summary>
    public void SelectAdjacentEvent(int direction)
    {
        if (_evaluationsView is null) return;
        // Walk the filtered+SORTED projection the workshop grid actually displays, not raw Evaluations -
        // otherwise Prev/Next would jump by the underlying object-graph order even after the user re-sorted.
        var ordered = _evaluationsView.Cast<AdvancedHuntingPolicyEvaluation>().ToList();
        if (ordered.Count == 0) return;
        // A selection missing from the current view gives -1, just like no selection. Next (+1)
        // then lands on the first row.
        int currentIdx = _selectedEvaluation is null ? -1 : ordered.IndexOf(_selectedEvaluation);
        int nextIdx = currentIdx + direction;
        // The index is clamped rather than wrapped. With 5 rows, Next from index 4 gives 5, which
        // is clamped back to 4. Previous with no selection gives -2, which is clamped to 0.
        if (nextIdx < 0) nextIdx = 0;
        else if (nextIdx >= ordered.Count) nextIdx = ordered.Count - 1;
        SelectedEvaluation = ordered[nextIdx];
    }

    public bool HasSelectedEvaluation => _selectedEvaluation is not null;

    /// <summary>
    /// These counts are computed on every read by scanning the collections. They only refresh in
    /// the UI when PropertyChanged is raised for them.
    /// </summary>
    public int TotalEvents        => Events.Count;
    public int WouldStillBlockCount => Evaluations.Count(e => e.Disposition == AppControlDisposition.WouldStillBlock);
    public int AllowedCount       => Evaluations.Count(e => e.Disposition == AppControlDisposition.AllowedBySelectedPolicy);
    public int ExplicitDenyCount  => Evaluations.Count(e => e.Disposition == AppControlDisposition.DeniedBySelectedPolicy);
    /// <summary>
    /// This count uses PublisherName, while the action plan's publisher key uses
    /// EffectivePublisherName.
    /// </summary>
    public int UniqueSignedPublishers => Events.Where(e => e.IsSigned).Select(e => e.PublisherName ?? "").Where(p => !string.IsNullOrWhiteSpace(p))
                                              .Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// DeviceName is preferred over DeviceId. A device seen once with a name and once with only an
    /// id counts twice.
    /// </summary>
    public int UniqueDevices      => Events.Select(e => e.DeviceName ?? e.DeviceId ?? "").Where(s => !string.IsNullOrWhiteSpace(s))
                                              .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Get-only auto-properties can be assigned only during construction, so the command instances
    /// are fixed for the view model's lifetime.
    /// </summary>
    public ICommand SignInCommand            { get; }
    public ICommand SignOutCommand           { get; }
    public ICommand RunQueryCommand          { get; }
    public ICommand ResetQueryCommand        { get; }
    public ICommand LoadLocalPoliciesCommand { get; }
    public ICommand LoadCustomFolderCommand  { get; }
    public ICommand SelectAllPoliciesCommand { get; }
    public ICommand DeselectAllPoliciesCommand { get; }
    public ICommand CompareCommand           { get; }
    public ICommand ExportCsvCommand         { get; }
    public ICommand ExportRecommendedXmlCommand { get; }
    public ICommand ExportSupplementalPolicyCommand { get; }
    public ICommand ExportApplicationInventoryCommand { get; }
    public ICommand ExportPublisherSummaryCommand { get; }
    public ICommand ExportRolloutReadinessCommand { get; }
    public ICommand GenerateRolloutPlanCommand { get; }
    public ICommand CopySelectedRuleCommand  { get; }
    public ICommand ClearFiltersCommand      { get; }
    public ICommand SaveQueryCommand         { get; }
    public ICommand LoadQueryCommand         { get; }
    public ICommand ShowOnlyWouldBlockCommand { get; }
    public ICommand SelectNextEventCommand     { get; }
    public ICommand SelectPreviousEventCommand { get; }
    public ICommand CloseDetailDrawerCommand   { get; }
    public ICommand OpenDetailDrawerCommand    { get; }
    public ICommand CheckAllVisibleEventsCommand    { get; }
    public ICommand ClearAllVisibleEventsCommand    { get; }
    public ICommand ToggleAdvancedDrawerCommand   { get; }
    public ICommand TogglePoliciesDrawerCommand   { get; }
    public ICommand ToggleExportDrawerCommand     { get; }
    public ICommand CloseAllSideDrawersCommand    { get; }

    // Raise CanExecuteChanged on the RelayCommands from one place, so WPF rebinds their enabled state.
    private void RaiseCommandsCanExecute()
    {
        (SignInCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SignOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RunQueryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ResetQueryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadLocalPoliciesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LoadCustomFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CompareCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportCsvCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportRecommendedXmlCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportSupplementalPolicyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportApplicationInventoryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportPublisherSummaryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportRolloutReadinessCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (GenerateRolloutPlanCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BuildDecisionListCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SetDecisionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportDecisionLedgerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportDecisionLedgerJsonCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ImportDecisionLedgerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SyncDecisionLedgerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SaveDecisionNotesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopySelectedRuleCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (FetchVendorCatalogCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SaveAuditCopiesCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>True while a sign-in call is in flight.</summary>
    public bool IsSigningIn
    {
        get => _isSigningIn;
        // The setter is private. Each change also refreshes the cancel command's enabled state, so
        // Cancel is enabled only while a sign-in is running.
        private set { if (_isSigningIn != value) { _isSigningIn = value; OnPropertyChanged(nameof(IsSigningIn)); (CancelSignInCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    }

    /// <summary>Cancels the in-flight sign-in. Greys out when there is nothing to cancel.</summary>
    public ICommand CancelSignInCommand { get; private set; } = null!;

    /// <summary>Browser sign-in to Defender for Endpoint; Cancel (or the three-minute limit) ends it.</summary>
    private async Task SignInAsync()
    {
        // The previous token source is disposed before a new one replaces it, so only the current
        // sign-in can be cancelled.
        _signInCts?.Dispose();
        _signInCts = new CancellationTokenSource();
        IsBusy = true;
        IsSigningIn = true;
        StatusMessage = "Signing in - complete the sign-in in the browser window…";
        try
        {
            // The first tuple element is discarded, and the returned message is shown whatever the
            // outcome. There is no catch block: an exception propagates to the caller, and
            // StatusMessage keeps the waiting text.
            var (_, message) = await _ah.AuthenticateAsync(_signInCts.Token);
            StatusMessage = message;
            // IsAuthenticated and AuthStatus are raised by hand after the call, so bindings
            // re-read them.
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AuthStatus));
            AdvanceWalkthrough();
        }
        finally
        {
            // The finally block clears both flags even when authentication throws or is cancelled.
            IsSigningIn = false;
            IsBusy = false;
        }
    }

    private async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            // Any exception from sign-out propagates, and finally still clears IsBusy.
            await _ah.SignOutAsync();
            StatusMessage = "Signed out.";
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AuthStatus));
            AdvanceWalkthrough();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Runs the query, keeps the rows newest first with raw duplicates removed, and pairs each kept
    /// row with an evaluation. It then records the display state and compares right away if
    /// policies are selected.
    /// </summary>
    private async Task RunQueryAsync()
    {
        IsBusy = true;
        try
        {
            // The results are cleared before the query runs, so a failure leaves an empty grid and
            // HasCompared false rather than stale data.
            Events.Clear(); Evaluations.Clear(); HasCompared = false;
            StatusMessage = "Running KQL against Advanced Hunting…";
            // The device filter is written into KqlQuery before the query text is read on the next
            // line.
            ApplyDeviceFilterToKql();
            // A blank query falls back to the default query built from LookbackDays and RowLimit.
            string kql = string.IsNullOrWhiteSpace(KqlQuery) ? AdvancedHuntingService.GetDefaultWdacQuery(LookbackDays, RowLimit) : KqlQuery;

            AdvancedHuntingRunResult result;
            // The sharded path needs both fleet mode and the banner text in the query. If the
            // banner has been edited out, even a fleet-mode query runs as a single plain query.
            if (IsFleetImpactMode && kql.Contains(FleetImpactQueryBanner, StringComparison.Ordinal))
            {
                // The sharded runner builds its own query from LookbackDays and RowLimit. Only the
                // injected filter blocks pulled from the current text are carried into each shard;
                // other edits to the query are not used.
                string shardFilters = ExtractInjectedFilterBlocksForShard(kql);
                var fleetImpactProgress = new Progress<AdvancedHuntingService.FleetImpactShardProgress>(p =>
                {
                    // Progress<T> raises this callback on the context where it was created, so
                    // StatusMessage updates arrive on that context. A shard with a Message reports
                    // a failure line instead of row counts.
                    string winLabel = p.WindowStartUtc.ToString("yyyy-MM-dd");
                    string retry = p.Retried ? " (retried)" : "";
                    StatusMessage = p.Message is null
                        ? $"Fleet Impact shard {p.ShardIndex}/{p.ShardCount} · {winLabel} · {p.RowsInShard:N0} row(s), {p.RowsMergedTotal:N0} merged{retry}"
                        : $"Fleet Impact shard {p.ShardIndex}/{p.ShardCount} · {winLabel} · failed: {p.Message}";
                });
                result = await _ah.RunFleetImpactShardedAsync(LookbackDays, RowLimit, fleetImpactProgress, extraFilterBlock: shardFilters);
            }
            else
            {
                result = await _ah.RunQueryAsync(kql);
            }
            // An unsuccessful result returns early with the collections still empty. The finally
            // block still clears IsBusy.
            if (!result.Success) { StatusMessage = "Query failed: " + result.ErrorMessage; return; }

            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int droppedDuplicates = 0;
            // Rows are processed newest first, and a null timestamp sorts last as
            // DateTime.MinValue. Because the first row with a given key wins, the newest copy of a
            // duplicate is the one kept.
            foreach (var evt in result.Events.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue))
            {
                // Aggregated rows are already collapsed; only raw rows are deduplicated.
                if (!evt.AggregatedSource)
                {
                    // The key joins the fields with the \x1f separator so values from neighbouring
                    // fields cannot run together into a false match. Timestamps are compared by
                    // exact ticks, so two rows differ if their times differ at all.
                    var key = string.Join('\x1f',
                        evt.Timestamp?.Ticks.ToString() ?? "",
                        evt.DeviceId ?? "",
                        evt.ActionType ?? "",
                        evt.FileName ?? "",
                        evt.FolderPath ?? "",
                        evt.SHA256 ?? "");
                    // HashSet.Add returns false for a key already seen. For example, two raw rows
                    // with identical key fields give one event and droppedDuplicates = 1.
                    if (!seenKeys.Add(key)) { droppedDuplicates++; continue; }
                }
                Events.Add(evt);
                // Every evaluation starts as NotEvaluated. Allowed, deny and would-block
                // dispositions come only from CompareAsync, so the counts stay at zero until a
                // comparison runs.
                Evaluations.Add(new AdvancedHuntingPolicyEvaluation
                {
                    Event          = evt,
                    Disposition    = AppControlDisposition.NotEvaluated,
                    Recommendation = AppControlPolicyComparerService.RecommendRule(evt, GetActiveRuleLevelOrder())
                });
            }
            // The list is a separate snapshot of the pulled rows, taken before any reprojection.
            // _rawLevel is null outside fleet mode, and the displayed state is reset to match the
            // raw state.
            _rawRows = Events.ToList();
            _rawLevel = IsFleetImpactMode ? AggregationLevel : null;
            _displayedIsFleet = IsFleetImpactMode;
            _displayedLevel = _rawLevel;
            IsReprojected = false;
            var dedupedNote = droppedDuplicates > 0 ? $" Collapsed {droppedDuplicates:N0} duplicate row(s) that differed only by path form (\\\\?\\ prefix)." : "";
            // Surface runner truncation in the status line.
            var truncatedNote = result.WasTruncated
                ? $" ⚠ TRUNCATED: {result.DistinctBinariesFound:N0} distinct binaries were found but only {Events.Count:N0} kept (row limit {RowLimit:N0}). Raise the row limit for a complete whitelist."
                : "";
            // Any message on a successful result is shown in parentheses after the endpoint,
            // together with the duplicate and truncation notes.
            StatusMessage = $"Pulled {Events.Count:N0} event(s) from {result.EndpointUsed}.{(string.IsNullOrEmpty(result.ErrorMessage) ? "" : " ("+result.ErrorMessage+")")}{dedupedNote}{truncatedNote} " +
                            "Recommendations are based on event metadata - load policies and click Compare for disposition.";
            // Raised after both collections are complete, so the bound counts are read once
            // against the full data.
            NotifyAggregateChanged();
            // Fire-and-forget SharePoint background work; it is not on the query's critical path.
            try { _ = SyncDecisionsAfterQueryAsync(); }
            catch (Exception ex) { Trace.WriteLine("SharePoint decision sync not started: " + ex.GetType().Name); }

            // AUTO-CHAIN: if policies are already loaded, immediately run the comparison so the
            // Allowed/Would-Block counts populate without an extra click.
            int selectedPolicies = PolicySources.Count(p => p.IsSelected);
            // The comparison runs only when there are events and at least one selected policy. It
            // then replaces the status line with counts read after CompareAsync has set the
            // dispositions.
            if (Events.Count > 0 && selectedPolicies > 0)
            {
                await CompareAsync();
                StatusMessage = $"Pulled {Events.Count:N0} event(s).{dedupedNote}{truncatedNote} " +
                                $"Compared against {selectedPolicies:N0} selected policy/policies - {WouldStillBlockCount:N0} would still block, {AllowedCount:N0} already allowed.";
            }
        }
        catch (Exception ex) { StatusMessage = "Query failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rebuilds the policy list from locally deployed files and parses them through the comparer.
    /// Any exception is caught and reported in StatusMessage.
    /// </summary>
    private async Task LoadLocalPoliciesAsync()
    {
        IsBusy = true;
        try
        {
            PolicySources.Clear();
            var found = AppControlPolicyComparerService.EnumerateLocalActivePolicyFiles();
            // Every discovered file starts selected, so the next comparison uses all of them.
            foreach (var path in found) PolicySources.Add(new AppControlPolicySource { FilePath = path, IsSelected = true });
            if (PolicySources.Count == 0)
            {
                // With no files found, the method returns before parsing, so
                // RebuildBasePolicyOptions and the KQL exclusion update are skipped.
                StatusMessage = "No locally deployed WDAC policy files were found.";
                return;
            }
            StatusMessage = $"Parsing {PolicySources.Count} local policy file(s)…";
            await _comparer.LoadPolicySourcesAsync(PolicySources);
            StatusMessage = $"Loaded {PolicySources.Count} local policy file(s).";
            // The base policy options are rebuilt only after parsing, since they depend on the
            // loaded policies.
            RebuildBasePolicyOptions();
            // Keep the KQL's policy exclusion in step with whatever set of policies is loaded.
            if (ExcludePolicyRulesFromKql) ApplyPolicyExclusionsToKql();
        }
        catch (Exception ex) { StatusMessage = "Failed loading local policies: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
