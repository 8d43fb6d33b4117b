using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services;

/// <summary>
/// ASR rule names and categories by rule GUID, read from the analyzer catalog
/// (<see cref="AnalyzerCatalog.Asr"/>), so an override catalog renames rules everywhere.
/// </summary>
public static class DefenderPolicyService
{
    /// <summary>The rule's display name, or "" when the GUID is not in the catalog.</summary>
    public static string GetAsrRuleName(string? guid)
        => AnalyzerCatalog.Instance.Asr.RuleForGuid(guid)?.Name ?? "";

    /// <summary>The rule's category, or "Unknown" when the GUID is not in the catalog.</summary>
    public static string GetAsrCategory(string? guid)
        => AnalyzerCatalog.Instance.Asr.RuleForGuid(guid)?.Category is { Length: > 0 } category ? category : "Unknown";

    /// <summary>Every rule the catalog knows.</summary>
    public static IEnumerable<(string Guid, string Name, string Category)> EnumerateAsrCatalog()
        => AnalyzerCatalog.Instance.Asr.Rules.Select(r => (r.Key, r.Value.Name, r.Value.Category));
}
