using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;

namespace Dalvoza.Tests.Fleet002;

/// <summary>Health signals, the ASR events beside them, and the self-tests, through their seams.</summary>
public sealed class HealthTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 14, 25, 0, TimeSpan.Zero);

    [Fact]
    public void HealthSignals_CountEventsPerHourOfTheWindowEndingNow()
    {
        var start = HealthSignalsHandler.WindowStart(Now);
        DateTimeOffset[] times = [start.AddMinutes(-1), start, start.AddMinutes(59), Now, Now.AddHours(1)];

        var series = HealthSignalsHandler.Series(HealthSignals.AppCrash, times, start);

        Assert.Equal(new DateTimeOffset(2026, 12, 7, 15, 0, 0, TimeSpan.Zero), start);
        Assert.Equal((true, HealthSignals.WindowHours), (series.Available, series.Hours.Count));
        Assert.Equal((2, 1, 3), (series.Hours[0], series.Hours[^1], series.Hours.Sum()));
        // A log that cannot be read is unavailable, not quiet.
        var unread = HealthSignalsHandler.Series(HealthSignals.CiBlock, null, start);
        Assert.Equal((false, 0), (unread.Available, unread.Hours.Count));
    }

    private static LoggedEvent Asr(int id, int minute, string rule) => new(id, Now.AddMinutes(-minute), null, new Dictionary<string, string>
    {
        ["ID"] = rule, ["Path"] = @"C:\Users\bob\Downloads\invoice.docm", ["Process Name"] = @"C:\Program Files\Office\WINWORD.EXE",
        ["User"] = @"CONTOSO\bob"
    });

    [Fact]
    public void AsrEvents_PerRuleAndNewestFirst_WithFileAndProgramNamesOnly()
    {
        const string office = "D4F940AB-401B-4EFC-AADC-AD5F3C50688A";
        const string lsass = "9e6c4e1f-7d60-472f-ba1a-a39ef669e4b2";
        var events = new[] { Asr(1122, 30, lsass), Asr(1121, 10, office), Asr(1121, 20, "{" + office + "}") };

        var result = AsrEventsHandler.Summarize(events, Now.AddHours(-168), "PC-1", cut: false);

        Assert.Equal((true, 3, false), (result.Available, result.EventsRead, result.Truncated));
        Assert.Equal([(office.ToLowerInvariant(), true, 2), (lsass, false, 1)], result.Rules.Select(r => (r.Key, r.Enforced, r.Events)));
        Assert.Equal("Block all Office applications from creating child processes", result.Rules[0].Title);
        var newest = result.Events[0];
        Assert.Equal(("Block", "invoice.docm", "WINWORD.EXE", "", "PC-1"), (newest.Mode, newest.TargetFile, newest.ProcessName, newest.AccountName, newest.DeviceName));
        Assert.False(AsrEventsHandler.Summarize(null, Now, "PC-1", false).Available);
    }

    [Fact]
    public void AsrEvents_PastTheirCaps_AreCutAndSaySo()
    {
        var events = Enumerable.Range(0, 90).Select(i => Asr(1121, i, $"00000000-0000-0000-0000-{i % 30:D12}")).ToList();

        var result = AsrEventsHandler.Summarize(events, Now, "PC-1", cut: false);

        Assert.Equal((AsrEventsResult.MaxRules, AsrEventsResult.MaxEvents, 90, true),
            (result.Rules.Count, result.Events.Count, result.EventsRead, result.Truncated));
    }

    [Fact]
    public async Task SelfTests_RunInOrder_SkipWhatTheDeviceLacks_AndFailWhatHangs()
    {
        var result = await SelfTestsHandler.Run(
        [
            (SelfTests.Services, () => ("Pass", "ok")),
            (SelfTests.Devices, () => throw new PlatformNotSupportedException()),
            (SelfTests.Network, () => { Thread.Sleep(2_000); return ("Pass", "late"); }),
            (SelfTests.Launch, () => throw new InvalidOperationException())
        ], TimeSpan.FromMilliseconds(200), default);

        Assert.Equal([SelfTests.Services, SelfTests.Devices, SelfTests.Network, SelfTests.Launch], result.Tests.Select(t => t.Test));
        Assert.Equal(["Pass", "Skipped", "Fail", "Fail"], result.Tests.Select(t => t.Status));
        Assert.StartsWith("It did not finish within", result.Tests[2].Detail);
    }
}
