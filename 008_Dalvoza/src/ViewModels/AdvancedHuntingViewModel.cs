/*
 * Backs the Advanced Hunting tab as a WPF view model. The constructor restores saved preferences
 * first and pushes the environment, tenant, client ID and auth path into one
 * AdvancedHuntingService instance. It then builds the commands the view binds to, hooks collection
 * events that advance the walkthrough and track policy sources, and restores the vendor catalog
 * with its KQL filter block. Connection-setting setters copy each change into that service and
 * then call PersistPrefs, which rewrites the whole preference object and saves it. Decision rows
 * follow the shared SharePoint model through its change events, with the refresh run on the UI
 * dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;

namespace Dalvoza.ViewModels;

/// <summary>
/// VM for the Advanced Hunting tab. Drives sign-in (M365 device-code or Entra app-only), KQL execution,
/// policy evaluation against loaded WDAC policies, and report exports.
/// </summary>
public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One service instance serves the whole tab. The setters and the constructor copy connection
    /// settings into it, it is passed to the SharePoint model, and HuntingService hands the same
    /// object to other tabs.
    /// </summary>
    private readonly AdvancedHuntingService _ah = new();

    /// <summary>
    /// Loaded once in the constructor and then changed in place by PersistPrefs, so every save
    /// writes the full current set of settings, not only the one that changed.
    /// </summary>
    private readonly AdvancedHuntingPreferences _prefs;
    private bool _isBusy;

    /// <summary>Shared M365 / Entra app-only sign-in state + auth flow. Exposed so the XAML auth bar can bind to it.</summary>
    public SharePointDecisionsViewModel SharePoint { get; }

    /// <summary>
    /// Expose the underlying Advanced Hunting service so other tabs can call it directly without
    /// having to thread the service through the DI graph.
    /// </summary>
    internal AdvancedHuntingService HuntingService => _ah;
    private readonly AppControlPolicyComparerService _comparer = new();

    public IReadOnlyList<AdvancedHuntingEnvironmentInfo> AvailableEnvironments { get; } = AdvancedHuntingEnvironmentInfo.All;
    /// <summary>
    /// This field initializer runs before the constructor body, which then replaces the Commercial
    /// default with the saved environment.
    /// </summary>
    private AdvancedHuntingEnvironmentInfo _selectedEnvironment = AdvancedHuntingEnvironmentInfo.For(AdvancedHuntingEnvironment.Commercial);
    public AdvancedHuntingEnvironmentInfo SelectedEnvironment
    {
        get => _selectedEnvironment;
        set
        {
            // The inequality check keeps a re-selection of the same item from raising
            // notifications or rewriting the preferences file.
            if (_selectedEnvironment != value)
            {
                _selectedEnvironment = value;
                // The service copy is updated before any notification, so it already matches the
                // selection when listeners react.
                _ah.Environment = value;
                OnPropertyChanged();
                // These two display properties are raised as well, so bindings to them re-read
                // after an environment change.
                OnPropertyChanged(nameof(EndpointDisplay));
                OnPropertyChanged(nameof(AuthScopeDisplay));
                PersistPrefs();
            }
        }
    }

    private string _tenantId = "";
    public string TenantId
    {
        get => _tenantId;
        set
        {
            if (_tenantId != value)
            {
                _tenantId = value;
                // The service copy stays identical to the field. The constructor sets both
                // directly from preferences, so loading does not trigger a save.
                _ah.TenantId = value;
                OnPropertyChanged();
                PersistPrefs();
            }
        }
    }

    private string _customClientId = "";
    public string CustomClientId
    {
        get => _customClientId;
        set
        {
            if (_customClientId != value)
            {
                _customClientId = value;
                _ah.CustomClientId = value;
                OnPropertyChanged();
                PersistPrefs();
            }
        }
    }

    public IReadOnlyList<AdvancedHuntingAuthPathInfo> AuthPaths { get; } = AdvancedHuntingAuthPathInfo.All;
    private AdvancedHuntingAuthPathInfo _selectedAuthPath = AdvancedHuntingAuthPathInfo.For(AdvancedHuntingAuthPath.MicrosoftGraph);
    /// <summary>
    /// Tracks the auth path. The constructor sets it true only when the restored path is the legacy
    /// one.
    /// </summary>
    private bool _useLegacyEndpoint;

    private string _statusMessage = "Idle.";
    private string _kqlQuery = "";

    /// <summary>
    /// Starter KQL templates the operator can pick from when the default catch-all query is too
    /// broad. Each preset is a normal KQL string the operator sees in the editor and can edit
    /// further if they want.
    /// </summary>
    public IReadOnlyList<QueryPreset> QueryPresets { get; } = new[]
    {
        new QueryPreset("Default - all WDAC events",
            "Wizard-compatible 21-column projection from the WDAC-Toolkit docs.",
            (days, max) => AdvancedHuntingService.GetDefaultWdacQuery(days, max)),
        new QueryPreset("Block events only",
            "Just AppControlCodeIntegrityPolicyBlocked + AppControlCIScriptBlocked.",
            (days, max) => ReplaceActionTypeFilter(AdvancedHuntingService.GetDefaultWdacQuery(days, max),
                new[] { "AppControlCodeIntegrityPolicyBlocked", "AppControlCIScriptBlocked" })),
        new QueryPreset("Audit events only",
            "Just the audit-mode events (would have blocked if enforced).",
            (days, max) => ReplaceActionTypeFilter(AdvancedHuntingService.GetDefaultWdacQuery(days, max),
                new[] { "AppControlCodeIntegrityPolicyAudited", "AppControlCIScriptAudited" })),
        new QueryPreset("Drivers only (.sys)",
            "Kernel-mode drivers - useful when authoring driver allow rules.",
            (days, max) => AddExtraFilter(AdvancedHuntingService.GetDefaultWdacQuery(days, max),
                "FileName endswith '.sys'")),
        new QueryPreset("Script events only",
            "Just AppControlCIScript* events (PowerShell / VBScript / JScript).",
            (days, max) => ReplaceActionTypeFilter(AdvancedHuntingService.GetDefaultWdacQuery(days, max),
                new[] { "AppControlCIScriptBlocked", "AppControlCIScriptAudited" })),
    };
    private QueryPreset? _selectedPreset;
    private const string DefaultQueryBanner = "// WDAC / App Control events - generated by Dalvoza.";
    private const string FleetImpactQueryBanner = "// WDAC Fleet Impact - generated by Dalvoza.";
    private bool _isFleetImpactMode;
    /// <summary>
    /// These are first-run defaults. The constructor overwrites both from saved preferences before
    /// it builds the initial query from them.
    /// </summary>
    private int _lookbackDays = 30;
    private int _rowLimit = 5000;

    /// <summary>User-facing aggregation toggle.</summary>
    public IReadOnlyList<AppControlAggregationLevelInfo> AggregationLevels { get; } = AppControlAggregationLevelInfo.All;
    private AppControlAggregationLevelInfo _selectedAggregationLevel =
        AppControlAggregationLevelInfo.For(AppControlAggregationLevel.Hash);
    /// <summary>
    /// _rawRows holds rows as fetched, while Events is the collection bound to the grid. Compare
    /// and CSV export are enabled only while Events has at least one row.
    /// </summary>
    private List<AdvancedHuntingEvent> _rawRows = new();
    public ObservableCollection<AdvancedHuntingEvent> Events { get; } = new();

    /// <summary>Most recent Fleet Impact KQL aggregation.</summary>
    private FleetImpactAggregate _fleetImpactSummary = new();
    private AppControlAggregationLevel? _rawLevel;
    private bool _reprojecting;
    private bool _displayedIsFleet;
    private AppControlAggregationLevel? _displayedLevel;
    private bool _isReprojected;

    public ObservableCollection<AppControlPolicySource> PolicySources { get; } = new();
    private string _customPolicyDir = "";
    private bool _recursivePolicyScan = true;

    public ObservableCollection<AppControlFileRuleLevelInfo> RuleLevelOrder { get; } = new();
    private AppControlFileRuleLevelInfo? _selectedRuleLevel;
    private bool _suppressRuleLevelOrderPersist;
    private bool _isRulePrecedenceOpen;

    private const string PolicyExclusionMarkerBegin = "// === Dalvoza: BEGIN policy-rule exclusions (auto-generated - toggle in Policies drawer) ===";
    private const string PolicyExclusionMarkerEnd = "// === Dalvoza: END policy-rule exclusions ===";
    private const int PolicyExclusionMaxPerColumn = 3000;

    private readonly VendorCatalogService _vendorCatalog = new();
    public ObservableCollection<VendorProductEntry> VendorProducts { get; } = new();
    private DateTime? _vendorCatalogFetchedUtc;
    private bool _includeVendorProductFilter;
    private bool _excludeVendorProductFilter;
    /// <summary>
    /// These markers bracket the vendor/product filter block in the KQL text, with its own cap of
    /// 3000 values per column.
    /// </summary>
    private const string VendorFilterMarkerBegin = "// === Dalvoza: BEGIN vendor/product filter (auto-generated - pick in Vendor/product picker) ===";
    private const string VendorFilterMarkerEnd = "// === Dalvoza: END vendor/product filter ===";
    private const int VendorFilterMaxPerColumn = 3000;

    /// <summary>
    /// These markers bracket the device-filter block built from the Device box.
    /// </summary>
    private const string DeviceFilterMarkerBegin = "// === Dalvoza: BEGIN device filter (auto-generated - from the Device box) ===";
    private const string DeviceFilterMarkerEnd = "// === Dalvoza: END device filter ===";
    private string _deviceFilter = "";

    /// <summary>
    /// UI-only expanded state of the "Your Policies" expander - expanded by default and intentionally
    /// NOT persisted to prefs.
    /// </summary>
    private bool _isPoliciesPanelExpanded = true;

    private bool _isAdvancedDrawerOpen;
    private bool _isPoliciesDrawerOpen;
    private bool _isExportDrawerOpen;
    private AdvancedHuntingWalkthroughStep _walkthroughStep;
    private bool _hasCompared;

    /// <summary>
    /// This is a persisted toggle. While it is on, the exclusion block is regenerated after a query
    /// reset and whenever the policy source list changes.
    /// </summary>
    private bool _excludePolicyRulesFromKql;

    public ObservableCollection<AdvancedHuntingPolicyEvaluation> Evaluations { get; } = new();

    /// <summary>Bindable option list for the "Base policy" picker on the Advanced Hunting tab.</summary>
    public ObservableCollection<BasePolicyOption> BasePolicyOptions { get; } = new();
    public const string AllowAllBasePolicyId = "{A244370E-44C9-4C06-B551-F6016E563076}";
    private BasePolicyOption? _selectedBasePolicy;
    private bool _autoCompileCip;

    private string _customBasePolicyId = "";

    /// <summary>Policy templates the operator can pick from in the export preview.</summary>
    public IReadOnlyList<AppControlPolicyTemplateInfo> ExportPolicyTemplates { get; } = AppControlPolicyTemplateInfo.All;
    private AppControlPolicyTemplateInfo _selectedExportTemplate = AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.EmptySupplemental);
    private bool _isActionPlanExpanded = true;
    private PolicyAuditAggregate _policyAuditSummary = new();
    private ICollectionView? _evaluationsView;
    public ObservableCollection<AdvancedHuntingPublisherGroup> PublisherGroups { get; } = new();
    public ObservableCollection<AdvancedHuntingApplicationGroup> ApplicationGroups { get; } = new();
    private bool _groupByPublisher;
    private bool _groupByApplication;
    private AdvancedHuntingApplicationGroup? _selectedApplicationGroup;

    /// <summary>Backing field for <see cref="SelectedPublisherGroup"/>; declared adjacent to the rest of publisher-grouping state for readability.</summary>
    private AdvancedHuntingPublisherGroup? _selectedPublisherGroup;

    private string _searchText = "";

    private DispatcherTimer? _searchTimer;

    /// <summary>
    /// "All" is the no-filter entry. ClearFiltersCommand resets to it by exact string, so that
    /// literal must stay identical to this list entry.
    /// </summary>
    public IReadOnlyList<string> ActionTypeFilters { get; } = new[]
    {
        "All",
        "AppControlCodeIntegrityPolicyBlocked",
        "AppControlCodeIntegrityPolicyAudited",
        "AppControlCIScriptBlocked",
        "AppControlCIScriptAudited",
        "AppControlCodeIntegritySigningInformation",
        "AppControlCodeIntegrityDriverRevoked",
    };
    private string _actionTypeFilter = "All";

    /// <summary>
    /// ShowOnlyWouldBlockCommand and ClearFiltersCommand assign "Would Still Block" and "All" by
    /// literal text, so entries here must match those strings exactly.
    /// </summary>
    public IReadOnlyList<string> DispositionFilters { get; } = new[]
    {
        "All",
        "Would Still Block",
        "Allowed",
        "Denied",
        "Not Evaluated",
    };
    private string _dispositionFilter = "All";
    private bool _hideMicrosoftSigned;
    private bool _exportSelectedOnly;

    public IReadOnlyList<AdvancedHuntingExportScope> ExportScopes { get; } = new[]
    {
        AdvancedHuntingExportScope.AllEvents,
        AdvancedHuntingExportScope.SelectedEvents,
    };
    private AdvancedHuntingExportScope _selectedExportScope;
    private AdvancedHuntingPolicyEvaluation? _selectedEvaluation;
    private bool _isDetailDrawerOpen;
    /// <summary>
    /// Holds the cancellation source for a sign-in in progress. CancelSignInCommand cancels through
    /// it and does nothing while it is null.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    private bool _isSigningIn;

    private AppControlActionPlan _actionPlan = new();
    private AppControlRolloutAssessment? _rolloutAssessment;
    /// <summary>
    /// 540 is the default width and also the fallback the constructor uses when a saved width is
    /// below 380.
    /// </summary>
    private double _drawerWidth = 540;

    /// <summary>
    /// Loaded under the key "default" during field initialization, before the constructor body
    /// runs. The SharePoint LegacyLookup delegate reads this field on every call, so a later
    /// reassignment of the ledger is seen.
    /// </summary>
    private AppControlDecisionLedger _ledger = AppControlDecisionStore.Load("default");
    public ObservableCollection<AppControlDecisionRow> DecisionRows { get; } = new();
    private AppControlDecisionRow? _selectedDecisionRow;
    private AppControlDecisionProgress _decisionProgress = new();
    private string _editOwner = "";
    private string _editReference = "";
    private string _editRationale = "";
    private bool _hideDecided;
    public IReadOnlyList<string> DecisionFilterOptions { get; } = new[] { "Show All", "Show Decided", "Show Undecided" };
    /// <summary>
    /// Indexes DecisionFilterOptions. The default value 0 selects "Show All".
    /// </summary>
    private int _decisionFilterIndex;
    private string _decisionSearchText = "";
    private ICollectionView? _decisionRowsView;
    private List<AppControlApplicationEntry> _lastFileEntries = new();
    private bool _showApplications = true;

    private bool _isDecisionMode;
    private bool _checkUnsignedAfterQuery;
    private bool _verifyingBeforeSync;

    public AdvancedHuntingViewModel()
    {
        // Restore preferences from disk before any UI bind so the very first switch to the
        // tab sees the right endpoint, lookback, and selected policy folder.
        _prefs = AdvancedHuntingPreferences.Load();
        // Backing fields are assigned directly rather than through setters, so restoring values
        // neither raises notifications nor calls PersistPrefs in the middle of loading.
        _selectedEnvironment = AdvancedHuntingEnvironmentInfo.For(_prefs.Environment);
        _ah.Environment = _selectedEnvironment;
        // Null saved strings become empty text, so the fields and the service start from "" rather
        // than null.
        _tenantId = _prefs.TenantId ?? "";
        _customClientId = _prefs.CustomClientId ?? "";
        // An AuthPath that is missing or does not parse falls back to Microsoft Graph. The legacy path
        // is then used only when the saved text names it.
        if (!Enum.TryParse<AdvancedHuntingAuthPath>(_prefs.AuthPath, ignoreCase: true, out var parsedAuthPath))
            parsedAuthPath = AdvancedHuntingAuthPath.MicrosoftGraph;
        _selectedAuthPath = AdvancedHuntingAuthPathInfo.For(parsedAuthPath);
        // The legacy-endpoint flag is derived from the auth path, not read from the saved
        // UseLegacyEndpoint value. Only the legacy path turns it on.
        _useLegacyEndpoint = parsedAuthPath == AdvancedHuntingAuthPath.LegacyWindowsDefenderAtp;
        _ah.AuthPath = parsedAuthPath;
        _ah.TenantId = _tenantId;
        _ah.CustomClientId = _customClientId;
        _lookbackDays = _prefs.LookbackDays;
        _rowLimit = _prefs.RowLimit;
        _customPolicyDir = _prefs.CustomPolicyDir ?? "";
        _recursivePolicyScan = _prefs.RecursivePolicyScan;
        _hideMicrosoftSigned = _prefs.HideMicrosoftSigned;
        // Example: a saved width of 300 is below 380 and becomes 540, while a saved 620 is kept as
        // 620.
        _drawerWidth = _prefs.DrawerWidth < 380 ? 540 : _prefs.DrawerWidth;
        // A missing or unparseable template name leaves the EmptySupplemental default from the
        // field initializer in place.
        if (Enum.TryParse<AppControlPolicyTemplate>(_prefs.ExportPolicyTemplate, ignoreCase: true,
                out var savedTemplate))
            _selectedExportTemplate = AppControlPolicyTemplateInfo.For(savedTemplate);
        _autoCompileCip = _prefs.AutoCompileCip;
        _isActionPlanExpanded = _prefs.IsActionPlanExpanded;
        _excludePolicyRulesFromKql = _prefs.ExcludePolicyRulesFromKql;
        _includeVendorProductFilter = _prefs.IncludeVendorProductFilter;
        _excludeVendorProductFilter = _prefs.ExcludeVendorProductFilter;
        // Defensive guard against legacy prefs that might have shipped with both flags = true;
        // force the exclude direction off so the user can still pick one explicitly afterwards.
        if (_includeVendorProductFilter && _excludeVendorProductFilter)
            _excludeVendorProductFilter = false;
        // Built from the lookback and row limit just restored. The vendor filter block may be
        // appended at the end of the constructor.
        _kqlQuery = AdvancedHuntingService.GetDefaultWdacQuery(_lookbackDays, _rowLimit);

        // The second delegate of each command is its enable condition. Most commands are disabled
        // while IsBusy, and querying or signing out also requires IsAuthenticated.
        SignInCommand = new RelayCommand(async _ => await SignInAsync(), _ => !IsBusy);
        // Enabled only while a sign-in is running. The null-conditional call makes it a no-op when
        // no cancellation source exists.
        CancelSignInCommand = new RelayCommand(_ => _signInCts?.Cancel(), _ => IsSigningIn);
        SignOutCommand = new RelayCommand(async _ => await SignOutAsync(), _ => IsAuthenticated && !IsBusy);
        RunQueryCommand = new RelayCommand(async _ => await RunQueryAsync(), _ => IsAuthenticated && !IsBusy);
        // Reset regenerates the query from the current lookback and row limit. It then re-adds any
        // active exclusion and vendor blocks, so toggles shown as on still match the query text.
        ResetQueryCommand = new RelayCommand(_ =>
        {
            KqlQuery = AdvancedHuntingService.GetDefaultWdacQuery(LookbackDays, RowLimit);
            if (ExcludePolicyRulesFromKql) ApplyPolicyExclusionsToKql();
            if (IncludeVendorProductFilter || ExcludeVendorProductFilter) ApplyVendorProductFilterToKql();
        }, _ => !IsBusy);
        LoadLocalPoliciesCommand = new RelayCommand(async _ => await LoadLocalPoliciesAsync(), _ => !IsBusy);
        // The parameter is cast with "as", so a non-string parameter arrives as null. The export
        // commands below follow the same pattern.
        LoadCustomFolderCommand = new RelayCommand(async p => await LoadCustomFolderAsync(p as string), _ => !IsBusy);
        SelectAllPoliciesCommand = new RelayCommand(_ => SetAllSelection(true), _ => true);
        DeselectAllPoliciesCommand = new RelayCommand(_ => SetAllSelection(false), _ => true);
        // Compare needs fetched events. The recommended-XML and supplemental exports stay disabled
        // until HasCompared, while the inventory, summary and rollout commands need at least one
        // evaluation.
        CompareCommand = new RelayCommand(async _ => await CompareAsync(),
            _ => !IsBusy && Events.Count > 0);
        ExportCsvCommand = new RelayCommand(p => ExportCsv(p as string), _ => Events.Count > 0);
        ExportRecommendedXmlCommand = new RelayCommand(p => ExportRecommendedRulesXml(p as string), _ => HasCompared);
        ExportSupplementalPolicyCommand = new RelayCommand(p => ExportSupplementalPolicy(p as string), _ => HasCompared);
        ExportApplicationInventoryCommand = new RelayCommand(p => ExportApplicationInventory(p as string), _ => Evaluations.Count > 0);
        ExportPublisherSummaryCommand = new RelayCommand(p => ExportPublisherSummary(p as string), _ => Evaluations.Count > 0);
        ExportRolloutReadinessCommand = new RelayCommand(p => ExportRolloutReadiness(p as string), _ => Evaluations.Count > 0);
        GenerateRolloutPlanCommand = new RelayCommand(_ => GenerateRolloutPlan(), _ => Evaluations.Count > 0);
        InitializeDecisionCommands();

        // Shared login state - the AH tab owns the M365 / Entra app-only auth bar directly. Decisions
        // missing from SharePoint fall back to the local decision ledger.
        SharePoint = new SharePointDecisionsViewModel(_ah)
        {
            LegacyLookup = key => _ledger.Find(key),
        };
        SharePoint.DecisionsChanged += (_, _) =>
        {
            // Application.Current can be null when no WPF application is running, and in that case
            // the refresh runs inline. Otherwise the refresh runs on the dispatcher thread,
            // because the bound decision collections are changed there.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                RefreshDecisionRowsFromStore();
            }
            else
            {
                // BeginInvoke queues the refresh without waiting, so the thread that raised the
                // event returns at once.
                dispatcher.BeginInvoke(new Action(RefreshDecisionRowsFromStore));
            }
        };
        SharePoint.DecisionsReloaded += (_, _) =>
        {
            // SharePoint just landed a fresh snapshot; rebuild the decision rows and keep the
            // operator's current selection when it still exists.
            if (!IsDecisionMode)
            {
                return;
            }
            // The key is captured first because RebuildDecisionRows replaces the rows.
            // FirstOrDefault then re-selects the matching row or clears the selection when that
            // key is gone.
            var key = SelectedDecisionRow?.Key;
            RebuildDecisionRows();
            RefreshDecisionRowsFromStore();
            if (key is not null)
            {
                SelectedDecisionRow = DecisionRows.FirstOrDefault(r => r.Key == key);
            }
        };
        InitializeSharePointCommands();

        // Enabled only when the selected evaluation has a recommendation. With nothing selected,
        // the null-conditional yields null and the check is false.
        CopySelectedRuleCommand = new RelayCommand(_ => CopySelectedRule(), _ => SelectedEvaluation?.Recommendation is not null);
        ClearFiltersCommand = new RelayCommand(_ =>
        {
            SearchText = "";
            ActionTypeFilter = "All";
            DispositionFilter = "All";
            HideMicrosoftSigned = false;
        }, _ => true);
        // Saving is offered only for a query that is not blank or whitespace.
        SaveQueryCommand = new RelayCommand(p => SaveQuery(p as string), _ => !string.IsNullOrWhiteSpace(KqlQuery));
        LoadQueryCommand = new RelayCommand(p => LoadQuery(p as string), _ => true);
        ShowOnlyWouldBlockCommand = new RelayCommand(_ => DispositionFilter = "Would Still Block", _ => true);
        // Steps of +1 and -1 move the selection to the next or previous event.
        SelectNextEventCommand = new RelayCommand(_ => SelectAdjacentEvent(1), _ => true);
        SelectPreviousEventCommand = new RelayCommand(_ => SelectAdjacentEvent(-1), _ => true);
        CloseDetailDrawerCommand = new RelayCommand(_ => IsDetailDrawerOpen = false, _ => true);
        OpenDetailDrawerCommand = new RelayCommand(_ => OpenDetailDrawer(), _ => HasSelectedEvaluation);

        CheckAllVisibleEventsCommand = new RelayCommand(_ => SetVisibleSelection(true), _ => true);
        ClearAllVisibleEventsCommand = new RelayCommand(_ => SetVisibleSelection(false), _ => true);

        ToggleAdvancedDrawerCommand = new RelayCommand(_ => ToggleSideDrawer("Advanced"), _ => true);
        TogglePoliciesDrawerCommand = new RelayCommand(_ => ToggleSideDrawer("Policies"), _ => true);
        ToggleExportDrawerCommand = new RelayCommand(_ => ToggleSideDrawer("Export"), _ => true);
        CloseAllSideDrawersCommand = new RelayCommand(_ => CloseAllSideDrawers(), _ => true);

        StartWalkthroughCommand = new RelayCommand(_ => StartWalkthrough(), _ => true);
        DismissWalkthroughCommand = new RelayCommand(_ => DismissWalkthrough(), _ => true);
        // Advance the walkthrough coach marks as events and policies arrive.
        Events.CollectionChanged += (_, _) => AdvanceWalkthrough();
        // The order is: advance the walkthrough, re-announce ArePoliciesLoaded, regenerate the
        // exclusion block if enabled, maintain per-item subscriptions, then recompute the audit
        // summary from the updated list.
        PolicySources.CollectionChanged += (_, args) =>
        {
            AdvanceWalkthrough();
            OnPropertyChanged(nameof(ArePoliciesLoaded));
            if (ExcludePolicyRulesFromKql) ApplyPolicyExclusionsToKql();
            // Each added source is subscribed, so property edits on it reach
            // OnPolicySourcePropertyChanged. Removed sources are unsubscribed, so they no longer
            // call back into this view model.
            if (args.NewItems is not null)
            {
                foreach (var item in args.NewItems.OfType<AppControlPolicySource>())
                    item.PropertyChanged += OnPolicySourcePropertyChanged;
            }
            if (args.OldItems is not null)
            {
                foreach (var item in args.OldItems.OfType<AppControlPolicySource>())
                    item.PropertyChanged -= OnPolicySourcePropertyChanged;
            }
            RecomputePolicyAuditSummary();
        };

        RebuildBasePolicyOptions();
        InitializeRuleLevelOrder();

        // Vendor/product filter commands. ApplyVendorProductFilterCommand emits the
        // vendor/product filter block into the editable KQL query box - the operator still needs to
        // run the query to fetch matching events.
        FetchVendorCatalogCommand = new RelayCommand(async _ => await FetchVendorCatalogAsync(),
            _ => IsAuthenticated && !IsBusy);
        ApplyVendorProductFilterCommand = new RelayCommand(_ => ApplyVendorProductFilterToKql(),
            _ => true);
        SaveAuditCopiesCommand = new RelayCommand(async _ => await SaveAuditCopiesAsync(),
            _ => !IsBusy && HasEnforcedXmlPolicy);

        // Seed the in-memory catalog + filter checkboxes from disk so the popup opens with a populated
        // list and last session's checkbox picks survive a restart.
        LoadVendorCatalogFromCache();

        // If the operator had the filter on at last shutdown, rebuild the filter block in the
        // editable KQL query box so the next Run Query already includes it.
        if (IncludeVendorProductFilter || ExcludeVendorProductFilter)
        {
            // This runs after the catalog cache load, so the block is built from the restored
            // picks. The guard earlier in the constructor leaves at most one filter direction
            // active.
            ApplyVendorProductFilterToKql();
        }
    }

    /// <summary>Apply <paramref name="value"/> to every row in the current evaluations view; does nothing when no view is active.</summary>
    private void SetVisibleSelection(bool value)
    {
        if (_evaluationsView is null) return;
        // Iterates a snapshot of only the rows the view currently passes through its filter.
        // Example: with 100 evaluations and 12 visible, only those 12 change and hidden rows keep
        // their selection.
        foreach (var eval in _evaluationsView.Cast<AdvancedHuntingPolicyEvaluation>().ToList())
        {
            eval.IsSelected = value;
        }
    }

    private void PersistPrefs()
    {
        // Every setting is copied from its current property value, so a call from any one setter
        // saves the complete state.
        _prefs.Environment = SelectedEnvironment.Environment;
        _prefs.TenantId = TenantId;
        _prefs.CustomClientId = CustomClientId;
        _prefs.UseLegacyEndpoint = UseLegacyEndpoint;
        _prefs.AuthPath = SelectedAuthPath.Path.ToString();
        _prefs.LookbackDays = LookbackDays;
        _prefs.RowLimit = RowLimit;
        _prefs.CustomPolicyDir = CustomPolicyDir;
        _prefs.RecursivePolicyScan = RecursivePolicyScan;
        _prefs.HideMicrosoftSigned = HideMicrosoftSigned;
        _prefs.DrawerWidth = DrawerWidth;
        _prefs.ExportPolicyTemplate = SelectedExportTemplate.Template.ToString();
        _prefs.AutoCompileCip = AutoCompileCip;
        _prefs.IsActionPlanExpanded = IsActionPlanExpanded;
        _prefs.ExcludePolicyRulesFromKql = ExcludePolicyRulesFromKql;
        _prefs.IncludeVendorProductFilter = IncludeVendorProductFilter;
        _prefs.ExcludeVendorProductFilter = ExcludeVendorProductFilter;
        // Blank names are dropped and duplicates are removed ignoring case. Example: selected
        // publishers "VendorA", "vendora" and " " are stored as the single entry "VendorA", the
        // first occurrence.
        _prefs.SelectedPublisherNames = VendorProducts
            .Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.PublisherName))
            .Select(v => v.PublisherName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _prefs.SelectedProductNames = VendorProducts
            .Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.ProductName))
            .Select(v => v.ProductName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Called once, after every field has been assigned, so the file is written in a single
        // save per change.
        _prefs.Save();
    }
}
