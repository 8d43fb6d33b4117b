using System.Collections.Generic;

namespace Dalvoza.Services;

/// <summary>
/// What AppControlPolicyAssemblyService.Assemble / AppendTo produced: the policy XML (empty when
/// nothing usable), how many rules went in and how many evaluations were skipped because they
/// need manual review. AppendTo also reports rules already present, Allow rules for content the
/// policy denies, and a VersionEx it could not bump.
/// </summary>
public sealed record PolicyAssemblyResult(string PolicyXml, int RuleCount, int SkippedManualReview)
{
    public int AlreadyPresent { get; init; }
    public int DeniedByPolicy { get; init; }
    public bool VersionNotBumped { get; init; }

    public bool HasRules => RuleCount > 0 && !string.IsNullOrEmpty(PolicyXml);

    /// <summary>Status text for an append that added nothing to <paramref name="fileName"/>.</summary>
    public string NothingAddedMessage(string fileName)
    {
        var reasons = new List<string>();
        if (AlreadyPresent > 0) reasons.Add($"{AlreadyPresent} already in the policy");
        if (DeniedByPolicy > 0) reasons.Add($"{DeniedByPolicy} denied by the policy");
        if (SkippedManualReview > 0) reasons.Add($"{SkippedManualReview} need manual review");
        return $"Nothing added to {fileName}" + (reasons.Count > 0 ? " (" + string.Join(", ", reasons) + ")." : ": no usable rules.");
    }

    /// <summary>Suffix for a successful write: " (n already present, n denied by the policy, VersionEx not bumped)" or "".</summary>
    public string AppendQualifiers()
    {
        var parts = new List<string>();
        if (AlreadyPresent > 0) parts.Add($"{AlreadyPresent} already present");
        if (DeniedByPolicy > 0) parts.Add($"{DeniedByPolicy} denied by the policy");
        if (VersionNotBumped) parts.Add("VersionEx not bumped");
        return parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "";
    }
}
