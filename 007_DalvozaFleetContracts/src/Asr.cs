namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A process or file name with how many events named it.
/// </summary>
public sealed record AsrEventTarget
{
    public string Name { get; init; } = string.Empty;

    public int Count { get; init; }
}

public sealed record AsrRuleEvents
{
    public string RuleId { get; init; } = string.Empty;

    public string RuleName { get; init; } = string.Empty;

    public int Blocks { get; init; }

    public int Audits { get; init; }

    public int Overrides { get; init; }

    /// <summary>
    /// Count within the last 24 hours, tracked apart from the Blocks, Audits and Overrides totals.
    /// </summary>
    public int Last24Hours { get; init; }

    /// <summary>
    /// Null when the rule has no recorded events.
    /// </summary>
    public DateTimeOffset? FirstSeenUtc { get; init; }
    public DateTimeOffset? LastSeenUtc { get; init; }

    public IReadOnlyList<AsrEventTarget> Processes { get; init; } = Array.Empty<AsrEventTarget>();

    public IReadOnlyList<AsrEventTarget> Files { get; init; } = Array.Empty<AsrEventTarget>();
}

public sealed record AsrEventDetail
{
    public DateTimeOffset TimeUtc { get; init; }

    /// <summary>
    /// Free-text action, not an enum, so unfamiliar values pass through unchanged.
    /// </summary>
    public string Action { get; init; } = string.Empty;

    public string RuleId { get; init; } = string.Empty;

    public string RuleName { get; init; } = string.Empty;

    public string Process { get; init; } = string.Empty;

    public string File { get; init; } = string.Empty;

    public string User { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the other strings, which default to empty rather than null.
    /// </summary>
    public string? CommandLine { get; init; }

    public string? ParentCommandLine { get; init; }

    public string EngineVersion { get; init; } = string.Empty;

    public string ProductVersion { get; init; } = string.Empty;
}
