namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Which part of Windows blocked something.
/// </summary>
public static class BlockSources
{
    public const string AppControl = "appcontrol";
    public const string Asr = "asr";
    public const string Defender = "defender";
    public const string DeviceControl = "devicecontrol";
    /// <summary>
    /// Values are lower-case and Label matches them exactly, so "ASR" would fall through and render
    /// as itself.
    /// </summary>
    public const string Failure = "failure";

    /// <summary>The label the portal renders; an unknown source shows as itself.</summary>
    public static string Label(string source) => source switch
    {
        AppControl => "App Control",
        Asr => "ASR",
        Defender => "Antivirus and Defender",
        DeviceControl => "Device control",
        Failure => "Failures",
        _ => source
    };
}

// BlockDevice is declared once, in BlockDevice.cs (the fuller copy BlockRow.DeviceList uses).

/// <summary>
/// One policy and what it has blocked, totalled over the devices that reported.
/// </summary>
public sealed record BlockRow
{
    /// <summary>
    /// Identifies a row within a source; a row is built per policy, so Events and Devices are
    /// totals over reporting devices.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>One of <see cref="BlockSources"/>.</summary>
    public string Source { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Policy { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false here, unlike AsrRuleEvents.Enforced, which defaults to true.
    /// </summary>
    public bool Enforced { get; init; }

    /// <summary>What Windows did, in words.</summary>
    public string Why { get; init; } = string.Empty;

    /// <summary>Where the change lives.</summary>
    public string HowToFix { get; init; } = string.Empty;

    public int Events { get; init; }
    /// <summary>
    /// Devices may exceed DeviceNames.Count if the name list is cut short by the producer.
    /// </summary>
    public int Devices { get; init; }
    public IReadOnlyList<string> DeviceNames { get; init; } = [];
    /// <summary>
    /// Null when no event time was known; DeviceList entries carry their own LastUtc.
    /// </summary>
    public DateTimeOffset? LastUtc { get; init; }

    public string Link { get; init; } = string.Empty;

    /// <summary>The blocked file's product name, where known.</summary>
    public string Product { get; init; } = string.Empty;

    public string Publisher { get; init; } = string.Empty;

    /// <summary>Where the blocked file was seen.</summary>
    public string Path { get; init; } = string.Empty;

    public string FileVersion { get; init; } = string.Empty;

    public string OriginalFileName { get; init; } = string.Empty;

    /// <summary>The blocked file's SHA-256 hash, where known.</summary>
    public string Sha256 { get; init; } = string.Empty;

    public IReadOnlyList<BlockDevice> DeviceList { get; init; } = [];
}
