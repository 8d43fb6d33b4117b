/*
 * Builds the curated health checklist for the Home dashboard from the main view model's current
 * state. Build reads the Defender status, the loaded support bundle (which may be null) and other
 * view-model collections. It passes them to a fixed set of evaluators, each returning a
 * HealthCheckResult with severity, verdict, detail and recommendation. It then orders the results
 * worst-first, tallies them by severity, and returns a HealthSnapshot that derives a percentage,
 * an overall severity and a grade from those tallies. HealthCheckResult raises property-change
 * notifications so bound views refresh when its mutable fields are reassigned. The support-bundle
 * pillar appears only when a bundle is loaded.
 */
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// A single curated health pillar shown in the Home dashboard checklist.
/// Aggregates the underlying raw Defender fields into a small, plain-English set of
/// "is this part of my defensive stack healthy?" checks.
/// </summary>
public sealed class HealthCheckResult : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// These defaults make a freshly created result read as Unknown with empty detail and
    /// recommendation until an evaluator assigns them. Branches that never set Detail or
    /// Recommendation leave them empty.
    /// </summary>
    private HealthSeverity _severity = HealthSeverity.Unknown;
    private string _verdict = "Unknown";
    private string _detail = "";
    private string _recommendation = "";

    /// <summary>
    /// Pillar, Category, IconGlyph and NavigateTag are init-only, so each evaluator fixes them in
    /// its object initializer. Only the four notifying properties below can change afterwards.
    /// </summary>
    public string Pillar { get; init; } = "";
    public string Category { get; init; } = "";
    public string IconGlyph { get; init; } = "ShieldCheckmark24";

    /// <summary>Navigation tag associated with this check.</summary>
    public string? NavigateTag { get; init; }

    public HealthSeverity Severity
    {
        get => _severity;
        // Raises a second notification for SeverityDisplay because that text is computed from
        // Severity and has no setter of its own. Without it, a bound label would keep the old
        // text. The equality guard avoids firing notifications when the same value is reassigned.
        set { if (_severity != value) { _severity = value; OnPropertyChanged(); OnPropertyChanged(nameof(SeverityDisplay)); } }
    }
    public string Verdict { get => _verdict; set { if (_verdict != value) { _verdict = value; OnPropertyChanged(); } } }
    public string Detail { get => _detail; set { if (_detail != value) { _detail = value; OnPropertyChanged(); } } }
    public string Recommendation { get => _recommendation; set { if (_recommendation != value) { _recommendation = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Any value other than the three named ones, including Unknown itself, displays as "Unknown".
    /// </summary>
    public string SeverityDisplay => Severity switch
    {
        HealthSeverity.Good     => "OK",
        HealthSeverity.Warning  => "Warning",
        HealthSeverity.Critical => "Critical",
        _                       => "Unknown"
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when a setter calls this with no
    /// argument. That is why the Severity setter passes nameof(SeverityDisplay) explicitly for the
    /// derived property.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

/// <summary>
/// Computes the curated MDE health snapshot used by the Home dashboard.
/// </summary>
public static class MdeHealthSnapshotService
{
    public sealed record HealthSnapshot(
        IReadOnlyList<HealthCheckResult> Results,
        int GoodCount, int WarnCount, int CriticalCount, int UnknownCount)
    {
        public int Total => Results.Count;
        /// <summary>
        /// Good results count fully, warnings count half, and Critical and Unknown count zero. For
        /// example, 10 results with 6 good and 2 warnings give 100 * (6 + 1) / 10 = 70. An empty
        /// list returns 0 instead of dividing by zero.
        /// </summary>
        public double HealthPercent => Total == 0 ? 0 : (100.0 * (GoodCount + 0.5 * WarnCount) / Total);
        /// <summary>
        /// The worst severity present wins. Overall is Unknown only when no result is Good, Warning
        /// or Critical, for example when every check is Unknown or the list is empty.
        /// </summary>
        public HealthSeverity Overall
            => CriticalCount > 0 ? HealthSeverity.Critical
             : WarnCount     > 0 ? HealthSeverity.Warning
             : GoodCount     > 0 ? HealthSeverity.Good
             : HealthSeverity.Unknown;
        public string OverallGrade => Overall switch
        {
            HealthSeverity.Good     => "Healthy",
            HealthSeverity.Warning  => "Needs attention",
            HealthSeverity.Critical => "Critical issues",
            _                       => "Unknown"
        };
    }

    /// <summary>Builds the snapshot from the latest MainViewModel state.</summary>
    public static HealthSnapshot Build(MainViewModel vm)
    {
        // Results are added in a fixed pillar order, then re-sorted: Critical, Warning, Unknown,
        // then Good or any other value, with ties broken by pillar name ignoring case. The
        // insertion order below therefore never reaches the UI.
        var results = new List<HealthCheckResult>();

        // Both values are passed down unchanged to the evaluators. The bundle may be null, and
        // each evaluator that reads it handles that case itself.
        var s = vm.DefenderStatus;
        var bundle = vm.CurrentMpSupport;

        // ── Defender AV pillars
        results.Add(EvalRtp(s));
        results.Add(EvalTamper(s));
        results.Add(EvalCloud(s));
        // Receives the bundle so a bundle-derived signature age can take priority over the status
        // value.
        results.Add(EvalSignatureAge(s, bundle));
        results.Add(EvalPlatformEngine(vm));
        results.Add(EvalScanRecency(s));

        // ── EDR & firewall & WDAC pillars
        results.Add(EvalEdr(vm));
        results.Add(EvalFirewall(vm));
        results.Add(EvalAppControl(vm));

        // ── Compliance / drift
        results.Add(EvalCompliance(vm));

        // ── Bundle analysis (only when one is loaded)
        if (bundle is not null)
            results.Add(EvalBundleFindings(vm));

        // Sort by severity descending, then alphabetical inside.
        var sorted = results
            .OrderBy(r => r.Severity switch
            {
                HealthSeverity.Critical => 0,
                HealthSeverity.Warning  => 1,
                HealthSeverity.Unknown  => 2,
                _                       => 3
            })
            .ThenBy(r => r.Pillar, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The per-severity counts are computed once here from the sorted list and stored on the
        // record. HealthPercent, Overall and OverallGrade all derive from these counts, not from
        // the results themselves.
        return new HealthSnapshot(
            sorted,
            GoodCount:     sorted.Count(r => r.Severity == HealthSeverity.Good),
            WarnCount:     sorted.Count(r => r.Severity == HealthSeverity.Warning),
            CriticalCount: sorted.Count(r => r.Severity == HealthSeverity.Critical),
            UnknownCount:  sorted.Count(r => r.Severity == HealthSeverity.Unknown));
    }

    // ── Evaluators ──────────────────────────────────────────────────────────

    private static HealthCheckResult EvalRtp(DefenderStatus s)
    {
        var r = new HealthCheckResult
        {
            Pillar     = "Real-Time Protection",
            Category   = "Defender AV",
            IconGlyph  = "ShieldCheckmark24",
            NavigateTag = "AVStatus",
        };
        // A null state becomes empty, so it reaches the Unknown branch below rather than throwing.
        var rtp = s.RealTimeProtection ?? "";
        // Only an exact match of "Enabled", "On" or "True", ignoring case, counts as on. Any other
        // non-blank text, such as "Off" or "Disabled", falls through to Critical.
        var enabled = rtp.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                   || rtp.Equals("On", StringComparison.OrdinalIgnoreCase)
                   || rtp.Equals("True", StringComparison.OrdinalIgnoreCase);

        // The blank check must come first. An empty string is not an enabled value, so without
        // this order an unreadable state would be reported as Critical instead of Unknown.
        if (string.IsNullOrWhiteSpace(rtp))
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            r.Detail   = "Could not read RTP state. WMI may be blocked or Defender service not running.";
            r.Recommendation = "Use Quick Actions → Restart WinDefend, then refresh.";
        }
        else if (enabled)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Enabled";
            r.Detail   = $"Running mode: {s.AMRunningMode}";
        }
        else
        {
            r.Severity = HealthSeverity.Critical;
            r.Verdict  = "Disabled";
            r.Detail   = $"Real-time scanning is OFF. Current state: \"{rtp}\".";
            r.Recommendation = "Set-MpPreference -DisableRealtimeMonitoring $false (Tamper Protection may block changes).";
        }
        return r;
    }

    private static HealthCheckResult EvalTamper(DefenderStatus s)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Tamper Protection",
            Category = "Defender AV",
            IconGlyph = "LockClosed24",
            NavigateTag = "AVStatus"
        };
        // Three-state value: true is Good, false is only a Warning, and null (not reported) is
        // Unknown.
        bool? protectedFlag = s.IsTamperProtected;
        if (protectedFlag is true)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Enabled";
            r.Detail   = "Defender settings are protected from local tampering.";
        }
        else if (protectedFlag is false)
        {
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = "Disabled";
            r.Detail   = "Tamper Protection is OFF; Defender settings can be modified by malware or local admins.";
            r.Recommendation = "Enable in Windows Security → Virus & threat protection, or via Intune.";
        }
        else
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            // The Unknown branch sets no Detail, so the card shows only the verdict and this
            // recommendation.
            r.Recommendation = "Confirm OS supports Tamper Protection (1903+).";
        }
        return r;
    }

    private static HealthCheckResult EvalCloud(DefenderStatus s)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Cloud-Delivered Protection",
            Category = "Defender AV",
            IconGlyph = "Cloud24",
            NavigateTag = "AVStatus"
        };
        // Null is normalised to empty so the blank test below catches both cases.
        var maps = s.CloudProtection ?? "";
        if (string.IsNullOrWhiteSpace(maps))
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            r.Recommendation = "Run Quick Actions → Validate MAPS.";
        }
        else if (maps.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
              || maps.Equals("On", StringComparison.OrdinalIgnoreCase)
              || maps.Equals("True", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike real-time protection, "Enabled" is matched as a substring here, while "On"
            // and "True" must match exactly. Any other non-blank value is a Warning, not Critical.
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Enabled";
            r.Detail   = $"MAPS: {maps}. Sample submission: {s.SampleSubmission}.";
        }
        else
        {
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = "Off";
            r.Detail   = $"MAPS reporting is \"{maps}\". Block-at-first-sight will not work.";
            r.Recommendation = "Set-MpPreference -MAPSReporting Advanced; ensure cloud endpoints are reachable.";
        }
        return r;
    }

    /// <summary>
    /// Evaluates signature age. Prefers bundle-derived age (hours) over the WMI value.
    /// </summary>
    private static HealthCheckResult EvalSignatureAge(DefenderStatus s, MpSupportAnalysisResult? bundle)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Security Intelligence Age",
            Category = "Defender AV",
            IconGlyph = "ArrowDownload24",
            NavigateTag = "AVStatus"
        };

        // The bundle's age, already in hours, wins whenever it is present. The status string is
        // parsed only when there is no bundle or the bundle has no age.
        double? hours = bundle?.SignatureAgeHours;
        if (hours is null && !string.IsNullOrWhiteSpace(s.AntivirusSignatureAge))
        {
            // The first space-separated token of the status value is read as a day count and
            // converted to hours. For example, "2 days" gives 2 * 24 = 48 hours. If the token does
            // not parse, hours stays null and the result is Unknown.
            var firstToken = s.AntivirusSignatureAge.Split(' ', StringSplitOptions.None).FirstOrDefault();
            if (double.TryParse(firstToken, out var d)) hours = d * 24.0;
        }

        if (hours is null)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            r.Recommendation = "Run Quick Actions → Update Signatures.";
            return r;
        }

        // Thresholds on days: up to 1 is Fresh, up to 3 is still Good, up to 7 is a Warning, and
        // beyond that is Critical. For example, 96 hours gives 4.0 days, which becomes a Warning
        // with verdict "4d old".
        var ageDays = hours.Value / 24.0;
        // The detail shows whole hours alongside days to one decimal, whichever source supplied
        // the value.
        r.Detail = $"Defender AV signatures are {hours:0}h ({ageDays:0.0}d) old.";

        if (ageDays <= 1.0)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Fresh";
        }
        else if (ageDays <= 3.0)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = $"{ageDays:0}d old";
        }
        else if (ageDays <= 7.0)
        {
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = $"{ageDays:0}d old";
            r.Recommendation = "Run Update Signatures soon.";
        }
        else
        {
            r.Severity = HealthSeverity.Critical;
            r.Verdict  = $"{ageDays:0}d old";
            r.Recommendation = "Update Signatures immediately. If failing, validate cloud connectivity.";
        }
        return r;
    }

    private static HealthCheckResult EvalPlatformEngine(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Platform & Engine Versions",
            Category = "Defender AV",
            IconGlyph = "Wrench24",
            NavigateTag = "AVStatus"
        };

        // The flags and detail text are read before the fetch check, so even the Unknown outcome
        // shows the current platform and engine status text.
        var platformOk = vm.PlatformUpToDate;
        var engineOk = vm.EngineUpToDate;
        r.Detail = $"Platform: {vm.PlatformStatusText}  •  Engine: {vm.EngineStatusText}";

        // The up-to-date flags are only trusted after the latest-version lookup succeeded. Any
        // other fetch state yields Unknown regardless of the flags.
        if (vm.LatestFetchState != Models.LatestFetchState.Success)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict = "Latest version not fetched";
            r.Recommendation = "Open Overview to retry the latest-version lookup.";
            return r;
        }

        if (platformOk && engineOk)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Up to date";
        }
        else if (!platformOk && !engineOk)
        {
            // Being behind on both counts is still only a Warning; this pillar never reports
            // Critical.
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = "Both behind";
            r.Recommendation = "Run Windows Update to refresh the Defender platform & engine.";
        }
        else
        {
            r.Severity = HealthSeverity.Warning;
            // Exactly one component is behind here, and the verdict names whichever one it is.
            r.Verdict  = platformOk ? "Engine behind" : "Platform behind";
            r.Recommendation = "Run Windows Update.";
        }
        return r;
    }

    private static HealthCheckResult EvalScanRecency(DefenderStatus s)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Scan Recency",
            Category = "Defender AV",
            IconGlyph = "Scan24",
            NavigateTag = "AVStatus"
        };

        var quickAge = s.QuickScanAgeDays;
        var fullAge  = s.FullScanAgeDays;

        // Unknown only when neither scan age is available. The early return guarantees at least
        // one age is non-null below.
        if (quickAge is null && fullAge is null)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            r.Recommendation = "Run Quick Actions → Quick Scan.";
            return r;
        }

        var quickStr = quickAge?.ToString() ?? "?";
        var fullStr  = fullAge?.ToString() ?? "?";
        r.Detail = $"Last Quick Scan: {quickStr}d ago  •  Last Full Scan: {fullStr}d ago";

        // The quick-scan age is used whenever present, even if the full scan is more recent, and
        // negative values are clamped to 0. When the quick age is null, the full-scan age is used
        // instead; the early return above guarantees it exists. For example, quick 12 and full 3
        // give 12, a Warning with verdict "12d ago".
        var bestScanDays = Math.Max(quickAge ?? int.MaxValue, 0);
        if (quickAge is null) bestScanDays = fullAge!.Value;

        // Thresholds: up to 7 days is Good, up to 30 is a Warning, and older is Critical.
        if (bestScanDays <= 7)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Recent";
        }
        else if (bestScanDays <= 30)
        {
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = $"{bestScanDays}d ago";
            r.Recommendation = "Run Quick Scan.";
        }
        else
        {
            r.Severity = HealthSeverity.Critical;
            r.Verdict  = $"{bestScanDays}d ago";
            r.Recommendation = "Run a Quick Scan now.";
        }
        return r;
    }

    private static HealthCheckResult EvalEdr(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "EDR Onboarding (Sense)",
            Category = "EDR",
            IconGlyph = "PlugConnected24",
            NavigateTag = "Diagnostics"
        };
        // Onboarding data comes only from the support bundle, so without a loaded bundle this
        // pillar is always Unknown.
        var state = vm.CurrentMpSupport?.SenseOnboardingState;
        var orgId = vm.CurrentMpSupport?.SenseOrgId;

        // Good requires that the state contains no "Not" anywhere and does contain "Onboarded" or
        // "Success". A value like "Not onboarded" therefore goes to Critical even though it
        // contains "Onboarded".
        if (string.IsNullOrWhiteSpace(state))
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            r.Detail   = "Load an MpSupport bundle (Diagnostics → Run) for onboarding telemetry.";
        }
        else if (!state.Contains("Not", StringComparison.OrdinalIgnoreCase)
              && (state.Contains("Onboarded", StringComparison.OrdinalIgnoreCase)
              || state.Contains("Success", StringComparison.OrdinalIgnoreCase)))
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "Onboarded";
            r.Detail   = string.IsNullOrWhiteSpace(orgId) ? "EDR sensor reporting." : $"Org: {orgId}";
        }
        else
        {
            r.Severity = HealthSeverity.Critical;
            // The raw onboarding state text becomes the verdict, so the card shows exactly what
            // the bundle reported.
            r.Verdict  = state;
            r.Detail   = "EDR sensor is not onboarded. Sense service may not be running or cloud unreachable.";
            r.Recommendation = "Run Quick Actions → Cloud Connectivity Test, then Restart Sense.";
        }
        return r;
    }

    private static HealthCheckResult EvalFirewall(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Firewall Profiles",
            Category = "Firewall",
            IconGlyph = "Globe24",
            NavigateTag = "FirewallPolicies"
        };
        var profiles = vm.FirewallProfileStatusesDisplay;
        // A null or empty profile list is Unknown, with no detail or recommendation.
        if (profiles is null || profiles.Count == 0)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "Unknown";
            return r;
        }

        // No disabled profiles is Good, every profile disabled is Critical, and a mix is a
        // Warning. For example, three profiles with one off gives the verdict "1 profile(s) Off".
        var disabledCount = profiles.Count(p => !p.Enabled);
        if (disabledCount == 0)
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = "All On";
            r.Detail   = string.Join(" • ", profiles.Select(p => $"{p.Profile}: On"));
        }
        else if (disabledCount == profiles.Count)
        {
            r.Severity = HealthSeverity.Critical;
            r.Verdict  = "All Off";
            r.Detail   = "Every firewall profile is disabled.";
            r.Recommendation = "Re-enable via netsh advfirewall set allprofiles state on (or Intune).";
        }
        else
        {
            r.Severity = HealthSeverity.Warning;
            r.Verdict  = $"{disabledCount} profile(s) Off";
            r.Detail   = string.Join(" • ", profiles.Select(p => $"{p.Profile}: {(p.Enabled ? "On" : "Off")}"));
            r.Recommendation = "Confirm the disabled profile is intentional for your network type.";
        }
        return r;
    }

    private static HealthCheckResult EvalAppControl(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Application Control (WDAC)",
            Category = "App Control",
            IconGlyph = "ShieldLock24",
            NavigateTag = "WdacPolicies"
        };
        // A null policy collection counts as zero. Zero policies is reported as Unknown rather
        // than a failure, and any positive count is Good without inspecting the policies.
        var count = vm.WdacPolicies?.Count ?? 0;
        if (count == 0)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "No active policies";
            r.Detail   = "No .cip policies were found in the CodeIntegrity active folder.";
            r.Recommendation = "If WDAC is not in scope, this is informational only.";
        }
        else
        {
            r.Severity = HealthSeverity.Good;
            r.Verdict  = $"{count} policies loaded";
        }
        return r;
    }

    private static HealthCheckResult EvalCompliance(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Configuration Compliance",
            Category = "Compliance",
            IconGlyph = "CheckmarkCircle24",
            NavigateTag = "Compliance"
        };
        // A null or empty item list is Unknown, and CompliancePercentage is not consulted in that
        // case.
        if ((vm.ComplianceItems?.Count ?? 0) == 0)
        {
            r.Severity = HealthSeverity.Unknown;
            r.Verdict  = "No baseline loaded";
            return r;
        }
        var pct = vm.CompliancePercentage;
        r.Detail = vm.ComplianceSummaryDisplay;
        // 95 or more is Good, 80 or more is a Warning, and anything lower is Critical. For
        // example, 90 yields a Warning with verdict "90% compliant".
        if (pct >= 95) { r.Severity = HealthSeverity.Good;     r.Verdict = $"{pct:0}% compliant"; }
        else if (pct >= 80) { r.Severity = HealthSeverity.Warning;  r.Verdict = $"{pct:0}% compliant"; r.Recommendation = "Review failing items in the Compliance Dashboard."; }
        else              { r.Severity = HealthSeverity.Critical; r.Verdict = $"{pct:0}% compliant"; r.Recommendation = "Major drift from baseline; remediate failing settings."; }
        return r;
    }

    private static HealthCheckResult EvalBundleFindings(MainViewModel vm)
    {
        var r = new HealthCheckResult
        {
            Pillar = "Support Bundle Findings",
            Category = "Diagnostics",
            IconGlyph = "Warning24",
            NavigateTag = "Diagnostics"
        };
        // Issue counts are read from the view model's bundle analysis. This evaluator runs only
        // when Build found a loaded bundle.
        var crit  = vm.MpSupportIssuesCriticalCount;
        var err   = vm.MpSupportIssuesErrorCount;
        var warn  = vm.MpSupportIssuesWarningCount;
        r.Detail = $"Critical: {crit}  •  Error: {err}  •  Warning: {warn}";
        // The highest non-zero tier decides the result. Errors map to Warning rather than
        // Critical, and warnings alone also give Warning but with no recommendation. For example,
        // 0 critical, 2 errors and 5 warnings give a Warning with verdict "2 errors".
        if (crit > 0)         { r.Severity = HealthSeverity.Critical; r.Verdict = $"{crit} critical"; r.Recommendation = "Open Diagnostics → Findings & Recommendations."; }
        else if (err > 0)     { r.Severity = HealthSeverity.Warning;  r.Verdict = $"{err} errors"; r.Recommendation = "Open Diagnostics → Findings & Recommendations."; }
        else if (warn > 0)    { r.Severity = HealthSeverity.Warning;  r.Verdict = $"{warn} warnings"; }
        else                  { r.Severity = HealthSeverity.Good;     r.Verdict = "No findings"; }
        return r;
    }
}
