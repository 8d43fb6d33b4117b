using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;

namespace Dalvoza.Tests.Fleet002;

/// <summary>The registry and file watch: what changed, what most likely made it, and who wrote it.</summary>
public sealed class WatchTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    // A refresh that started shortly before and is still open, or ended just now, covers the write.
    [InlineData(@"SOFTWARE\Policies\Vendor", -5, null, RegistryChangeOrigins.GroupPolicy)]
    [InlineData(@"SOFTWARE\Policies\Vendor", -10, -0.25, RegistryChangeOrigins.GroupPolicy)]
    // Over: ended more than 30 seconds ago, or open past the hour an interrupted refresh is given.
    [InlineData(@"SOFTWARE\Policies\Vendor", -10, -2.0, RegistryChangeOrigins.Local)]
    [InlineData(@"SOFTWARE\Policies\Vendor", -61, null, RegistryChangeOrigins.Local)]
    // The Intune tree is the MDM client's whatever the refresh times say.
    [InlineData(@"SOFTWARE\Microsoft\PolicyManager\current\device\Defender", -61, null, RegistryChangeOrigins.Mdm)]
    public void Attribute_WeighsTheWriteAgainstGroupPolicyWindows(string key, double startMinutes, double? endMinutes, string expected)
    {
        var window = new GroupPolicyWindow(At.AddMinutes(startMinutes), endMinutes is { } end ? At.AddMinutes(end) : null);

        Assert.Equal(expected, RegistryChangeLogic.Attribute(key, At, [window]).Source);
    }

    [Fact]
    public void Attribute_WithoutReadableWindows_IsUnknownNotLocal()
        => Assert.Equal(RegistryChangeOrigins.Unknown, RegistryChangeLogic.Attribute(@"SOFTWARE\Policies\X", At, null).Source);

    [Fact]
    public void Diff_ReportsAddedChangedAndRemovedValues()
    {
        var before = new Dictionary<string, string> { [@"SOFTWARE\P|A"] = "1", [@"SOFTWARE\P|B"] = "x" };
        var after = new Dictionary<string, string> { [@"SOFTWARE\P|A"] = "2", [@"SOFTWARE\P\Sub|C"] = "y" };

        var changes = RegistryChangeLogic.Diff(before, after);

        Assert.Equal(
            [new RegistryValueChange(@"SOFTWARE\P", "A", "Changed", "1", "2"), new RegistryValueChange(@"SOFTWARE\P\Sub", "C", "Added", "", "y"),
             new RegistryValueChange(@"SOFTWARE\P", "B", "Removed", "x", "")],
            changes);
    }

    [Fact]
    public void Encode_OverTheLimit_DropsTheOldestAndSaysSo()
    {
        var events = Enumerable.Range(0, 400).Select(i => new RegistryChangeEvent
        {
            AtUtc = At.AddSeconds(i), Key = @"SOFTWARE\Policies\Vendor", Name = "Value" + i, Kind = "Changed", Before = "0", After = "1"
        }).ToList();

        var json = RegistryChangesHandler.Encode(new RegistryChangesResult { Available = true, Events = events }, 20_000);
        var decoded = JsonSerializer.Deserialize<RegistryChangesResult>(json, FleetJson.Options)!;

        Assert.InRange(json.Length, 1, 18_000);
        Assert.True(decoded.Truncated);
        Assert.Equal("Value399", decoded.Events[^1].Name);
        Assert.True(decoded.Events.Count is > 0 and < 400);
    }

    [Fact]
    public void FileWatch_ReportsAnAddedFileToTheSinkWithItsOrigin()
    {
        using var folder = new TempDirectory();
        File.WriteAllText(folder.File("before.cfg"), "kept");
        var received = new List<RegistryChangeEvent>();
        using var arrived = new ManualResetEventSlim();
        // A Group Policy refresh running right now: a file write then cannot be told from it.
        List<GroupPolicyWindow> windows() => [new GroupPolicyWindow(DateTimeOffset.UtcNow.AddMinutes(-1), null)];

        using (var watcher = new FileChangeWatcher(new ListFleetLog(), audit: false, events =>
               {
                   lock (received) received.AddRange(events);
                   arrived.Set();
               }, [new FileTarget(folder.Path, "*.cfg")], windows, retryMilliseconds: 200))
        {
            watcher.Start();
            SpinWait.SpinUntil(() => watcher.Armed == 1, TimeSpan.FromSeconds(5));
            Thread.Sleep(300);
            File.WriteAllText(folder.File("new.cfg"), "hello");
            File.WriteAllText(folder.File("ignored.txt"), "other");

            Assert.True(arrived.Wait(TimeSpan.FromSeconds(15)), "no change reached the sink");
        }

        var change = Assert.Single(received);
        Assert.Equal((RegistryChangeSources.File, "new.cfg", RegistryChangeOrigins.Kinds.Added, "(absent)", RegistryChangeOrigins.Unknown),
            (change.Source, change.Name, change.Kind, change.Before, change.Origin));
        Assert.StartsWith("SHA-256 ", change.After);
    }

    [Fact]
    public void RegistryActor_MatchesTheNewestWriteOfThatValueButNotOurOwn()
    {
        static string Audit(string time, string value, string process) => $"""
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
              <System><EventID>4657</EventID><TimeCreated SystemTime="{time}"/></System>
              <EventData><Data Name="SubjectUserName">ann</Data><Data Name="SubjectDomainName">CONTOSO</Data>
                <Data Name="ObjectName">\REGISTRY\MACHINE\SOFTWARE\Policies\Vendor</Data><Data Name="ObjectValueName">{value}</Data>
                <Data Name="ProcessName">{process}</Data></EventData>
            </Event>
            """;
        var writes = new[]
        {
            Audit("2026-12-01T11:59:50.000Z", "Level", @"C:\Windows\regedit.exe"),
            Audit("2026-12-01T11:59:55.000Z", "Level", @"C:\Tools\setter.exe"),
            Audit("2026-12-01T11:59:58.000Z", "Level", @"C:\Dalvoza\agent.exe"),
            Audit("2026-12-01T11:59:20.000Z", "Other", @"C:\Tools\old.exe"),
        }.Select(RegistryActorResolver.Parse).Select(w => w!).ToList();

        var actor = RegistryActorResolver.Match(writes, @"software\policies\vendor", "Level", At, @"C:\Dalvoza\agent.exe");

        Assert.Equal((@"CONTOSO\ann", @"C:\Tools\setter.exe"), (actor?.Actor, actor?.Process));
        // Forty seconds before the change is outside the window.
        Assert.Null(RegistryActorResolver.Match(writes, @"SOFTWARE\Policies\Vendor", "Other", At, null));
    }
}
