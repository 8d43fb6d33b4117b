namespace Dalvoza.Services;

/// <summary>
/// A curated Advanced Hunting query, shared by the Defender KQL tab and Knowledge Base search.
/// </summary>
public sealed record KqlQuery
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";

    /// <summary>Gets the main table the query reads, such as DeviceEvents.</summary>
    public string Table { get; init; } = "";
    public string Query { get; init; } = "";
}
