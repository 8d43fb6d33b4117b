using System.Collections.ObjectModel;
using System.Text;
using Dalvoza.Models;
using Dalvoza.Services;
using Microsoft.Win32;

namespace Dalvoza;

/// <summary>
/// The File Scanner page: scans files, folders or this machine (AppControlScannerService),
/// evaluates them against the loaded policies, and builds a policy from the results
/// (AppControlPolicyAssemblyService, CiPolicyCompilerService).
/// </summary>
public partial class MainViewModel
{
    private readonly AppControlScannerService _scanner = new();
    private readonly AppControlPolicyComparerService _scannerComparer = new();
    private CancellationTokenSource? _scanCts;
    private string _scanStatusText = "";
    private bool _scannerAutoCompileCip;
    private AppControlPolicyTemplateInfo _selectedScannerTemplate = null!;
    private string _scannerBasePolicyId = "";
    private FileScanResult? _selectedScanResult;

    public ObservableCollection<FileScanResult> ScanResults { get; } = new();

    /// <summary>The results the grid shows and the exports use.</summary>
    public ObservableCollection<FileScanResult> FilteredScanResults => ScanResults;

    public FileScanResult? SelectedScanResult { get => _selectedScanResult; set => SetField(ref _selectedScanResult, value); }

    public string ScanStatusText { get => _scanStatusText; set => SetField(ref _scanStatusText, value ?? ""); }

    public bool ScannerAutoCompileCip { get => _scannerAutoCompileCip; set => SetField(ref _scannerAutoCompileCip, value); }

    /// <summary>The policies the scan results are evaluated against.</summary>
    public ObservableCollection<AppControlPolicySource> ScannerPolicySources { get; } = new();

    public IReadOnlyList<AppControlPolicyTemplateInfo> ScannerTemplates => AppControlPolicyTemplateInfo.All;

    public AppControlPolicyTemplateInfo SelectedScannerTemplate { get => _selectedScannerTemplate; set => SetField(ref _selectedScannerTemplate, value); }

    /// <summary>The PolicyID of the deployed base policy a supplemental extends.</summary>
    public string ScannerBasePolicyId { get => _scannerBasePolicyId; set => SetField(ref _scannerBasePolicyId, value ?? ""); }

    public IReadOnlyList<string> GetDefaultLocalMachineScanRoots() => AppControlScannerService.GetDefaultLocalMachineScanRoots();

    public async Task ScanSingleFileAsync(string path)
    {
        await RunScanAsync($"Scanning {Path.GetFileName(path)}…", async ct => new[] { await _scanner.ScanFileAsync(path, ct) });
    }

    public async Task ScanFolderAsync(string folder)
    {
        await RunScanAsync($"Scanning {folder}…", async ct =>
            await ScanFilesAsync(await _scanner.EnumerateLocalMachineFilesAsync(new[] { folder }, ct), ct));
    }

    public async Task ScanLocalMachineAsync(IEnumerable<string> roots)
    {
        var list = roots.ToList();
        await RunScanAsync($"Scanning {list.Count} folder(s) on this machine…", async ct =>
            await ScanFilesAsync(await _scanner.EnumerateLocalMachineFilesAsync(list, ct), ct));
    }

    private async Task<List<FileScanResult>> ScanFilesAsync(IReadOnlyList<string> files, CancellationToken ct)
    {
        var results = new List<FileScanResult>(files.Count);
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            results.Add(await _scanner.ScanFileAsync(files[i], ct));
            if (i % 25 == 0) ScanStatusText = $"Scanned {i + 1} of {files.Count} file(s)…";
        }
        return results;
    }

    /// <summary>
    /// Runs one scan: the new results replace the old, are evaluated against the selected
    /// policies, and the status line says what was found or why it stopped.
    /// </summary>
    private async Task RunScanAsync(string startText, Func<CancellationToken, Task<IReadOnlyCollection<FileScanResult>>> scan)
    {
        _scanCts?.Cancel();
        var cts = _scanCts = new CancellationTokenSource();
        ScanStatusText = startText;
        // A load inside a refresh leaves the refresh's busy state as it found it.
        var wasBusy = IsBusy;
        IsBusy = true;
        try
        {
            var results = await scan(cts.Token);
            var selected = ScannerPolicySources.Where(s => s.IsSelected).ToList();
            if (selected.Count > 0)
            {
                await _scanner.EvaluateAgainstPoliciesAsync(results, selected, RuleLevelOrder(), cts.Token);
            }
            Replace(ScanResults, results);
            ScanStatusText = $"{results.Count} file(s) scanned, {results.Count(r => r.IsSigned)} signed"
                + (selected.Count > 0 ? $", evaluated against {selected.Count} policy file(s)." : ".");
        }
        catch (OperationCanceledException)
        {
            ScanStatusText = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            ScanStatusText = "Scan failed: " + ex.Message;
        }
        finally
        {
            IsBusy = wasBusy;
            if (ReferenceEquals(_scanCts, cts)) _scanCts = null;
            cts.Dispose();
        }
    }

    private IEnumerable<AppControlFileRuleLevel>? RuleLevelOrder() => AdvancedHuntingVm?.RuleLevelOrder.Select(r => r.Level).ToList();

    public void CancelScan() => _scanCts?.Cancel();

    public void ClearScanResults()
    {
        ScanResults.Clear();
        SelectedScanResult = null;
        ScanStatusText = "";
    }

    public void CopyScanResultDetails()
    {
        if (SelectedScanResult is not { } r)
        {
            ScanStatusText = "Select a scan result first.";
            return;
        }
        CopyText(FormatScanResult(r));
    }

    internal static string FormatScanResult(FileScanResult r) => new StringBuilder()
        .AppendLine($"File: {r.FilePath}")
        .AppendLine($"SHA256: {r.Sha256Hash}")
        .AppendLine($"Signed: {r.SignedDisplay}  Publisher: {r.Publisher}  Issuer: {r.Issuer}")
        .AppendLine($"Version: {r.Version}  Product: {r.ProductName}  Original name: {r.OriginalFileName}")
        .AppendLine($"Prediction: {r.PredictionDisplay} ({r.PredictionReason})")
        .AppendLine($"Disposition: {r.DispositionDisplay}  Matched policy: {r.MatchedPolicy}")
        .ToString();

    /// <summary>Writes the results as CSV to a file the user picks.</summary>
    public async Task ExportScanResultsAsync()
    {
        if (ScanResults.Count == 0)
        {
            ScanStatusText = "There are no scan results to export.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Export scan results",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"Dalvoza-Scan-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            DefaultExt = ".csv",
        };
        if (dialog.ShowDialog() != true) return;
        await File.WriteAllTextAsync(dialog.FileName, BuildScanCsv(ScanResults), Encoding.UTF8);
        ScanStatusText = $"Exported {ScanResults.Count} result(s) to {dialog.FileName}.";
    }

    internal static string BuildScanCsv(IEnumerable<FileScanResult> results)
    {
        static string Cell(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("FilePath,FileName,SHA256,Signed,Publisher,Version,Prediction,Disposition,MatchedPolicy").AppendLine();
        foreach (var r in results)
        {
            sb.AppendLine(string.Join(",", Cell(r.FilePath), Cell(r.FileName), Cell(r.Sha256Hash), Cell(r.SignedDisplay),
                Cell(r.Publisher), Cell(r.Version), Cell(r.PredictionDisplay), Cell(r.DispositionDisplay), Cell(r.MatchedPolicy)));
        }
        return sb.ToString();
    }

    // ---- policies to evaluate against ------------------------------------------------------------

    public Task LoadScannerLocalActivePoliciesAsync() =>
        LoadScannerPoliciesAsync(AppControlPolicyComparerService.EnumerateLocalActivePolicyFiles()
            .Select(p => new AppControlPolicySource { FilePath = p, IsSelected = true }), "locally deployed");

    public Task LoadScannerCustomFolderAsync(string folder, bool recursive) =>
        LoadScannerPoliciesAsync(_scannerComparer.EnumeratePolicyFiles(folder, recursive)
            .Select(s => { s.IsSelected = true; return s; }), folder);

    /// <summary>The built-in Microsoft base templates, written to a temporary folder and loaded from there.</summary>
    public Task LoadScannerMicrosoftBaselinesAsync()
    {
        var folder = Path.Combine(Path.GetTempPath(), "Dalvoza", "Baselines");
        Directory.CreateDirectory(folder);
        var sources = new List<AppControlPolicySource>();
        foreach (var template in AppControlPolicyTemplateInfo.All.Where(t => t.IsBasePolicy))
        {
            var path = Path.Combine(folder, template.ShortName.Replace(' ', '_') + ".xml");
            File.WriteAllText(path, AppControlPolicyTemplateService.ReadTemplate(template.Template), Encoding.UTF8);
            sources.Add(new AppControlPolicySource { FilePath = path, IsSelected = true });
        }
        return LoadScannerPoliciesAsync(sources, "Microsoft baseline");
    }

    private async Task LoadScannerPoliciesAsync(IEnumerable<AppControlPolicySource> sources, string what)
    {
        Replace(ScannerPolicySources, sources);
        if (ScannerPolicySources.Count == 0)
        {
            ScanStatusText = $"No {what} policy files were found.";
            return;
        }
        ScanStatusText = $"Parsing {ScannerPolicySources.Count} {what} policy file(s)…";
        await _scannerComparer.LoadPolicySourcesAsync(ScannerPolicySources);
        ScanStatusText = $"Loaded {ScannerPolicySources.Count} {what} policy file(s).";
    }

    /// <summary>Shows whether App Control is enforcing here, when the scanner page opens.</summary>
    public async Task LoadScannerPolicyStateAsync()
    {
        try
        {
            var state = await _scanner.GetEnforcementStateAsync();
            if (ScanResults.Count == 0)
            {
                ScanStatusText = !state.IsWdacEnabled
                    ? "App Control is not enforcing on this machine."
                    : $"App Control is {(state.IsAuditMode ? "auditing" : "enforcing")} with {state.ActivePolicyCount} active policy file(s).";
            }
        }
        catch (Exception ex)
        {
            ScanStatusText = "The App Control state could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a policy from the scan results with the chosen template, writes it to
    /// <paramref name="path"/> and compiles it to .cip when asked. The outcome is in ScanStatusText.
    /// </summary>
    public async Task CreatePolicyFromScanResults(string path)
    {
        try
        {
            var ambiguous = AppControlScannerService.FindAmbiguousOriginalNames(ScanResults);
            var events = ScanResults.Select(r => AppControlScannerService.ToAdvancedHuntingEvent(r, ambiguous)).ToList();
            var selected = ScannerPolicySources.Where(s => s.IsSelected).ToList();
            var evaluations = await Task.Run(() => _scannerComparer.Evaluate(events, selected, RuleLevelOrder()));
            var comment = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza created from a scan of {ScanResults.Count} file(s) on {Environment.MachineName} by {Environment.UserName}";
            var result = AppControlPolicyAssemblyService.Assemble(evaluations, SelectedScannerTemplate,
                SelectedScannerTemplate.IsBasePolicy ? null : ScannerBasePolicyId, Path.GetFileNameWithoutExtension(path), comment);
            if (!result.HasRules)
            {
                ScanStatusText = $"No usable rules ({result.SkippedManualReview} need manual review).";
                return;
            }
            await File.WriteAllTextAsync(path, result.PolicyXml, Encoding.UTF8);
            ScanStatusText = $"Wrote {result.RuleCount} rule(s) to {Path.GetFileName(path)}.";
            if (ScannerAutoCompileCip)
            {
                var compiled = await CiPolicyCompilerService.CompileAsync(path);
                ScanStatusText += compiled.Success
                    ? " Compiled to " + Path.GetFileName(compiled.CipFilePath) + "."
                    : " Compile failed: " + compiled.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            ScanStatusText = "Policy not written: " + ex.Message;
        }
    }

    /// <summary>
    /// The evidence the Block and Allow Applications pages work from: the Advanced Hunting results
    /// when a query has run, otherwise the File Scanner's results; null when neither holds any.
    /// </summary>
    public IEnumerable<AdvancedHuntingEvent>? WorkbenchEvents()
    {
        if (AdvancedHuntingVm is { Events.Count: > 0 } hunting) return hunting.Events;
        if (ScanResults.Count == 0) return null;
        var ambiguous = AppControlScannerService.FindAmbiguousOriginalNames(ScanResults);
        return ScanResults.Select(r => AppControlScannerService.ToAdvancedHuntingEvent(r, ambiguous)).ToList();
    }
}
