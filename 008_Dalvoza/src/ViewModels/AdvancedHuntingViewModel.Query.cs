using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// Advanced Hunting tab. Lets the operator run a KQL query against Microsoft Defender Advanced Hunting
/// (interactive user sign-in) and then evaluate each result against the staged App Control policies via
/// the existing <see cref="AppControlPolicyComparerService"/>.
/// </summary>
public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    /// <summary>True when the DeviceAppControlEvents path is in use.</summary>
    public bool UseLegacyEndpoint
    {
        get => _useLegacyEndpoint;
        set
        {
            if (_useLegacyEndpoint != value)
            {
                _useLegacyEndpoint = value;
                // Turning the legacy flag on forces the legacy path. Turning it
                // off falls back to the default path only if that legacy path was selected; any
                // other path stays as it is.
                SelectedAuthPath = value
                    ? AdvancedHuntingAuthPathInfo.For(AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp)
                    : SelectedAuthPath.Path == AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp
                        ? AdvancedHuntingAuthPathInfo.For(default(AdvancedHuntingAuthPath))
                        : SelectedAuthPath;
                // The SelectedAuthPath setter already raised this change and persisted prefs. This
                // second notification is redundant but harmless.
                OnPropertyChanged();
            }
        }
    }

    /// <summary>True while a query, a token acquisition, or a compare pass is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged();
                RaiseCommandsCanExecute();
            }
        }
    }

    public string EndpointDisplay => SelectedAuthPath.Path switch
    {
        AdvancedHuntingAuthPath.MicrosoftGraph => _ah.Environment.GraphAdvancedHuntingUrl,
        AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp => _ah.Environment.LegacyAdvancedQueriesUrl,
        _ => _ah.Environment.AdvancedHuntingUrl,
    };

    /// <summary>The delegated API scope the selected environment authorizes the query token against.</summary>
    public string AuthScopeDisplay => SelectedAuthPath.Path switch
    {
        AdvancedHuntingAuthPath.MicrosoftGraph => _ah.Environment.GraphDelegatedScope,
        AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp => _ah.Environment.LegacyDelegatedScope,
        _ => _ah.Environment.DelegatedScope,
    };

    /// <summary>Which Microsoft credential path AH queries use.</summary>
    public AdvancedHuntingAuthPathInfo SelectedAuthPath
    {
        get => _selectedAuthPath;
        set
        {
            if (value is null || _selectedAuthPath == value) return;
            _selectedAuthPath = value;
            _ah.AuthPath = value.Path;
            // The backing field is written directly, not through UseLegacyEndpoint, so the two
            // setters cannot call each other in a loop.
            _useLegacyEndpoint = value.Path == AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UseLegacyEndpoint));
            OnPropertyChanged(nameof(EndpointDisplay));
            OnPropertyChanged(nameof(AuthScopeDisplay));
            // Persisted only after _ah.AuthPath is updated, so the saved prefs and the service
            // agree on the path.
            PersistPrefs();
        }
    }

    public bool IsAuthenticated => _ah.IsAuthenticated;

    public string AuthStatus => _ah.IsAuthenticated
        ? $"✓ Signed in as {_ah.AuthenticatedUser} (tenant {_ah.AuthenticatedTenantId ?? "?"})"
        : "Not signed in";

    public string? StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage != value)
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }
    }

    public string KqlQuery
    {
        get => _kqlQuery;
        set
        {
            if (_kqlQuery != value)
            {
                _kqlQuery = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Rewrite the `| where ActionType == '...'` (single-event preset shape) or
    /// `| where ActionType in ('...', '...')` (fleet-impact preset shape) line of a KQL query
    /// to a single requested type, or a supplied set of types. Leaves any other query untouched
    /// (so hand-edited KQL is preserved).
    /// </summary>
    private static string ReplaceActionTypeFilter(string defaultQuery, params string[] actionTypes)
    {
        // With no types given, the query comes back unchanged rather than with an empty "in ()"
        // list, which would not be valid KQL.
        if (actionTypes.Length == 0) return defaultQuery;
        string inList = string.Join(",", actionTypes.Select(a => $"'{a}'"));
        string replacement = $"| where ActionType in ({inList})";
        // Only the first matching ActionType line is rewritten; any later ActionType clauses in
        // hand-edited KQL stay as they are.
        return _actionTypeFilterRegex.Replace(defaultQuery, replacement, count: 1);
    }

    /// <summary>
    /// Insert an extra <c>| where ...</c> line immediately after the ActionType filter of a
    /// built-in preset query. Used for orthogonal additive constraints (publisher-rule
    /// exclusion, vendor/product include/exclude). Appending to the end (e.g. when the user
    /// hand-edited the query and removed the ActionType line) keeps things valid KQL.
    /// </summary>
    private static string AddExtraFilter(string defaultQuery, string predicate)
    {
        var m = _actionTypeFilterRegex.Match(defaultQuery);
        if (!m.Success)
        {
            // With no ActionType line to anchor to, the predicate goes at the very end. It then
            // filters the query's final output rather than the raw events.
            return defaultQuery + Environment.NewLine + "| where " + predicate;
        }
        // Inserting right after the match keeps the new filter ahead of any summarize or take that
        // follows in the preset.
        int insertAt = m.Index + m.Length;
        return defaultQuery.Insert(insertAt, Environment.NewLine + "| where " + predicate);
    }

    /// <summary>Active built-in query preset (built from the current lookback/limit).</summary>
    public QueryPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (_selectedPreset != value)
            {
                _selectedPreset = value;
                OnPropertyChanged();
                if (value is not null)
                {
                    // Selecting a preset replaces whatever KQL was in the editor, including hand
                    // edits.
                    KqlQuery = value.Build(LookbackDays, RowLimit);
                    // The filter toggles are applied again because Build returns a bare preset
                    // query without them.
                    if (ExcludePolicyRulesFromKql)
                        ApplyPolicyExclusionsToKql();
                    if (IncludeVendorProductFilter || ExcludeVendorProductFilter)
                        ApplyVendorProductFilterToKql();
                }
            }
        }
    }

    /// <summary>Lookback window (days) — substituted into the active preset's KQL.</summary>
    public int LookbackDays
    {
        get => _lookbackDays;
        set
        {
            // Out-of-range input is clamped, not rejected. For example, 0 becomes 1 and 45 becomes
            // 30, and the setter then compares and persists the clamped value.
            value = Math.Clamp(value, 1, 30);
            if (_lookbackDays != value)
            {
                _lookbackDays = value;
                OnPropertyChanged();
                PersistPrefs();
                RebuildBuiltInKqlIfPossible();
            }
        }
    }

    /// <summary>Server-side `take` row cap — substituted into the active preset's KQL.</summary>
    public int RowLimit
    {
        get => _rowLimit;
        set
        {
            // Same clamping for the row cap. For example, 250000 becomes 100000.
            value = Math.Clamp(value, 1, 100000);
            if (_rowLimit != value)
            {
                _rowLimit = value;
                OnPropertyChanged();
                PersistPrefs();
                RebuildBuiltInKqlIfPossible();
            }
        }
    }

    /// <summary>
    /// Find run-time-injected filter blocks (policy-exclusion / vendor / device) in the current
    /// KQL, so the preview shard queries can carry them not just the base preset. <c>null</c> when
    /// nothing's been injected.
    /// </summary>
    private static string? ExtractInjectedFilterBlocksForShard(string query)
    {
        var sb = new StringBuilder();
        var policy = _policyExclusionRegex.Match(query);
        if (policy.Success) sb.AppendLine(policy.Value.TrimEnd());
        var vendor = _vendorFilterRegex.Match(query);
        if (vendor.Success) sb.AppendLine(vendor.Value.TrimEnd());
        var device = _deviceFilterRegex.Match(query);
        if (device.Success) sb.AppendLine(device.Value.TrimEnd());
        // The blocks keep the order policy, vendor, device, each on its own line, whatever their
        // order in the query. Only the first match of each pattern is kept.
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Rebuild the built-in KQL from the current <see cref="LookbackDays"/>/<see cref="RowLimit"/>
    /// after a run-config change, so the Lookback/Rows values actually take effect even if the
    /// user doesn't navigate away and back. A no-op when the current query is pure user-edited
    /// KQL (no built-in banner), so nothing the user typed is overwritten. The change takes
    /// effect on the next <see cref="RunQueryAsync"/>.
    /// </summary>
    private void RebuildBuiltInKqlIfPossible()
    {
        var current = _kqlQuery ?? "";
        string? rebuilt = null;
        // The fleet-impact banner is checked first, so a query holding both banners is rebuilt as
        // fleet-impact.
        if (current.Contains(FleetImpactQueryBanner, StringComparison.Ordinal))
        {
            rebuilt = AdvancedHuntingService.GetFleetImpactQuery(LookbackDays, RowLimit, AggregationLevel);
        }
        else if (current.Contains(DefaultQueryBanner, StringComparison.Ordinal))
        {
            rebuilt = SelectedPreset is not null
                ? SelectedPreset.Build(LookbackDays, RowLimit)
                : AdvancedHuntingService.GetDefaultWdacQuery(LookbackDays, RowLimit);
        }
        if (rebuilt is null) return; // custom KQL — leave it alone

        // Assigning through the property raises the change notification for the editor before the
        // filters are applied again.
        KqlQuery = rebuilt;
        // Re-apply the current filter toggles against the fresh base query so a rebuild doesn't
        // drop an already-applied policy-exclusion or vendor filter.
        if (ExcludePolicyRulesFromKql) ApplyPolicyExclusionsToKql();
        if (IncludeVendorProductFilter || ExcludeVendorProductFilter) ApplyVendorProductFilterToKql();
    }

    /// <summary>Fleet-impact granularity.</summary>
    public AppControlAggregationLevelInfo SelectedAggregationLevel
    {
        get => _selectedAggregationLevel;
        set
        {
            if (value is null || _selectedAggregationLevel == value) return;
            _selectedAggregationLevel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AggregationLevelDescription));
            // A level change rewrites the KQL only in fleet-impact mode; the events query does not
            // depend on the level.
            if (IsFleetImpactMode)
                ResetQueryToPreset();
            // Regrouping from cache runs in both modes. In events mode it returns early, because
            // the displayed level is then null and unchanged.
            ReprojectFromCache();
        }
    }

    public AppControlAggregationLevel AggregationLevel => _selectedAggregationLevel.Level;

    public string AggregationLevelDescription => $"{_selectedAggregationLevel.Volume} result - {_selectedAggregationLevel.Description}";

    /// <summary>When true, RunQueryAsync uses GetFleetImpactQuery instead of GetDefaultWdacQuery.</summary>
    public bool IsFleetImpactMode
    {
        get => _isFleetImpactMode;
        // Order matters here: the query is reset before reprojecting, so the editor and the grid
        // both reflect the new mode.
        set { if (_isFleetImpactMode != value) { _isFleetImpactMode = value; OnPropertyChanged(); RaiseActiveViewChanged(); OnPropertyChanged(nameof(AhViewMode)); OnPropertyChanged(nameof(FleetImpactSummary)); OnPropertyChanged(nameof(ShowFleetImpactSummary)); ResetQueryToPreset(); ReprojectFromCache(); } }
    }

    private void ResetQueryToPreset()
    {
        KqlQuery = _isFleetImpactMode
            ? AdvancedHuntingService.GetFleetImpactQuery(LookbackDays, RowLimit, AggregationLevel)
            : AdvancedHuntingService.GetDefaultWdacQuery(LookbackDays, RowLimit);
        if (ExcludePolicyRulesFromKql) ApplyPolicyExclusionsToKql();
        if (IncludeVendorProductFilter || ExcludeVendorProductFilter) ApplyVendorProductFilterToKql();
    }

    /// <summary>True when the grid currently shows rows rebuilt from cached results rather than a
    /// query's direct result.</summary>
    public bool IsReprojected
    {
        get => _isReprojected;
        private set { _isReprojected = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Rebuild the displayed grid from <see cref="_rawRows"/> for the current
    /// Events/Fleet-Impact mode and aggregation level — no Defender round-trip. Events mode
    /// shows the raw per-event rows; Fleet Impact regroups them client-side
    /// (<see cref="AppControlLocalAggregator"/>). Evaluations are cleared and <c>HasCompared</c>
    /// reset — regrouping produces new row objects, so any prior Compare verdicts can't map.
    /// Does nothing when there are no cached rows (nothing has been queried yet).
    /// </summary>
    private void ReprojectFromCache()
    {
        // _reprojecting guards against re-entry from the property changes ApplyRows raises.
        // Without cached rows there is nothing to regroup.
        if (_reprojecting || _rawRows.Count == 0) return;

        AppControlAggregationLevel? target = IsFleetImpactMode ? AggregationLevel : null;
        // Nothing to do when the grid already shows this mode and level. This also stops repeated
        // toggles from clearing Compare results.
        if (_displayedIsFleet == IsFleetImpactMode && _displayedLevel == target) return;

        if (!IsFleetImpactMode)
        {
            // A non-null _rawLevel means the cache already holds server-aggregated rows, which
            // cannot be broken back out into events.
            if (_rawLevel is not null)
            {
                StatusMessage = "Events view needs per-event rows - the current results were aggregated server-side. Press Run Query to pull them.";
                return;
            }
            ApplyRows(_rawRows, reprojected: true);
            StatusMessage = $"Showing {Events.Count:N0} event(s) from the last run - no new query needed.";
            return;
        }

        // Local regrouping is possible only from rows at least as detailed as the target level.
        // Anything finer needs a fresh query.
        if (!AppControlLocalAggregator.CanDeriveLocally(_rawLevel, AggregationLevel))
        {
            string rawDescription = _rawLevel is null
                ? "per-event rows"
                : AppControlAggregationLevelInfo.For(_rawLevel.Value).DisplayName;
            StatusMessage = $"'{SelectedAggregationLevel.DisplayName}' is more detailed than what was collected ({rawDescription}). " +
                            "That detail was discarded server-side, so it cannot be rebuilt locally - press Run Query.";
            return;
        }

        var rows = AppControlLocalAggregator.Aggregate(_rawRows, AggregationLevel);
        ApplyRows(rows, reprojected: true);
        StatusMessage = $"Regrouped {_rawRows.Count:N0} cached row(s) into {Events.Count:N0} " +
                        $"'{SelectedAggregationLevel.DisplayName}' row(s) - no new query needed." +
                        (HasCompared ? " Press Compare to re-evaluate against your policies." : "");
    }

    /// <summary>
    /// Replace the displayed rows/evaluations with <paramref name="rows"/>, tag them with the
    /// mode/level they now show, and re-seed each one's per-row rule recommendation.
    /// <paramref name="reprojected"/> is true for regrouped result views and false for direct query output.
    /// </summary>
    private void ApplyRows(IEnumerable<AdvancedHuntingEvent> rows, bool reprojected)
    {
        // Set before the collections change so that change notifications raised during the rebuild
        // cannot start another reprojection.
        _reprojecting = true;
        try
        {
            Events.Clear();
            Evaluations.Clear();
            foreach (var row in rows)
            {
                Events.Add(row);
                Evaluations.Add(new AdvancedHuntingPolicyEvaluation
                {
                    Event = row,
                    Disposition = AppControlDisposition.NotEvaluated,
                    // Recommend from the active precedence order (which a per-file override or
                    // the default list leads with) so the ghost text matches what Apply emits.
                    Recommendation = AppControlPolicyComparerService.RecommendRule(row, GetActiveRuleLevelOrder()),
                });
            }
            // New row objects cannot carry earlier Compare verdicts, so the compared state is
            // reset along with them.
            HasCompared = false;
            IsReprojected = reprojected;
            _displayedIsFleet = IsFleetImpactMode;
            // Recorded so ReprojectFromCache can tell when the grid already matches the requested
            // view.
            _displayedLevel = IsFleetImpactMode ? AggregationLevel : null;
            NotifyAggregateChanged();
        }
        finally { _reprojecting = false; }
    }

    public string AhViewMode => _isFleetImpactMode ? "Fleet Impact" : "Events";

    /// <summary>
    /// True when the Fleet Impact summary banner should be shown: Fleet Impact mode with at least
    /// one result row.
    /// </summary>
    public bool ShowFleetImpactSummary => _isFleetImpactMode && Events.Count > 0;

    /// <summary>
    /// Aggregated rollup across all events in the last result. Call
    /// <see cref="RecomputeFleetImpactSummary"/> after changing any
    /// <see cref="AdvancedHuntingPolicyEvaluation.Disposition"/>.
    /// </summary>
    public FleetImpactAggregate? FleetImpactSummary
    {
        get => _fleetImpactSummary;
        private set
        {
            _fleetImpactSummary = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowFleetImpactSummary));
        }
    }

    public void RecomputeFleetImpactSummary()
    {
        // Only rows grouped into a fleet-wide rollup represent a distinct binary seen across the tenant.
        var aggregatedRows = Events.Where(e => e.AggregatedSource).ToList();
        int total = aggregatedRows.Count;
        // Device IDs are deduplicated case-insensitively, and blank IDs are skipped so they do not
        // count as a device.
        var allDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in aggregatedRows)
            foreach (var id in e.DeviceIds)
                if (!string.IsNullOrWhiteSpace(id)) allDevices.Add(id!);

        int blocked = 0;
        var blockedDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ev in Evaluations)
        {
            if (ev.Disposition == AppControlDisposition.WouldStillBlock && ev.Event.AggregatedSource)
            {
                blocked++;
                foreach (var id in ev.Event.DeviceIds)
                    if (!string.IsNullOrWhiteSpace(id)) blockedDevices.Add(id!);
            }
        }

        // Percentage of unique binaries. For example, 3 blocked out of 60 gives 5.0, which falls
        // in the "medium" band because the low band is strictly below 5.
        double pct = total == 0 ? 0 : (blocked * 100.0) / total;

        // Top blocked vendors: group evaluations by publisher and count a binary only when the
        // compare itself left it Blocked.
        var blockedVendorRows = Evaluations
            .Where(e => e.Disposition == AppControlDisposition.WouldStillBlock && e.Event.AggregatedSource &&
                        !string.IsNullOrWhiteSpace(e.Event.EffectivePublisherName))
            .GroupBy(e => e.Event.EffectivePublisherName!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Vendor = g.Key,
                Devices = g.SelectMany(e => e.Event.DeviceIds).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                Binaries = g.Count(),
            })
            .OrderByDescending(x => x.Devices)
            .Take(5)
            .Select(x => $"{x.Vendor} · {x.Binaries:N0} binary(ies) · {x.Devices:N0} device(s)")
            .ToList();

        // Blocked devices are those on at least one blocked binary, so the count can be below the
        // number of blocked binaries times their devices.
        string headline = total == 0
            ? "Run the Fleet Impact query to summarize unique binaries across your tenant."
            : blocked == 0
                ? $"✓ Every one of the {total:N0} unique binaries observed on the fleet is covered by your loaded policies."
                : $"⚠ {blocked:N0} of {total:N0} unique binaries ({pct:F1}%) would still be blocked, affecting {blockedDevices.Count:N0} device(s).";

        // Deployment readiness heuristic; left empty for an empty result set.
        string readiness = total == 0 ? ""
            : pct == 0 ? "Deployment risk: minimal - no fleet-level blocks predicted."
            : pct < 5 ? "Deployment risk: low - pilot ring recommended."
            : pct < 20 ? "Deployment risk: medium - author allow rules or expand the policy before broad rollout."
            : "Deployment risk: high - do not deploy without additional allow rules.";

        // Built fresh each time. The setter also refreshes ShowFleetImpactSummary, so the banner
        // visibility follows the new result.
        FleetImpactSummary = new FleetImpactAggregate
        {
            UniqueBinaries = total,
            DevicesAffected = allDevices.Count,
            WouldBlockBinaryCount = blocked,
            WouldBlockBinaryPercent = pct,
            WouldBlockDeviceCount = blockedDevices.Count,
            TopBlockedVendors = blockedVendorRows,
            Headline = headline,
            DeploymentReadiness = readiness,
        };
    }

    /// <summary>Optional path to a directory of .xml App Control policies.</summary>
    public string? CustomPolicyDir
    {
        get => _customPolicyDir;
        set
        {
            if (_customPolicyDir != value)
            {
                _customPolicyDir = value;
                OnPropertyChanged();
                PersistPrefs();
            }
        }
    }

    public bool RecursivePolicyScan
    {
        get => _recursivePolicyScan;
        set
        {
            if (_recursivePolicyScan != value)
            {
                _recursivePolicyScan = value;
                OnPropertyChanged();
                PersistPrefs();
            }
        }
    }

    public AppControlFileRuleLevelInfo? SelectedRuleLevel
    {
        get => _selectedRuleLevel;
        set
        {
            // Compared by reference, so a different object with the same level still counts as a
            // change and refreshes the move buttons.
            if (!ReferenceEquals(_selectedRuleLevel, value))
            {
                _selectedRuleLevel = value;
                OnPropertyChanged();
                RaiseRuleLevelCommandsCanExecuteChanged();
            }
        }
    }

    private void RaiseRuleLevelCommandsCanExecuteChanged()
    {
        (MoveRuleLevelUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveRuleLevelDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Human-readable form of the current precedence order, e.g. "-Level Path -Fallback
    /// FilePublisher"/"-Level Hash -Fallback Path, FilePublisher". Mirrors the script's own
    /// <c>-Level</c>/<c>-Fallback</c> parameter split: the first entry is the single mandatory
    /// <c>-Level</c>; every remaining entry, in order, is one comma-separated <c>-Fallback</c> value
    /// (omitted entirely when the list is just the one primary entry).
    /// </summary>
    public string RuleLevelOrderPreview
    {
        get
        {
            // An empty order falls back to the defaults when rules are recommended.
            if (RuleLevelOrder.Count == 0)
                return "(no precedence configured - defaults will be used)";
            string primary = RuleLevelOrder[0].Name;
            if (RuleLevelOrder.Count == 1)
                return $"-Level {primary}";
            // For example, the order Hash, Path, FilePublisher gives "-Level Hash -Fallback Path,
            // FilePublisher".
            string fallbacks = string.Join(", ", RuleLevelOrder.Skip(1).Select(l => l.Name));
            return $"-Level {primary} -Fallback {fallbacks}";
        }
    }

    /// <summary>
    /// Whether the rule-type precedence flyout is open; shared by every "Rule Precedence" button
    /// that binds to it.
    /// </summary>
    public bool IsRulePrecedenceOpen
    {
        get => _isRulePrecedenceOpen;
        set
        {
            if (_isRulePrecedenceOpen == value) return;
            _isRulePrecedenceOpen = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Short label for the "Rule Precedence" button: the primary rule type (the first entry of
    /// the order) plus a count of the fallbacks behind it, e.g. "Publisher +2 fallbacks".
    /// </summary>
    public string RuleLevelOrderSummary
    {
        get
        {
            if (RuleLevelOrder.Count == 0) return "defaults";
            string primary = RuleLevelOrder[0].Name;
            int extra = RuleLevelOrder.Count - 1;
            // For example, three entries led by Publisher give "Publisher +2 fallbacks", and two
            // entries give "+1 fallback".
            return extra == 0 ? primary : $"{primary} +{extra} fallback{(extra == 1 ? "" : "s")}";
        }
    }

    /// <summary>
    /// True when the current <see cref="RuleLevelOrder"/> no longer matches the built-in default
    /// order. Drives the "Reset" link's visibility.
    /// </summary>
    public bool IsRuleOrderCustomized =>
        !RuleLevelOrder.Select(l => l.Level).SequenceEqual(DefaultRuleLevelOrder().Select(l => l.Level));

    /// <summary>
    /// True when a persisted order leads with one of the rule levels that legacy builds seeded first.
    /// </summary>
    private static bool IsLegacySeedOrder(IReadOnlyList<string> names)
    {
        // An empty or unparsable first entry is not treated as a legacy seed, so such a stored
        // order is left alone.
        if (names.Count == 0) return false;
        if (!AppControlFileRuleLevelInfo.TryParse(names[0], out var first))
            return false;
        return first is AppControlFileRuleLevel.Hash or AppControlFileRuleLevel.FileName or AppControlFileRuleLevel.FilePath;
    }

    /// <summary>
    /// The default Rule Precedence order: the default preference's levels first, then every
    /// remaining rule level, each listed once.
    /// </summary>
    private static List<AppControlFileRuleLevelInfo> DefaultRuleLevelOrder()
    {
        var ordered = new List<AppControlFileRuleLevelInfo>();
        // Bitmask of rule levels already added, one bit per level value; this assumes every
        // level's numeric value is below 32, or the shift wraps and distinct levels would collide.
        uint seen = 0u;
        // The default preference's levels go first and keep their order; a repeated level is taken
        // only at its first position.
        foreach (var level in AppControlRuleLevelPreference.Default.OrderedLevels)
        {
            uint bit = 1u << (int)level;
            if ((seen & bit) == 0u)
            {
                seen |= bit;
                ordered.Add(AppControlFileRuleLevelInfo.For(level));
            }
        }
        // Every remaining level is then appended in the order of AppControlFileRuleLevelInfo.All,
        // so the result always lists each level exactly once.
        foreach (var info in AppControlFileRuleLevelInfo.All)
        {
            uint bit = 1u << (int)info.Level;
            if ((seen & bit) == 0u)
            {
                seen |= bit;
                ordered.Add(info);
            }
        }
        return ordered;
    }

    public ICommand MoveRuleLevelUpCommand { get; private set; }

    public ICommand MoveRuleLevelDownCommand { get; private set; }

    public ICommand ResetRuleLevelOrderCommand { get; private set; }
}
