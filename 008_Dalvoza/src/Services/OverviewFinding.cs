namespace Dalvoza.Services;

/// <summary>
/// One row of the Overview findings list. An empty ActionLabel/ActionTarget means the finding has
/// no page to open; ActionTarget is a page tag.
/// </summary>
public sealed record OverviewFinding(
    OverviewTone Tone,
    string Title,
    string Detail,
    string Source,
    string Recommendation,
    string ActionLabel,
    string ActionTarget);
