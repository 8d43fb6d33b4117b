namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Provenance of one device-timeline event: which stream the event entered
/// through.
/// </summary>
public static class DeviceTimelineSources
{
    /// <summary>
    /// These strings are stored and compared ordinally, so changing one breaks matching on events
    /// already recorded.
    /// </summary>
    public const string Registry = "registry";
    public const string Policy = "policy";
    public const string AppControl = "appcontrol";
    public const string Firewall = "firewall";
    public const string Health = "health";
    public const string Posture = "posture";
    public const string Device = "device";
    public const string Admin = "admin";

    /// <summary>All values, in display order.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Registry, Policy, AppControl, Firewall, Health, Posture, Device, Admin,
    ];

    /// <summary>The device-page chip a source's events are grouped under.</summary>
    public static string Label(string source) => source switch
    {
        Registry => "Registry",
        Policy => "Policy",
        AppControl => "App Control",
        Firewall => "Firewall",
        Health => "Health",
        Posture => "Posture",
        Device => "Device",
        Admin => "Admin",
        _ => source,
    };

    /// <summary>
    /// Guards against null explicitly because callers may pass unchecked input; the match is
    /// case-sensitive, so "Registry" is not known and only "registry" is.
    /// </summary>
    public static bool IsKnown(string source) => source is not null
        && All.Contains(source, StringComparer.Ordinal);
}

/// <summary>
/// One row of the server-synthesized device-page change timeline. Count carries
/// a repeated event's occurrence count, Notable marks rows worth highlighting,
/// and Link drives the web client's Open affordance.
/// </summary>
public sealed record DeviceTimelineEvent
{
    public string Id { get; init; } = string.Empty;
    public DateTimeOffset AtUtc { get; init; }

    /// <summary><see cref="DeviceTimelineSources"/> value.</summary>
    public string Source { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    /// <summary>"WDAC monitoring event · CiTool.exe" form (Phrase + Name).</summary>
    public string Summary { get; init; } = string.Empty;

    public string Phrase { get; init; } = string.Empty;

    /// <summary>
    /// Empty by default, like the other string fields, so clients never see null.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Display name ("CiTool.exe").</summary>
    public string Name { get; init; } = string.Empty;

    public string Origin { get; init; } = string.Empty;
    public string Actor { get; init; } = string.Empty;
    public string Process { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1, meaning a single occurrence; repeats carry the count instead of one row each.
    /// </summary>
    public int Count { get; init; } = 1;
    public bool Notable { get; init; }
    /// <summary>
    /// Empty when the row has no Open target.
    /// </summary>
    public string Link { get; init; } = string.Empty;
}

/// <summary>Per-source tally: count and whether the server hit its own cap for
/// that stream.</summary>
public sealed record DeviceTimelineSourceCount
{
    public string Source { get; init; } = string.Empty;
    public int Count { get; init; }
    /// <summary>
    /// True means Count is only what the server kept after reaching its cap, not the full total for
    /// that source.
    /// </summary>
    public bool Truncated { get; init; }
}
