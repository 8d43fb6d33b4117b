/*
 * Pairs one hunting event with the outcome of checking it against loaded policies. It exposes
 * read-only projections for a grid: label and colour text for the disposition, the matched-policy
 * line, the recommendation fields and a risk flag. Only IsSelected raises PropertyChanged; a
 * change to any other settable property after binding won't refresh the view through this event.
 * AppControlPolicyMatch carries one per-policy result for the MatchedBy list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Services;

namespace Dalvoza.Models;

/// <summary>
/// One result of running a single event through the WDAC engine. Wraps the original event so the UI can
/// show the audit-log-style row and any number of policy evaluations side-by-side.
/// </summary>
public sealed class AdvancedHuntingPolicyEvaluation : INotifyPropertyChanged
{
    public AdvancedHuntingEvent Event { get; init; } = new();
    public AppControlDisposition Disposition { get; set; }
    public string MatchedPolicy { get; set; } = "";
    public string MatchedPolicyId { get; set; } = "";
    public string MatchedPolicyFile { get; set; } = "";
    public string MatchedRuleSummary { get; set; } = "";
    public List<AppControlPolicyMatch> MatchedBy { get; init; } = new();
    public AppControlRuleRecommendation? Recommendation { get; set; }

    // CheckBox binding.
    private bool _isSelected = true;
    /// <summary>
    /// The field starts true, so every new row begins selected. The equality check keeps a repeated
    /// set of the same value from raising the event.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// Any disposition outside the five listed falls to the discard arm and shows a bare question
    /// mark; DispositionColor likewise falls back to Gray.
    /// </summary>
    public string DispositionDisplay => Disposition switch
    {
        AppControlDisposition.AllowedBySelectedPolicy   => "✓ Allowed",
        AppControlDisposition.DeniedBySelectedPolicy    => "✗ Denied (explicit)",
        AppControlDisposition.WouldStillBlock           => "⚠ Would Still Block",
        AppControlDisposition.NoPolicies                => "? No Policies Loaded",
        AppControlDisposition.NotEvaluated              => "- Not Evaluated",
        _                                               => "?",
    };

    public string DispositionColor => Disposition switch
    {
        AppControlDisposition.AllowedBySelectedPolicy => "#1E7D24",
        AppControlDisposition.DeniedBySelectedPolicy  => "#8E1B14",
        AppControlDisposition.WouldStillBlock         => "#C42B1C",
        AppControlDisposition.NoPolicies              => "Gray",
        AppControlDisposition.NotEvaluated            => "Gray",
        _                                             => "Gray",
    };

    /// <summary>
    /// Only the two dispositions that name a selected policy count as a match. MatchedPolicyDisplay
    /// is empty for every other disposition, even if MatchedPolicy holds text.
    /// </summary>
    public bool HasMatchedPolicy => Disposition == AppControlDisposition.AllowedBySelectedPolicy ||
                                    Disposition == AppControlDisposition.DeniedBySelectedPolicy;
    /// <summary>
    /// Any file ending in .sys is risky whatever the recommendation. Otherwise the folder must be
    /// user-writable and one of these must hold: a FilePath recommendation, a FileAttribute
    /// recommendation on an unsigned file, or no recommendation on an unsigned file. Example: a
    /// signed file in a user-writable folder with a Publisher recommendation is not risky, but the
    /// same file with a FilePath recommendation is.
    /// </summary>
    public bool IsRisky =>
        Event.IsKernelMode ||
        (Recommendation?.RuleType is AppControlRuleType.FilePath
            && AppControlPolicyComparerService.IsUserWritablePath(Event.FolderOnly)) ||
        (Recommendation?.RuleType is AppControlRuleType.FileAttribute
            && !Event.IsSigned
            && AppControlPolicyComparerService.IsUserWritablePath(Event.FolderOnly)) ||
        ((Recommendation is null)
            && !Event.IsSigned
            && AppControlPolicyComparerService.IsUserWritablePath(Event.FolderOnly));

    /// <summary>
    /// The policy id is appended after a dot separator only when it is non-blank; a blank id shows
    /// the name alone.
    /// </summary>
    public string MatchedPolicyDisplay => HasMatchedPolicy
        ? (string.IsNullOrWhiteSpace(MatchedPolicyId)
            ? MatchedPolicy
            : $"{MatchedPolicy}  ·  {MatchedPolicyId}")
        : "";
    /// <summary>
    /// These pass-throughs return an empty string when no recommendation is set, so bindings never
    /// receive null.
    /// </summary>
    public string RecommendedRuleType => Recommendation?.RuleType.ToString() ?? "";
    public string RecommendedRuleSummary => Recommendation?.Summary ?? "";
    public string RecommendedRuleRationale => Recommendation?.Rationale ?? "";
    public string RecommendedRuleXml => Recommendation?.SuggestedXml ?? "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills the name only when the argument is omitted; IsSelected passes its
    /// name explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class AppControlPolicyMatch
{
    public string PolicyFile { get; init; } = "";
    public string PolicyName { get; init; } = "";
    public string PolicyId { get; init; } = "";
    public AppControlDisposition Disposition { get; init; }
    public string RuleSummary { get; init; } = "";
}
