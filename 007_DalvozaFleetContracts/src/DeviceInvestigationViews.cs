namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One device's investigation timeline: an interleaved, time-ordered story built from existing
/// signals. It is a correlation view: no new agent collection, no new signal mechanisms. Every
/// row names its source so the reader can see where it came from.
/// </summary>
public sealed record DeviceTimelineView
{
    /// <summary>Per-source cap after the read so one chatty signal table cannot drown
    /// the rest of the story.</summary>
    public const int MaxPerSource = 200;

    /// <summary>Safety total after merge, so the payload stays bounded regardless of how busy the
    /// device is.</summary>
    public const int MaxTotal = 1000;

    /// <summary>The device this timeline belongs to.</summary>
    public Guid AgentId { get; init; }

    /// <summary>Display name of the device.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>The look-back window in hours.</summary>
    public int Hours { get; init; }

    /// <summary>Controller's clock at build time.</summary>
    public DateTimeOffset GeneratedUtc { get; init; }

    /// <summary>The timestamped rows, merged and ordered oldest first, capped at
    /// <see cref="MaxTotal"/>. Empty is a real answer: nothing on record in the window.</summary>
    public IReadOnlyList<DeviceTimelineEvent> Events { get; init; } = Array.Empty<DeviceTimelineEvent>();

    /// <summary>Per-source row counts over the whole window.</summary>
    public IReadOnlyList<DeviceTimelineSourceCount> Sources { get; init; } =
        Array.Empty<DeviceTimelineSourceCount>();

    /// <summary>True when any source hit <see cref="MaxPerSource"/>, or the merged total hit
    /// <see cref="MaxTotal"/>: older rows in the window were not read.</summary>
    public bool Truncated { get; init; }

    /// <summary>True when admin events were included in the timeline.</summary>
    public bool AdminIncluded { get; init; }
}

/// <summary>One candidate cause for a selected timeline row.</summary>
public sealed record PossibleCause
{
    /// <summary>The earlier timeline row offered as a possible cause.</summary>
    public DeviceTimelineEvent Event { get; init; } = new();

    /// <summary>Correlation-strength score, NOT a probability.</summary>
    public int Score { get; init; }

    /// <summary>Interpretation rule id. Human-readable in the operator cards; consumers must not
    /// parse it for logic.</summary>
    public string Rule { get; init; } = string.Empty;

    /// <summary>The operator-facing sentence, already shaped so the views must not re-author
    /// clause grammar.</summary>
    public string Sentence { get; init; } = string.Empty;

    /// <summary>How far before the target the backing event lies, in whole seconds.</summary>
    public int SecondsBefore { get; init; }
}

/// <summary>The one-click-per-event view: a timeline row plus its candidate probable causes,
/// computed from existing data. Selection and interpretation only.</summary>
public sealed record PossibleCausesView
{
    /// <summary>Verbatim for every surface: the causes are candidates with their timing, never
    /// proof of a cause.</summary>
    public const string Disclaimer = "May be related. Based on timing, not proof.";

    /// <summary>Which row was selected: echoed back so a view fetched independently of its row still
    /// renders its title.</summary>
    public DeviceTimelineEvent Target { get; init; } = new();

    /// <summary>The interpretation window in minutes. Read this off the model; never
    /// re-hardcode it in a view.</summary>
    public int WindowMinutes { get; init; }

    /// <summary>The ranked candidates, strongest first. Never padded: empty is a real answer
    /// ("outside the window of anything known").</summary>
    public IReadOnlyList<PossibleCause> Causes { get; init; } = Array.Empty<PossibleCause>();
}

/// <summary>One tile of the fleet investigation surface: a logical bucket built from summary
/// counts the controller already holds, with no new signal mechanism.</summary>
public sealed record InvestigationTile
{
    /// <summary>Stable key so a fresh view can track which tiles the operator has seen.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Rendered big on the tile.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Sum over the bucket's rows.</summary>
    public int Count { get; init; }

    /// <summary>Short descriptor under the count.</summary>
    public string Hint { get; init; } = string.Empty;

    /// <summary>Destination <b>path</b> inside the console. Deliberately NOT an absolute URL, and
    /// the query is never part of this value, because each console's router and query-key
    /// vocabulary differ.</summary>
    public string Href { get; init; } = string.Empty;

    /// <summary>False when the controller does not yet know the answer: the tile renders greyed
    /// rather than reading 0 (0 would claim a healthy answer).</summary>
    public bool Available { get; init; } = true;

    /// <summary>True when the tile carries news; views highlight these.</summary>
    public bool Notable { get; init; }
}

/// <summary>One ranked row of "which devices look unstable". Counts only: selection, never
/// interpretation.</summary>
public sealed record InvestigationDeviceRow
{
    /// <summary>Link target: rows navigate to that device's existing detail page.</summary>
    public Guid AgentId { get; init; }

    /// <summary>Display name of the device.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Change log rows inside the window, source <c>local</c> only: controller rollouts
    /// are expected and must not inflate instability.</summary>
    public int LocalChanges { get; init; }

    /// <summary>Enforcement signals (warning/blocked) found in non-local change rows.</summary>
    public int Blocks { get; init; }

    /// <summary>Number of signals currently failing.</summary>
    public int FailingSignals { get; init; }

    /// <summary>The names behind the failing count, for the row's detail line.</summary>
    public IReadOnlyList<string> FailingSignalNames { get; init; } = Array.Empty<string>();

    /// <summary>Weighted rollup used for ranking. Deliberately transparent, NEVER a health claim.</summary>
    public int Score { get; init; }
}
