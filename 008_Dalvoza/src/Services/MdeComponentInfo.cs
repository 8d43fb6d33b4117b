namespace Dalvoza.Services;

/// <summary>
/// A Defender for Endpoint component row of the Knowledge Base's Components tab.
/// </summary>
public sealed record MdeComponentInfo
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
    public string[] Benefits { get; init; } = [];
    public string[] Requirements { get; init; } = [];
    public string[] ConfigurationMethods { get; init; } = [];
    public string? LearnMoreUrl { get; init; }

    /// <summary>Gets the Fluent symbol name shown beside the row.</summary>
    public string IconGlyph { get; init; } = "";
}
