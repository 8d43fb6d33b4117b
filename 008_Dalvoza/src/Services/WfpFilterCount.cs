using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services;

/// <summary>
/// One bucket on the WFP statistics page: a rule name and its count.
/// </summary>
public record WfpRuleNameCount(string Name, int Count);

/// <summary>
/// WFP filter-count summary, normalised so the Defender page doesn't
/// have to branch on the agent's raw JSON shape.
///
/// <para><b>Mode</b> is a <see cref="WfpFilterCountMode"/>.
/// <see cref="DistinctRuleNames"/> is the number of entries in
/// <see cref="RuleCounts"/>.</para>
/// </summary>
public record WfpFilterSummary
{
    public long   TotalFilterCount { get; init; }
    /// <summary>
    /// Derived, not stored, so it always equals the RuleCounts entry count; a null list gives 0.
    /// </summary>
    public long   DistinctRuleNames { get => RuleCounts?.Count ?? 0; }

    public double? FileSizeMb { get; init; }
    public string? SourceFilePath { get; init; }
    public string? ModeDiagnostics { get; init; }
    /// <summary>
    /// Starts empty so consumers and DistinctRuleNames need no null check unless it is set to null
    /// explicitly.
    /// </summary>
    public List<WfpRuleNameCount> RuleCounts { get; init; } = new();

    /// <summary>
    /// Defaults to the enum's zero value when the agent supplies no mode.
    /// </summary>
    public WfpFilterCountMode Mode { get; init; }

    /// <summary>
    /// An optional note about the remote status, shown on the Defender page.
    /// </summary>
    public string? RemoteStatusNote { get; init; }
}
