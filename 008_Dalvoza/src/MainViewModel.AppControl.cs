using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>
/// App Control: the WDAC policies (WdacPolicyConversionService over the .cip folder), their
/// problems, the Code Integrity events, the CiTool console's output and the Advanced Hunting
/// query picked for copying.
/// </summary>
public partial class MainViewModel
{
    private const string CodeIntegrityOperationalLog = "Microsoft-Windows-CodeIntegrity/Operational";

    /// <summary>3076 audit block, 3077 enforced block, 3089 the signature details that pair with them.</summary>
    private const string CodeIntegrityQuery = "*[System[(EventID=3076 or EventID=3077 or EventID=3089)]]";

    internal static readonly string DefaultCipDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "CodeIntegrity", "CiPolicies", "Active");

    private static readonly string EfiCipDirectory = Path.Combine(
        Path.GetPathRoot(Environment.SystemDirectory) ?? "", "EFI", "Microsoft", "Boot", "CiPolicies", "Active");

    private IReadOnlyList<WdacPolicySummary> _wdacPolicySummaries = Array.Empty<WdacPolicySummary>();
    private WdacPolicyConversionResult? _selectedWdacPolicy;
    private string _wdacCipDirectory;
    private bool _includeEfiPolicies;
    private string _wdacStatusText = "";
    private string _appControlFilter = "All";
    private string _ciToolOutput = "";
    private bool _ciToolRunning;
    private KqlQuery? _selectedKqlQuery;

    /// <summary>The loaded policies, bases first with their supplementals after them.</summary>
    public ObservableCollection<WdacPolicyConversionResult> WdacPolicies { get; } = new();

    /// <summary>Each loaded policy with the type, base and supplemental option read from its XML.</summary>
    public IReadOnlyList<WdacPolicySummary> WdacPolicySummaries { get => _wdacPolicySummaries; private set => SetField(ref _wdacPolicySummaries, value); }

    public ObservableCollection<WdacPolicyProblem> WdacPolicyProblems { get; } = new();

    /// <summary>The policy the WDAC page has selected.</summary>
    public WdacPolicyConversionResult? SelectedWdacPolicy { get => _selectedWdacPolicy; set => SetField(ref _selectedWdacPolicy, value); }

    public string WdacCipDirectory { get => _wdacCipDirectory; set => SetField(ref _wdacCipDirectory, string.IsNullOrWhiteSpace(value) ? DefaultCipDirectory : value); }

    /// <summary>Also read the policies on the EFI system partition, when it is reachable.</summary>
    public bool IncludeEfiPolicies { get => _includeEfiPolicies; set => SetField(ref _includeEfiPolicies, value); }

    public string WdacStatusText { get => _wdacStatusText; private set => SetField(ref _wdacStatusText, value); }

    public int AppControlTotalPolicies => WdacPolicies.Count;
    public int AppControlEnforcedCount => WdacPolicies.Count(p => !IsAudit(p));
    public int AppControlAuditCount => WdacPolicies.Count(IsAudit);

    private static bool IsAudit(WdacPolicyConversionResult p) => p.Mode.Contains("Audit", StringComparison.OrdinalIgnoreCase);

    public void ResetCipDirectoryToDefault() => WdacCipDirectory = DefaultCipDirectory;

    /// <summary>
    /// Starts loading the policies (see <see cref="LoadWdacPoliciesAsync"/>); the WDAC page's
    /// buttons call this and go on while it runs.
    /// </summary>
    public void LoadWdacPolicies(bool fullScan = false, bool showStatus = false, bool forceRefresh = false)
        => _ = LoadWdacPoliciesAsync(fullScan, showStatus, forceRefresh);

    /// <summary>
    /// Converts every .cip in <see cref="WdacCipDirectory"/> (and on the EFI partition when asked),
    /// works out each policy's type, base and whether it allows supplementals from its XML, and
    /// lists the policies that did not load. A full scan also reads sub-folders; loaded policies are
    /// kept unless forced or the folder changed.
    /// </summary>
    internal async Task LoadWdacPoliciesAsync(bool fullScan, bool showStatus, bool forceRefresh)
    {
        // A load inside a refresh leaves the refresh's busy state as it found it.
        var wasBusy = IsBusy;
        IsBusy = true;
        if (showStatus) WdacStatusText = "Loading WDAC policies…";
        try
        {
            var svc = new Dalvoza.Services.WdacPolicyConversionService();
            var option = fullScan ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            var cipPolicies = Directory.Exists(WdacCipDirectory)
                ? Directory.EnumerateFiles(WdacCipDirectory, "*.cip", option).ToList()
                : new List<string>();
            if (IncludeEfiPolicies && Directory.Exists(EfiCipDirectory))
            {
                cipPolicies.AddRange(Directory.EnumerateFiles(EfiCipDirectory, "*.cip"));
            }

            // All .cip files are converted concurrently; a file that does not parse comes back with
            // an "Error:" status and is listed as a problem rather than failing the load.
            var tasks = cipPolicies.Select(p => svc.ConvertAsync(p, true));
            var results = await Task.WhenAll(tasks);

            var summaryList = results.Select(ToSummary)
                .OrderBy(s => s.BasePolicyId).ThenByDescending(s => s.PolicyType == "Base Policy").ThenBy(s => s.PolicyId).ToList();

            Replace(WdacPolicies, WdacPolicyConversionService.OrderBaseFirst(results));
            WdacPolicySummaries = summaryList;
            OnPropertyChanged(nameof(AppControlTotalPolicies));
            OnPropertyChanged(nameof(AppControlEnforcedCount));
            OnPropertyChanged(nameof(AppControlAuditCount));
            Replace(WdacPolicyProblems, WdacPolicyConversionService.FindProblems(results));
            if (SelectedWdacPolicy is not null && !results.Contains(SelectedWdacPolicy))
            {
                SelectedWdacPolicy = null;
            }
            WdacStatusText = $"{summaryList.Count} policy file(s) in {WdacCipDirectory}"
                + (WdacPolicyProblems.Count > 0 ? $", {WdacPolicyProblems.Count} problem(s)." : ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WdacStatusText = "The policy folder could not be read: " + ex.Message;
        }
        finally
        {
            IsBusy = wasBusy;
        }
    }

    /// <summary>One conversion result as the WDAC grid shows it (FleetCollector's former mapping).</summary>
    internal static WdacPolicySummary ToSummary(WdacPolicyConversionResult r)
    {
        // Extract PolicyType and BasePolicyId from the XML
        string policyType = "Unknown";
        // BasePolicyId defaults to the policy's own id, so a policy whose XML has no
        // BasePolicyID element is treated as its own base.
        string basePolicyId = r.PolicyId;
        var xmlStr = r.Xml ?? "";
        bool allowsSupplementals = false;

        try
        {
            if (!string.IsNullOrWhiteSpace(xmlStr))
            {
                var doc = System.Xml.Linq.XDocument.Parse(xmlStr);
                var root = doc.Root;
                if (root != null)
                {
                    var ptAttr = root.Attribute("PolicyType");
                    // The attribute value is used as written, so any value other than exactly
                    // "Unknown" skips the id-based fallback below.
                    if (ptAttr != null) policyType = ptAttr.Value.Trim();

                    var ns = root.Name.Namespace;
                    var bpid = root.Element(ns + "BasePolicyID");
                    if (bpid != null) basePolicyId = bpid.Value.Trim();

                    // Check for "Allow Supplemental Policies" option
                    allowsSupplementals = doc.Descendants(ns + "Option")
                        .Any(o => string.Equals(o.Value.Trim(), "Enabled:Allow Supplemental Policies",
                            StringComparison.OrdinalIgnoreCase));
                }
            }

            // Fallback: detect from BasePolicyID when PolicyType is missing or Unknown.
            if (policyType == "Unknown")
                policyType = r.PolicyId == basePolicyId ? "Base Policy" : "Supplemental Policy";
        }
        catch { policyType = r.PolicyId == basePolicyId ? "Base Policy" : "Supplemental Policy"; }

        return new Dalvoza.Services.WdacPolicySummary
        {
            PolicyId = r.PolicyId,
            Status = r.Status,
            FileRuleCount = r.FileRuleCount,
            SignerCount = r.SignerCount,
            ScenarioCount = r.ScenarioCount,
            IsSigned = r.IsSigned,
            CipPath = r.CipPath,
            PolicyScope = r.PolicyScope,
            Xml = xmlStr,
            PolicyObject = r,
            PolicyType = policyType,
            BasePolicyId = basePolicyId,
            AllowsSupplementals = allowsSupplementals,
            Full = r
        };
    }

    // ---- Code Integrity events -------------------------------------------------------------------

    public ObservableCollection<AppControlEvent> AppControlEvents { get; } = new();

    /// <summary>The events page's chip: All, Blocked (3077), Audit (3076) or Allowed (anything else).</summary>
    public string AppControlFilter
    {
        get => _appControlFilter;
        set { if (SetField(ref _appControlFilter, string.IsNullOrWhiteSpace(value) ? "All" : value)) OnPropertyChanged(nameof(FilteredAppControlEvents)); }
    }

    public IEnumerable<AppControlEvent> FilteredAppControlEvents => AppControlFilter switch
    {
        "Blocked" => AppControlEvents.Where(e => e.Id == 3077),
        "Audit" => AppControlEvents.Where(e => e.Id == 3076),
        "Allowed" => AppControlEvents.Where(e => e.Id != 3076 && e.Id != 3077),
        _ => AppControlEvents,
    };

    /// <summary>
    /// The event's XML followed by its paired 3089 signature event, for copying; with
    /// <paramref name="formatted"/> false the raw XML is used.
    /// </summary>
    public string GetCombinedAppControlXml(AppControlEvent ev, bool formatted)
    {
        var primary = formatted ? ev.XmlFormatted : ev.Xml;
        if (string.IsNullOrWhiteSpace(primary)) return "(no xml)";
        return string.IsNullOrWhiteSpace(ev.ExtraXmlMerged)
            ? primary
            : primary + Environment.NewLine + "---- Related Event 3089 XML ----" + Environment.NewLine + ev.ExtraXmlMerged;
    }

    /// <summary>
    /// Reads the block and audit events, newest first, and joins each with the 3089 signature
    /// event written with it (the same ActivityId).
    /// </summary>
    private async Task LoadAppControlEventsAsync(string? target)
    {
        var events = await Task.Run(() =>
        {
            var records = ReadEventLog(target, CodeIntegrityOperationalLog, CodeIntegrityQuery, MaxLogEvents);
            var signatures = records.Where(r => r.Id == 3089 && r.ActivityId.HasValue)
                .GroupBy(r => r.ActivityId!.Value)
                .ToDictionary(g => g.Key, g => g.First().ToXml());
            var list = records.Where(r => r.Id != 3089).Select(r =>
            {
                string message;
                try { message = r.FormatDescription() ?? ""; }
                catch (EventLogException) { message = ""; }
                return new AppControlEvent
                {
                    Time = r.TimeCreated ?? DateTime.MinValue,
                    Id = r.Id,
                    Level = r.LevelDisplayName ?? "",
                    Channel = r.LogName ?? "",
                    Message = message,
                    RecordId = r.RecordId,
                    ActivityId = r.ActivityId,
                    ProcessId = r.ProcessId,
                    ThreadId = r.ThreadId,
                    UserSid = r.UserId?.Value,
                    ProviderName = r.ProviderName,
                    Xml = r.ToXml(),
                    ExtraXmlMerged = r.ActivityId is { } id && signatures.TryGetValue(id, out var sig) ? sig : null,
                };
            }).ToList();
            foreach (var r in records) r.Dispose();
            return list;
        });
        Replace(AppControlEvents, events);
        OnPropertyChanged(nameof(FilteredAppControlEvents));
    }

    // ---- CiTool console and KQL ------------------------------------------------------------------

    public string CiToolOutput { get => _ciToolOutput; set => SetField(ref _ciToolOutput, value ?? ""); }

    public bool CiToolRunning { get => _ciToolRunning; set => SetField(ref _ciToolRunning, value); }

    /// <summary>The Advanced Hunting query the KQL copy button copies.</summary>
    public KqlQuery? SelectedKqlQuery { get => _selectedKqlQuery; set => SetField(ref _selectedKqlQuery, value); }
}
