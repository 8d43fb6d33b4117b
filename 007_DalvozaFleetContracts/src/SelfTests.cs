namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What the device says about itself at a point in time, in the shape <c>device.selftests_result</c>
/// and <c>device.selftest.v1</c> both use. The v suffix is the schema version of that envelope,
/// not of this product.
/// </summary>
public static class SelfTests
{
    /// <summary>
    /// Written into each result, so a reader can tell which envelope shape it holds.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// These strings are the wire names; changing one makes older readers treat that test as
    /// unknown.
    /// </summary>
    public const string Services = "Services";
    public const string Devices = "Devices";
    public const string Network = "Network";
    public const string Launch = "Launch";
    public const string Protection = "Protection";
    public const string Performance = "Performance";

    /// <summary>
    /// The order here is the order the tests are listed in.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Services, Devices, Network, Launch, Protection, Performance];

    /// <summary>Plain English for the user. The names above are for the machine and anything older reading them.</summary>
    public static string LabelOf(string test) => test switch
    {
        Services => "Windows services are running",
        Devices => "Devices are healthy",
        Network => "Network and names work",
        Launch => "A built-in program starts",
        Protection => "Defender and the firewall are on",
        Performance => "Memory is not short",
        _ => test,
    };

    /// <summary>Unknown names are treated the same as absent: not run and not failed, because Dalvoza
    /// may name something the service does not know yet.</summary>
    public static bool IsKnown(string? test) => test != null && All.Contains(test, StringComparer.Ordinal);
}

/// <summary>One check's result, as shown. Most tests are a few milliseconds; the per-item
/// timeout is 15 seconds, so a check that takes longer has already decided.</summary>
public sealed class SelfTestOutcome
{
    /// <summary>
    /// One of the names in SelfTests.All, or a name this service does not know yet.
    /// </summary>
    public string Test { get; init; } = string.Empty;
    /// <summary><c>Pass</c>, <c>Fail</c> or <c>Skipped</c>; a <c>Warn</c> reads as a pass for the
    /// count of failures, as it does there.</summary>
    public string Status { get; init; } = "Skipped";
    /// <summary>
    /// Free text from the device, shown as given.
    /// </summary>
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// Time the check took; at most about 15000 given the per-item timeout.
    /// </summary>
    public int Milliseconds { get; init; }
}

/// <summary>What one result on a device is. Only the result is stored, not all the probes it ran.</summary>
public sealed class SelfTestsResult
{
    /// <summary>
    /// Defaults to the current envelope version, so a result built here is always tagged with it.
    /// </summary>
    public int Version { get; init; } = SelfTests.Version;
    /// <summary>
    /// When the device ran the tests, not when the result arrived.
    /// </summary>
    public DateTimeOffset RanUtc { get; init; }
    /// <summary>
    /// Empty means nothing was reported, which is not the same as all passing.
    /// </summary>
    public IReadOnlyList<SelfTestOutcome> Tests { get; init; } = [];
}
