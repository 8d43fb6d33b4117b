/*
 * Reads the firewall connection-audit settings, reports how ready they are, and, when auditing is
 * usable, gathers matching security-log events from a recent time window. The settings are read
 * first, and their readiness decides whether any event query runs. Two event queries share one
 * stopwatch and one notes list. Their results are merged, sorted newest first and capped.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>Read-only view of the Windows Filtering Platform connection audit.</summary>
[SupportedOSPlatform("windows")]
public static class WfpAuditReader
{
    public sealed record AuditStatus(string Readiness, bool AllowsAudited, bool BlocksAudited);

    public sealed record Entry(
        DateTimeOffset Time,
        int EventId,
        string Action,
        string Direction,
        string Protocol,
        string LocalAddress,
        int? LocalPort,
        string RemoteAddress,
        int? RemotePort,
        string Application,
        int? ProcessId,
        long? FilterId,
        string Layer);

    public sealed record Result(AuditStatus Status, IReadOnlyList<Entry> Entries, bool Truncated, IReadOnlyList<string> Notes);

    public static Result Read(int hours, int maxEvents, CancellationToken cancellationToken)
    {
        var notes = new List<string>();
        var settings = FirewallActivityHandler.ReadAudit(notes);
        var readiness = FirewallActivityHandler.Readiness(settings);
        // Blocks count as audited when either connection failures or drop failures are audited.
        var status = new AuditStatus(readiness, settings.ConnectionSuccess, settings.ConnectionFailure || settings.DropFailure);
        if (readiness is "NotEnabled" or "Unsupported" or "Error")
            return new Result(status, [], false, notes);
        // For example, hours of 0 become 1 and 500 become 168, while a maxEvents of 50 becomes
        // 100.
        hours = Math.Clamp(hours, 1, 168);
        maxEvents = Math.Clamp(maxEvents, 100, 20_000);
        var after = DateTimeOffset.UtcNow.AddHours(-hours);
        var timer = Stopwatch.StartNew();
        var allowed = FirewallActivityHandler.ReadEvents(after, [5152, 5153, 5157], maxEvents, timer, cancellationToken, out var allowTrunc, notes);
        var denied = FirewallActivityHandler.ReadEvents(after, [5156], maxEvents, timer, cancellationToken, out var denyTrunc, notes);
        // An observed loopback socket is routine local-agent traffic.
        var events = allowed.Concat(denied).Where(e => !FirewallActivityHandler.IsLoopback(e.RemoteAddress)).OrderByDescending(e => e.Time).ToList();
        // Each query may return up to maxEvents on its own, so the merged list can go past the
        // cap. With a cap of 100, 80 plus 60 non-loopback events gives 140 and sets truncated.
        var truncated = allowTrunc || denyTrunc || events.Count > maxEvents;
        // Because the list is sorted newest first, the cap keeps the most recent events.
        var entries = events.Take(maxEvents)
            .Select(e => new Entry(e.Time, e.EventId, e.Action, e.Direction, e.Protocol, e.LocalAddress, e.LocalPort,
                e.RemoteAddress, e.RemotePort, e.Application, e.ProcessId, e.FilterId, e.Layer)).ToList();
        return new Result(status, entries, truncated, notes);
    }
}
