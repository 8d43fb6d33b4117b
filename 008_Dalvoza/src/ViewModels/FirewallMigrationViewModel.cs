/*
 * Loads firewall rules grouped by source through the migration service, either from a target
 * machine on a background thread or from rules already in memory. It lets the user narrow the
 * selection with direction, action and profile filters, and turns the selected rules into policy
 * payloads that are written to JSON files or posted one by one through the graph service.
 * SourceGroups is the shared state, and the IsLoading and IsPushing flags gate CanExportOrPush.
 * Progress goes to StatusMessage and to a timestamped OutputLog. Rules must be loaded before
 * export or push, and push also needs a successful AuthenticateAsync first.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    public sealed class FirewallMigrationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Both services are created once and live as long as this view model. The graph service
        /// keeps the sign-in state, and the TenantId, CustomClientId and UseAzureGov setters below
        /// copy their values into it.
        /// </summary>
        private readonly FirewallMigrationService _migrationService = new();
        private readonly IntuneFirewallGraphService _graphService = new();

        /// <summary>
        /// Each load replaces the contents. During loading, every rule in these groups gets a
        /// handler that watches IsSelected.
        /// </summary>
        public ObservableCollection<FirewallRuleSourceGroup> SourceGroups { get; } = new();
        /// <summary>
        /// Holds one result per payload sent in the last push. Each load and each push clears it.
        /// </summary>
        public ObservableCollection<MigrationPushResult> PushResults { get; } = new();

        private bool _isLoading;
        private bool _isPushing;
        private bool _includeLocalRules = true;
        private bool _includeDisabledRules;
        private bool _createSeparatePolicies = true;
        /// <summary>
        /// Defaults to 100 rules. The RulesPerPolicy setter keeps the value within 1..150.
        /// </summary>
        private int _rulesPerPolicy = 100;
        private string _profileNamePrefix = "FW-Migration";
        private string _statusMessage = "";
        /// <summary>
        /// The four filters use "All" to mean no filtering on that field.
        /// </summary>
        private string _directionFilter = "All";
        private string _profileFilter = "All";
        private string _sourceFilter = "All";
        private string _actionFilter = "All";
        /// <summary>
        /// Stays null until the user sets it. It is passed to the migration service exactly as
        /// entered.
        /// </summary>
        private string _targetMachine;
        private string _tenantId = "";
        private string _customClientId = "";
        private bool _useAzureGov;
        /// <summary>
        /// This default is the exact name UseEndpointSecurityTemplate compares against, so the
        /// template path is on at startup.
        /// </summary>
        private string _policyTemplate = "Endpoint Security Firewall";
        /// <summary>
        /// Expected to be 0, 1 or 2, as exposed through IsStep0..IsStep2.
        /// </summary>
        private int _wizardStep = 0;

        // ── Output Log ───────────────────────────────────────────────
        private string _outputLog = "";
        public string OutputLog
        {
            get => _outputLog;
            // Raises a change on every assignment, including each AppendLog call, so a bound log
            // view refreshes per line.
            set { _outputLog = value; OnPropertyChanged(); }
        }

        private void AppendLog(string message)
        {
            // Each line is prefixed with local time and ends with a newline. For example,
            // "Written: a.json" becomes "[14:05:09] Written: a.json".
            string ts = DateTime.Now.ToString("HH:mm:ss");
            OutputLog += $"[{ts}] {message}\n";
        }

        private void ClearLog()
        {
            // Called at the start of each export and push, so the log shows only the latest
            // operation.
            OutputLog = "";
        }

        // ── Properties ───────────────────────────────────────────────

        public bool IsLoading
        {
            get => _isLoading;
            // CanLoadRules and CanExportOrPush are computed from this flag and have no setters, so
            // their changes are raised here by hand.
            set { _isLoading = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanLoadRules)); OnPropertyChanged(nameof(CanExportOrPush)); }
        }

        public bool IsPushing
        {
            get => _isPushing;
            set { _isPushing = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanExportOrPush)); }
        }

        public bool IncludeLocalRules
        {
            get => _includeLocalRules;
            set { _includeLocalRules = value; OnPropertyChanged(); }
        }

        public bool IncludeDisabledRules
        {
            get => _includeDisabledRules;
            set { _includeDisabledRules = value; OnPropertyChanged(); }
        }

        public bool CreateSeparatePolicies
        {
            get => _createSeparatePolicies;
            // CreateCombinedPolicy is just the inverse of this flag and has no setter. Combined
            // mode is chosen by setting this to false, and both notifications keep the paired
            // bindings in step.
            set { _createSeparatePolicies = value; OnPropertyChanged(); OnPropertyChanged(nameof(CreateCombinedPolicy)); }
        }

        public bool CreateCombinedPolicy
        {
            get => !_createSeparatePolicies;
        }

        public int RulesPerPolicy
        {
            get => _rulesPerPolicy;
            // Out-of-range input is clamped, not rejected. For example, 0 becomes 1 and 500
            // becomes 150.
            set { _rulesPerPolicy = Math.Clamp(value, 1, 150); OnPropertyChanged(); }
        }

        public string ProfileNamePrefix
        {
            get => _profileNamePrefix;
            set { _profileNamePrefix = value; OnPropertyChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public string DirectionFilter
        {
            get => _directionFilter;
            // Changing this filter, or ProfileFilter or ActionFilter, re-runs
            // ApplySelectionFilters at once, which overwrites any per-rule selection the user made
            // by hand.
            set { _directionFilter = value; OnPropertyChanged(); ApplySelectionFilters(); }
        }

        public string ProfileFilter
        {
            get => _profileFilter;
            // ApplySelectionFilters only tests direction and action. The profile value takes
            // effect later, when GetFilteredSelectedRules builds the export or push list.
            set { _profileFilter = value; OnPropertyChanged(); ApplySelectionFilters(); }
        }

        public string ActionFilter
        {
            get => _actionFilter;
            set { _actionFilter = value; OnPropertyChanged(); ApplySelectionFilters(); }
        }

        public string SourceFilter
        {
            get => _sourceFilter;
            // Unlike the other filters, this one does not reselect anything. It is read only when
            // rules are loaded, so a change applies on the next load.
            set { _sourceFilter = value; OnPropertyChanged(); }
        }

        public string TargetMachine
        {
            get => _targetMachine;
            set { _targetMachine = value; OnPropertyChanged(); }
        }

        public string TenantId
        {
            get => _tenantId;
            // The value is forwarded to the graph service on every set, so the service always
            // holds what is currently entered.
            set { _tenantId = value; OnPropertyChanged(); _graphService.TenantId = value; }
        }

        public string CustomClientId
        {
            get => _customClientId;
            set { _customClientId = value; OnPropertyChanged(); _graphService.CustomClientId = value; }
        }

        public bool UseAzureGov
        {
            get => _useAzureGov;
            // IsAzureCommercial is the inverse, so it is raised here too. Its own setter routes
            // through this property, so both bindings and the graph service stay consistent.
            set { _useAzureGov = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsAzureCommercial)); _graphService.UseAzureGov = value; }
        }

        public bool IsAzureCommercial
        {
            get => !_useAzureGov;
            set => UseAzureGov = !value;
        }

        // ── Auth Display ─────────────────────────────────────────────

        public bool IsAuthenticated => _graphService.IsAuthenticated;

        public string AuthStatusDisplay
        {
            get
            {
                if (!_graphService.IsAuthenticated)
                    return "Not signed in";
                return "✓ Signed in as " + _graphService.AuthenticatedUser;
            }
        }

        // ── Policy Template ──────────────────────────────────────────

        public string PolicyTemplate
        {
            get => _policyTemplate;
            set { _policyTemplate = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The comparison ignores case. Any other template name sends export and push down the
        /// non-template path, with templateId and templateMap left null.
        /// </summary>
        public bool UseEndpointSecurityTemplate => _policyTemplate.Equals("Endpoint Security Firewall", StringComparison.OrdinalIgnoreCase);

        public bool CanLoadRules => !_isLoading;
        /// <summary>
        /// Only requires that some groups exist, not that any rule is selected. The export and push
        /// methods check for an empty selection themselves.
        /// </summary>
        public bool CanExportOrPush => !_isLoading && !_isPushing && SourceGroups.Count > 0;

        // ── Wizard Steps ─────────────────────────────────────────────

        public int WizardStep
        {
            get => _wizardStep;
            // No range check is made. A value outside 0..2 makes all three IsStep flags false.
            set { _wizardStep = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsStep0)); OnPropertyChanged(nameof(IsStep1)); OnPropertyChanged(nameof(IsStep2)); }
        }

        public bool IsStep0 => _wizardStep == 0;
        public bool IsStep1 => _wizardStep == 1;
        public bool IsStep2 => _wizardStep == 2;

        // ── Export Preview ───────────────────────────────────────────

        public int TotalSelectedRules => SourceGroups.Sum(g => g.Rules.Count(r => r.IsSelected));
        public int TotalSourceGroups => SourceGroups.Count;
        /// <summary>
        /// Only groups that are both flagged and selected count. For example, two flagged groups
        /// with one unselected gives "1 source(s)" in WarningsDisplay.
        /// </summary>
        public bool HasWarnings => SourceGroups.Any(g => g.HasWarning && g.IsSelected);
        public string WarningsDisplay => HasWarnings
            ? $"⚠ {SourceGroups.Count(g => g.HasWarning && g.IsSelected)} source(s) exceed 150 rules and will be split into multiple Intune policies."
            : "";

        // ── Commands ─────────────────────────────────────────────────

        public async Task LoadRulesAsync()
        {
            // IsLoading is set before the collections are cleared, so export and push controls
            // turn off while the lists are empty.
            IsLoading = true;
            StatusMessage = "Loading firewall rules...";
            SourceGroups.Clear();
            PushResults.Clear();

            try
            {
                // The rule query runs on a thread-pool thread. After the await, the method
                // continues on the caller's captured context when there is one, and that is where
                // SourceGroups is filled.
                var groups = await Task.Run(() =>
                    _migrationService.GetRulesGroupedBySource(
                        TargetMachine,
                        IncludeLocalRules,
                        IncludeDisabledRules,
                        SourceFilter));

                foreach (var group in groups)
                {
                    foreach (var r in group.Rules)
                    {
                        // The lambda captures its own group. When a rule's IsSelected changes,
                        // that group recounts and the totals are raised, so checkbox edits keep
                        // the summary current.
                        r.PropertyChanged += (_, e) =>
                        {
                            if (e.PropertyName == nameof(MigrationFirewallRule.IsSelected))
                            {
                                group.RefreshSelectedCount();
                                OnPropertyChanged(nameof(TotalSelectedRules));
                                OnPropertyChanged(nameof(CanExportOrPush));
                            }
                        };
                    }
                    SourceGroups.Add(group);
                }

                // The total comes from each group's RuleCount, not from its Rules list. Loaded
                // rules keep whatever IsSelected the service gave them until a filter setter calls
                // ApplySelectionFilters.
                StatusMessage = $"Loaded {SourceGroups.Sum(g => g.RuleCount)} rules from {SourceGroups.Count} source(s).";
                OnPropertyChanged(nameof(TotalSelectedRules));
                OnPropertyChanged(nameof(TotalSourceGroups));
                OnPropertyChanged(nameof(HasWarnings));
                OnPropertyChanged(nameof(WarningsDisplay));
                OnPropertyChanged(nameof(CanExportOrPush));
            }
            catch (Exception ex)
            {
                // The totals are not raised on this path. Any groups added before the exception
                // stay in SourceGroups.
                StatusMessage = "Error loading rules: " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the load button always turns back on.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Does the same grouping as LoadRulesAsync, but synchronously on the caller's thread and
        /// from rules already fetched. The IsLoading true and false changes are both raised inside
        /// this one call.
        /// </summary>
        public void LoadRulesFromExisting(System.Collections.Generic.IEnumerable<FirewallRule> existingRules)
        {
            IsLoading = true;
            StatusMessage = "Grouping existing firewall rules...";
            SourceGroups.Clear();
            PushResults.Clear();

            try
            {
                var groups = _migrationService.GetRulesGroupedBySource(
                    existingRules,
                    IncludeLocalRules,
                    IncludeDisabledRules,
                    SourceFilter);

                foreach (var group in groups)
                {
                    foreach (var r in group.Rules)
                    {
                        r.PropertyChanged += (_, e) =>
                        {
                            if (e.PropertyName == nameof(MigrationFirewallRule.IsSelected))
                            {
                                group.RefreshSelectedCount();
                                OnPropertyChanged(nameof(TotalSelectedRules));
                                OnPropertyChanged(nameof(CanExportOrPush));
                            }
                        };
                    }
                    SourceGroups.Add(group);
                }

                StatusMessage = $"Loaded {SourceGroups.Sum(g => g.RuleCount)} rules from {SourceGroups.Count} source(s) (from cache).";
                OnPropertyChanged(nameof(TotalSelectedRules));
                OnPropertyChanged(nameof(TotalSourceGroups));
                OnPropertyChanged(nameof(HasWarnings));
                OnPropertyChanged(nameof(WarningsDisplay));
                OnPropertyChanged(nameof(CanExportOrPush));
            }
            catch (Exception ex)
            {
                StatusMessage = "Error grouping rules: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// No try/catch is used here. An exception from the graph service reaches the caller, and
        /// StatusMessage keeps "Authenticating...".
        /// </summary>
        public async Task<(bool Success, string Message)> AuthenticateAsync()
        {
            StatusMessage = "Authenticating...";
            var result = await _graphService.AuthenticateAsync();
            StatusMessage = result.Message;
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AuthStatusDisplay));
            return result;
        }

        /// <summary>
        /// Selects/deselects rules based on Direction and Action filters.
        /// Source group selection is preserved — only individual rules are toggled.
        /// </summary>
        public void ApplySelectionFilters()
        {
            // Returns early with nothing loaded, which happens when filters are set before any
            // load.
            if (SourceGroups.Count == 0) return;

            // Example: Direction "Inbound" with Action "All" tests only direction. An Outbound
            // Allow rule is deselected, and an Inbound Block rule is selected.
            bool filterDirection = !_directionFilter.Equals("All", StringComparison.OrdinalIgnoreCase);
            bool filterAction = !_actionFilter.Equals("All", StringComparison.OrdinalIgnoreCase);

            int matched = 0;
            int total = 0;

            foreach (var group in SourceGroups)
            {
                foreach (var rule in group.Rules)
                {
                    total++;
                    bool match = true;

                    if (filterDirection && !string.Equals(rule.Direction, _directionFilter, StringComparison.OrdinalIgnoreCase))
                        match = false;

                    if (filterAction && !string.Equals(rule.Action, _actionFilter, StringComparison.OrdinalIgnoreCase))
                        match = false;

                    // Every rule is set to the match result, including rules that were already
                    // selected. The handler attached during loading also fires for rules that
                    // raise PropertyChanged on this change.
                    rule.IsSelected = match;
                    if (match) matched++;
                }

                group.RefreshSelectedCount();
            }

            // Example: 40 rules with 12 matching gives "Selected 12 of 40 rules matching:
            // Direction=Inbound, Action=All".
            StatusMessage = (!filterDirection && !filterAction)
                ? $"All {total} rules selected."
                : $"Selected {matched} of {total} rules matching: Direction={_directionFilter}, Action={_actionFilter}";

            OnPropertyChanged(nameof(TotalSelectedRules));
            OnPropertyChanged(nameof(HasWarnings));
            OnPropertyChanged(nameof(WarningsDisplay));
            OnPropertyChanged(nameof(CanExportOrPush));
        }

        /// <summary>
        /// The status and auth bindings are refreshed only after the graph service finishes signing
        /// out.
        /// </summary>
        public async Task SignOutAsync()
        {
            await _graphService.SignOutAsync();
            StatusMessage = "Signed out.";
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AuthStatusDisplay));
        }

        /// <summary>
        /// Returns the written file paths. It returns an empty list both when nothing is selected
        /// and when anything fails. Export sets IsLoading rather than IsPushing.
        /// </summary>
        public async Task<List<string>> ExportToJsonAsync(string outputDirectory)
        {
            var selectedRules = GetFilteredSelectedRules();
            if (selectedRules.Count == 0)
            {
                StatusMessage = "No rules selected for export.";
                return new List<string>();
            }

            IsLoading = true;
            StatusMessage = "Exporting...";
            ClearLog();
            AppendLog($"Starting export of {selectedRules.Count} selected rules...");
            try
            {
                // Fetch template definitions from an Endpoint Security Firewall template if configured
                string? templateId = null;
                Dictionary<string, string>? templateMap = null;
                // Template definitions are fetched only when signed in. Without a sign-in,
                // templateId and templateMap stay null and the payloads use the non-template
                // format.
                if (UseEndpointSecurityTemplate && _graphService.IsAuthenticated)
                {
                    StatusMessage = "Fetching template definitions for export...";
                    AppendLog("Fetching Endpoint Security template definitions...");
                    templateMap = await _graphService.GetTemplateSettingMapAsync();
                    templateId = _graphService.EndpointSecurityTemplateIdValue;
                    // An empty map counts as a failed fetch. Both values are reset to null so the
                    // converter never gets a template ID without its mappings.
                    if (templateMap.Count == 0)
                    {
                        AppendLog("⚠ Could not fetch template settings - using Settings Catalog format");
                        templateId = null;
                        templateMap = null;
                    }
                    else
                    {
                        AppendLog($"Template loaded: {templateId} ({templateMap.Count} setting mappings)");
                    }
                }

                // Generate payloads on background thread (CPU-intensive for large rule sets)
                var payloads = await Task.Run(() =>
                {
                    if (CreateSeparatePolicies)
                    {
                        return GetPayloadsPerSource(selectedRules, templateId, templateMap);
                    }
                    else
                    {
                        // In combined mode, a single name covers the whole selection. For example,
                        // prefix "FW-Migration" with only Inbound Block rules gives
                        // "FW-Migration-In-Block".
                        string ruleSuffix = BuildRuleSuffix(selectedRules);
                        return _migrationService.ConvertToIntunePayloads(
                            selectedRules.Select(r => r.Rule),
                            ProfileNamePrefix + ruleSuffix,
                            RulesPerPolicy,
                            templateId,
                            templateMap);
                    }
                });

                AppendLog($"Generated {payloads.Count} policy payload(s)");
                // Each payload tuple holds the policy name, its JSON text and the number of rules
                // in it. Only the name and count are logged.
                foreach (var (name, _, count) in payloads)
                {
                    AppendLog($"  • \"{name}\" - {count} rules");
                }

                // The files are written on the context the method continued on after the await,
                // not inside Task.Run.
                var files = _migrationService.ExportToJsonFiles(payloads, outputDirectory);
                foreach (var f in files)
                {
                    AppendLog("Written: " + f);
                }
                AppendLog($"✓ Export complete - {files.Count} file(s)");
                StatusMessage = $"✓ Exported {files.Count} policy file(s) to {outputDirectory}";
                return files;
            }
            catch (Exception ex)
            {
                AppendLog("✗ Export failed: " + ex.Message);
                StatusMessage = "Export failed: " + ex.Message;
                return new List<string>();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns at once when not signed in or when nothing is selected. In those cases
        /// IsPushing, PushResults and the log are left untouched.
        /// </summary>
        public async Task PushToIntuneAsync(System.Threading.CancellationToken ct = default)
        {
            if (!_graphService.IsAuthenticated)
            {
                StatusMessage = "Please sign in first.";
                return;
            }

            var selectedRules = GetFilteredSelectedRules();
            if (selectedRules.Count == 0)
            {
                StatusMessage = "No rules selected.";
                return;
            }

            IsPushing = true;
            PushResults.Clear();
            StatusMessage = "Preparing policies...";
            ClearLog();
            AppendLog($"Starting push - {selectedRules.Count} selected rules");
            AppendLog($"Environment: {(UseAzureGov ? "Azure Government" : "Azure Commercial")}");
            AppendLog($"Authenticated as: {_graphService.AuthenticatedUser}");

            try
            {
                // Fetch template definitions from an Endpoint Security Firewall template if configured
                string? templateId = null;
                Dictionary<string, string>? templateMap = null;

                // Unlike export, no sign-in check is needed here because the guard above already
                // requires one. Payloads are also built on the calling context here, without
                // Task.Run.
                if (UseEndpointSecurityTemplate)
                {
                    StatusMessage = "Fetching Endpoint Security template definitions...";
                    AppendLog("Fetching Endpoint Security template definitions...");
                    templateMap = await _graphService.GetTemplateSettingMapAsync(ct);
                    templateId = _graphService.EndpointSecurityTemplateIdValue;

                    // Same fallback as export, and StatusMessage also shows a warning. The push
                    // then continues with non-template payloads.
                    if (templateMap.Count == 0)
                    {
                        StatusMessage = "⚠ Warning: Could not fetch template settings. Falling back to Settings Catalog mode.";
                        AppendLog("⚠ Could not fetch template settings - falling back to Settings Catalog");
                        templateId = null;
                        templateMap = null;
                    }
                    else
                    {
                        AppendLog($"Template loaded: {templateId} ({templateMap.Count} setting mappings)");
                    }
                }

                List<(string Name, string Json, int RuleCount)> payloads;

                if (CreateSeparatePolicies)
                {
                    payloads = GetPayloadsPerSource(selectedRules, templateId, templateMap);
                }
                else
                {
                    string ruleSuffix = BuildRuleSuffix(selectedRules);
                    payloads = _migrationService.ConvertToIntunePayloads(
                        selectedRules.Select(r => r.Rule),
                        ProfileNamePrefix + ruleSuffix,
                        RulesPerPolicy,
                        templateId,
                        templateMap);
                }

                AppendLog($"Generated {payloads.Count} policy payload(s):");
                foreach (var (name, _, count) in payloads)
                {
                    AppendLog($"  • \"{name}\" - {count} rules");
                }

                // Pre-flight: check for duplicate policy names in Intune and auto-rename
                StatusMessage = "Checking for existing policies in Intune...";
                AppendLog("Querying existing Intune policies for duplicate names...");
                // The returned set is updated as names are renamed, so later payloads in this run
                // are also checked against the new names.
                var existingNames = await _graphService.GetExistingPolicyNamesAsync(ct);
                AppendLog($"Found {existingNames.Count} existing policies in tenant");

                // Minute resolution, yyyyMMdd-HHmm. If both "Name (stamp)" and "Name (stamp-2)"
                // exist, the loop below settles on "Name (stamp-3)".
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
                int renamed = 0;
                for (int i = 0; i < payloads.Count; i++)
                {
                    var (origName, json, count) = payloads[i];
                    if (existingNames.Contains(origName))
                    {
                        string newName = origName + " (" + timestamp + ")";
                        // Guard against another collision with the timestamped name
                        int suffix = 2;
                        while (existingNames.Contains(newName))
                        {
                            newName = origName + " (" + timestamp + "-" + suffix + ")";
                            suffix++;
                        }

                        // Rewrite the JSON name field with the new name
                        string escapedOldName = System.Text.Json.JsonEncodedText.Encode(origName, null).ToString();
                        string escapedNewName = System.Text.Json.JsonEncodedText.Encode(newName, null).ToString();
                        // Matches the indented format: "name": "value"
                        json = json.Replace("\"name\": \"" + escapedOldName + "\"", "\"name\": \"" + escapedNewName + "\"");

                        // The tuple is stored back into the list because changing the
                        // deconstructed locals does not alter the list element.
                        payloads[i] = (newName, json, count);
                        existingNames.Add(newName);
                        AppendLog($"  ↻ \"{origName}\" → \"{newName}\" (auto-renamed to avoid duplicate)");
                        renamed++;
                    }
                }

                if (renamed > 0)
                {
                    AppendLog($"{renamed} policy name(s) auto-renamed with timestamp to avoid duplicates");
                }

                StatusMessage = $"Pushing {payloads.Count} policy(ies) to Intune...";
                int success = 0, fail = 0;
                var errors = new System.Collections.Generic.List<string>();

                // Payloads are posted one at a time, in order. Cancellation is checked before each
                // POST, and policies already created stay in place and in PushResults.
                foreach (var (name, json, ruleCount) in payloads)
                {
                    ct.ThrowIfCancellationRequested();

                    StatusMessage = $"Pushing \"{name}\" ({ruleCount} rules)...";
                    AppendLog($"POST → \"{name}\" ({ruleCount} rules)...");

                    // A failed result does not stop the loop. It is counted and its error is kept
                    // for the summary.
                    var result = await _graphService.PushPolicyAsync(name, json, ruleCount, ct);
                    PushResults.Add(result);

                    if (result.Success)
                    {
                        success++;
                        AppendLog($"  ✓ Created - Policy ID: {result.PolicyId ?? "N/A"}");
                    }
                    else
                    {
                        fail++;
                        AppendLog($"  ✗ Failed: {result.ErrorMessage}");
                        errors.Add($"  • {name}: {result.ErrorMessage}");
                    }
                }

                string renameSuffix = renamed > 0 ? $" ({renamed} auto-renamed)" : "";
                // Example: with 3 payloads where 1 fails, the message is "✗ 2 succeeded, 1 failed
                // out of 3 policies." followed by one error line per failure.
                var msg = fail == 0
                    ? $"✓ Complete: {success} pushed out of {payloads.Count} policies.{renameSuffix}"
                    : $"✗ {success} succeeded, {fail} failed out of {payloads.Count} policies.{renameSuffix}\n{string.Join("\n", errors)}";

                StatusMessage = msg;
                AppendLog(msg);
            }
            catch (OperationCanceledException)
            {
                AppendLog("✗ Operation cancelled by user.");
                StatusMessage = "Push cancelled.";
            }
            catch (Exception ex)
            {
                AppendLog("✗ Push error: " + ex.Message);
                StatusMessage = "Push error: " + ex.Message;
            }
            finally
            {
                // Clears the push flag on success, failure or cancel, so export and push controls
                // turn back on.
                IsPushing = false;
            }
        }

        /// <summary>
        /// Lets outside callers refresh the summary bindings after changing selection directly, for
        /// example a group's own IsSelected, which the per-rule handlers do not watch.
        /// </summary>
        public void OnSelectionChanged()
        {
            OnPropertyChanged(nameof(TotalSelectedRules));
            OnPropertyChanged(nameof(HasWarnings));
            OnPropertyChanged(nameof(WarningsDisplay));
            OnPropertyChanged(nameof(CanExportOrPush));
        }

        // ── Helpers ──────────────────────────────────────────────────

        /// <summary>
        /// Returns selected rules filtered by the Direction and Profile filter toggles.
        /// Allows users to select broad groups then narrow down to specific filter combinations.
        /// </summary>
        private List<MigrationFirewallRule> GetFilteredSelectedRules()
        {
            // A rule is kept only if its group and the rule itself are both selected. The query is
            // deferred until ToList, so the filter properties are read at that moment.
            IEnumerable<MigrationFirewallRule> rules = SourceGroups
                .Where(g => g.IsSelected)
                .SelectMany(g => g.Rules)
                .Where(r => r.IsSelected);

            // Apply Direction filter
            if (DirectionFilter != "All")
            {
                // This check against "All" is case-sensitive, while the match itself ignores case.
                rules = rules.Where(r =>
                    r.Direction.Equals(DirectionFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Apply Profile filter
            if (ProfileFilter != "All")
            {
                // Uses a substring match. For example, filter "Private" keeps a rule whose Profile
                // is "Domain, Private".
                rules = rules.Where(r =>
                    r.Profile.Contains(ProfileFilter, StringComparison.OrdinalIgnoreCase));
            }

            return rules.ToList();
        }

        /// <summary>
        /// Builds one or more payloads per policy store source. Each source gets its own name, and
        /// the payloads are returned in group order.
        /// </summary>
        private List<(string, string, int)> GetPayloadsPerSource(List<MigrationFirewallRule> selectedRules, string? templateId = null, Dictionary<string, string>? templateMap = null)
        {
            var results = new List<(string, string, int)>();

            var groups = selectedRules.GroupBy(r =>
            {
                string src = r.Rule.PolicyStoreSource;
                // A blank source or "PersistentStore" is merged into "Local". Other source values
                // group with case-sensitive keys.
                return (string.IsNullOrWhiteSpace(src) || src.Equals("PersistentStore", StringComparison.OrdinalIgnoreCase)) ? "Local" : src;
            });

            foreach (var group in groups)
            {
                // Long source names are cut to 30 characters. For example, prefix "FW-Migration"
                // with Outbound Allow rules from "Local" gives "FW-Migration-Out-Allow - Local".
                string sourceName = group.Key.Length > 30 ? group.Key.Substring(0, 30) : group.Key;
                string ruleSuffix = BuildRuleSuffix(group);
                string profileName = ProfileNamePrefix + ruleSuffix + " - " + sourceName;

                var groupPayloads = _migrationService.ConvertToIntunePayloads(
                    group.Select(r => r.Rule),
                    profileName,
                    RulesPerPolicy,
                    templateId,
                    templateMap);

                results.AddRange(groupPayloads);
            }

            return results;
        }

        /// <summary>
        /// Builds a short suffix describing the rule set based on direction + action.
        /// Examples: "-Out-Block", "-In-Allow", "-Out-Allow", "-In-Block", or "" if mixed.
        /// </summary>
        private static string BuildRuleSuffix(IEnumerable<MigrationFirewallRule> rules)
        {
            // The input is materialized first because it is enumerated twice. When directions or
            // actions are mixed, or the input is empty, that part is left out.
            var list = rules.ToList();
            var directions = list.Select(r => r.Direction).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var actions = list.Select(r => r.Rule.Action).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            string suffix = "";

            // Direction part
            if (directions.Count == 1)
            {
                // Any single direction other than "Inbound" gives "-Out". Direction comes from the
                // wrapper, while the action below comes from the inner Rule.
                suffix += directions[0].Equals("Inbound", StringComparison.OrdinalIgnoreCase) ? "-In" : "-Out";
            }

            // Action part
            if (actions.Count == 1)
            {
                // Any single action other than "Allow" gives "-Block".
                suffix += actions[0].Equals("Allow", StringComparison.OrdinalIgnoreCase) ? "-Allow" : "-Block";
            }

            return suffix;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName lets each setter call this with no argument. Computed dependents are
        /// raised by passing their names explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
