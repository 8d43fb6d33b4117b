/*
 * Drives the hunting screen's side drawers, guided tour, base-policy choice, audit-mode checks and
 * application grouping, all as one view model that raises change notifications for WPF bindings.
 * The three drawer flags close each other, so at most one drawer is open after any setter returns.
 * The tour step is worked out again from sign-in, loaded policies, events and Compare state
 * whenever the Policies drawer or HasCompared changes. Selection and mode changes on policy
 * sources update an audit-mode summary that gates the "Save audit copies" command, which writes an
 * audit-mode copy of each selected enforced .xml policy. Application groups are rebuilt from the
 * evaluations and the current filter, keeping earlier selection and expansion by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    public sealed partial class AdvancedHuntingViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        // ── Side-nav drawer state ──

        /// <summary>
        /// Advanced KQL drawer. Opening it closes the other two drawers and
        /// leaves decision mode.
        /// </summary>
        public bool IsAdvancedDrawerOpen
        {
            get => _isAdvancedDrawerOpen;
            set
            {
                // The equality guard is what ends the chain of drawer setters. Each setter clears
                // its siblings only when set to true, and setting a closed drawer to false returns
                // here, so the calls cannot loop.
                if (_isAdvancedDrawerOpen == value) return;
                _isAdvancedDrawerOpen = value;
                OnPropertyChanged(nameof(IsAdvancedDrawerOpen));
                // Opening this drawer closes both siblings and leaves decision mode. Closing it
                // changes nothing else.
                if (value) { IsPoliciesDrawerOpen = false; IsExportDrawerOpen = false; IsDecisionMode = false; }
            }
        }

        /// <summary>
        /// Policies drawer. Opening it closes the other two drawers and leaves
        /// decision mode.
        /// </summary>
        public bool IsPoliciesDrawerOpen
        {
            get => _isPoliciesDrawerOpen;
            set
            {
                if (_isPoliciesDrawerOpen == value) return;
                _isPoliciesDrawerOpen = value;
                OnPropertyChanged(nameof(IsPoliciesDrawerOpen));
                // AdvanceWalkthrough sits outside the if, so it runs on close as well as open. For
                // example, closing this drawer while no policies are loaded moves an active tour
                // back from LoadPolicies to Policies.
                if (value) { IsAdvancedDrawerOpen = false; IsExportDrawerOpen = false; IsDecisionMode = false; }
                AdvanceWalkthrough();
            }
        }

        /// <summary>
        /// Export drawer \u2014 policy/action-plan export actions for the current
        /// hunt. Opening it closes the other two drawers.
        /// </summary>
        public bool IsExportDrawerOpen
        {
            get => _isExportDrawerOpen;
            set
            {
                if (_isExportDrawerOpen == value) return;
                _isExportDrawerOpen = value;
                // ExportScopeSummary is raised on both open and close.
                OnPropertyChanged(nameof(ExportScopeSummary));
                OnPropertyChanged(nameof(IsExportDrawerOpen));
                // Opening Export also clears IsDecisionMode, as the other two drawers do, although
                // its summary does not say so.
                if (value) { IsAdvancedDrawerOpen = false; IsPoliciesDrawerOpen = false; IsDecisionMode = false; }
            }
        }

        /// <summary>
        /// Toggles the named side drawer ("Advanced", "Policies" or "Export").
        /// </summary>
        public void ToggleSideDrawer(string which)
        {
            // Matching is exact and case-sensitive. Any other string, such as "export", falls
            // through and changes nothing.
            switch (which)
            {
                case "Advanced": IsAdvancedDrawerOpen = !IsAdvancedDrawerOpen; break;
                case "Policies": IsPoliciesDrawerOpen = !IsPoliciesDrawerOpen; break;
                case "Export": IsExportDrawerOpen = !IsExportDrawerOpen; break;
            }
        }

        /// <summary>Closes all three side drawers.</summary>
        public void CloseAllSideDrawers()
        {
            // Because of each setter's guard, a drawer that is already closed raises nothing.
            // Closing an open Policies drawer still moves the tour on.
            IsAdvancedDrawerOpen = false;
            IsPoliciesDrawerOpen = false;
            IsExportDrawerOpen = false;
        }

        // ── Guided-tour walkthrough ──

        public AdvancedHuntingWalkthroughStep WalkthroughStep
        {
            get => _walkthroughStep;
            private set
            {
                // One step change raises four notifications, because the active flag, label and
                // number are all computed from _walkthroughStep.
                if (_walkthroughStep == value)
                    return;
                _walkthroughStep = value;
                OnPropertyChanged(nameof(WalkthroughStep));
                OnPropertyChanged(nameof(IsWalkthroughActive));
                OnPropertyChanged(nameof(WalkthroughStepLabel));
                OnPropertyChanged(nameof(WalkthroughStepNumber));
            }
        }

        /// <summary>True whenever the walkthrough is anything but Off or Done.</summary>
        public bool IsWalkthroughActive => _walkthroughStep != AdvancedHuntingWalkthroughStep.Off && _walkthroughStep != AdvancedHuntingWalkthroughStep.Done;

        /// <summary>Display label for the walkthrough strip, per current step.</summary>
        public string WalkthroughStepLabel => _walkthroughStep switch
        {
            AdvancedHuntingWalkthroughStep.SignIn => "Step 1 of 4 - Sign in to Microsoft Defender for Endpoint.",
            AdvancedHuntingWalkthroughStep.Policies => "Step 2 of 4 - Open the Policies drawer. Loading your policies first means the results come back already compared.",
            AdvancedHuntingWalkthroughStep.LoadPolicies => "Step 3 of 4 - Click 'Local active' for the policies on this machine, or 'Browse folder' for a test policy.",
            AdvancedHuntingWalkthroughStep.RunQuery => "Step 4 of 4 - Run Query. Results are compared against your policies automatically. Use 'Fleet Impact' with a Group by level for a whole-tenant view.",
            AdvancedHuntingWalkthroughStep.Compare => "Almost there - click Compare to evaluate these events against your policies.",
            AdvancedHuntingWalkthroughStep.Done => "Done - check the Disposition column, then open Decisions to start recording Allow / Block per application.",
            _ => "",
        };

        /// <summary>
        /// 1-based step number (1-4) for the "Step X" pill. Compare and Done are folded
        /// into step 4.
        /// </summary>
        public int WalkthroughStepNumber => _walkthroughStep switch
        {
            AdvancedHuntingWalkthroughStep.SignIn => 1,
            AdvancedHuntingWalkthroughStep.Policies => 2,
            AdvancedHuntingWalkthroughStep.LoadPolicies => 3,
            AdvancedHuntingWalkthroughStep.RunQuery => 4,
            AdvancedHuntingWalkthroughStep.Compare => 4,
            AdvancedHuntingWalkthroughStep.Done => 4,
            _ => 0,
        };

        public System.Windows.Input.ICommand StartWalkthroughCommand { get; private set; } = null!;
        public System.Windows.Input.ICommand DismissWalkthroughCommand { get; private set; } = null!;

        // ------------------------------------------------------------------
        // In-product walkthrough launcher
        // ------------------------------------------------------------------

        private void AdvanceWalkthrough()
        {
            // While Off, nothing moves the tour, so drawer changes and Compare do not start it.
            // Done is not Off, so a finished tour is still recomputed: clearing the events after
            // Done puts it back to RunQuery.
            if (_walkthroughStep == AdvancedHuntingWalkthroughStep.Off)
                return;

            // The checks run in tour order and the first unmet one wins. For example, signed in
            // with no policy sources and the Policies drawer open gives LoadPolicies; signed in
            // with policies, events and no Compare gives Compare.
            AdvancedHuntingWalkthroughStep next;
            if (!IsAuthenticated)
                next = AdvancedHuntingWalkthroughStep.SignIn;
            else if (PolicySources.Count == 0)
                next = IsPoliciesDrawerOpen ? AdvancedHuntingWalkthroughStep.LoadPolicies : AdvancedHuntingWalkthroughStep.Policies;
            else if (Events.Count == 0)
                next = AdvancedHuntingWalkthroughStep.RunQuery;
            else if (!HasCompared)
                next = AdvancedHuntingWalkthroughStep.Compare;
            else
                next = AdvancedHuntingWalkthroughStep.Done;

            WalkthroughStep = next;
        }

        private void StartWalkthrough()
        {
            WalkthroughStep = AdvancedHuntingWalkthroughStep.Off; // force a transition
            AdvanceWalkthrough();
            // Because the step was just forced to Off, the AdvanceWalkthrough call above always
            // returns immediately, so this branch always runs, in AdvanceWalkthrough's order.
            if (WalkthroughStep == AdvancedHuntingWalkthroughStep.Off)
            {
                // AdvanceWalkthrough no-ops while Off, so pick the first step directly.
                WalkthroughStep = !IsAuthenticated ? AdvancedHuntingWalkthroughStep.SignIn :
                                  PolicySources.Count == 0 ? (IsPoliciesDrawerOpen ? AdvancedHuntingWalkthroughStep.LoadPolicies : AdvancedHuntingWalkthroughStep.Policies) :
                                  Events.Count == 0 ? AdvancedHuntingWalkthroughStep.RunQuery :
                                  !HasCompared ? AdvancedHuntingWalkthroughStep.Compare : AdvancedHuntingWalkthroughStep.Done;
            }
        }

        private void DismissWalkthrough()
        {
            // Once Off, later AdvanceWalkthrough calls leave the step alone until StartWalkthrough
            // runs again.
            WalkthroughStep = AdvancedHuntingWalkthroughStep.Off;
        }

        /// <summary>True after a Compare; rule / supp exports are gated on this.</summary>
        public bool HasCompared
        {
            get => _hasCompared;
            private set
            {
                // On a real change this updates the export hint, re-queries command CanExecute so
                // the gated exports enable or disable, and moves the tour, for example from
                // Compare to Done.
                if (_hasCompared == value)
                    return;
                _hasCompared = value;
                OnPropertyChanged(nameof(HasCompared));
                OnPropertyChanged(nameof(ExportHint));
                RaiseCommandsCanExecute();
                AdvanceWalkthrough();
            }
        }

        /// <summary>
        /// Inline hint shown in the export drawer next to the gated rule /
        /// supplemental buttons until Compare has run.
        /// </summary>
        public string ExportHint => HasCompared ? "" : "Run Compare first to enable rule / supplemental policy exports.";

        // ------------------------------------------------------------------
        // Event list and evaluations
        // ------------------------------------------------------------------

        public bool HasEvents => Evaluations.Count > 0;
        /// <summary>
        /// Both flags count Evaluations, not Events, and are computed on read. Nothing in these
        /// setters raises them.
        /// </summary>
        public bool HasNoEvents => Evaluations.Count == 0;

        public BasePolicyOption? SelectedBasePolicy
        {
            get => _selectedBasePolicy;
            set
            {
                // Compared by reference, so an equal-looking option object from a rebuild still
                // counts as a change and raises all three notifications.
                if (!ReferenceEquals(_selectedBasePolicy, value))
                {
                    _selectedBasePolicy = value;
                    OnPropertyChanged(nameof(SelectedBasePolicy));
                    OnPropertyChanged(nameof(IsCustomBasePolicySelected));
                    OnPropertyChanged(nameof(EffectiveBasePolicyId));
                }
            }
        }

        /// <summary>True when the "Custom…" base policy option is selected.</summary>
        public bool IsCustomBasePolicySelected => _selectedBasePolicy?.IsCustom ?? false;

        public string CustomBasePolicyId
        {
            get => _customBasePolicyId;
            set
            {
                // Null becomes "" before NormalizeGuidBrace. The compare uses the normalized text,
                // so typing a value that normalizes to the stored one raises nothing.
                var normalized = NormalizeGuidBrace(value ?? "");
                if (_customBasePolicyId != normalized)
                {
                    _customBasePolicyId = normalized;
                    OnPropertyChanged(nameof(CustomBasePolicyId));
                    OnPropertyChanged(nameof(EffectiveBasePolicyId));
                    OnPropertyChanged(nameof(CustomBasePolicyIdIsValid));
                }
            }
        }

        /// <summary>
        /// True when the user's Custom… BasePolicyID is a syntactically valid GUID, with or
        /// without braces. Drives the EffectiveBasePolicyId safety floor (an invalid ID is
        /// never passed downstream).
        /// </summary>
        public bool CustomBasePolicyIdIsValid
        {
            get
            {
                // When Custom is not selected, the typed text does not matter and this reports
                // valid.
                if (!IsCustomBasePolicySelected) return true;
                // Braces are trimmed from both ends before parsing, so "{x}" and "x" are judged
                // alike. An empty or partly typed ID fails, and EffectiveBasePolicyId then falls
                // back to AllowAll.
                return Guid.TryParse(_customBasePolicyId.Trim('{', '}'), out _);
            }
        }

        /// <summary>
        /// Resolved BasePolicyID used downstream.
        /// User picked a loaded policy → that policy's ID. User picked Custom… → typed ID if
        /// valid, else the AllowAll floor. AllowAll → AllowAll.
        /// </summary>
        public string EffectiveBasePolicyId =>
            IsCustomBasePolicySelected
                ? (CustomBasePolicyIdIsValid ? _customBasePolicyId : AllowAllBasePolicyId)
                : SelectedBasePolicy?.PolicyId ?? AllowAllBasePolicyId;

        public AppControlPolicyTemplateInfo? SelectedExportTemplate
        {
            get => _selectedExportTemplate;
            set
            {
                // No-null guard: ComboBox.SelectedItem must never bind to null.
                if (ReferenceEquals(_selectedExportTemplate, value) || value == null)
                    return;
                // Each real template change is saved through PersistPrefs after the two derived
                // properties are raised.
                _selectedExportTemplate = value;
                OnPropertyChanged(nameof(SelectedExportTemplate));
                OnPropertyChanged(nameof(SelectedExportTemplateIsBase));
                OnPropertyChanged(nameof(SelectedExportTemplateDescription));
                PersistPrefs();
            }
        }

        /// <summary>
        /// Both getters use the null-forgiving operator. They depend on _selectedExportTemplate
        /// having been given a value, which the setter never sets back to null.
        /// </summary>
        public bool SelectedExportTemplateIsBase => _selectedExportTemplate!.IsBasePolicy;
        public string SelectedExportTemplateDescription => _selectedExportTemplate!.Description;

        public bool AutoCompileCip
        {
            get => _autoCompileCip;
            set
            {
                // Like the other preference flags below, it saves only on a real change, so
                // re-binding the same value does not write preferences.
                if (_autoCompileCip != value)
                {
                    _autoCompileCip = value;
                    OnPropertyChanged(nameof(AutoCompileCip));
                    PersistPrefs();
                }
            }
        }

        public bool IsActionPlanExpanded
        {
            get => _isActionPlanExpanded;
            set
            {
                if (_isActionPlanExpanded != value)
                {
                    _isActionPlanExpanded = value;
                    OnPropertyChanged(nameof(IsActionPlanExpanded));
                    PersistPrefs();
                }
            }
        }

        public bool ExcludePolicyRulesFromKql
        {
            get => _excludePolicyRulesFromKql;
            set
            {
                // Preferences are saved before the KQL is rewritten, so the choice is kept even if
                // applying the exclusions changes the query text.
                if (_excludePolicyRulesFromKql != value)
                {
                    _excludePolicyRulesFromKql = value;
                    OnPropertyChanged(nameof(ExcludePolicyRulesFromKql));
                    PersistPrefs();
                    ApplyPolicyExclusionsToKql();
                }
            }
        }

        /// <summary>
        /// Computed on read from PolicySources. Nothing here raises a change for it.
        /// </summary>
        public bool ArePoliciesLoaded => PolicySources.Count > 0;

        // ------------------------------------------------------------------
        // Policy audit-mode aggregate
        // ------------------------------------------------------------------

        public PolicyAuditAggregate? PolicyAuditSummary
        {
            get => _policyAuditSummary;
            private set
            {
                // No equality guard: each recompute assigns a new aggregate, so bindings and the
                // SaveAuditCopies CanExecute refresh every time. The cast skips the refresh if the
                // command is not a RelayCommand.
                _policyAuditSummary = value;
                OnPropertyChanged(nameof(PolicyAuditSummary));
                OnPropertyChanged(nameof(HasEnforcedXmlPolicy));
                (SaveAuditCopiesCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True only when at least one source is both selected and an enforced XML policy. This is
        /// the same set SaveAuditCopiesAsync clones.
        /// </summary>
        public bool HasEnforcedXmlPolicy => PolicySources.Any(p => p.IsSelected && p.IsEnforcedXmlPolicy);
        public System.Windows.Input.ICommand SaveAuditCopiesCommand { get; private set; } = null!;

        private void OnPolicySourcePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Recompute on selection or mode flip — those are the inputs to the
            // aggregate. Marshal to the UI thread when raised off it.
            if (e.PropertyName == nameof(AppControlPolicySource.IsSelected)
                || e.PropertyName == nameof(AppControlPolicySource.IsAuditMode)
                || e.PropertyName == nameof(AppControlPolicySource.IsSignedPolicy)
                || e.PropertyName == nameof(AppControlPolicySource.PolicyObject))
            {
                // With no WPF Application (Current is null) or when already on the UI thread, the
                // recompute runs inline. Otherwise it is queued with BeginInvoke and runs later,
                // not before this handler returns.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is not null && !dispatcher.CheckAccess())
                    dispatcher.BeginInvoke(new Action(RecomputePolicyAuditSummary));
                else
                    RecomputePolicyAuditSummary();
            }
        }

        /// <summary>
        /// Computes the aggregate audit-mode summary across the currently
        /// selected policy sources and refreshes the SaveAuditCopies command state.
        /// </summary>
        public void RecomputePolicyAuditSummary()
        {
            // IsAuditMode has three states: true counts as audit, false as enforced, null as
            // unknown. Unselected sources are skipped.
            int audit = 0, enforced = 0, unknown = 0;
            foreach (var src in PolicySources)
            {
                if (!src.IsSelected) continue;
                var audit2 = src.IsAuditMode;
                if (audit2 is true) audit++;
                else if (audit2 is false) enforced++;
                else unknown++;
            }

            string severity;
            string headline;
            string detail;
            // Unknown sources are dropped from the AllAudit and AllEnforced cases. Traced: 2
            // audit, 0 enforced, 1 unknown gives AllAudit, "All 2 selected policies…". 0 audit, 0
            // enforced, 2 unknown misses both and reaches Mixed.
            if (audit + enforced + unknown == 0)
            {
                severity = "None";
                headline = "";
                detail = "";
            }
            else if (enforced == 0 && audit > 0)
            {
                severity = "AllAudit";
                headline = audit == 1
                    ? "✓ The selected policy is in audit mode - safe to deploy and observe."
                    : $"✓ All {audit} selected policies are in audit mode - safe to deploy and observe.";
                detail = "Events will be logged to the AppLocker / CodeIntegrity channels but never blocked. Compare with confidence.";
            }
            else if (audit == 0 && enforced > 0)
            {
                severity = "AllEnforced";
                headline = enforced == 1
                    ? "⚠ The selected policy is enforced - deploying it WILL block events."
                    : $"⚠ All {enforced} selected policies are enforced - deploying them WILL block events.";
                detail = "Recommend cloning each into audit mode for a pilot ring first. Click \"Save audit copies…\" to emit <name>-audit.xml next to each .xml.";
            }
            else
            {
                severity = "Mixed";
                // The unknown count shows only in this Mixed headline. For 0 · 0 · 2 it reads "⚠
                // Mixed: 0 audit · 0 enforced · 2 unknown - review before deploying together."
                headline = $"⚠ Mixed: {audit} audit · {enforced} enforced" + (unknown > 0 ? $" · {unknown} unknown" : "") + " - review before deploying together.";
                detail = "Enforced policies will block matching events; audit policies will log them. Combining them under one base can surprise users on the enforced side.";
            }

            PolicyAuditSummary = new PolicyAuditAggregate
            {
                Severity = severity,
                AuditCount = audit,
                EnforcedCount = enforced,
                UnknownCount = unknown,
                Headline = headline,
                Detail = detail
            };

            // The setter above already raised HasEnforcedXmlPolicy.
            OnPropertyChanged(nameof(HasEnforcedXmlPolicy));
        }

        private async Task SaveAuditCopiesAsync()
        {
            // The enterprise export switch is checked before any file work, so a blocked export
            // leaves only a status message.
            if (!EnterpriseUiPolicy.EnsureExportAllowed(null))
            {
                StatusMessage = "Export is disabled by enterprise policy (DisableExportButtons).";
                return;
            }
            // Targets are copied to a list first, so changes to PolicySources during the awaits do
            // not affect this run.
            var targets = PolicySources.Where(p => p.IsSelected && p.IsEnforcedXmlPolicy).ToList();
            if (targets.Count == 0)
            {
                StatusMessage = "No enforced .xml policies selected - nothing to clone.";
                return;
            }

            // The finally block clears IsBusy even if building the status message throws.
            IsBusy = true;
            try
            {
                int written = 0;
                var failed = new System.Collections.Generic.List<string>();
                foreach (var src in targets)
                {
                    try
                    {
                        // Each file is loaded, edited and saved on the thread pool, one after
                        // another, so the UI thread is not blocked by disk I/O.
                        var path = await Task.Run(() => WriteAuditCopy(src.FilePath));
                        // An empty return, meaning the document had no root, is not counted as
                        // written and is not reported as an error.
                        if (!string.IsNullOrEmpty(path)) written++;
                    }
                    catch (Exception ex)
                    {
                        // Each file has its own try/catch, so one bad file is logged as "name:
                        // message" and the rest are still written.
                        failed.Add($"{src.FileName}: {ex.Message}");
                    }
                }
                // Selected non-XML sources cannot be cloned here and are only counted for the
                // message.
                int nonXmlSkipped = PolicySources.Count(p => p.IsSelected && !p.IsXmlPolicy);
                // N0 formatting gives group separators, e.g. 1234 is shown as "1,234" under an
                // English culture.
                var hint = $"Wrote {written:N0} audit copy / copies next to the originals.";
                if (nonXmlSkipped > 0) hint += $" Skipped {nonXmlSkipped:N0} non-XML source(s) (use the WDAC SDK / signtool to re-emit binaries in audit mode).";
                if (failed.Count > 0) hint += " Errors: " + string.Join("; ", failed);
                StatusMessage = hint;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Loads the source .xml, appends
        /// &lt;Rule&gt;&lt;Option&gt;Enabled:Audit Mode&lt;/Option&gt;&lt;/Rule&gt; into the
        /// &lt;Rules&gt; container (creating one if missing), and writes the result
        /// next to the original as <c>&lt;name&gt;-audit.xml</c>. The original is
        /// unchanged. Returns the absolute path of the written copy.
        /// </summary>
        private static string WriteAuditCopy(string xmlPath)
        {
            // All three names are in the SI policy namespace, so lookups match only elements in
            // that namespace, not bare Rules or Rule elements.
            var ruleName = System.Xml.Linq.XName.Get("Rule", "urn:schemas-microsoft-com:sipolicy");
            var rulesName = System.Xml.Linq.XName.Get("Rules", "urn:schemas-microsoft-com:sipolicy");
            var optionN = System.Xml.Linq.XName.Get("Option", "urn:schemas-microsoft-com:sipolicy");
            // Load throws on a missing file or malformed XML. SaveAuditCopiesAsync catches that
            // per file.
            var doc = System.Xml.Linq.XDocument.Load(xmlPath);
            var root = doc.Root;
            if (root == null) return "";
            // Only a direct child Rules of the root is found. If there is none, a new one is
            // inserted as the root's first child.
            var rules = root.Element(rulesName);
            if (rules == null)
            {
                rules = new System.Xml.Linq.XElement(rulesName);
                root.AddFirst(rules);
            }
            // This check makes the edit idempotent: a policy that already has an exact, ordinal
            // "Enabled:Audit Mode" option gets no second rule, but is still saved as a copy.
            var alreadyAudit = rules.Elements(ruleName).Any(r =>
                string.Equals(r.Element(optionN)?.Value, "Enabled:Audit Mode", StringComparison.Ordinal));
            if (!alreadyAudit)
            {
                rules.Add(new System.Xml.Linq.XElement(ruleName,
                    new System.Xml.Linq.XElement(optionN, "Enabled:Audit Mode")));
            }
            // For example, C:\p\Base.xml gives C:\p\Base-audit.xml. Save overwrites an existing
            // copy of that name. A path with no directory gives a file name relative to the
            // current directory.
            var dir = Path.GetDirectoryName(xmlPath) ?? "";
            var stem = Path.GetFileNameWithoutExtension(xmlPath);
            var outPath = Path.Combine(dir, stem + "-audit.xml");
            doc.Save(outPath);
            return outPath;
        }

        private void RebuildBasePolicyOptions()
        {
            // The previous choice is captured before Clear, because the options are rebuilt as new
            // objects and the old selection is only matched by PolicyId.
            var previousPolicyId = _selectedBasePolicy?.PolicyId;
            var wasCustom = _selectedBasePolicy?.IsCustom ?? false;

            // Options are rebuilt in a fixed order: loaded base policies, then AllowAll, then
            // Custom. The last two are always present, so the First() calls below cannot throw.
            BasePolicyOptions.Clear();

            // True base policies only: the policy type is base, or its BasePolicyID equals
            // its own PolicyID. A supplemental policy cannot serve as the base.
            foreach (var p in PolicySources.Where(p => p.PolicyObject != null)
                                           .Where(p => p.PolicyObject.PolicyType == Dalvoza.Services.PolicyType.BasePolicy
                                                    || (!string.IsNullOrEmpty(p.PolicyId) && string.Equals(p.PolicyId, p.PolicyObject.BasePolicyID, StringComparison.OrdinalIgnoreCase)))
                                           .Where(p => !string.IsNullOrWhiteSpace(p.PolicyId)))
            {
                // IDs are stored in normalized brace form, so the later match on previousPolicyId
                // compares like with like. The match also ignores case.
                var normalized = NormalizeGuidBrace(p.PolicyId);
                // A blank FriendlyName falls back to the file name, e.g. "Base.xml  ·  {…}".
                var name = string.IsNullOrWhiteSpace(p.FriendlyName) ? p.FileName : p.FriendlyName;
                BasePolicyOptions.Add(new BasePolicyOption
                {
                    DisplayName = $"{name}  ·  {normalized}",
                    PolicyId = normalized,
                    SourceFileName = p.FileName,
                });
            }

            // This literal display text and AllowAllBasePolicyId are set separately, so editing
            // one does not update the other.
            BasePolicyOptions.Add(new BasePolicyOption
            {
                DisplayName = "AllowAll (SDK template)  ·  {A244370E-44C9-4C06-B551-F6016E563076}",
                PolicyId = AllowAllBasePolicyId,
            });

            // Custom has an empty PolicyId. EffectiveBasePolicyId uses the typed
            // CustomBasePolicyId instead.
            BasePolicyOptions.Add(new BasePolicyOption
            {
                DisplayName = "Custom… (type your deployed base PolicyID)",
                PolicyId = "",
                IsCustom = true,
            });

            // Restore previous selection by GUID when possible.
            if (wasCustom)
            {
                // A Custom selection stays Custom across rebuilds, and the typed ID in
                // _customBasePolicyId is not touched.
                SelectedBasePolicy = BasePolicyOptions.LastOrDefault(o => o.IsCustom);
                return;
            }
            // If the previous policy is gone, First() picks the first loaded base policy, or
            // AllowAll when none are loaded. A previous AllowAll choice is found again by its ID.
            if (!string.IsNullOrEmpty(previousPolicyId))
            {
                SelectedBasePolicy = BasePolicyOptions.FirstOrDefault(o =>
                    string.Equals(o.PolicyId, previousPolicyId, StringComparison.OrdinalIgnoreCase))
                    ?? BasePolicyOptions.First();
            }
            else
            {
                // First load — prefer the first loaded policy over AllowAll.
                SelectedBasePolicy = BasePolicyOptions.FirstOrDefault(o => !o.IsCustom && o.PolicyId != AllowAllBasePolicyId)
                    ?? BasePolicyOptions.First();
            }
        }

        // ------------------------------------------------------------------
        // Grouping and event detail
        // ------------------------------------------------------------------

        public System.ComponentModel.ICollectionView EvaluationsView
        {
            get
            {
                // The view is created once and cached. The default view is shared by every binding
                // to Evaluations, so the filter set here applies to all of them.
                if (_evaluationsView is null)
                {
                    _evaluationsView = System.Windows.Data.CollectionViewSource.GetDefaultView(Evaluations);
                    // The filter is assigned once. Later filter changes need a refresh of this
                    // view, not a new assignment.
                    _evaluationsView.Filter = EvaluationFilterPredicate;
                }
                return _evaluationsView;
            }
        }

        // ------------------------------------------------------------------
        // Grouping state: flat events list, Publisher pivot, or Application pivot.
        public bool GroupByPublisher
        {
            get => _groupByPublisher;
            set
            {
                // This setter does not clear GroupByApplication, so both pivot flags can be true
                // at once. GroupByPivotInverse is then false.
                if (_groupByPublisher == value) return;
                _groupByPublisher = value;
                OnPropertyChanged(nameof(GroupByPublisher));
                OnPropertyChanged(nameof(GroupByPublisherInverse));
                OnPropertyChanged(nameof(GroupByPivotInverse));
                RaiseActiveViewChanged();
                // Groups are rebuilt only when the pivot is turned on. Turning it off leaves the
                // last groups in place.
                if (value) RebuildPublisherGroups();
            }
        }

        /// <summary>True when the Publisher pivot is off.</summary>
        public bool GroupByPublisherInverse => !_groupByPublisher;

        public bool GroupByApplication
        {
            get => _groupByApplication;
            set
            {
                // Same pattern as GroupByPublisher: notify, change the active view, then rebuild
                // the Application groups only on enable.
                if (_groupByApplication == value) return;
                _groupByApplication = value;
                OnPropertyChanged(nameof(GroupByApplication));
                OnPropertyChanged(nameof(GroupByPivotInverse));
                RaiseActiveViewChanged();
                if (value) RebuildApplicationGroups();
            }
        }

        /// <summary>True when every pivot is inactive (the default raw-events flat-list state).</summary>
        public bool GroupByPivotInverse => !_groupByPublisher && !_groupByApplication;

        public AdvancedHuntingApplicationGroup? SelectedApplicationGroup
        {
            get => _selectedApplicationGroup;
            set
            {
                // A reference change only. Selecting a group here does not change its IsSelected
                // or its evaluations' selection.
                if (!ReferenceEquals(_selectedApplicationGroup, value))
                {
                    _selectedApplicationGroup = value;
                    OnPropertyChanged(nameof(SelectedApplicationGroup));
                }
            }
        }

        /// <summary>Number of groups in the current Application pivot.</summary>
        public int ApplicationGroupCount => ApplicationGroups.Count;

        /// <summary>
        /// Case-insensitive, '|'-separated key. For example, ("Foo", "1.0", "Acme") and ("foo",
        /// "1.0", "ACME") both give "FOO|1.0|ACME", so selection survives a rebuild even if casing
        /// differs.
        /// </summary>
        private static string ApplicationGroupKey(AdvancedHuntingApplicationGroup g)
            => (g.ApplicationName + "|" + g.Version + "|" + g.Publisher).ToUpperInvariant();

        private void RebuildApplicationGroups()
        {
            // Build the selection snapshot (which groups are currently ON), then snapshot
            // which groups are expanded too, before tearing down the old subscriptions -
            // the recompute must NOT re-check everything.
            var priorSelect = new HashSet<string>(
                ApplicationGroups.Where(g => g.IsSelected).Select(ApplicationGroupKey),
                StringComparer.Ordinal);
            // Expansion is kept separately from selection, so a rebuild keeps both the open rows
            // and the checked rows.
            var priorExpanded = new HashSet<string>(
                ApplicationGroups.Where(g => g.IsExpanded).Select(ApplicationGroupKey),
                StringComparer.Ordinal);

            // Handlers are removed before Clear, so discarded groups no longer push IsSelected
            // changes into evaluations.
            foreach (var prior in ApplicationGroups)
                prior.PropertyChanged -= ApplicationGroup_PropertyChanged;
            ApplicationGroups.Clear();

            // With no evaluations the list stays empty, but both counts are still raised below.
            if (Evaluations.Count > 0)
            {
                // Groups are built from all evaluations. A group is kept only if at least one of
                // its evaluations passes the current filter, for example a group whose events are
                // all filtered out is dropped.
                var matching = new HashSet<AdvancedHuntingPolicyEvaluation>(
                    Evaluations.Where(EvaluationFilterPredicate));
                foreach (var g in AdvancedHuntingApplicationGrouper.Build(Evaluations.ToList()).Where(g => matching.Any(e => g.Evaluations.Contains(e))))
                {
                    var key = ApplicationGroupKey(g);
                    // IsExpanded and IsSelected are restored before the handler is attached.
                    // Restoring selection therefore does not copy IsSelected onto the group's
                    // evaluations, so their own selections stay as they are.
                    if (priorExpanded.Contains(key)) g.IsExpanded = true;
                    if (priorSelect.Contains(key)) g.IsSelected = true;
                    g.PropertyChanged += ApplicationGroup_PropertyChanged;
                    ApplicationGroups.Add(g);
                }
            }
            // Raised after every rebuild, including an empty one, so the count and the export
            // scope text stay in step with the new list.
            OnPropertyChanged(nameof(ApplicationGroupCount));
            OnPropertyChanged(nameof(ExportScopeSummary));
        }

        // Per-group toggle: copy the group's IsSelected onto every evaluation in it.
        private void ApplicationGroup_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsSelected changes are copied, so expanding or collapsing a group leaves its
            // evaluations alone.
            if (e.PropertyName != nameof(AdvancedHuntingApplicationGroup.IsSelected)) return;
            if (sender is not AdvancedHuntingApplicationGroup g) return;
            // Every evaluation in the group gets the group's value, including any the current
            // filter hides, and per-event choices inside the group are overwritten.
            foreach (var ev in g.Evaluations) ev.IsSelected = g.IsSelected;
            OnPropertyChanged(nameof(ExportScopeSummary));
            OnPropertyChanged(nameof(ExportCandidateCount));
        }
    }
}
