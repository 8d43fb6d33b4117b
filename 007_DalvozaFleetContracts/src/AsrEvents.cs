namespace Dalvoza.Fleet.Contracts;

/// <summary>Block events of one ASR rule.</summary>
public sealed record AsrRuleEvents
{
    /// <summary>The rule GUID.</summary>
    public string Key { get; init; } = "None";

    /// <summary>What the rule is called.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The Microsoft Learn page that explains it.</summary>
    public string Link { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a row built without setting it reads as enforced rather than
    /// audit-only.
    /// </summary>
    public bool Enforced { get; init; } = true;

    /// <summary>How many block events fired.</summary>
    public int Events { get; init; }

    /// <summary>How many computers they happened on.</summary>
    public int Devices { get; init; }

    /// <summary>The computers it happened on.</summary>
    public IReadOnlyList<string> DeviceNames { get; init; } = [];
}

/// <summary>One block event, where it happened, in which process.</summary>
public sealed record AsrEventDetail
{
    /// <summary>When Windows wrote the event, UTC.</summary>
    public DateTimeOffset OccurredUtc { get; init; }

    /// <summary>The computer.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>The rule GUID.</summary>
    public string RuleId { get; init; } = string.Empty;

    /// <summary>The rule by name.</summary>
    public string RuleName { get; init; } = string.Empty;

    /// <summary>The ASR event ID.</summary>
    public int EventId { get; init; }

    /// <summary><c>Block</c> or <c>Audit</c>.</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>The file the event was about.</summary>
    public string TargetFile { get; init; } = string.Empty;

    /// <summary>The program that touched the file.</summary>
    public string ProcessName { get; init; } = string.Empty;

    /// <summary>The account it ran as.</summary>
    public string AccountName { get; init; } = string.Empty;

    /// <summary>The Windows session it ran in.</summary>
    public string SessionId { get; init; } = string.Empty;
}

/// <summary>
/// What the portal asks for: the ASR events of a window, per rule and one by one.
/// </summary>
public sealed record AsrEventsResult
{
    /// <summary>The most ASR rules listed.</summary>
    public const int MaxRules = 25;

    /// <summary>The most targets listed per rule.</summary>
    public const int MaxTargets = 5;

    /// <summary>Seven days.</summary>
    public const int WindowHours = 168;

    /// <summary>The most single events listed.</summary>
    public const int MaxEvents = 80;

    /// <summary>False until the agent has collected a window.</summary>
    public bool Available { get; init; }

    /// <summary>Where the window begins, UTC.</summary>
    public DateTimeOffset WindowStartUtc { get; init; }

    /// <summary>The window the events cover, in hours.</summary>
    public int Hours { get; init; } = WindowHours;

    /// <summary>How many events were read.</summary>
    public int EventsRead { get; init; }

    /// <summary>Whether the list was cut short.</summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// At most MaxRules entries; each rule's DeviceNames is bounded by MaxTargets only where the
    /// producer keeps to it, since nothing here enforces either limit.
    /// </summary>
    public IReadOnlyList<AsrRuleEvents> Rules { get; init; } = [];

    /// <summary><see cref="MaxEvents"/> at most.</summary>
    public IReadOnlyList<AsrEventDetail> Events { get; init; } = [];
}
