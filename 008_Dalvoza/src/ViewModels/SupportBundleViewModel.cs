/*
 * Turns one MpSupportAnalysisResult into bindable collections for a support-bundle screen, and
 * keeps a filtered event list in step with the user's filter settings. PopulateAnalysis empties
 * every collection and rebuilds keyword counts, policy conflicts, anomalies and
 * scan-to-system-state correlations. It then copies files, the registry sample and event log
 * summaries, and finally derives the header totals from the built summaries and anomalies. Events
 * are loaded newest first into EventLogEntries. ApplyEventFilters rebuilds FilteredEventLogEntries
 * from that list whenever the search text, provider filter or any level checkbox changes, and each
 * setter raises PropertyChanged before refiltering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Dalvoza.Services;
using Dalvoza.Models;

namespace Dalvoza.ViewModels
{
    public class SupportBundleViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public ObservableCollection<KeywordSummary> KeywordSummaries { get; } = new();
        public ObservableCollection<ScanCorrelation> ScanCorrelations { get; } = new();
        public ObservableCollection<PolicyConflict> PolicyConflicts { get; } = new();
        public ObservableCollection<Anomaly> Anomalies { get; } = new();
        public ObservableCollection<MpSupportEventRecord> EventLogEntries { get; } = new();
        /// <summary>
        /// Only ApplyEventFilters fills this, from EventLogEntries, and it holds at most 100000
        /// entries.
        /// </summary>
        public ObservableCollection<MpSupportEventRecord> FilteredEventLogEntries { get; } = new();
        public ObservableCollection<MpSupportFileEntry> MpSupportFiles { get; } = new();
        public ObservableCollection<MpSupportRegistryValue> MpSupportRegistrySample { get; } = new();
        public ObservableCollection<MpSupportEventLogSummary> MpSupportEventLogs { get; } = new();

        private string _eventSearchText = "";
        private int _totalErrors;
        private int _totalWarnings;
        private int _totalCritical;
        /// <summary>
        /// These defaults match what ClearEventFiltersCommand restores, so only Error-level events
        /// are shown until another level is turned on.
        /// </summary>
        private bool _showErrors = true;
        private bool _showWarnings;
        private bool _showInfo;
        private string _providerFilter = "";
        private RelayCommand? _clearEventFiltersCommand;

        public int TotalErrors { get => _totalErrors; set { _totalErrors = value; OnPropertyChanged(); } }
        public int TotalWarnings { get => _totalWarnings; set { _totalWarnings = value; OnPropertyChanged(); } }
        public int TotalCritical { get => _totalCritical; set { _totalCritical = value; OnPropertyChanged(); } }

        /// <summary>
        /// Whitespace-only text counts as no search; otherwise the trimmed term is matched against
        /// message, provider and event id.
        /// </summary>
        public string EventSearchText
        {
            get => _eventSearchText;
            set
            {
                _eventSearchText = value;
                OnPropertyChanged();
                ApplyEventFilters();
            }
        }

        /// <summary>
        /// The count is computed from the collection, so PopulateAnalysis raises its change
        /// notification by hand after filling the sample.
        /// </summary>
        public int RegistrySampleCount => MpSupportRegistrySample.Count;

        public bool ShowErrors
        {
            get => _showErrors;
            set
            {
                _showErrors = value;
                OnPropertyChanged();
                ApplyEventFilters();
            }
        }

        public bool ShowWarnings
        {
            get => _showWarnings;
            set
            {
                _showWarnings = value;
                OnPropertyChanged();
                ApplyEventFilters();
            }
        }

        public bool ShowInfo
        {
            get => _showInfo;
            set
            {
                _showInfo = value;
                OnPropertyChanged();
                ApplyEventFilters();
            }
        }

        public string ProviderFilter
        {
            get => _providerFilter;
            set
            {
                _providerFilter = value;
                OnPropertyChanged();
                ApplyEventFilters();
            }
        }

        /// <summary>
        /// The command is created once, on first access. Each assignment goes through a setter, so
        /// a reset runs ApplyEventFilters five times, ending with errors only and no text filters.
        /// </summary>
        public System.Windows.Input.ICommand ClearEventFiltersCommand =>
            _clearEventFiltersCommand ??= new RelayCommand(_ =>
            {
                EventSearchText = "";
                ProviderFilter = "";
                ShowErrors = true;
                ShowWarnings = false;
                ShowInfo = false;
            });

        /// <summary>
        /// Clearing all nine collections first makes a repeated call replace the previous result
        /// rather than append to it. RecomputeAggregates must stay last because it reads
        /// KeywordSummaries and Anomalies. A null snapshot sequence leaves ScanCorrelations empty.
        /// </summary>
        public void PopulateAnalysis(MpSupportAnalysisResult result, IEnumerable<SystemStateSnapshot>? systemSnapshots = null)
        {
            KeywordSummaries.Clear();
            ScanCorrelations.Clear();
            PolicyConflicts.Clear();
            Anomalies.Clear();
            EventLogEntries.Clear();
            FilteredEventLogEntries.Clear();
            MpSupportFiles.Clear();
            MpSupportRegistrySample.Clear();
            MpSupportEventLogs.Clear();

            BuildKeywordSummaries(result);
            BuildPolicyConflicts(result);
            BuildAnomalies(result);
            BuildScanCorrelations(result, systemSnapshots);
            LoadEventEntries(result);

            foreach (var f in result.Files) MpSupportFiles.Add(f);
            foreach (var rv in result.RegistrySample) MpSupportRegistrySample.Add(rv);
            OnPropertyChanged(nameof(RegistrySampleCount));
            foreach (var es in result.EventLogs) MpSupportEventLogs.Add(es);

            RecomputeAggregates();
        }

        private void BuildKeywordSummaries(MpSupportAnalysisResult r)
        {
            // Counts matching lines, not occurrences: a line holding both "error" and "Errors"
            // adds 1 to Error. The match is a case-insensitive substring test, so "Scanning" also
            // counts under Scan.
            var keywords = new[] { "Error", "Warning", "Scan", "Signature" };
            var corpus = new List<string>();
            // Each issue contributes one line, its title and detail joined by a space.
            corpus.AddRange(r.Issues.Select(i => i.Title + " " + i.Detail));
            corpus.AddRange(r.Detections.Select(d => d.Raw));
            corpus.AddRange(r.LogErrors.Select(e => e.Raw));

            foreach (var kw in keywords)
            {
                int count = corpus.Count(l => l.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
                KeywordSummaries.Add(new KeywordSummary { Keyword = kw, Count = count });
            }
        }

        private void BuildPolicyConflicts(MpSupportAnalysisResult r)
        {
            // Each entry maps a setting to its expected value, a test on the result, a reason, and
            // the observed value shown when the test passes.
            var expected = new Dictionary<string, (string definedValue, Func<MpSupportAnalysisResult, bool> predicate, string reason, string? overrideValue)>
            {
                ["RealTimeProtection"] = ("Enabled", res => res.RealTimeProtectionDisabled, "Realtime protection disabled.", "Disabled"),
                ["IOAV"] = ("Enabled", res => res.IoavDisabled, "IOAV disabled.", "Disabled"),
                ["ScriptScanning"] = ("Enabled", res => res.ScriptScanningDisabled, "Script scanning disabled.", "Disabled"),
                ["ArchiveScanning"] = ("Enabled", res => res.ArchiveScanningDisabled, "Archive scanning disabled.", "Disabled"),
                ["TamperProtection"] = (
                    "1",
                    res => res.TamperProtectionValue != null && res.TamperProtectionValue != "1",
                    "Tamper Protection not enforced.",
                    r.TamperProtectionValue
                ),
                ["SignatureAgeHours"] = (
                    "<=48",
                    res => res.SignatureAgeHours.HasValue && res.SignatureAgeHours > 48,
                    "Signatures older than 48h.",
                    r.SignatureAgeHours?.ToString("0")
                )
            };

            foreach (var kv in expected)
            {
                // Each predicate receives the same result object that supplied the captured
                // override values.
                if (kv.Value.predicate(r))
                {
                    PolicyConflicts.Add(new PolicyConflict
                    {
                        Setting = kv.Key,
                        DefinedValue = kv.Value.definedValue,
                        OverrideValue = kv.Value.overrideValue ?? "(n/a)",
                        ConflictReason = kv.Value.reason
                    });
                }
            }
        }

        private void BuildAnomalies(MpSupportAnalysisResult r)
        {
            // Severity strings are compared literally later, and RecomputeAggregates counts only
            // "Critical".
            if (r.RealTimeProtectionDisabled)
                AddAnomaly("Realtime Protection Disabled", "Registry indicates DisableRealtimeMonitoring=1.", "Critical");
            // The else-if keeps at most one signature anomaly per result: 200 hours gives Critical
            // only, 60 hours gives Warning, and 48 hours or a null age gives none.
            if (r.SignatureAgeHours > 168)
                AddAnomaly("Very Stale Signatures", $"Age ≈ {r.SignatureAgeHours:0}h.", "Critical");
            else if (r.SignatureAgeHours > 48)
                AddAnomaly("Stale Signatures", $"Age ≈ {r.SignatureAgeHours:0}h.", "Warning");
            // The full-scan gap uses the same tiering: above 45 days is Critical, and above 21 up
            // to 45 days is Warning.
            if (r.LastFullScanUtcGapDays > 45)
                AddAnomaly("Full Scan Neglected", $"Gap ≈ {r.LastFullScanUtcGapDays:0} days.", "Critical");
            else if (r.LastFullScanUtcGapDays > 21)
                AddAnomaly("Full Scan Gap", $"Gap ≈ {r.LastFullScanUtcGapDays:0} days.", "Warning");
            if (r.LogErrors.Count > 30)
                AddAnomaly("High Error Volume", $"{r.LogErrors.Count} error lines in logs.", "Warning");
            // Adds the Defender and Security tamper counts across every provider; an empty stats
            // list sums to 0 and adds no anomaly.
            int tamperTotals = r.EventProviderStats.Sum(s => s.DefenderTamperEvents + s.SecurityTamperEvents);
            if (tamperTotals > 0)
                AddAnomaly("Tamper Attempts", $"{tamperTotals} tamper-related events detected.", "Warning");
            // Raises an Info anomaly when auditing has produced events but no block event was
            // recorded.
            if (r.CodeIntegrityBlockEventsTotal() == 0 && r.CodeIntegrityAuditEventsTotal() > 0)
                AddAnomaly("Code Integrity Audit Only", "Audit events present but no enforced blocks.", "Info");
        }

        private void BuildScanCorrelations(MpSupportAnalysisResult r, IEnumerable<SystemStateSnapshot>? snapshots)
        {
            // With no snapshots there is nothing to correlate, so ScanCorrelations stays as
            // PopulateAnalysis left it, empty.
            if (snapshots == null) return;
            // Sorting ascending means ties in FindNearestSnapshot resolve to the earliest
            // snapshot.
            var list = snapshots.OrderBy(s => s.TimestampUtc).ToList();
            var scanTimes = new List<(DateTime time, string type)>();
            if (r.LastQuickScanUtc.HasValue) scanTimes.Add((r.LastQuickScanUtc.Value, "Quick Scan"));
            if (r.LastFullScanUtc.HasValue) scanTimes.Add((r.LastFullScanUtc.Value, "Full Scan"));
            // Detections without a timestamp are skipped.
            foreach (var det in r.Detections.Where(d => d.TimeUtc.HasValue))
                scanTimes.Add((det.TimeUtc!.Value, "Detection"));

            // Correlations are added in chronological order, and a time with no snapshot within 15
            // minutes adds no row.
            foreach (var st in scanTimes.OrderBy(s => s.time))
            {
                var snap = FindNearestSnapshot(list, st.time, TimeSpan.FromMinutes(15));
                if (snap == null) continue;
                ScanCorrelations.Add(new ScanCorrelation
                {
                    ScanTimestamp = st.time,
                    ScanType = st.type,
                    BatteryState = snap.BatteryState,
                    NetworkState = snap.NetworkState
                });
            }
        }

        /// <summary>
        /// Linear search for the snapshot closest to targetUtc, before or after it, no further away
        /// than maxDistance. The strict less-than keeps the first of equally close snapshots.
        /// Example with a 15-minute limit: for a target of 10:00, snapshots at 09:50 (600 s) and
        /// 10:20 (1200 s, over 900 s) give 09:50. If no snapshot lies within 900 s, the result is
        /// null.
        /// </summary>
        private static SystemStateSnapshot? FindNearestSnapshot(List<SystemStateSnapshot> snapshots, DateTime targetUtc, TimeSpan maxDistance)
        {
            SystemStateSnapshot? best = null;
            double bestDiff = double.MaxValue;
            foreach (var s in snapshots)
            {
                var diff = Math.Abs((s.TimestampUtc - targetUtc).TotalSeconds);
                if (diff < bestDiff && diff <= maxDistance.TotalSeconds)
                {
                    bestDiff = diff;
                    best = s;
                }
            }
            return best;
        }

        private void RecomputeAggregates()
        {
            // TotalErrors and TotalWarnings are keyword line counts over issues, detections and
            // log errors, not counts of event-log entries.
            TotalErrors = KeywordSummaries.FirstOrDefault(k => k.Keyword == "Error")?.Count ?? 0;
            TotalWarnings = KeywordSummaries.FirstOrDefault(k => k.Keyword == "Warning")?.Count ?? 0;
            TotalCritical = Anomalies.Count(a => a.Severity == "Critical");
        }

        /// <summary>
        /// Sums block events over all provider stats, giving zero for an empty list.
        /// </summary>
        private int CodeIntegrityBlockEventsTotal(MpSupportAnalysisResult r)
            => r.EventProviderStats.Sum(s => s.CodeIntegrityBlockEvents);

        private int CodeIntegrityAuditEventsTotal(MpSupportAnalysisResult r)
            => r.EventProviderStats.Sum(s => s.CodeIntegrityAuditEvents);

        private void LoadEventEntries(MpSupportAnalysisResult r)
        {
            // Newest first; FilteredEventLogEntries keeps this order because the filters only
            // remove entries.
            foreach (var ev in r.AllEvents.OrderByDescending(e => e.TimeCreatedUtc))
                EventLogEntries.Add(ev);
            // Filters with whatever settings are current, so a newly loaded result opens with the
            // previous filter choices.
            ApplyEventFilters();
        }

        private void ApplyEventFilters()
        {
            FilteredEventLogEntries.Clear();
            IEnumerable<MpSupportEventRecord> q = EventLogEntries;

            if (!string.IsNullOrWhiteSpace(EventSearchText))
            {
                var term = EventSearchText.Trim();
                // A null message or provider counts as no match. The event id match is ordinal and
                // case-sensitive on the id's text, so the term "50" matches id 5007.
                q = q.Where(e =>
                    (e.Message?.IndexOf(term, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (e.Provider?.IndexOf(term, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (e.EventId?.ToString().Contains(term) ?? false));
            }

            if (!string.IsNullOrWhiteSpace(ProviderFilter))
            {
                // The provider filter is a further case-insensitive substring test, applied after
                // the search term.
                q = q.Where(e => (e.Provider?.IndexOf(ProviderFilter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);
            }

            bool infoAllowed = ShowInfo;
            // The Critical level belongs to none of the three groups, so Critical events appear
            // only through the all-unchecked fallback below.
            q = q.Where(e =>
                (ShowErrors && e.Level.Equals("Error", StringComparison.OrdinalIgnoreCase)) ||
                (ShowWarnings && e.Level.Equals("Warning", StringComparison.OrdinalIgnoreCase)) ||
                (infoAllowed && (e.Level.Equals("Info", StringComparison.OrdinalIgnoreCase) ||
                                e.Level.Equals("Information", StringComparison.OrdinalIgnoreCase) ||
                                e.Level.Equals("Informational", StringComparison.OrdinalIgnoreCase) ||
                                e.Level.Equals("Verbose", StringComparison.OrdinalIgnoreCase) ||
                                e.Level.Equals("Unknown", StringComparison.OrdinalIgnoreCase)))
            );

            // With every level unchecked, the whole loaded list is shown, and the search and
            // provider filters are dropped as well.
            if (!ShowErrors && !ShowWarnings && !ShowInfo)
                q = EventLogEntries;

            // Caps how many entries are copied into the bound collection; matches beyond the cap
            // are left out.
            const int displayCap = 100000;
            foreach (var e in q.Take(displayCap))
                FilteredEventLogEntries.Add(e);
        }

        private void AddAnomaly(string title, string detail, string sev)
        {
            // Severity is one of "Critical", "Warning" or "Info", as passed by BuildAnomalies.
            Anomalies.Add(new Anomaly { Title = title, Detail = detail, Severity = sev });
        }
    }
}
