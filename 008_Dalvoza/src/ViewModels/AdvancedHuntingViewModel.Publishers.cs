/*
 * Filters, groups and turns into policies the hunting evaluations held by the view model. Filter
 * setters share the _searchText, _actionTypeFilter, _dispositionFilter and _hideMicrosoftSigned
 * fields and funnel into RefreshView, which refreshes the collection view and, when grouping is
 * on, rebuilds the groups. RebuildPublisherGroups applies the same EvaluationFilterPredicate, and
 * a checkbox on a publisher group is pushed down to every evaluation with the same normalized
 * publisher key. The policy builders pass recommended evaluations to
 * AppControlPolicyAssemblyService, either as a new policy or appended to an XML file on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    // ── Search / filter ─────────────────────────────────────────────────────

    /// <summary>Free-text search across file name, path, publisher, product, device, hash, policy.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            // Debounce — typing fires PropertyChanged per keystroke; an extra
            // refresh per letter is wasted work.
            _searchTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The setter runs on every change, so removing before adding keeps exactly one Tick
            // subscription however many keystrokes arrive.
            _searchTimer.Tick -= SearchTimer_Tick;
            _searchTimer.Tick += SearchTimer_Tick;
            // Stop then Start restarts the 300 ms interval, so the refresh fires 300 ms after the
            // last keystroke; typing "abc" within 200 ms gives a single refresh.
            _searchTimer.Stop();
            _searchTimer.Start();
        }
    }

    /// <summary>
    /// A DispatcherTimer keeps ticking until stopped, so the tick stops it first; without that the
    /// view would refresh every 300 ms indefinitely.
    /// </summary>
    private void SearchTimer_Tick(object? sender, EventArgs e)
    {
        _searchTimer?.Stop();
        RefreshView();
    }

    public string ActionTypeFilter
    {
        get => _actionTypeFilter;
        // Unlike SearchText, these filters refresh at once with no debounce.
        set { if (_actionTypeFilter != value) { _actionTypeFilter = value; OnPropertyChanged(nameof(ActionTypeFilter)); RefreshView(); } }
    }

    public string DispositionFilter
    {
        get => _dispositionFilter;
        set { if (_dispositionFilter != value) { _dispositionFilter = value; OnPropertyChanged(nameof(DispositionFilter)); RefreshView(); } }
    }

    public bool HideMicrosoftSigned
    {
        get => _hideMicrosoftSigned;
        // Of the filters here, only this one is also saved through PersistPrefs.
        set { if (_hideMicrosoftSigned != value) { _hideMicrosoftSigned = value; OnPropertyChanged(nameof(HideMicrosoftSigned)); RefreshView(); PersistPrefs(); } }
    }

    /// <summary>
    /// When true, exports write only the rows the user has checked in the
    /// events grid (or the events fanned out from a checked publisher).
    /// </summary>
    public bool ExportSelectedOnly
    {
        get => _exportSelectedOnly;
        set
        {
            // ExportScopeHint, ExportScopeSummary and IsExportScopeSelectorVisible are computed
            // getters with no change events of their own, so this setter raises them on their
            // behalf.
            if (_exportSelectedOnly == value) return;
            _exportSelectedOnly = value;
            OnPropertyChanged(nameof(ExportSelectedOnly));
            OnPropertyChanged(nameof(ExportScopeHint));
            OnPropertyChanged(nameof(ExportScopeSummary));
            OnPropertyChanged(nameof(IsExportScopeSelectorVisible));
        }
    }

    public AdvancedHuntingExportScope SelectedExportScope
    {
        get => _selectedExportScope;
        set
        {
            // The scope only changes the hint and summary texts; selector visibility depends on
            // ExportSelectedOnly alone.
            if (_selectedExportScope == value) return;
            _selectedExportScope = value;
            OnPropertyChanged(nameof(SelectedExportScope));
            OnPropertyChanged(nameof(ExportScopeHint));
            OnPropertyChanged(nameof(ExportScopeSummary));
        }
    }

    public bool IsExportScopeSelectorVisible => ExportSelectedOnly;

    public string ExportScopeHint
    {
        get
        {
            if (!ExportSelectedOnly)
                return "Exports will include every 'Would Still Block' row.";
            return SelectedExportScope == AdvancedHuntingExportScope.Publishers
                ? "Exports will include ONLY events whose publisher is checked in the Group-by-Publisher view."
                : "Exports will include only rows with a ✓ in the events grid (or fanned-out from a checked publisher).";
        }
    }

    /// <summary>
    /// Checks run in order and the first failure rejects the row; any object that is not an
    /// evaluation is rejected outright. A filter value of "All", in any case, turns the action-type
    /// or disposition check off.
    /// </summary>
    private bool EvaluationFilterPredicate(object obj)
    {
        if (obj is not AdvancedHuntingPolicyEvaluation eval) return false;

        if (_hideMicrosoftSigned && eval.Event.IsMicrosoftSigned) return false;

        if (!string.Equals(_actionTypeFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            // A null ActionType compares as an empty string, so it only passes when the filter is
            // "All".
            if (!string.Equals(eval.Event.ActionType ?? "", _actionTypeFilter, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.Equals(_dispositionFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            // Labels must match exactly; any other filter value falls to the default and keeps the
            // row. For example, "Denied" keeps only DeniedBySelectedPolicy rows.
            var matches = _dispositionFilter switch
            {
                "Would Still Block" => eval.Disposition == AppControlDisposition.WouldStillBlock,
                "Allowed"           => eval.Disposition == AppControlDisposition.AllowedBySelectedPolicy,
                "Denied"            => eval.Disposition == AppControlDisposition.DeniedBySelectedPolicy,
                "Not Evaluated"     => eval.Disposition == AppControlDisposition.NotEvaluated,
                _ => true
            };
            if (!matches) return false;
        }

        // Whitespace-only search text disables the search, but the needle is not trimmed, so "
        // foo" looks for the leading space too.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var needle = _searchText;
            // A row passes if any listed field contains the text; null fields yield null, which
            // fails the == true test rather than throwing.
            var match =
                eval.Event.FileName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.FolderPath?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.PublisherName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.ProductName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.OriginalFileName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.DeviceName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.SHA256?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true
                || eval.Event.PolicyName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
            if (!match) return false;
        }

        return true;
    }

    private void RefreshView()
    {
        _evaluationsView?.Refresh();
        OnPropertyChanged(nameof(VisibleEventCount));

        // Groups are snapshots built from the filtered evaluations, so they have to be rebuilt
        // after every filter change or they go stale.
        if (_groupByPublisher) RebuildPublisherGroups();
        if (_groupByApplication) RebuildApplicationGroups();
    }

    /// <summary>
    /// Counting enumerates the filtered view on each read; before the view exists the unfiltered
    /// count is returned.
    /// </summary>
    public int VisibleEventCount => _evaluationsView is null ? Evaluations.Count : _evaluationsView.Cast<object>().Count();

    // ── Group by Publisher ──────────────────────────────────────────────────

    /// <summary>
    /// Bound to the publisher DataGrid's <c>SelectedItem</c>.
    /// </summary>
    public AdvancedHuntingPublisherGroup? SelectedPublisherGroup
    {
        get => _selectedPublisherGroup;
        set
        {
            if (_selectedPublisherGroup == value) return;
            _selectedPublisherGroup = value;
            OnPropertyChanged(nameof(SelectedPublisherGroup));
        }
    }

    /// <summary>
    /// Recomputes the recommendations of events whose signer chain was
    /// recovered by local verification and refreshes the dependent views.
    /// Returns the number of recommendations whose rule type changed.
    /// </summary>
    public int RefreshRecommendationsAfterLocalVerification()
    {
        // The configured rule order is materialized once so every RecommendRule call gets the same
        // list.
        var configuredOrder = GetActiveRuleLevelOrder().ToList();
        int recoveredCount = 0;

        foreach (var eval in Evaluations)
        {
            if (!eval.Event.LocalSignerRecovered) continue;

            // Only events whose signer was recovered locally are recomputed. The count rises only
            // when the rule type differs, including null to a value; Hash becoming Publisher
            // counts 1, while a new recommendation of the same type counts 0.
            var before = eval.Recommendation?.RuleType;
            eval.Recommendation = AppControlPolicyComparerService.RecommendRule(eval.Event, configuredOrder);
            if (eval.Recommendation?.RuleType != before) recoveredCount++;
        }

        // Groups copy the first evaluation's Recommendation when built, so they are rebuilt to
        // show the new recommendations.
        if (_groupByPublisher) RebuildPublisherGroups();
        if (_groupByApplication) RebuildApplicationGroups();

        RecomputeActionPlan();

        // Raising these makes bindings re-read the recommendations changed in place above.
        OnPropertyChanged(nameof(Evaluations));
        OnPropertyChanged(nameof(SelectedEvaluation));

        // Only a standalone pass (explicit local verify, not the pre-sync step).
        if (!_verifyingBeforeSync
            && Evaluations.Any(e => e.Event.LocalSignerRecovered))
        {
            if (IsDecisionMode) RebuildDecisionRows();
            try
            {
                SharePoint.OnQueryCompleted(
                    BuildInventoryForExport().Applications.ToList(),
                    Events.ToList());
            }
            catch (Exception ex)
            {
                // A failure here is only traced, by exception type name, and the method still
                // returns the count.
                System.Diagnostics.Trace.WriteLine(
                    $"Decision store refresh after local verification failed: {ex.GetType().Name}");
            }
        }
        return recoveredCount;
    }

    private void RebuildPublisherGroups()
    {
        // Preserve checkbox state across rebuilds (e.g. after a filter
        // change) by re-meeting old groups with new ones by key.
        var prevSelected = new HashSet<string>(
            PublisherGroups.Where(g => g.IsSelected).Select(g => g.PublisherKey ?? ""),
            StringComparer.Ordinal);

        // Handlers are detached before Clear so discarded groups can no longer push their checkbox
        // state onto evaluations.
        foreach (var g in PublisherGroups)
            g.PropertyChanged -= PublisherGroup_PropertyChanged;
        PublisherGroups.Clear();

        if (Evaluations.Count == 0) return;

        // Names are trimmed and grouped case-insensitively, and the group's Key keeps the casing
        // of its first event. Groups with the most Would Still Block events come first, with ties
        // broken by total event count; events without a publisher form one group keyed "".
        var grouped = Evaluations
            .Where(EvaluationFilterPredicate)
            .GroupBy(e => (e.Event.EffectivePublisherName ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count(e => e.Disposition == AppControlDisposition.WouldStillBlock))
            .ThenByDescending(g => g.Count());

        foreach (var grp in grouped)
        {
            // The first event stands for the whole group: issuer, signed flags and recommendation
            // come from it only, and Hash is used when it has no recommendation.
            var first = grp.First();
            // This normalization (trim, then upper invariant) must stay identical to the one in
            // PublisherGroup_PropertyChanged, or checkboxes will stop reaching their events.
            var keyNorm = (grp.Key ?? "").Trim().ToUpperInvariant();
            var summary = new AdvancedHuntingPublisherGroup
            {
                PublisherName    = grp.Key,
                PublisherKey     = keyNorm,
                IssuerName       = first.Event.IssuerName    ?? "",
                IssuerTBSHash    = first.Event.IssuerTBSHash ?? "",
                EventCount       = grp.Count(),
                UniqueFileCount  = grp.Select(e => (e.Event.SHA256 + "|" + e.Event.FileName)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                // Surface unique DEVICE count too so admins can sanity-check
                // "1 file on 7 boxes" vs "1 file on 1 box (which had volume)".
                UniqueDeviceCount = grp
                    .Select(e => (e.Event.DeviceName ?? e.Event.DeviceId ?? ""))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                WouldStillBlockCount = grp.Count(e => e.Disposition == AppControlDisposition.WouldStillBlock),
                AllowedCount     = grp.Count(e => e.Disposition == AppControlDisposition.AllowedBySelectedPolicy),
                IsMicrosoftSigned = first.Event.IsMicrosoftSigned,
                IsSigned         = first.Event.IsSigned,
                Representative   = first.Event,
                RecommendedRuleType = first.Recommendation?.RuleType ?? AppControlRuleType.Hash,
                Recommendation      = first.Recommendation
            };
            // Selection is restored before the handler is attached, so a restored checkbox does
            // not fan out again to the events.
            if (prevSelected.Contains(keyNorm))
                summary.IsSelected = true;

            summary.PropertyChanged += PublisherGroup_PropertyChanged;
            PublisherGroups.Add(summary);
        }
    }

    private void PublisherGroup_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the IsSelected changes of publisher groups are acted on.
        if (e.PropertyName != nameof(AdvancedHuntingPublisherGroup.IsSelected)) return;
        if (sender is not AdvancedHuntingPublisherGroup grp) return;

        // Propagate to all events whose publisher key matches. Even if
        // ExportSelectedOnly is off, this state is preserved for when the
        // user enables it.
        var key = grp.PublisherKey ?? "";
        var desired = grp.IsSelected;
        // Every evaluation is visited, including those hidden by the current filter, and
        // unchecking a group clears rows that were checked one by one.
        foreach (var eval in Evaluations)
        {
            var ekey = (eval.Event.EffectivePublisherName ?? "").Trim().ToUpperInvariant();
            if (ekey == key)
                eval.IsSelected = desired;
        }
    }

    /// <summary>
    /// Rule coverage computed for the current evaluations.
    /// </summary>
    public AppControlActionPlan? ActionPlan
    {
        get => _actionPlan;
        // The setter raises its notifications even when the value is unchanged.
        private set
        {
            _actionPlan = value;
            OnPropertyChanged(nameof(ActionPlan));
            OnPropertyChanged(nameof(ActionPlanSummary));
            OnPropertyChanged(nameof(HasActionPlan));
        }
    }

    /// <summary>
    /// True once there are evaluations to plan for.
    /// </summary>
    public bool HasActionPlan => Evaluations.Count > 0;

    /// <summary>
    /// Plain sentence of what rules the current evaluations need, by rule type.
    /// </summary>
    public string ActionPlanSummary
    {
        get
        {
            var plan = ActionPlan;
            if (Evaluations.Count == 0)
                return "Run a query to see what's happening on your fleet.";
            // Relies on ActionPlan being non-null whenever Evaluations is non-empty.
            if (!plan!.HasWork)
                return $"No new rules needed - all {plan.UniqueFiles:N0} unique file(s) are already covered by your selected policies.";

            // Rule types with zero needed are left out; 3 Publisher and 2 Hash give "you need: 3
            // Publisher · 2 Hash rule(s)."
            var parts = new List<string>();
            if (plan.PublisherRulesNeeded > 0) parts.Add($"{plan.PublisherRulesNeeded} Publisher");
            if (plan.FileAttributeRulesNeeded > 0) parts.Add($"{plan.FileAttributeRulesNeeded} FileAttribute");
            if (plan.FilePathRulesNeeded > 0) parts.Add($"{plan.FilePathRulesNeeded} FilePath");
            if (plan.HashRulesNeeded > 0) parts.Add($"{plan.HashRulesNeeded} Hash");
            return $"To cover {plan.UniqueFiles:N0} unique file(s) across {plan.UniqueDevices:N0} device(s) you need: " +
                   string.Join(" · ", parts) + " rule(s).";
        }
    }

    /// <summary>
    /// Builds one whole-application policy: every event of the group that has
    /// a rule recommendation becomes a rule, on the selected export template
    /// and the effective base policy.
    /// </summary>
    public PolicyAssemblyResult BuildApplicationPolicy(AdvancedHuntingApplicationGroup group)
    {
        // Events with no recommendation are dropped; the stamp records local time, application
        // name, file count and the current user name.
        var pool = group.Evaluations
            .Where(e => e.Recommendation != null)
            .ToList();
        var stamp = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza created with: {group.ApplicationName} ({group.FileCount} files) by {Environment.UserName}";
        return AppControlPolicyAssemblyService.Assemble(pool, SelectedExportTemplate, EffectiveBasePolicyId,
            SafeName(group.ApplicationName), stamp);
    }

    /// <summary>
    /// Builds a supplemental policy for one application on the given base
    /// policy's GUID: one rule per event that has a rule recommendation.
    /// </summary>
    public PolicyAssemblyResult BuildApplicationSupplemental(AdvancedHuntingApplicationGroup group, string basePolicyId)
    {
        var pool = group.Evaluations
            .Where(e => e.Recommendation != null)
            .ToList();
        var stamp = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza supplemental for base {basePolicyId}: {group.ApplicationName} ({group.FileCount} files) by {Environment.UserName}";
        // The template is always EmptySupplemental, whatever export template is selected, and the
        // policy name gets a " supplemental" suffix.
        return AppControlPolicyAssemblyService.Assemble(pool, AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.EmptySupplemental),
            basePolicyId, SafeName(group.ApplicationName) + " supplemental", stamp);
    }

    /// <summary>
    /// Adds the selected application's recommended rules to a policy already
    /// on disk and returns a status message.
    /// </summary>
    public string AppendApplicationToPolicy(AdvancedHuntingApplicationGroup group, string path)
    {
        var pool = group.Evaluations
            .Where(e => e.Recommendation != null)
            .ToList();
        // Returning here, before the read, leaves the file untouched.
        if (pool.Count == 0)
            return $"Nothing to add - no rule recommendation for this application.";

        try
        {
            var xml   = System.IO.File.ReadAllText(path);
            var stamp = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza added: {group.ApplicationName} ({group.FileCount} files) by {Environment.UserName}";
            var result = AppControlPolicyAssemblyService.AppendTo(xml, pool, stamp);
            // The file is rewritten only when rules were actually added; otherwise a message is
            // returned and the file stays as it was.
            if (!result.HasRules)
                return result.NothingAddedMessage(System.IO.Path.GetFileName(path));
            // Overwrites the whole file as UTF-8 with the assembled XML.
            System.IO.File.WriteAllText(path, result.PolicyXml, Encoding.UTF8);
            return $"Added {result.RuleCount} rule(s) for {group.ApplicationName} to {System.IO.Path.GetFileName(path)}"
                   + result.AppendQualifiers()
                   + (result.SkippedManualReview > 0
                       ? $" - {result.SkippedManualReview} skipped (manual review)"
                       : "") + ".";
        }
        catch (Exception ex)
        {
            // Any exception from reading, assembling or writing becomes a status message instead
            // of propagating.
            return $"Policy not updated: {ex.Message}";
        }
    }

    /// <summary>
    /// Display name → filesystem-safe stem.
    /// </summary>
    private static string SafeName(string? name)
    {
        // Keeps letters, digits, '-', '_' and spaces, then trims; "My App: v2.0" becomes "My App
        // v20", and a name with nothing left becomes "Application".
        var s = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or ' ').ToArray()).Trim();
        return string.IsNullOrWhiteSpace(s) ? "Application" : s;
    }
}
