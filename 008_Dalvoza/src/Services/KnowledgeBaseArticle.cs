namespace Dalvoza.Services;

/// <summary>
/// One searchable Knowledge Base entry: an editorial article, or the flattened form of a
/// structured row (component, ASR rule, scenario, KQL query, concept, policy option, event ID).
/// </summary>
public sealed record KnowledgeBaseArticle
{
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Category { get; init; } = "";
    public string Content { get; init; } = "";
    public string[] Tags { get; init; } = [];

    /// <summary>Gets the Microsoft Learn or official documentation URL, or null when there is none.</summary>
    public string? Url { get; init; }

    /// <summary>
    /// Gets the tab or "Page/Sub-page" key that opens the row this entry came from; null for
    /// editorial articles, which are read in the detail pane.
    /// </summary>
    public string? NavigateTo { get; init; }
}
