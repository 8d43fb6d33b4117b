using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// GetAsrEvents: the attack surface reduction events (1121 block, 1122 audit) of the last
/// <see cref="AsrEventsResult.WindowHours"/> hours, per rule and the newest one by one. It shares
/// GetHealthSignals' switch and event reader, and like the switch says it carries file and program
/// names only: no folders, no account.
/// </summary>
internal sealed class AsrEventsHandler : IFleetOperationHandler
{
    private const int Block = 1121;
    private const int MaxRead = 5_000;
    private const string Reference = "https://learn.microsoft.com/defender-endpoint/attack-surface-reduction-rules-reference";

    private readonly TimeProvider _time;

    internal AsrEventsHandler(TimeProvider time) => _time = time;

    public static AsrEventsHandler Create() => new(TimeProvider.System);

    public string Operation => FleetOperations.GetAsrEvents;

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var start = _time.GetUtcNow().AddHours(-AsrEventsResult.WindowHours);
        var events = HealthSignalsHandler.ReadEvents(HealthSignalsHandler.DefenderLog, null, [Block, 1122], start, MaxRead, true,
            cancellationToken, out var cut);
        return JsonSerializer.Serialize(Summarize(events, start, Environment.MachineName, cut), FleetJson.Options);
    }, cancellationToken);

    /// <summary>The events per rule, busiest first, and the newest one by one; unavailable when the log was not read (null).</summary>
    internal static AsrEventsResult Summarize(IReadOnlyList<LoggedEvent>? events, DateTimeOffset start, string device, bool cut)
    {
        if (events is null) return new AsrEventsResult { WindowStartUtc = start };
        var details = events.Select(e =>
        {
            var rule = e.Data.GetValueOrDefault("ID")?.Trim().Trim('{', '}').ToLowerInvariant() ?? string.Empty;
            return new AsrEventDetail
            {
                OccurredUtc = e.Time,
                DeviceName = device,
                RuleId = rule,
                RuleName = WindowsSecurityOperationHandlers.AsrRuleNames.GetValueOrDefault(rule) ?? rule,
                EventId = e.Id,
                Mode = e.Id == Block ? "Block" : "Audit",
                TargetFile = FileName(e.Data.GetValueOrDefault("Path")),
                ProcessName = FileName(e.Data.GetValueOrDefault("Process Name"))
            };
        }).OrderByDescending(d => d.OccurredUtc).ToList();
        var rules = details.GroupBy(d => d.RuleId).Select(g => new AsrRuleEvents
        {
            Key = g.Key,
            Title = g.First().RuleName,
            Link = Reference,
            Enforced = g.Any(d => d.Mode == "Block"),
            Events = g.Count(),
            Devices = 1,
            DeviceNames = [device]
        }).OrderByDescending(r => r.Events).ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
        return new AsrEventsResult
        {
            Available = true,
            WindowStartUtc = start,
            EventsRead = details.Count,
            Truncated = cut || rules.Count > AsrEventsResult.MaxRules || details.Count > AsrEventsResult.MaxEvents,
            Rules = rules.Take(AsrEventsResult.MaxRules).ToList(),
            Events = details.Take(AsrEventsResult.MaxEvents).ToList()
        };
    }

    /// <summary>The last part of a Windows path, whichever system reads it.</summary>
    internal static string FileName(string? path) =>
        path is null ? string.Empty : path.Trim()[(path.Trim().LastIndexOfAny(['\\', '/']) + 1)..];
}
