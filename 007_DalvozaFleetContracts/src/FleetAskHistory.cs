namespace Dalvoza.Fleet.Contracts;

/// <summary>List row in the history (no answer blob).</summary>
public sealed class FleetAskHistoryItem
{
    public required Guid EntryId { get; init; }

    public required string Question { get; init; }

    public string? Range { get; init; }

    /// <summary>Short summary of the saved answer for the list.</summary>
    public string? Headline { get; init; }

    public Guid? DeviceId { get; init; }
    public required DateTimeOffset AskedAtUtc { get; init; }
}

/// <summary>Detail with the saved answer JSON.</summary>
public sealed class FleetAskHistoryEntry
{
    /// <summary>
    /// The list row is reused inside the detail so both views carry identical metadata.
    /// </summary>
    public required FleetAskHistoryItem Item { get; init; }

    public required string AnswerJson { get; init; }
}

public sealed class FleetAskHistoryList
{
    /// <summary>
    /// Limits shared by callers of the history contracts; the list itself does not enforce them.
    /// </summary>
    public const int RetentionDays = 30;

    public const int MaxPerUser = 200;

    /// <summary>
    /// Size limit for a saved answer, counted in characters rather than bytes.
    /// </summary>
    public const int MaxAnswerChars = 48_000;

    /// <summary>
    /// Lets clients check the payload shape they received.
    /// </summary>
    public required string ContractVersion { get; init; }

    public IReadOnlyList<FleetAskHistoryItem> Items { get; init; } = Array.Empty<FleetAskHistoryItem>();
}

public sealed class FleetAskHistoryRequest
{
    public required string Question { get; init; }
    public string? Range { get; init; }
    public Guid? DeviceId { get; init; }

    /// <summary>Optional list summary.</summary>
    public string? Headline { get; init; }

    /// <summary>
    /// Raw JSON text, kept opaque; list rows never carry it.
    /// </summary>
    public required string AnswerJson { get; init; }
}
