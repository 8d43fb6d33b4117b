using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>
/// The support bundle (MpSupportFiles.cab / MDEClientAnalyzer ZIP) the Diagnostics page shows, the
/// Overview cards and findings, and the report export (PDF / HTML / JSON) that the Export and Batch
/// Report windows run.
/// </summary>
public partial class MainViewModel
{
    // ---- support bundle ------------------------------------------------------

    private MpSupportAnalysisResult? _currentMpSupport;

    /// <summary>The last analysed support bundle or analyzer ZIP, or null when none is loaded.</summary>
    public MpSupportAnalysisResult? CurrentMpSupport
    {
        get => _currentMpSupport;
        private set
        {
            if (!SetField(ref _currentMpSupport, value)) return;
            Fill(MpSupportIssues, value?.Issues);
            Fill(MpSupportDetections, value?.Detections);
            Fill(MpSupportLogErrors, value?.LogErrors);
            Fill(MpSupportExclusions, value?.Exclusions);
            if (value is not null) SupportBundleVm.PopulateAnalysis(value);
            OnPropertyChanged(nameof(MpSupportIssuesCriticalCount));
            OnPropertyChanged(nameof(MpSupportIssuesErrorCount));
            OnPropertyChanged(nameof(MpSupportIssuesWarningCount));
        }
    }

    /// <summary>The Diagnostics page's analysis of the current bundle: keywords, anomalies, policy conflicts, events.</summary>
    public Dalvoza.ViewModels.SupportBundleViewModel SupportBundleVm { get; } = new();

    public ObservableCollection<MpSupportIssue> MpSupportIssues { get; } = new();
    public ObservableCollection<MpSupportDetectionRecord> MpSupportDetections { get; } = new();
    public ObservableCollection<MpSupportLogError> MpSupportLogErrors { get; } = new();
    public ObservableCollection<MpSupportExclusion> MpSupportExclusions { get; } = new();

    public int MpSupportIssuesCriticalCount => MpSupportIssues.Count(i => i.Severity == MpSupportIssueSeverity.Critical);
    public int MpSupportIssuesErrorCount => MpSupportIssues.Count(i => i.Severity == MpSupportIssueSeverity.Error);
    public int MpSupportIssuesWarningCount => MpSupportIssues.Count(i => i.Severity == MpSupportIssueSeverity.Warning);

    /// <summary>
    /// Loads and analyses a Defender support bundle: the CAB at <paramref name="knownCabPath"/>
    /// when given, otherwise the target's own MpSupportFiles.cab, generated first with
    /// MpCmdRun -GetFiles when <paramref name="interactive"/> is set.
    /// </summary>
    public async Task AcquireSupportBundleAsync(bool interactive, string? knownCabPath = null, CancellationToken ct = default)
    {
        var service = new MpSupportBundleService();
        var result = await service.AcquireAsync(
            runGenerator: interactive && knownCabPath is null,
            ct,
            targetMachine: IsRemote ? TargetMachine : null,
            customCabPath: knownCabPath).ConfigureAwait(true);
        if (result.ExtractedRootPath is not null)
            await service.AnalyzeAsync(result, ct).ConfigureAwait(true);
        CurrentMpSupport = result;
    }

    /// <summary>Analyses an MDEClientAnalyzer output ZIP into the same result the CAB path fills.</summary>
    public async Task LoadMdeAnalyzerZipAsync(string zipPath, CancellationToken ct = default)
    {
        CurrentMpSupport = await new MdeAnalyzerService().AnalyzeAsync(zipPath, ct).ConfigureAwait(true);
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T>? source)
    {
        target.Clear();
        foreach (var item in source ?? Enumerable.Empty<T>()) target.Add(item);
    }

    // ---- overview ------------------------------------------------------------

    private OverviewSnapshot? _overview;

    /// <summary>The Overview page's cards and findings; null until <see cref="LoadOverviewAsync"/> has run.</summary>
    public OverviewSnapshot? Overview { get => _overview; private set => SetField(ref _overview, value); }

    /// <summary>
    /// Builds the Overview from what the pages already hold plus the reads only the Overview needs
    /// (onboarding, pending restart, storage, antivirus coexistence, threat history, the last day's
    /// ASR events). A read that fails leaves its evidence unread, never "off".
    /// </summary>
    public async Task LoadOverviewAsync(CancellationToken ct = default)
    {
        var target = IsRemote ? EffectiveTargetMachine : null;
        var defender = DefenderStatus;
        var timeout = TimeSpan.FromSeconds(30);
        var (onboarding, reboot, storage, coexistence) = await Task.Run(() => (
            new MdeOnboardingService().Get(target),
            PendingRebootService.GetStatus(target, defender?.DeviceControlState, timeout),
            StorageHealthService.Get(target, timeout, ct: ct),
            SecurityProductService.GetCoexistence(target, defender?.AMRunningMode, timeout)), ct).ConfigureAwait(true);
        var threats = await DefenderThreatHistoryService.LoadAsync(ct: ct, targetMachine: target).ConfigureAwait(true);
        var asr = await AsrEventLogService.LoadAsync(days: 1, maxEvents: 1000, ct, target).ConfigureAwait(true);

        var since = DateTime.Now.AddHours(-24);
        Overview = OverviewTriage.Build(new OverviewInputs
        {
            RealTimeProtection = defender?.RealTimeProtection,
            TamperProtected = defender?.IsTamperProtected,
            RunningMode = defender?.AMRunningMode,
            AvProtectionGap = coexistence.HasProtectionGap,
            AvCoexistenceSummary = coexistence.QuerySucceeded == true ? coexistence.Summary : null,
            OnboardingState = onboarding.OnboardingState,
            OnboardedButNotRunning = onboarding.IsOnboardedButNotRunning,
            SenseServiceState = onboarding.SenseServiceState,
            IsRemote = IsRemote,
            SensorHasData = onboarding.HasData,
            CollectedAt = LastRefreshed == DateTime.MinValue ? null : LastRefreshed,
            SignatureAge = defender?.AntivirusSignatureAge,
            RestartSignificant = reboot.HasSignificantReason,
            RestartDegradesProtection = reboot.DegradesProtection,
            RestartSummary = reboot.Summary,
            StorageWarning = storage.HasWarning,
            StorageCritical = storage.Severity == StorageSeverity.Critical,
            StorageSummary = storage.Summary,
            ThreatCount = threats.Detections.Count,
            AsrBlocks24h = asr.Events.Count(e => e.IsBlock && e.Timestamp >= since),
            AppControlPolicyProblems = WdacPolicyProblems.Select(p => $"{p.Policy}: {p.Reason}").ToList(),
            // 3077/3033 are enforced Code Integrity blocks, 3076/3034 their audit-mode twins.
            AppControlBlocks24h = AppControlEvents.Count(e => e.Id is 3077 or 3033 && e.Time >= since),
            AppControlAudits24h = AppControlEvents.Count(e => e.Id is 3076 or 3034 && e.Time >= since),
            DeviceControlDenied24h = DeviceControlEvents.Count(e => !string.IsNullOrEmpty(e.DeniedAccess) && e.Timestamp >= since),
            FirewallBlocks24h = FirewallEvents.Count(e => e.Timestamp >= since),
        }, DateTime.Now);
    }

    // ---- report export -------------------------------------------------------

    /// <summary>What an export wrote. A format that was not asked for leaves its path null.</summary>
    public sealed record ExportReportResult(bool Success, string? Error, string? PdfPath, string? HtmlPath, string? JsonPath)
    {
        /// <summary>The file to open or reveal: the PDF when there is one, else the HTML, else the JSON.</summary>
        public string? PrimaryPath => PdfPath ?? HtmlPath ?? JsonPath;
    }

    /// <summary>
    /// Writes the report for the current target as <paramref name="basePath"/>.pdf / .html / .json,
    /// from one snapshot of what the pages have loaded, redacted as <paramref name="options"/> asks.
    /// A failure is returned, not thrown.
    /// </summary>
    public async Task<ExportReportResult> ExportReportAsync(ExportOptions options, string basePath,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        try
        {
            progress?.Report("Collecting report data…");
            var snapshot = SnapshotRedactor.Redact(await BuildReportSnapshotAsync(options, ct).ConfigureAwait(true), options.Redaction);
            ct.ThrowIfCancellationRequested();

            string? pdf = null, html = null, json = null;
            if (options.Format.HasFlag(ExportFormat.Pdf))
            {
                progress?.Report("Writing PDF…");
                pdf = basePath + ".pdf";
                await new PdfExportService().WritePdfAsync(pdf, snapshot, options.Sections).ConfigureAwait(true);
            }
            if (options.Format.HasFlag(ExportFormat.Html))
            {
                progress?.Report("Writing HTML…");
                html = basePath + ".html";
                await new HtmlExportService().WriteHtmlAsync(html, snapshot, options.Sections).ConfigureAwait(true);
            }
            if (options.IncludeJsonSnapshot)
            {
                json = basePath + ".json";
                await File.WriteAllTextAsync(json, JsonSerializer.Serialize(snapshot, ReportJsonOptions), ct).ConfigureAwait(true);
            }
            return new ExportReportResult(true, null, pdf, html, json);
        }
        catch (Exception ex)
        {
            return new ExportReportResult(false, ex.Message, null, null, null);
        }
    }

    private static readonly JsonSerializerOptions ReportJsonOptions = new()
    {
        WriteIndented = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Copies what the pages already hold into a report snapshot; only the App Control and storage
    /// state, which no page keeps, are read here.
    /// </summary>
    private async Task<PdfExportService.Snapshot> BuildReportSnapshotAsync(ExportOptions options, CancellationToken ct)
    {
        var target = IsRemote ? TargetMachine : null;
        var (appControl, storage) = await Task.Run(() =>
            (new AppControlStatusService().GetStatus(target),
             options.Sections.HasFlag(ExportSections.Storage) ? StorageHealthService.Get(target, ct: ct) : null), ct).ConfigureAwait(true);

        var defender = DefenderStatus ?? new DefenderStatus();
        return new PdfExportService.Snapshot
        {
            GeneratedUtc = DateTime.UtcNow,
            Defender = defender,
            PlatformStatusText = PlatformStatusText ?? "",
            EngineStatusText = EngineStatusText ?? "",
            PlatformUpToDate = PlatformUpToDate,
            EngineUpToDate = EngineUpToDate,
            LatestFetchState = LatestFetchState,
            FirewallEvents = FirewallEvents?.ToList(),
            DeviceControlEvents = DeviceControlEvents?.ToList(),
            Policies = DefenderPolicies?.ToList(),
            Logs = Logs?.ToList(),
            AppControlEvents = AppControlEvents?.ToList(),
            AppControlStatus = appControl,
            DeviceGuardStatus = new PdfExportService.DeviceGuardInfo
            {
                CodeIntegrityPolicyDisplay = appControl.KernelModeCodeIntegrity,
                VbsStatusDisplay = appControl.DeviceGuardMode ?? "Unknown",
                SecurityServicesRunningDisplay = string.Join(", ", appControl.SecurityServicesRunning),
                SecurityServicesConfiguredDisplay = string.Join(", ", appControl.SecurityServicesRunning.Concat(appControl.SecurityServicesConfiguredNotRunning)),
            },
            SystemInfo = CurrentSystem,
            IntuneEnrollmentStatus = IntuneEnrollmentDisplay,
            FirewallLoggingStatus = FirewallLoggingStatusMessage,
            FirewallProfilesMultiline = string.Join("\n", FirewallProfileStatusesDisplay.Select(p => $"{p.Profile}: {(p.Enabled ? "On" : "Off")}")),
            DeviceControlPolicyStatus = DeviceControlPolicyStatus,
            DeviceControlPolicyGroupsCount = DeviceControlPolicyGroups?.Count ?? 0,
            DeviceControlPolicyRulesCount = DeviceControlPolicyRules?.Count ?? 0,
            WfpFilterCount = WfpFilterCount,
            IsRemote = IsRemote,
            TargetMachine = TargetMachine,
            TamperProtectionDisplay = defender.TamperProtectionDisplay,
            WdacPolicies = WdacPolicies?.ToList(),
            Includes = options.Sections,
            Storage = storage,
        };
    }
}
