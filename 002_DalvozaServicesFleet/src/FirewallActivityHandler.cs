using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The brokered GetFirewallActivity operation: the last day's Windows Filtering Platform
/// connection audit, read through <see cref="WfpAuditReader"/>, grouped by hour and flow, with a
/// bounded sample of the newest connections and the filter behind each.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FirewallActivityHandler : IFleetOperationHandler
{
    /// <summary>The fixed activity window.</summary>
    internal const int WindowHours = 24;

    /// <summary>How many events one collection reads at most.</summary>
    internal const int MaxEvents = 20_000;

    // Filtering Platform Connection and Filtering Platform Packet Drop, under Object Access.
    private static readonly Guid ConnectionSubcategory = new("0CCE9226-69AE-11D9-BED3-505054503030");
    private static readonly Guid DropSubcategory = new("0CCE9225-69AE-11D9-BED3-505054503030");

    // The reads share one clock; past it the events read so far are reported as truncated.
    private static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(20);

    private readonly IWfpFilterLookup _filters;
    private readonly TimeProvider _time;

    internal FirewallActivityHandler(IWfpFilterLookup filters, TimeProvider time)
    {
        _filters = filters;
        _time = time;
    }

    public static FirewallActivityHandler Create() => new(new WfpFilterLookup(), TimeProvider.System);

    public string Operation => FleetOperations.GetFirewallActivity;

    public Task<string> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var now = _time.GetUtcNow();
        var read = WfpAuditReader.Read(WindowHours, MaxEvents, cancellationToken);
        return JsonSerializer.Serialize(Summarize(read, now, _filters), FleetJson.Options);
    }, cancellationToken);

    /// <summary>Which connection audit is on; Unsupported off Windows, Failed when it could not be read.</summary>
    internal sealed record AuditSettings(bool ConnectionSuccess, bool ConnectionFailure, bool DropFailure, bool Unsupported, bool Failed);

    /// <summary>Groups the read events by hour and flow and samples the newest, within the result's quotas.</summary>
    internal static FirewallActivityResult Summarize(WfpAuditReader.Result read, DateTimeOffset now, IWfpFilterLookup filters)
    {
        var names = new Dictionary<long, FilterAnswer?>();
        FilterAnswer? Filter(long? id)
        {
            if (id is not { } key || key < 0) return null;
            if (!names.TryGetValue(key, out var answer))
            {
                // One failed lookup must not cost the whole answer; the filter then goes unnamed.
                try { answer = filters.Find((ulong)key); }
                catch (Exception) { answer = null; }
                names[key] = answer;
            }
            return answer;
        }

        var groups = read.Entries
            .GroupBy(e => (
                Hour: e.Time.UtcDateTime.ToString("yyyy-MM-ddTHH:00:00Z", CultureInfo.InvariantCulture),
                e.Action, e.Direction, e.Protocol,
                // The port that names the service: the local one for inbound, the remote one for outbound.
                LocalPort: e.Direction == "Inbound" ? e.LocalPort : null,
                RemotePort: e.Direction == "Inbound" ? null : e.RemotePort,
                e.RemoteAddress, e.Application, e.Layer, e.FilterId))
            .Select(g => new FirewallFlowGroup
            {
                Hour = g.Key.Hour,
                Action = g.Key.Action,
                Direction = g.Key.Direction,
                Protocol = g.Key.Protocol,
                LocalPort = g.Key.LocalPort,
                RemotePort = g.Key.RemotePort,
                RemoteAddress = g.Key.RemoteAddress,
                Application = g.Key.Application,
                Layer = g.Key.Layer,
                FilterId = g.Key.FilterId,
                FilterName = Filter(g.Key.FilterId)?.Name,
                Provider = Filter(g.Key.FilterId)?.ProviderName,
                Count = g.Count(),
                FirstUtc = g.Min(e => e.Time),
                LastUtc = g.Max(e => e.Time)
            })
            // Deterministic: the busiest flows first, then by hour and the rest of the key.
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.Hour, StringComparer.Ordinal)
            .ThenBy(g => g.Application, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.RemoteAddress, StringComparer.Ordinal)
            .ToList();

        var samples = read.Entries.Take(FirewallActivityResult.MaxSamples).Select(e => new FirewallEventSample
        {
            TimeUtc = e.Time,
            Action = e.Action,
            Direction = e.Direction,
            Protocol = e.Protocol,
            LocalAddress = e.LocalAddress,
            LocalPort = e.LocalPort,
            RemoteAddress = e.RemoteAddress,
            RemotePort = e.RemotePort,
            ProcessId = e.ProcessId,
            Application = e.Application,
            Layer = e.Layer,
            FilterId = e.FilterId,
            FilterName = Filter(e.FilterId)?.Name,
            Provider = Filter(e.FilterId)?.ProviderName,
            FilterLookupUtc = Filter(e.FilterId)?.LookedUpUtc,
            EventId = e.EventId
        }).ToList();

        return new FirewallActivityResult
        {
            Readiness = read.Status.Readiness,
            AuditAllows = read.Status.AllowsAudited,
            AuditBlocks = read.Status.BlocksAudited,
            CollectedAtUtc = now,
            WindowStartUtc = now.AddHours(-WindowHours),
            EventsRead = read.Entries.Count,
            Truncated = read.Truncated || groups.Count > FirewallActivityResult.MaxGroups
                || read.Entries.Count > FirewallActivityResult.MaxSamples,
            Groups = groups.Take(FirewallActivityResult.MaxGroups).ToList(),
            Samples = samples,
            Notes = read.Notes.Take(20).ToList()
        };
    }

    /// <summary>Which of the three connection audit settings are on, from the system audit policy.</summary>
    internal static AuditSettings ReadAudit(List<string> notes)
    {
        if (!OperatingSystem.IsWindows())
        {
            notes.Add("The Windows Filtering Platform audit exists only on Windows.");
            return new AuditSettings(false, false, false, Unsupported: true, Failed: false);
        }

        try
        {
            var connection = RegistryAuditSetup.QuerySubcategory(ConnectionSubcategory);
            var drop = RegistryAuditSetup.QuerySubcategory(DropSubcategory);
            if (connection is null || drop is null)
            {
                notes.Add("The audit policy could not be read; reading it needs the agent to run elevated.");
                return new AuditSettings(false, false, false, Unsupported: false, Failed: true);
            }

            return new AuditSettings(
                ConnectionSuccess: (connection.Value & 1) != 0,
                ConnectionFailure: (connection.Value & 2) != 0,
                DropFailure: (drop.Value & 2) != 0,
                Unsupported: false,
                Failed: false);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            notes.Add($"The audit policy could not be read: {ex.GetType().Name}.");
            return new AuditSettings(false, false, false, Unsupported: true, Failed: false);
        }
    }

    /// <summary>
    /// Ready when allowed and blocked connections are both audited, Partial when only one is,
    /// NotEnabled when neither.
    /// </summary>
    internal static string Readiness(AuditSettings settings)
    {
        if (settings.Unsupported) return FirewallReadiness.Unsupported;
        if (settings.Failed) return FirewallReadiness.Error;
        var allows = settings.ConnectionSuccess;
        var blocks = settings.ConnectionFailure || settings.DropFailure;
        return allows && blocks ? FirewallReadiness.Ready
            : allows || blocks ? FirewallReadiness.Partial
            : FirewallReadiness.NotEnabled;
    }

    /// <summary>
    /// The newest Security records with the given ids since <paramref name="after"/>, at most
    /// <paramref name="max"/>; truncated when more remained or the shared clock ran out.
    /// </summary>
    internal static List<WfpAuditReader.Entry> ReadEvents(DateTimeOffset after, int[] ids, int max, Stopwatch timer,
        CancellationToken cancellationToken, out bool truncated, List<string> notes)
    {
        truncated = false;
        var events = new List<WfpAuditReader.Entry>();
        var iso = after.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var filter = string.Join(" or ", ids.Select(id => "EventID=" + id.ToString(CultureInfo.InvariantCulture)));
        try
        {
            var query = new EventLogQuery("Security", PathType.LogName,
                $"*[System[({filter}) and TimeCreated[@SystemTime>='{iso}']]]")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (timer.Elapsed > ReadBudget)
                {
                    truncated = true;
                    notes.Add("Reading the audit took too long; the newest events are reported.");
                    break;
                }

                using var record = reader.ReadEvent();
                if (record is null) break;
                if (events.Count >= max)
                {
                    truncated = true;
                    break;
                }

                if (Parse(record.ToXml()) is { } parsed) events.Add(parsed);
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            notes.Add($"The Security log could not be read: {ex.GetType().Name}.");
        }

        return events;
    }

    /// <summary>One 5152/5153/5156/5157 record's XML as an event; null when it is not one.</summary>
    internal static WfpAuditReader.Entry? Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var data = FileActorResolver.ReadRecord(xml, out var eventId, out var at);

            if (!int.TryParse(eventId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                || id is not (5152 or 5153 or 5156 or 5157)) return null;

            string Value(string key) => data.TryGetValue(key, out var v) ? v.Trim() : string.Empty;
            int? Number(string key) => int.TryParse(Value(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

            // The record's own direction codes: %%14592 inbound, %%14593 outbound.
            var direction = Value("Direction") switch
            {
                "%%14592" => "Inbound",
                "%%14593" => "Outbound",
                var other => other.Length == 0 ? "Unknown" : other
            };

            // Source is the local side of the flow and Dest the remote one, in either direction.
            return new WfpAuditReader.Entry(
                at.ToUniversalTime(),
                id,
                id == 5156 ? "Allow" : "Block",
                direction,
                Number("Protocol") is { } protocol ? FirewallInventoryHandler.ProtocolName(protocol) : "Any",
                Value("SourceAddress"),
                Number("SourcePort"),
                Value("DestAddress"),
                Number("DestPort"),
                Value("Application"),
                Number("ProcessID") ?? Number("ProcessId"),
                long.TryParse(Value("FilterRTID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var filterId) ? filterId : null,
                Value("LayerName"));
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>Whether an address is this machine's loopback; an address that does not parse is not.</summary>
    internal static bool IsLoopback(string address) =>
        IPAddress.TryParse(address, out var parsed) && IPAddress.IsLoopback(parsed);
}
