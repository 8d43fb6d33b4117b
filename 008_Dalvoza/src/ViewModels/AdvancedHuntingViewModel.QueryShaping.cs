using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    /// <summary>
    /// Drives the Advanced Hunting UI: lets the operator select App Control
    /// policies and shapes the Kusto query (rule-level order, policy
    /// exclusions, device filter, vendor / product filter) before it is run.
    /// </summary>
    // ─────────────────────────────────────────────────────────────────────
    //  RULE-LEVEL ORDERING
    //
    //  The user can reorder the RuleLevel values. This block seeds the
    //  `RuleLevelOrder` collection and wires the move / reset commands the
    //  user can use to rearrange it.
    //
    //  Persistence: the order is written to `_prefs.RuleLevelOrder` after every
    //  change so it sticks across runs.
    // ─────────────────────────────────────────────────────────────────────
    public sealed partial class AdvancedHuntingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Seed (or re-seed) the <see cref="RuleLevelOrder"/> collection from
        /// the persisted preference, falling back to the default
        /// order if nothing was stored. Makes sure the list contains every
        /// level exactly once (in case a newly-added level is not in the
        /// persisted list).
        /// </summary>
        void InitializeRuleLevelOrder()
        {
            RuleLevelOrder.Clear();
            uint seenMask = 0u;
            var persistedNames = _prefs.RuleLevelOrder ?? new List<string>();

            // A known legacy seed order is discarded so the defaults apply.
            if (IsLegacySeedOrder(persistedNames)) persistedNames = new List<string>();

            foreach (var levelName in persistedNames)
            {
                // Names that no longer parse, such as removed levels, are skipped silently.
                if (AppControlFileRuleLevelInfo.TryParse(levelName, out var level))
                {
                    // Each level maps to one bit of a 32-bit mask, so this assumes enum values
                    // from 0 to 31. Duplicates in the persisted list are dropped, and the first
                    // occurrence keeps its position.
                    uint bit = 1u << (int)level;
                    if ((seenMask & bit) == 0)
                    {
                        seenMask |= bit;
                        RuleLevelOrder.Add(AppControlFileRuleLevelInfo.For(level));
                    }
                }
            }
            // Fill in missing (new) levels in the default order.
            foreach (var info in DefaultRuleLevelOrder())
            {
                // Levels missing from the saved list are appended in default order after the
                // user's persisted ones.
                uint bit = 1u << (int)info.Level;
                if ((seenMask & bit) == 0)
                {
                    seenMask |= bit;
                    RuleLevelOrder.Add(info);
                }
            }
            // Catch any remaining enum values we haven't seen (should be
            // none after the loop above — but defensive clear-up).
            foreach (var info in AppControlFileRuleLevelInfo.All)
            {
                uint bit = 1u << (int)info.Level;
                if ((seenMask & bit) == 0)
                {
                    seenMask |= bit;
                    RuleLevelOrder.Add(info);
                }
            }

            MoveRuleLevelUpCommand = new RelayCommand(_ => MoveSelectedRuleLevel(-1), _ =>
                SelectedRuleLevel != null && RuleLevelOrder.IndexOf(SelectedRuleLevel) > 0);
            // The index is captured once so the range test uses the same value. The last item
            // cannot move down.
            MoveRuleLevelDownCommand = new RelayCommand(_ => MoveSelectedRuleLevel(+1), _ =>
                SelectedRuleLevel != null && RuleLevelOrder.IndexOf(SelectedRuleLevel) is var i && i >= 0 && i < RuleLevelOrder.Count - 1);
            ResetRuleLevelOrderCommand = new RelayCommand(_ => ResetRuleLevelOrder(), null);

            // Persist on any reorder so the user's customisation survives
            // a restart. We deliberately subscribe once here (not inside
            // MoveSelectedRuleLevel) so every reorder path saves the change.
            RuleLevelOrder.CollectionChanged += (_, _) =>
            {
                // ResetRuleLevelOrder sets this flag so that Clear and each Add do not each save
                // prefs. It then saves once afterwards.
                if (_suppressRuleLevelOrderPersist) return;
                _prefs.RuleLevelOrder = RuleLevelOrder.Select(l => l.Name).ToList();
                _prefs.Save();
                // Notify the live preview that the underlying list shape changed.
                OnPropertyChanged(nameof(RuleLevelOrderPreview));
                OnPropertyChanged(nameof(RuleLevelOrderSummary));
                OnPropertyChanged(nameof(IsRuleOrderCustomized));
                RaiseRuleLevelCommandsCanExecuteChanged();
            };
        }

        void MoveSelectedRuleLevel(int delta)
        {
            if (SelectedRuleLevel == null) return;
            var idx = RuleLevelOrder.IndexOf(SelectedRuleLevel);
            var dest = idx + delta;
            if (idx < 0 || dest < 0 || dest >= RuleLevelOrder.Count) return;
            // Move raises CollectionChanged, which persists the new order. The bounds check above
            // keeps dest valid at 0 to Count-1.
            RuleLevelOrder.Move(idx, dest);
            // CollectionChanged handler persists to disk + recomputes the preview.
        }

        void ResetRuleLevelOrder()
        {
            // Setting this flag before Clear is required. Otherwise the Clear event would persist
            // an empty order mid-reset.
            _suppressRuleLevelOrderPersist = true;
            try
            {
                RuleLevelOrder.Clear();
                foreach (var info in DefaultRuleLevelOrder())
                    RuleLevelOrder.Add(info);
                SelectedRuleLevel = RuleLevelOrder.FirstOrDefault();
            }
            finally
            {
                // The flag is reset in finally, so an exception cannot leave persistence
                // permanently disabled.
                _suppressRuleLevelOrderPersist = false;
            }
            // This is the single save for the whole reset, mirroring the work the
            // CollectionChanged handler would have done.
            _prefs.RuleLevelOrder = RuleLevelOrder.Select(l => l.Name).ToList();
            _prefs.Save();
            OnPropertyChanged(nameof(RuleLevelOrderPreview));
            OnPropertyChanged(nameof(RuleLevelOrderSummary));
            OnPropertyChanged(nameof(IsRuleOrderCustomized));
            RaiseRuleLevelCommandsCanExecuteChanged();
        }

        /// <summary>
        /// Read the user's current ordering.
        /// </summary>
        IEnumerable<AppControlFileRuleLevel> GetActiveRuleLevelOrder()
        {
            // An empty collection, before initialisation, falls back to the default ordering.
            if (RuleLevelOrder.Count == 0) return AppControlRuleLevelPreference.Default.OrderedLevels;
            return RuleLevelOrder.Select(l => l.Level).ToList();
        }

        // ─────────────────────────────────────────────────────────────────
        //  POLICY EXCLUSION LAYER
        //
        //  Adds NOT-IN clauses that exclude any event already covered by
        //  the SELECTED policies (Hash / FileName / OriginalFileName /
        //  InternalName / FileDescription / ProductName / PublisherName /
        //  IssuerTBSHash), so the result set isolates events the policies
        //  do not explain.
        //
        //  IMPORTANT: the clause is inserted BEFORE the query's final
        //  consumer operator (summarize / top / project / take). Placing it
        //  after would reference columns that the grouped or projected
        //  output no longer carries.
        //
        //  The user can toggle the injection off when they want to see
        //  every event regardless of policy coverage.
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Re-write the current query so it carries the exclusion block for the
        /// selected policies. Any existing exclusion block is stripped first, so
        /// turning the toggle off (or selecting no policies) just removes it.
        /// </summary>
        void ApplyPolicyExclusionsToKql()
        {
            var sql = KqlQuery ?? "";
            // Always strip any existing exclusion block first — that way "uncheck
            // toggle" + "select new policy" + "re-query" works cleanly.
            var stripped = _policyExclusionRegex.Replace(sql, "");

            // Stripping always runs before this check, so turning the toggle off or clearing the
            // selection removes a previously injected block. KqlQuery is assigned only when text
            // actually changed, which avoids needless change notifications.
            if (!ExcludePolicyRulesFromKql || PolicySources.Count == 0)
            {
                // Toggle off: nothing more to inject.
                if (stripped != sql) KqlQuery = stripped;
                return;
            }

            var block = BuildPolicyExclusionBlock();
            if (string.IsNullOrWhiteSpace(block))
            {
                if (stripped != sql) KqlQuery = stripped;
                return;
            }

            // The regex has already removed the old block, so exactly one exclusion block is
            // present after each call.
            KqlQuery = InsertPolicyExclusionBlock(stripped, block);
        }

        /// <summary>
        /// Builds NOT-IN clauses on the columns that the file rules and signers
        /// of every selected policy can match — so as long as a value appears
        /// in *any* selected policy, the corresponding event is
        /// considered policy-covered and dropped from the result set.
        ///
        /// Each column's list is capped at 3000 values.
        /// </summary>
        string BuildPolicyExclusionBlock()
        {
            var hashes        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fileNames     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var oFileNames    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // friendly name
            var internalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // internalName
            var fileDescs     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // fileDescription
            var productNames  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // productName
            var pubNames      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // publisher.value
            var issuerHashes  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // cert_root TBS hex

            int used = 0;
            foreach (var src in PolicySources)
            {
                if (!src.IsSelected) continue;
                var pol = src.PolicyObject;
                if (pol == null) continue;
                used++;

                foreach (var r in pol.FileRules.OfType<FileRuleBase>())
                {
                    if (r.Hash is { Length: > 0 })
                        hashes.Add(BitConverter.ToString(r.Hash).Replace("-", ""));
                    if (!string.IsNullOrWhiteSpace(r.FileName))       fileNames.Add(r.FileName);
                    if (!string.IsNullOrWhiteSpace(r.InternalName))   internalNames.Add(r.InternalName);
                    if (!string.IsNullOrWhiteSpace(r.FileDescription)) fileDescs.Add(r.FileDescription);
                    if (!string.IsNullOrWhiteSpace(r.ProductName))    productNames.Add(r.ProductName);
                    if (!string.IsNullOrWhiteSpace(r.FriendlyName))
                        oFileNames.Add(r.FriendlyName);
                }

                // Signer publisher / issuer hash also count as "covered" —
                // a SiPolicy that allows by publisher means every event
                // with that publisher is in-policy.
                foreach (var s in pol.Signers)
                {
                    var pub = s.CertPublisher?.Value;
                    if (!string.IsNullOrWhiteSpace(pub)) pubNames.Add(pub);
                    // Only TBS-type cert roots feed IssuerTBSHash. Other root types are skipped.
                    if (s.CertRoot is { Type: not null } cr
                        && string.Equals(cr.Type, "TBS", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(cr.Value))
                        issuerHashes.Add(cr.Value);
                }
            }

            // Zero selected policies with loaded objects means there is nothing to exclude. The
            // caller then leaves the stripped query as is.
            if (used == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine(PolicyExclusionMarkerBegin);
            sb.AppendLine($"// Excludes events already covered by {used} selected policy file(s). "
                + "Uncheck \"Exclude policy rules from KQL\" in the Policies drawer to remove.");

            // Nullable columns use `isempty(X) or ...` so events that don't carry
            // the field aren't accidentally dropped. Every list is bounded to
            // 3000 values.
            int n = 0;
            // The same hash set is tested against all three hash columns. The rule's hash kind is
            // not tracked, so a value is excluded from whichever column it matches.
            n += AppendListExclusion(sb, "AuthenticodeHash", hashes, nullable: true);
            n += AppendListExclusion(sb, "SHA1",             hashes, nullable: true);
            n += AppendListExclusion(sb, "SHA256",           hashes, nullable: true);
            // FileName is treated as always present, so no isempty guard is added. Every other
            // column keeps events that lack the field instead of dropping them.
            n += AppendListExclusion(sb, "FileName",         fileNames, nullable: false);
            n += AppendListExclusion(sb, "OriginalFileName", oFileNames, nullable: true);
            n += AppendListExclusion(sb, "InternalName",     internalNames, nullable: true);
            n += AppendListExclusion(sb, "FileDescription",  fileDescs, nullable: true);
            n += AppendListExclusion(sb, "ProductName",      productNames, nullable: true);
            n += AppendListExclusion(sb, "PublisherName",    pubNames, nullable: true);
            n += AppendListExclusion(sb, "IssuerTBSHash",    issuerHashes, nullable: true);

            sb.Append(PolicyExclusionMarkerEnd);
            // Returns empty when no column produced a clause, so a marker-only block with no
            // filters is never inserted.
            return n == 0 ? "" : sb.ToString();
        }

        static int AppendListExclusion(StringBuilder sb, string column, HashSet<string> values, bool nullable)
        {
            if (values.Count == 0) return 0;
            const int cap = 3000;
            var sample = values.Take(cap);
            // Each value becomes a verbatim KQL literal, where a single quote is written as two
            // quotes. For example, O'Brien becomes @'O''Brien'. Backslashes in paths and publisher
            // strings need no further escaping inside @'…'.
            var list = string.Join(", ", sample.Select(v => "@'" + v.Replace("'", "''") + "'"));
            if (nullable)
                sb.AppendLine($"| where isempty({column}) or {column} !in~ ({list})");
            else
                sb.AppendLine($"| where {column} !in~ ({list})");
            return 1;
        }

        /// <summary>
        /// Insert a generated block before the query's first consumer operator
        /// (summarize / top / project / take) after the last `;` statement, so
        /// the filter applies to the raw table columns. Without such an operator
        /// the block is appended at the end.
        /// </summary>
        static string InsertPolicyExclusionBlock(string query, string block)
        {
            // An empty or whitespace-only query yields just the block. The device path skips this
            // case itself before calling here.
            if (string.IsNullOrWhiteSpace(query)) return block;

            int lastClauseEnd = 0;
            // Only a semicolon that ends its line counts as a statement boundary. The search for a
            // consumer operator starts after the last one, so a summarize or project inside an
            // earlier let statement is never chosen as the split point.
            foreach (Match m in Regex.Matches(query, @";[ \t]*\r?\n"))
                lastClauseEnd = m.Index + m.Length;

            Match? consumer = null;
            foreach (var pat in new[] { @"^\s*\|\s*summarize\b", @"^\s*\|\s*top\b",
                                        @"^\s*\|\s*project\b",   @"^\s*\|\s*take\b" })
            {
                // With Multiline, ^ matches at each line start, so the operator must open its own
                // pipe line. The earliest match among the four patterns wins, whatever order they
                // are listed in.
                var m = new Regex(pat, RegexOptions.Multiline).Match(query, lastClauseEnd);
                if (m.Success && (consumer == null || m.Index < consumer.Index))
                    consumer = m;
            }

            if (consumer == null || !consumer.Success)
                return query.TrimEnd() + Environment.NewLine + block + Environment.NewLine;

            var splitAt = consumer.Index;
            // Trailing whitespace of the head is trimmed and exactly one newline is added, so
            // repeated strip-and-insert cycles do not pile up blank lines before the block.
            var head = query[..splitAt].TrimEnd() + Environment.NewLine;
            var tail = query[splitAt..];
            return head + block + Environment.NewLine + tail;
        }

        // ─────────────────────────────────────────────────────────────────
        //  VENDOR / PRODUCT FILTER
        //
        //  Adds a fetched catalogue of the tenant's vendors and products
        //  (PublisherName + ProductName) plus an include-or-exclude toggle.
        //  The selected vendor / product set is applied to the Advanced
        //  Hunting KQL as one of two strategies:
        //
        //   - **Include mode** — the query is restricted to ONLY events
        //     whose PublisherName / ProductName is in the selected list.
        //   - **Exclude mode** — events from the selected vendors / products
        //     are filtered OUT of the query.
        //
        //  The block uses its own begin/end markers so it can be stripped
        //  independently when the toggle goes off.
        //
        //  Fetch lookback uses LookbackDays and takes up to 5000 rows. The
        //  customer sees the row-count and the fetched-at timestamp so
        //  there are no surprises.
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Wall-clock timestamp of the last successful catalogue fetch.
        /// Surfaced on the Advanced Hunting page so the customer knows
        /// how stale the picked list is.
        /// </summary>
        public DateTime? VendorCatalogFetchedUtc
        {
            get => _vendorCatalogFetchedUtc;
            private set
            {
                // Dependent display strings are only re-raised on a real change.
                if (_vendorCatalogFetchedUtc != value)
                {
                    _vendorCatalogFetchedUtc = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(VendorCatalogFetchedDisplay));
                    OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
                }
            }
        }

        /// <summary>
        /// Human-readable version of <see cref="VendorCatalogFetchedUtc"/> for
        /// the UI — "Last fetched 12 min ago" / "Last fetched 2 hr ago" /
        /// "Never fetched".
        /// </summary>
        public string VendorCatalogFetchedDisplay
        {
            get
            {
                if (!_vendorCatalogFetchedUtc.HasValue) return "Never fetched";
                var age = DateTime.UtcNow - _vendorCatalogFetchedUtc.Value;
                // Thresholds are checked smallest first. Values are truncated, so 119 minutes
                // shows as "1 hr ago".
                if (age.TotalSeconds < 60)    return "Last fetched just now";
                if (age.TotalMinutes < 60)    return $"Last fetched {(int)age.TotalMinutes} min ago";
                if (age.TotalHours < 24)      return $"Last fetched {(int)age.TotalHours} hr ago";
                return $"Last fetched {(int)age.TotalDays} day(s) ago";
            }
        }

        /// <summary>
        /// Summary string for the vendor-picker label,
        /// e.g. "187 vendors · 1,234 products · 3 selected".
        /// </summary>
        public string VendorCatalogSummaryDisplay
        {
            get
            {
                if (VendorProducts.Count == 0)
                    return "No catalog loaded yet.";

                // Names are counted distinct ignoring case, and blank names are excluded. Null is
                // mapped to empty so Distinct sees no nulls.
                int vendors  = VendorProducts.Select(v => v.PublisherName ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count(s => !string.IsNullOrWhiteSpace(s));
                int products = VendorProducts.Select(v => v.ProductName   ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count(s => !string.IsNullOrWhiteSpace(s));
                int selected = VendorProducts.Count(v => v.IsSelected);

                return $"{vendors:N0} vendors · {products:N0} products · {selected:N0} selected";
            }
        }

        /// <summary>
        /// True once a catalogue is loaded — used by the UI to swap the
        /// empty-state placeholder.
        /// </summary>
        public bool HasVendorCatalog => VendorProducts.Count > 0;

        /// <summary>
        /// When true, the KQL is restricted to ONLY events
        /// whose PublisherName / ProductName is in <see cref="VendorProducts"/>
        /// where IsSelected = true. Mutually exclusive with
        /// <see cref="ExcludeVendorProductFilter"/>.
        /// </summary>
        public bool IncludeVendorProductFilter
        {
            get => _includeVendorProductFilter;
            set
            {
                if (_includeVendorProductFilter != value)
                {
                    _includeVendorProductFilter = value;
                    // Include and exclude are kept mutually exclusive. The backing field of the
                    // other mode is cleared directly, so its setter does not run a second persist
                    // and rewrite.
                    if (value && _excludeVendorProductFilter)
                    {
                        _excludeVendorProductFilter = false;
                        OnPropertyChanged(nameof(ExcludeVendorProductFilter));
                    }
                    OnPropertyChanged();
                    PersistPrefs();
                    ApplyVendorProductFilterToKql();
                }
            }
        }

        /// <summary>
        /// When true, the KQL excludes any event whose
        /// PublisherName / ProductName is in <see cref="VendorProducts"/>
        /// where IsSelected = true.  Mutually exclusive with
        /// <see cref="IncludeVendorProductFilter"/>.
        /// </summary>
        public bool ExcludeVendorProductFilter
        {
            get => _excludeVendorProductFilter;
            set
            {
                if (_excludeVendorProductFilter != value)
                {
                    _excludeVendorProductFilter = value;
                    // This mirrors the include setter. Only one mode can be on after any
                    // assignment.
                    if (value && _includeVendorProductFilter)
                    {
                        _includeVendorProductFilter = false;
                        OnPropertyChanged(nameof(IncludeVendorProductFilter));
                    }
                    OnPropertyChanged();
                    PersistPrefs();
                    ApplyVendorProductFilterToKql();
                }
            }
        }

        public ICommand FetchVendorCatalogCommand { get; private set; } = null!;
        public ICommand ApplyVendorProductFilterCommand { get; private set; } = null!;

        /// <summary>
        /// Restrict the query to the devices the analyst names (comma / newline separated,
        /// OR'd together). Empty = every device.
        /// </summary>
        public string DeviceFilter
        {
            get => _deviceFilter;
            set
            {
                // Null is normalised to empty so the equality check and the split below never see
                // null.
                if (value == null) value = "";
                if (_deviceFilter == value) return;
                _deviceFilter = value;
                OnPropertyChanged();
                // Rewrite the query so the restriction lands in the KQL itself and is
                // visible/editable.
                ApplyDeviceFilterToKql();
            }
        }

        public void ApplyDeviceFilterToKql()
        {
            var sql = KqlQuery ?? "";

            // Always strip any existing device block first - the same "always
            // strip, then re-inject from the current value" pattern the policy
            // exclusion block uses - so the editor tracks the box text.
            var stripped = _deviceFilterRegex.Replace(sql, "");

            // Space, comma, semicolon, tab and newlines all separate names. Quotes are doubled for
            // the @'…' literal. The result is deduplicated ignoring case and capped at 100 names.
            var names = (_deviceFilter ?? "")
                .Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim().Replace("'", "''"))
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToList();

            // A blank query gets no device block, because a bare where clause without a table
            // would not be a runnable query.
            if (names.Count == 0 || string.IsNullOrWhiteSpace(stripped))
            {
                // No device restriction: only a real change if we actually stripped
                // a block that was sitting in the editor from a prior inject.
                if (stripped != sql) KqlQuery = stripped;
                return;
            }

            // Exact match, or the FQDN that starts with the short name.
            // Uses startswith (not has) so 'pc1' never sweeps in 'pc10'.
            var predicate = string.Join(" or ",
                names.Select(n => $"DeviceName =~ @'{n}' or DeviceName startswith @'{n}.'"));

            var block = new StringBuilder();
            block.AppendLine(DeviceFilterMarkerBegin);
            block.AppendLine($"// Only {names.Count} device(s): {string.Join(", ", names)}. "
                + "Clear the Device box to query every device.");
            block.AppendLine($"| where {predicate}");
            block.Append(DeviceFilterMarkerEnd);

            // InsertPolicyExclusionBlock places the clause BEFORE the consumer operator.
            // DeviceName is a table column, so an early filter is cheaper than filtering
            // the aggregated output.
            var updated = InsertPolicyExclusionBlock(stripped, block.ToString());
            // This comparison covers both the inserted block and a removed block, so an unchanged
            // query raises no notification.
            if (updated != sql) KqlQuery = updated;
        }

        /// <summary>
        /// Reload an earlier-fetched catalogue from disk, restoring selections.
        /// </summary>
        void LoadVendorCatalogFromCache()
        {
            var cached = VendorCatalogService.LoadCache();
            if (cached == null) return;

            var publishers = new HashSet<string>(_prefs.SelectedPublisherNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var products   = new HashSet<string>(_prefs.SelectedProductNames   ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            VendorProducts.Clear();
            foreach (var e in cached.Entries)
            {
                // A cached entry is reselected when either its publisher or its product was saved,
                // so picking one vendor reselects all of that vendor's rows.
                e.IsSelected = (!string.IsNullOrWhiteSpace(e.PublisherName) && publishers.Contains(e.PublisherName))
                            || (!string.IsNullOrWhiteSpace(e.ProductName)   && products.Contains(e.ProductName));
                VendorProducts.Add(e);
            }
            VendorCatalogFetchedUtc = cached.FetchedUtc;
            OnPropertyChanged(nameof(HasVendorCatalog));
            OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
        }

        async Task FetchVendorCatalogAsync()
        {
            // Without sign-in, the method returns before IsBusy is set, so there is nothing to
            // reset.
            if (!IsAuthenticated)
            {
                StatusMessage = "Sign in before fetching the vendor / product catalog.";
                return;
            }

            IsBusy = true;
            try
            {
                StatusMessage = "Fetching vendor / product catalog from Advanced Hunting…";
                // The fetch is capped at 5000 rows over the current LookbackDays.
                var result = await _vendorCatalog.FetchAsync(_ah, LookbackDays, 5000);

                if (!result.Success)
                {
                    StatusMessage = "Vendor catalog fetch failed: " + result.ErrorMessage;
                    return;
                }

                // Preserve any selections we already had loaded so a
                // refresh doesn't silently wipe out the analyst's picks.
                var prevPublishers = new HashSet<string>(
                    VendorProducts.Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.PublisherName))
                                  .Select(v => v.PublisherName!),
                    StringComparer.OrdinalIgnoreCase);
                var prevProducts = new HashSet<string>(
                    VendorProducts.Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.ProductName))
                                  .Select(v => v.ProductName!),
                    StringComparer.OrdinalIgnoreCase);

                VendorProducts.Clear();
                // Entries are shown with the most devices first. The cache stores them in fetch
                // order.
                foreach (var e in result.Entries.OrderByDescending(e => e.DeviceCount))
                {
                    e.IsSelected = (!string.IsNullOrWhiteSpace(e.PublisherName) && prevPublishers.Contains(e.PublisherName)) ||
                                   (!string.IsNullOrWhiteSpace(e.ProductName)   && prevProducts.Contains(e.ProductName));
                    VendorProducts.Add(e);
                }
                VendorCatalogFetchedUtc = result.FetchedUtc;
                OnPropertyChanged(nameof(HasVendorCatalog));
                OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));

                VendorCatalogService.SaveCache(new VendorCatalogService.CachedCatalog
                {
                    FetchedUtc = result.FetchedUtc,
                    Entries    = result.Entries,
                });

                StatusMessage = $"Fetched {result.RowCount:N0} vendor / product row(s). "
                              + "Open the Vendor / product picker to include or exclude them in the KQL.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Vendor catalog fetch failed: " + ex.Message;
            }
            finally
            {
                // IsBusy is cleared in finally, so a failed or early-returning fetch does not
                // leave the UI locked.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Re-renders the existing KQL so the current vendor / product
        /// restriction lands without losing any hand-edits the analyst has
        /// applied (mirrors the policy exclusion flow). Preferences are
        /// persisted afterwards.
        /// </summary>
        public void ApplyVendorProductFilterToKql()
        {
            var sql = KqlQuery ?? "";
            var stripped = _vendorFilterRegex.Replace(sql, "");

            // With neither mode on, the vendor block is stripped and nothing is reinserted.
            if (!IncludeVendorProductFilter && !ExcludeVendorProductFilter)
            {
                if (stripped != sql) KqlQuery = stripped;
                OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
                return;
            }

            // Read the current selection from the VendorProducts collection.
            var publishers = VendorProducts
                .Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.PublisherName))
                .Select(v => v.PublisherName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var products = VendorProducts
                .Where(v => v.IsSelected && !string.IsNullOrWhiteSpace(v.ProductName))
                .Select(v => v.ProductName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A mode is on but nothing is selected. The block is removed instead of emitting an
            // empty filter.
            if (publishers.Count == 0 && products.Count == 0)
            {
                if (stripped != sql) KqlQuery = stripped;
                OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
                return;
            }

            var include = IncludeVendorProductFilter;
            var block = new StringBuilder();
            block.AppendLine(VendorFilterMarkerBegin);
            block.AppendLine(include
                ? $"// Restricts the query to {publishers.Count} vendor(s) and {products.Count} product(s) you picked. "
                  + "Toggle off in the Advanced & KQL drawer to remove."
                : $"// Excludes {publishers.Count} vendor(s) and {products.Count} product(s) you picked. "
                  + "Toggle off in the Advanced & KQL drawer to remove.");

            // `in~` / `!in~` are case-insensitive — same machinery the policy
            // exclusion layer uses.
            if (include && publishers.Count > 0 && products.Count > 0)
            {
                // Include mode keeps an event whose vendor and product were picked together, or
                // whose vendor (or product) was picked on a row that names nothing else.
                var picked = VendorProducts.Where(v => v.IsSelected).ToList();
                static string List(IEnumerable<string?> values) => string.Join(", ", values
                    .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3000).Select(v => "@'" + v!.Replace("'", "''") + "'"));
                var both = picked.Where(v => !string.IsNullOrWhiteSpace(v.PublisherName) && !string.IsNullOrWhiteSpace(v.ProductName)).ToList();
                var vendorOnly = List(picked.Where(v => string.IsNullOrWhiteSpace(v.ProductName)).Select(v => v.PublisherName));
                var productOnly = List(picked.Where(v => string.IsNullOrWhiteSpace(v.PublisherName)).Select(v => v.ProductName));
                var clauses = new List<string>();
                if (both.Count > 0)
                    clauses.Add($"(PublisherName in~ ({List(both.Select(v => v.PublisherName))}) and ProductName in~ ({List(both.Select(v => v.ProductName))}))");
                if (vendorOnly.Length > 0) clauses.Add($"PublisherName in~ ({vendorOnly})");
                if (productOnly.Length > 0) clauses.Add($"ProductName in~ ({productOnly})");
                block.AppendLine("| where " + string.Join(" or ", clauses));
            }
            else
            {
                AppendVendorClause(block, "PublisherName", publishers, include);
                AppendVendorClause(block, "ProductName", products, include);
            }
            block.Append(VendorFilterMarkerEnd);

            // This shares the insertion logic, so the vendor block also lands before the first
            // consumer operator.
            KqlQuery = InsertPolicyExclusionBlock(stripped, block.ToString());
            OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
            PersistPrefs();
        }
        static void AppendVendorClause(StringBuilder sb, string column, List<string> values, bool include)
        {
            if (values.Count == 0) return;
            const int cap = 3000;
            var sample = values.Take(cap);
            var list = string.Join(", ", sample.Select(v => "@'" + v.Replace("'", "''") + "'"));
            if (include)
                sb.AppendLine($"| where isnotempty({column}) and {column} in~ ({list})");
            else
                sb.AppendLine($"| where isempty({column}) or {column} !in~ ({list})");
        }

        /// <summary>
        /// Drawer state for the Policies expander. Transient — not persisted.
        /// </summary>
        public bool IsPoliciesPanelExpanded
        {
            get => _isPoliciesPanelExpanded;
            set
            {
                if (_isPoliciesPanelExpanded != value)
                {
                    _isPoliciesPanelExpanded = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
