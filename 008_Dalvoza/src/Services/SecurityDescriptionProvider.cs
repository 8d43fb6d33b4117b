namespace Dalvoza.Services;

#region App Control Concepts

/// <summary>
/// Record representing an App Control concept with detailed executive description.
/// </summary>
public sealed record AppControlConcept
{
    /// <summary>
    /// Gets the concept name (e.g., "Policy", "Rule", "Enforced Mode").
    /// </summary>
    public required string Name { get; init; } = "";
    
    /// <summary>
    /// Gets the one-sentence explanation display.
    /// </summary>
    public required string Summary { get; init; } = "";
    
    /// <summary>
    /// Gets the category grouping.
    /// </summary>
    public required string Category { get; init; } = "";
    
    /// <summary>
    /// Gets the expanded detailed bullets for deep understanding.
    /// </summary>
    public required string[] Details { get; init; } = [];
    
    /// <summary>
    /// Gets the practical implementation and hygiene suggestions.
    /// </summary>
    public required string[] BestPractices { get; init; } = [];
    
    /// <summary>
    /// Gets the optional Microsoft Learn or official documentation URL.
    /// </summary>
    public string? LearnMoreUrl { get; init; }
}

#endregion

#region WDAC Policy Options

/// <summary>
/// Record representing a WDAC policy rule option with best practice guidance.
/// </summary>
public sealed record WdacPolicyOption
{
    /// <summary>
    /// Gets the option number.
    /// </summary>
    public required int OptionNumber { get; init; }
    
    /// <summary>
    /// Gets the option name.
    /// </summary>
    public required string Name { get; init; } = "";
    
    /// <summary>
    /// Gets the option description.
    /// </summary>
    public required string Description { get; init; } = "";
    
    /// <summary>
    /// Gets the recommendation.
    /// </summary>
    public required string Recommendation { get; init; } = "";
    
    /// <summary>
    /// Gets the recommendation level.
    /// </summary>
    public required string RecommendationLevel { get; init; } = "";
    
    /// <summary>
    /// Gets the example use case.
    /// </summary>
    public required string Example { get; init; } = "";
    
    /// <summary>
    /// Gets the PowerShell Set-RuleOption command.
    /// </summary>
    public required string PowerShellSet { get; init; } = "";
    
    /// <summary>
    /// Gets the PowerShell Remove-RuleOption command.
    /// </summary>
    public string? PowerShellRemove { get; init; } = "";
}

#endregion

#region MDE Event Metadata

/// <summary>
/// Record representing an MDE EventID descriptor.
/// </summary>
public sealed record MdeEventIdInfo
{
    /// <summary>
    /// Gets the Event ID number.
    /// </summary>
    public required int EventId { get; init; }
    
    /// <summary>
    /// Gets the event log name.
    /// </summary>
    public required string LogName { get; init; } = "";
    
    /// <summary>
    /// Gets the event source.
    /// </summary>
    public required string Source { get; init; } = "";
    
    /// <summary>
    /// Gets the event severity level.
    /// </summary>
    public string Severity { get; init; } = "Info";
    
    /// <summary>
    /// Gets the event title.
    /// </summary>
    public required string Title { get; init; } = "";
    
    /// <summary>
    /// Gets the event description.
    /// </summary>
    public required string Description { get; init; } = "";
    
    /// <summary>
    /// Gets the recommended action.
    /// </summary>
    public required string RecommendedAction { get; init; } = "";
    
    /// <summary>
    /// Gets the optional Microsoft documentation URL.
    /// </summary>
    public string? LearnMoreUrl { get; init; } = "";
}

#endregion
