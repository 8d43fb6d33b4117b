/*
 * Describes one application's grouped advanced-hunting results and its per-file rows, with display
 * text derived from counts set at construction. The group's only mutable state is IsExpanded and
 * IsSelected, and it raises PropertyChanged when either changes. FilesStillBlocked, FilesAllowed
 * and FileLines are recomputed from Files on every read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Models;

namespace Dalvoza.Decisions;

public sealed class AdvancedHuntingApplicationGroup : INotifyPropertyChanged
{
    private bool _isExpanded;

    public string ApplicationName { get; init; } = "";
    public string Version { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string RuleSummary { get; init; } = "";
    public int SignedFileCount { get; init; }
    /// <summary>
    /// A whitespace-only Publisher counts as missing and shows "(unsigned)".
    /// </summary>
    public string PublisherDisplay
    {
        get {
            if (!string.IsNullOrWhiteSpace(Publisher))
            {
                return Publisher;
            }

            return "(unsigned)";
        }
    }
    public string SignedDisplay
    {
        get {
            // Zero is tested first, so a group with zero signed files shows "No" even when
            // FileCount is also zero.
            if (SignedFileCount == 0)
            {
                return "No";
            }

            // With 3 of 3 files signed this gives "Yes" or "Microsoft". With 2 of 3 it falls
            // through to "2 of 3".
            if (SignedFileCount >= FileCount)
            {
                return IsMicrosoftSigned ? "Microsoft" : "Yes";
            }

            return $"{SignedFileCount} of {FileCount}";
        }
    }
    public int FileCount { get; init; }
    public int EventCount { get; init; }
    public int DeviceCount { get; init; }
    public int WouldStillBlockCount { get; init; }
    public int AllowedCount { get; init; }
    /// <summary>
    /// Counts files, not events. A file with any still-blocking event counts once. These are
    /// computed separately from the init-only WouldStillBlockCount and AllowedCount.
    /// </summary>
    public int FilesStillBlocked => Files.Count(f => f.WouldStillBlockCount > 0);
    /// <summary>
    /// The remainder of Files, so 5 files with 2 still blocking gives 3.
    /// </summary>
    public int FilesAllowed => Files.Count - FilesStillBlocked;
    public int VersionCount { get; init; }
    public int HashCount { get; init; }
    public bool IsSigned { get; init; }
    public bool IsMicrosoftSigned { get; init; }
    public DateTime? LastSeen { get; init; }
    /// <summary>
    /// A null LastSeen gives an empty string.
    /// </summary>
    public string LastSeenDisplay => LastSeen?.ToString("yyyy-MM-dd HH:mm") ?? "";
    public IReadOnlyList<string> Devices { get; init; } = Array.Empty<string>();
    public string InstallFolder { get; init; } = "";
    public IReadOnlyList<AdvancedHuntingApplicationFile> Files { get; init; } = Array.Empty<AdvancedHuntingApplicationFile>();
    public string FileLines => string.Join(Environment.NewLine, Files.Select(f => f.Display));
    public IReadOnlyList<AdvancedHuntingPolicyEvaluation> Evaluations { get; init; } = Array.Empty<AdvancedHuntingPolicyEvaluation>();
    public AdvancedHuntingEvent? Representative { get; init; }
    public string ExpanderGlyph => IsExpanded ? "▾" : "▸";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Returning early keeps an unchanged assignment from raising any notification.
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            // ExpanderGlyph is derived from IsExpanded and has no setter of its own, so bindings
            // only learn of its change through this call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpanderGlyph)));
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class AdvancedHuntingApplicationFile
{
    public string FileName { get; init; } = "";
    public string RuleType { get; init; } = "";
    public string Version { get; init; } = "";
    public long EventCount { get; init; }
    public int WouldStillBlockCount { get; init; }
    public int AllowedCount { get; init; }
    public string Reason { get; init; } = "";
    public string Folder { get; init; } = "";
    public string AdminFolder { get; init; } = "";
    /// <summary>
    /// Trailing backslashes are trimmed before joining, so "C:\App\" and "a.exe" give
    /// "C:\App\a.exe". An empty Folder gives the bare file name.
    /// </summary>
    public string FullPath => Folder.Length == 0 ? FileName : Folder.TrimEnd('\\') + "\\" + FileName;
    /// <summary>
    /// For example: "a.exe  -  Hash  -  1,234 event(s), 2 would still block  [reason]". N0 uses the
    /// current culture's digit grouping.
    /// </summary>
    public string Display => $"{FileName}  -  {RuleType}  -  {EventCount:N0} event(s)" +
        (WouldStillBlockCount > 0 ? $", {WouldStillBlockCount:N0} would still block" : "") +
        (Reason.Length > 0 ? "  [" + Reason + "]" : "");
}
