/*
 * Wraps one InstalledApplication as a bindable list row whose counts and text are all computed
 * from Evaluations. Evaluations is a plain list that raises no notifications, so after it, Checked
 * and SkippedFiles are updated, Refresh must run to rebuild Status and RuleMix and to announce the
 * changed counts. RulesText and BuildBasePolicy use the same filter: files that carry a
 * recommendation and are not allowed by the selected policy.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels;

/// <summary>
/// One row of the installed-application list. Starts as just the app; once
/// Check runs, holds the per-file hunting results and a combined status.
/// </summary>
public sealed class InstalledApplicationRow : INotifyPropertyChanged
{
    public InstalledApplicationRow(InstalledApplication app) => App = app;

    public InstalledApplication App { get; }
    public string Name => App.Name;
    public string Publisher => App.Publisher;
    public string Version => App.Version;
    /// <summary>
    /// An empty folder becomes display text here, so Refresh reads App.InstallFolder directly to
    /// tell an unknown folder apart from a missing one.
    /// </summary>
    public string InstallFolder => App.InstallFolder.Length == 0 ? "(folder unknown)" : App.InstallFolder;
    public string Source => App.Source;

    /// <summary>Per-file evaluations aggregated for this app.</summary>
    public List<AdvancedHuntingPolicyEvaluation> Evaluations { get; } = new();

    public int FileCount => Evaluations.Count;
    /// <summary>
    /// Any disposition other than these two blocking ones and the allowed one counts toward
    /// FileCount only, so BlockedCount plus AllowedCount can fall short of FileCount.
    /// </summary>
    public int BlockedCount => Evaluations.Count(e =>
        e.Disposition is AppControlDisposition.WouldStillBlock or AppControlDisposition.WouldBlockFileLocation);
    public int AllowedCount => Evaluations.Count(e => e.Disposition == AppControlDisposition.AllowedBySelectedPolicy);

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // The equality guard keeps a re-select of the same value from raising a change event.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    /// <summary>Whether this app has been checked.</summary>
    public bool Checked { get; set; }

    private string _status = "Not checked";
    /// <summary>Short human read, for example "Allowed (128)".</summary>
    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; OnPropertyChanged(); } }
    }

    /// <summary>Recommended rule types with their counts, most frequent first.</summary>
    private string _ruleMix = "";
    public string RuleMix
    {
        get => _ruleMix;
        set { if (_ruleMix != value) { _ruleMix = value; OnPropertyChanged(); } }
    }

    public bool WouldBlock => BlockedCount > 0;

    /// <summary>
    /// The rules Dalvoza would need to allow this application, as readable
    /// text, grouped by rule recommendation.
    /// </summary>
    public string RulesText()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Application: {Name}{(Version.Length > 0 ? " " + Version : "")}");
        if (Publisher.Length > 0) builder.AppendLine($"Publisher: {Publisher}");
        builder.AppendLine($"Install folder: {InstallFolder}");
        builder.AppendLine($"Status: {Status}");

        // The early return needs both conditions: a row with evaluations is reported even if
        // Checked was never set.
        if (!Checked && FileCount == 0)
        {
            builder.AppendLine().AppendLine("Not checked yet. Use Check selected, then Show rules.");
            return builder.ToString();
        }

        // Files that are not allowed but have no Recommendation are left out, so they never
        // produce rule text.
        List<AdvancedHuntingPolicyEvaluation> blocked = Evaluations
            .Where(e => e.Recommendation is not null && e.Disposition != AppControlDisposition.AllowedBySelectedPolicy)
            .ToList();
        if (blocked.Count == 0)
        {
            builder.AppendLine().AppendLine("No rules needed: the loaded policies already allow every file.");
            return builder.ToString();
        }

        // Groups are keyed on Summary, and each group shows the first member's RuleType, Rationale
        // and XML. For example, three files sharing one summary print one block ending "(covers 3
        // files)".
        foreach (var group in blocked.GroupBy(e => e.Recommendation!.Summary).OrderByDescending(g => g.Count()))
        {
            AppControlRuleRecommendation rec = group.First().Recommendation!;
            builder.AppendLine().AppendLine(
                $"== {rec.RuleType}: {rec.Summary} (covers {group.Count()} file{(group.Count() == 1 ? "" : "s")})");
            if (rec.Rationale.Length > 0) builder.AppendLine(rec.Rationale);
            if (rec.SuggestedXml.Length > 0) builder.AppendLine().AppendLine(rec.SuggestedXml);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The base policy these rules would make: the default Windows template
    /// plus these recommendations, one per distinct file.
    /// </summary>
    public PolicyAssemblyResult BuildBasePolicy()
    {
        // Deduplicates by SHA256, or by FileName when the hash is null, ignoring case, so one
        // binary found in two places yields one rule.
        var blocked = Evaluations
            .Where(e => e.Recommendation is not null && e.Disposition != AppControlDisposition.AllowedBySelectedPolicy)
            .GroupBy(e => e.Event.SHA256 ?? e.Event.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Notes carry local time, machine name and user name, so the same app built twice gives
        // different notes.
        string notes = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza created with application {Name}" +
            $"{(Version.Length > 0 ? " " + Version : "")} from {Environment.MachineName} " +
            $"({blocked.Count} files) by {Environment.UserName}";
        return AppControlPolicyAssemblyService.Assemble(
            blocked,
            AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.DefaultWindows),
            null,
            "Dalvoza " + Name,
            notes);
    }

    /// <summary>Files that could not be read (typically needs elevation).</summary>
    public int SkippedFiles { get; set; }

    /// <summary>Recompute Status and RuleMix from Evaluations.</summary>
    public void Refresh()
    {
        // Zero files explains why from folder and skip state, checking the disk with
        // Directory.Exists; otherwise the block ratio decides. For example, 4 blocked of 10 gives
        // "Partly blocked (4 of 10)", and 10 of 10 gives "Would block (10)".
        Status = FileCount == 0
            ? App.InstallFolder.Length == 0
                ? "Folder unknown"
                : !Directory.Exists(App.InstallFolder)
                    ? "Folder missing"
                    : SkippedFiles > 0
                        ? $"Unreadable ({SkippedFiles} files; try running as administrator)"
                        : "No binaries"
            : BlockedCount == 0
                ? $"Allowed ({FileCount})"
                : BlockedCount == FileCount
                    ? $"Would block ({BlockedCount})"
                    : $"Partly blocked ({BlockedCount} of {FileCount})";

        // Produces entries such as "<RuleType> x3", with the most frequent rule type first, and an
        // empty string when nothing needs a rule.
        RuleMix = string.Join(", ", Evaluations
            .Where(e => e.Recommendation is not null && e.Disposition != AppControlDisposition.AllowedBySelectedPolicy)
            .GroupBy(e => e.Recommendation!.RuleType)
            .OrderByDescending(g => g.Count())
            .Select(g => $"{g.Key} x{g.Count()}"));

        // This suffix is added only when files exist, because with zero files the skip count
        // already sits in the "Unreadable" status.
        if (FileCount > 0 && SkippedFiles > 0) Status += $" - {SkippedFiles} unreadable";

        // These values are computed and have no setters, so Refresh must raise their notifications
        // itself for bound views to update.
        OnPropertyChanged(nameof(FileCount));
        OnPropertyChanged(nameof(BlockedCount));
        OnPropertyChanged(nameof(WouldBlock));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
