using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A device-reported event signal (hypercare). Names and semantics mirror
/// NerveCenter's HealthSignalMonitor so a device posts 1:1 under the same name.
/// </summary>
public static class HealthSignals
{
    /// <summary>
    /// Each value is the wire name a device posts; renaming one changes what is matched, so a post
    /// under the old name would fall back to its raw name in LabelOf and fail IsKnown.
    /// </summary>
    public const string AppCrash = "app.crash";
    public const string AppHang = "app.hang";
    public const string WerReport = "wer.report";
    public const string ServiceFail = "service.fail";
    public const string BootUnexpected = "boot.unexpected";
    public const string DriverFail = "driver.fail";
    public const string CiBlock = "ci.block";
    public const string CiAudit = "ci.audit";
    public const string AsrBlock = "asr.block";
    public const string AsrAudit = "asr.audit";
    public const string DefenderOff = "defender.off";
    public const string LogonFail = "logon.fail";
    public const string AvDetect = "av.detect";
    public const string AvAction = "av.action";
    public const string AvFail = "av.fail";

    /// <summary>Fixed series window (hypercare, supersonic#25). Mirrored by ReportsEndpoints +
    /// the hub; a shared constant keeps all three in lockstep.</summary>
    public const int WindowHours = 72;

    /// <summary>The label for a known signal name, else the name itself.</summary>
    public static string LabelOf(string name) =>
        All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal))?.Label ?? name;

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "App.Crash" is not known; an empty or unlisted
    /// name returns false rather than throwing.
    /// </summary>
    public static bool IsKnown(string name) =>
        All.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal));

    /// <summary>All signals in the agent set, in a stable order. The operator Reports page
    /// reads this for its checkbox filter — the fleet set is the agents' DELTA against this
    /// list, so it must mirror NerveCenter's HealthSignalMonitor canonical set.</summary>
    public static IReadOnlyList<HealthSignalInfo> All { get; } =
    [
        new HealthSignalInfo(AppCrash,       "Application crashes",             "apps"),
        new HealthSignalInfo(AppHang,        "Application hangs",               "apps"),
        new HealthSignalInfo(WerReport,      "Windows Error Reporting reports", "apps"),
        new HealthSignalInfo(ServiceFail,    "Service failures",                "services"),
        new HealthSignalInfo(BootUnexpected, "Unexpected shutdowns or restarts", "boot"),
        new HealthSignalInfo(DriverFail,     "Driver load failures",            "kernel"),
        new HealthSignalInfo(CiBlock,        "App Control blocks",              "appcontrol"),
        new HealthSignalInfo(CiAudit,        "App Control audit events",        "appcontrol"),
        new HealthSignalInfo(AsrBlock,       "ASR blocks",                      "defender"),
        new HealthSignalInfo(AsrAudit,       "ASR audit events",                "defender"),
        new HealthSignalInfo(DefenderOff,    "Defender protection turned off",  "defender"),
        new HealthSignalInfo(LogonFail,      "Failed sign-ins",                 "signin"),
        new HealthSignalInfo(AvDetect,       "Antivirus detections",            "defender"),
        new HealthSignalInfo(AvAction,       "Antivirus actions taken",         "defender"),
        new HealthSignalInfo(AvFail,         "Antivirus actions failed",        "defender"),
    ];
}

/// <summary>One entry of <see cref="HealthSignals.All"/>: the canonical signal name, its
/// operator-facing label, and the agent's family tag.</summary>
public sealed record HealthSignalInfo(string Name, string Label, string Family);

/// <summary>
/// One canonical signal's accessibility + its per-hour device counts. Every
/// canonical signal appears (count 0 if nothing fired), bucketed by hour (UTC).
/// </summary>
public sealed record HealthSignalSeries
{
    /// <summary>
    /// Expected to be one of the HealthSignals names; the empty default is not a known signal, so
    /// LabelOf returns it unchanged.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// False when the signal query failed — Hours is empty, not zeros. A failed
    /// NerveCenter query must not paint a quiet fleet (supersonic rule).
    /// </summary>
    public bool Available { get; init; }

    /// <summary>72 ints, Hours[i] = distinct devices that posted in the hour
    /// <c>WindowStartUtc.AddHours(i)</c>, oldest first.</summary>
    public IReadOnlyList<int> Hours { get; init; } = Array.Empty<int>();
}

/// <summary>
/// The fleet hypercare read-model (supersonic#25): for each oldest-first hour
/// bucket over a FIXED <see cref="HealthSignals.WindowHours"/> = 72h window
/// (ENDED at now), the distinct-device count that generated a signal in that
/// bucket — one series per canonical signal, plus per-device vitals.
/// Aggregate counts only (posts may carry the signed-on user; that identity is
/// never served aggregated, just counted).
/// </summary>
public sealed record HealthSignalsResult
{
    /// <summary>False when NerveCenter is unreachable — the hub map still renders,
    /// no counts (supersonic#20 posture). Never disguised as zeros.</summary>
    public bool Available { get; init; }

    /// <summary>UTC start of the oldest bucket; Hours[i] is the
    /// distinct-device count for the hour starting at WindowStartUtc.AddHours(i).</summary>
    public DateTimeOffset WindowStartUtc { get; init; }

    /// <summary>Always 72 (the UI deliberately ships no window picker).
    /// The bucket count, for serializers.</summary>
    public int WindowHours { get; init; } = HealthSignals.WindowHours;

    /// <summary>One per canonical signal, in HealthSignals.All order; count-0 series included.</summary>
    public IReadOnlyList<HealthSignalSeries> Signals { get; init; } = Array.Empty<HealthSignalSeries>();

    /// <summary>True when the page cap was hit (supersonic#20 posture): Signals
    /// then counts rows like the cap — applied, stated, never silent.</summary>
    public bool Truncated { get; init; }

    /// <summary>The device's health vitals (disk + memory) — drives the
    /// hypercare low-disk / low-memory flags; null when the device predates them.</summary>
    public DeviceVitals? Vitals { get; init; }
}

/// <summary>
/// Device-health vitals projected off NerveCenter telemetry (supersonic#20): the system drive's
/// space (second-to-last health datapoint) + memory/uptime (last). Drives the hypercare
/// low-disk + low-memory flags — fleet-average these to spot a drive about to run out of room, or
/// memory pressure / a device that never restarts.
/// </summary>
public sealed record DeviceVitals
{
    /// <summary>Below 10 GiB free, OR below 15% free — either trips the low-disk flag.</summary>
    public const long LowFreeBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>See <see cref="LowFreeBytes"/>.</summary>
    public const int LowFreePercent = 15;

    /// <summary>Drive root the measurement came from, e.g. <c>C:\</c>.</summary>
    public string OsDrive { get; init; } = string.Empty;

    /// <summary>
    /// Zero or negative means the size is unknown: OsDriveFreePercent is then null and IsLow is
    /// false, so a missing reading never raises the low-disk flag.
    /// </summary>
    public long OsDriveTotalBytes { get; init; }
    /// <summary>
    /// Integer percent truncates toward zero, e.g. 40 GiB free of 256 GiB gives 4000/256 = 15, not
    /// 15.6, so that drive is not under 15%; with 9 GiB free it is still low on the 10 GiB rule.
    /// </summary>
    public long OsDriveFreeBytes { get; init; }

    /// <summary>Free space as a whole percent; null when the size was unknown (&lt;= 0).</summary>
    [JsonIgnore]
    public int? OsDriveFreePercent =>
        OsDriveTotalBytes > 0 ? (int)Math.Clamp(OsDriveFreeBytes * 100 / OsDriveTotalBytes, 0L, 100L) : null;

    /// <summary>True when the device is low on space: under 10 GiB free OR under 15% free.</summary>
    [JsonIgnore]
    public bool IsLow => OsDriveTotalBytes > 0 && IsLowDisk(OsDriveFreeBytes, OsDriveTotalBytes);

    /// <summary>The low-disk rule, shared by the history sparkline so flagging + chart can't drift.</summary>
    public static bool IsLowDisk(long free, long total) =>
        total > 0 && (free < LowFreeBytes || free * 100 / total < LowFreePercent);

    /// <summary>Below 1 GiB available, OR below 10% available — either trips the low-memory flag.</summary>
    public const long LowMemoryBytes = 1024L * 1024 * 1024;

    /// <summary>See <see cref="LowMemoryBytes"/>.</summary>
    public const int LowMemoryPercent = 10;

    /// <summary>The device has been up at least this many days → the long-uptime counter in hypercare.</summary>
    public const int LongUptimeDays = 30;

    /// <summary>Physical RAM in bytes; 0 when unknown.</summary>
    public long MemoryTotalBytes { get; init; }

    /// <summary>Available memory in bytes; 0 when unknown.</summary>
    public long MemoryAvailableBytes { get; init; }

    /// <summary>Seconds since the device last booted (defaults 0 — unknown — so a device that
    /// predates it reads as short uptime, never a false 30-day alarm).</summary>
    public long UptimeSeconds { get; init; }

    /// <summary>Whether a restart is pending; null when unknown.</summary>
    public bool? PendingReboot { get; init; }

    /// <summary>True when memory is low: under 1 GiB available OR under 10% available. False when
    /// the total is unknown.</summary>
    [JsonIgnore]
    public bool IsLowMemory => IsLowMemoryValue(MemoryAvailableBytes, MemoryTotalBytes);

    /// <summary>The low-memory rule, shared by the hypercare flag and the history sparkline.</summary>
    public static bool IsLowMemoryValue(long available, long total) =>
        total > 0 && (available < LowMemoryBytes || available * 100 / total < LowMemoryPercent);
}

/// <summary>
/// The fleet-wide health signal list: per-signal totals and per-device rows over a window of hours.
/// </summary>
public sealed record FleetHealthSignalList
{
    /// <summary>
    /// Window length in hours for the totals and rows below; nothing here ties it to
    /// HealthSignals.WindowHours, so it can differ from the fixed 72.
    /// </summary>
    public int Hours { get; init; }

    /// <summary>
    /// Time the list was built, so a reader can judge how fresh the counts are.
    /// </summary>
    public DateTimeOffset GeneratedUtc { get; init; }

    /// <summary>
    /// Count of devices that reported in the window; a signal total is to be read against this.
    /// </summary>
    public int DevicesReporting { get; init; }

    /// <summary>
    /// Per-signal totals for the whole fleet over Hours.
    /// </summary>
    public IReadOnlyList<FleetHealthSignalTotal> Signals { get; init; } = Array.Empty<FleetHealthSignalTotal>();

    /// <summary>
    /// One row per device; an empty list is the default and shows no devices.
    /// </summary>
    public IReadOnlyList<FleetHealthSignalDevice> Devices { get; init; } = Array.Empty<FleetHealthSignalDevice>();
}
