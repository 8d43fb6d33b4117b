using System.Text.Json;
using Dalvoza.Services;
using Dalvoza.Services.Agent;
using Dalvoza.Services.Agent.Tools;

namespace Dalvoza.Tests.Desktop.Agent;

public class SettingsHistoryTests
{
    private const string Rtp = @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection\DisableRealtimeMonitoring";
    private const string Pua = @"SOFTWARE\Microsoft\PolicyManager\current\device\Defender\PUAProtection";
    private const string Exclusion = @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths\C:\Tools";

    private static void Write(string folder, DateTime whenUtc, bool tamper, Dictionary<string, string> inventory) =>
        File.WriteAllText(Path.Combine(folder, $"snapshot_{Environment.MachineName}_{whenUtc:yyyyMMddTHHmmssZ}.json"),
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["CollectedUtc"] = whenUtc,
                ["MachineName"] = Environment.MachineName,
                ["Summary"] = new Dictionary<string, object?> { ["Hostname"] = Environment.MachineName, ["TamperProtectionEnabled"] = tamper },
                ["PolicyInventory"] = inventory,
            }));

    [Fact]
    public async Task History_and_watch_report_what_weakened_between_snapshots()
    {
        var folder = Directory.CreateTempSubdirectory("dalvoza-history").FullName;
        try
        {
            var t0 = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            Write(folder, t0, tamper: true, new() { [Rtp] = "0", [Pua] = "1" });
            Write(folder, t0.AddDays(2), tamper: false, new() { [Rtp] = "1", [Exclusion] = "0" });
            // Another device's snapshot in a shared cache is not this machine's history.
            File.WriteAllText(Path.Combine(folder, "snapshot_OTHER_20260302T080000Z.json"),
                "{\"MachineName\":\"OTHER-PC-NOT-THIS\",\"CollectedUtc\":\"2026-03-02T08:00:00Z\",\"Summary\":{\"TamperProtectionEnabled\":true}}");

            var timeline = SettingsTimeline.Read(folder, 10);

            Assert.Equal((2, 2, true), (timeline.SnapshotsRead, timeline.SpanDays, timeline.HasWindow));
            Assert.Equal([Exclusion, Rtp, "TamperProtectionEnabled"],
                timeline.Changes.Where(c => c.Weakened).Select(c => c.Field).OrderBy(f => f, StringComparer.Ordinal));
            var removed = Assert.Single(timeline.Changes, c => c.Removed);
            Assert.Equal(("Intune", "1", null), (removed.Source, removed.From, removed.To));

            var result = await new SettingsHistoryTool(() => timeline).ExecuteAsync(new AgentToolRequest());
            Assert.Equal(3, result.Signals["hist:weakened"]);
            Assert.Equal(1, result.Signals["hist:exclusions"]);

            var watch = SecurityWatch.Observe(timeline, new SecurityWatch.WatchState { SinceUtc = t0 }, t0.AddDays(3));
            Assert.Equal(SecurityWatch.MaxPerCycle, watch.Observations.Count);
            Assert.Equal(1, watch.Suppressed);
            Assert.All(watch.Observations, o => Assert.Equal(SecurityWatch.Severity.High, o.Rank));
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public void A_single_snapshot_is_no_window()
    {
        var folder = Directory.CreateTempSubdirectory("dalvoza-history").FullName;
        try
        {
            Write(folder, DateTime.UtcNow, tamper: true, new());
            var timeline = SettingsTimeline.Read(folder, 10);
            Assert.False(timeline.HasWindow);
            Assert.False(SecurityWatch.Observe(timeline, new SecurityWatch.WatchState(), DateTime.UtcNow).HasSomethingToSay);
        }
        finally { Directory.Delete(folder, recursive: true); }
    }
}
