using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>One record of a Windows event log: its id, time, activity and, when asked for, its named Data values.</summary>
internal sealed record LoggedEvent(int Id, DateTimeOffset Time, Guid? ActivityId, IReadOnlyDictionary<string, string> Data);

/// <summary>
/// GetHealthSignals: for each signal of <see cref="HealthSignals.All"/>, how many of its events
/// this device logged in each hour of the last <see cref="HealthSignals.WindowHours"/>, and the
/// device's vitals. Counts only: no event's content leaves the device.
/// </summary>
internal sealed class HealthSignalsHandler : IFleetOperationHandler
{
    internal const string CodeIntegrityLog = "Microsoft-Windows-CodeIntegrity/Operational";
    internal const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";

    /// <summary>How many events one signal reads at most; past it the counts are lower bounds and Truncated says so.</summary>
    internal const int MaxEventsPerSignal = 5_000;

    // Where each signal is logged: the log, the provider when the ids are not the log's own, and the event ids.
    private static readonly Dictionary<string, (string Log, string? Provider, int[] Ids)> Sources = new()
    {
        [HealthSignals.AppCrash] = ("Application", "Application Error", [1000]),
        [HealthSignals.AppHang] = ("Application", "Application Hang", [1002]),
        [HealthSignals.WerReport] = ("Application", "Windows Error Reporting", [1001]),
        [HealthSignals.ServiceFail] = ("System", "Service Control Manager", [7000, 7009, 7023, 7031, 7034]),
        [HealthSignals.BootUnexpected] = ("System", null, [41, 6008]),
        [HealthSignals.DriverFail] = ("System", "Service Control Manager", [7026]),
        [HealthSignals.CiBlock] = (CodeIntegrityLog, null, [3077]),
        [HealthSignals.CiAudit] = (CodeIntegrityLog, null, [3076]),
        [HealthSignals.AsrBlock] = (DefenderLog, null, [1121]),
        [HealthSignals.AsrAudit] = (DefenderLog, null, [1122]),
        [HealthSignals.DefenderOff] = (DefenderLog, null, [5001]),
        [HealthSignals.LogonFail] = ("Security", null, [4625]),
        [HealthSignals.AvDetect] = (DefenderLog, null, [1116]),
        [HealthSignals.AvAction] = (DefenderLog, null, [1117]),
        [HealthSignals.AvFail] = (DefenderLog, null, [1118, 1119])
    };

    private static readonly IReadOnlyDictionary<string, string> NoData = new Dictionary<string, string>();

    private readonly TimeProvider _time;

    internal HealthSignalsHandler(TimeProvider time) => _time = time;

    public static HealthSignalsHandler Create() => new(TimeProvider.System);

    public string Operation => FleetOperations.GetHealthSignals;

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var start = WindowStart(_time.GetUtcNow());
        var truncated = false;
        var signals = HealthSignals.All.Select(signal =>
        {
            var (log, provider, ids) = Sources[signal.Name];
            var events = ReadEvents(log, provider, ids, start, MaxEventsPerSignal, false, cancellationToken, out var cut);
            truncated |= cut;
            return Series(signal.Name, events?.Select(e => e.Time), start);
        }).ToList();
        return JsonSerializer.Serialize(new HealthSignalsResult
        {
            Available = signals.Any(s => s.Available),
            WindowStartUtc = start,
            Signals = signals,
            Truncated = truncated,
            Vitals = ReadVitals()
        }, FleetJson.Options);
    }, cancellationToken);

    /// <summary>The start of the oldest hour: the window ends with the hour now is in.</summary>
    internal static DateTimeOffset WindowStart(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero).AddHours(1 - HealthSignals.WindowHours);
    }

    /// <summary>One signal's hourly counts; unavailable, with no hours, when its log could not be read (null).</summary>
    internal static HealthSignalSeries Series(string name, IEnumerable<DateTimeOffset>? times, DateTimeOffset start)
    {
        if (times is null) return new HealthSignalSeries { Name = name };
        var hours = new int[HealthSignals.WindowHours];
        foreach (var time in times)
        {
            var hour = (int)Math.Floor((time - start).TotalHours);
            if (hour is >= 0 and < HealthSignals.WindowHours) hours[hour]++;
        }

        return new HealthSignalSeries { Name = name, Available = true, Hours = hours };
    }

    /// <summary>
    /// The events of <paramref name="ids"/> in <paramref name="log"/> since <paramref name="since"/>,
    /// newest first, at most <paramref name="max"/> (then <paramref name="truncated"/>), with their
    /// Data values when <paramref name="data"/>. Null when the log cannot be read here.
    /// </summary>
    internal static List<LoggedEvent>? ReadEvents(string log, string? provider, int[] ids, DateTimeOffset since, int max, bool data,
        CancellationToken cancellationToken, out bool truncated)
    {
        truncated = false;
        var iso = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var from = provider is null ? string.Empty : $"Provider[@Name='{provider}'] and ";
        var query = $"*[System[{from}({string.Join(" or ", ids.Select(id => $"EventID={id}"))}) and TimeCreated[@SystemTime>='{iso}']]]";
        var events = new List<LoggedEvent>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true });
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (events.Count >= max)
                    {
                        truncated = true;
                        break;
                    }

                    var time = record.TimeCreated is { } created ? new DateTimeOffset(created.ToUniversalTime()) : since;
                    events.Add(new LoggedEvent(record.Id, time, record.ActivityId,
                        data ? FileActorResolver.ReadRecord(record.ToXml(), out _, out _) : NoData));
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or PlatformNotSupportedException or XmlException)
        {
            return null;
        }

        return events;
    }

    /// <summary>The system drive's space, memory, uptime and a pending restart; null where they cannot be read.</summary>
    private static DeviceVitals? ReadVitals()
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            var memory = Memory();
            return new DeviceVitals
            {
                OsDrive = drive.Name,
                OsDriveTotalBytes = drive.TotalSize,
                OsDriveFreeBytes = drive.AvailableFreeSpace,
                MemoryTotalBytes = memory?.Total ?? 0,
                MemoryAvailableBytes = memory?.Available ?? 0,
                UptimeSeconds = Environment.TickCount64 / 1000,
                PendingReboot = PendingRestartReader.ReadPending()
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Physical memory and how much of it is available, in bytes; null when Windows does not say.</summary>
    internal static (long Total, long Available)? Memory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status) ? ((long)status.TotalPhys, (long)status.AvailPhys) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
