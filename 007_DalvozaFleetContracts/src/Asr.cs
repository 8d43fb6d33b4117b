namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A process or file name with how many events named it.
/// </summary>
public sealed record AsrEventTarget
{
    public string Name { get; init; } = string.Empty;

    public int Count { get; init; }
}

// AsrRuleEvents and AsrEventDetail are declared once, in AsrEvents.cs beside AsrEventsResult.
