using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;
using Dalvoza.Tests.Libraries;

namespace Dalvoza.Tests.Fleet002;

/// <summary>The two change operations: a lab change to one ASR rule, and an ASR exclusion, each undone from its own lease.</summary>
public sealed class ChangeHandlerTests
{
    private const string OfficeChildProcesses = "d4f940ab-401b-4efc-aadc-ad5f3c50688a";
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    private static LabChangeParameters Change(Guid lease, string action = "Block", string rule = OfficeChildProcesses, double days = 1) => new()
    {
        LeaseId = lease, ExpiresUtc = Start.AddDays(days), Handler = "AsrRule", RuleId = rule, Action = action
    };

    [Fact]
    public void LabChange_AppliedThenRestored_PutsTheRuleBackAndForgetsTheLease()
    {
        using var folder = new TempDirectory();
        var store = new MemoryRuleStore { Rules = { [OfficeChildProcesses] = 2 } };
        var engine = new LabChangeEngine(store, folder.Path, () => DeviceClasses.Lab, new FixedClock(Start));
        var lease = Guid.NewGuid();

        var applied = engine.Apply(Change(lease));
        Assert.Equal(("Applied", "audit", 1), (applied.Status, applied.Original, store.Rules[OfficeChildProcesses]));

        var restored = engine.Restore(lease);
        Assert.Equal(("Restored", 2), (restored.Status, store.Rules[OfficeChildProcesses]));
        Assert.Empty(Directory.GetFiles(folder.Path));
        // Asked again, nothing is held any more and nothing is touched.
        Assert.Equal("NotFound", engine.Restore(lease).Status);
    }

    [Fact]
    public void LabChange_RuleNeverSet_IsRemovedAgainOnRestore()
    {
        using var folder = new TempDirectory();
        var store = new MemoryRuleStore();
        var engine = new LabChangeEngine(store, folder.Path, () => DeviceClasses.Test, new FixedClock(Start));
        var lease = Guid.NewGuid();

        Assert.Equal("not set", engine.Apply(Change(lease, "Audit")).Original);
        Assert.Equal("Restored", engine.Restore(lease).Status);
        Assert.Empty(store.Rules);
    }

    [Fact]
    public void LabChange_RestoreHeldByPolicy_FailsAndKeepsTheLeaseForTheGuard()
    {
        using var folder = new TempDirectory();
        var store = new MemoryRuleStore { Rules = { [OfficeChildProcesses] = 2 } };
        var clock = new FixedClock(Start);
        var engine = new LabChangeEngine(store, folder.Path, () => DeviceClasses.Lab, clock);
        var lease = Guid.NewGuid();
        engine.Apply(Change(lease));

        store.HeldByPolicy = true;
        Assert.Equal("Failed", engine.Restore(lease).Status);
        Assert.Single(Directory.GetFiles(folder.Path));

        // Once the policy lets go, the guard puts it back after the lease runs out.
        store.HeldByPolicy = false;
        Assert.Equal(0, engine.RestoreExpired());
        clock.Now = Start.AddDays(2);
        Assert.Equal(1, engine.RestoreExpired());
        Assert.Equal(2, store.Rules[OfficeChildProcesses]);
    }

    [Theory]
    [InlineData(DeviceClasses.Production, "Block", OfficeChildProcesses, 1)]
    [InlineData(DeviceClasses.Lab, "Off", OfficeChildProcesses, 1)]
    [InlineData(DeviceClasses.Lab, "Block", "00000000-0000-0000-0000-000000000000", 1)]
    [InlineData(DeviceClasses.Lab, "Block", OfficeChildProcesses, 9)]
    public void LabChange_OutsideWhatTheAgentMayDo_IsRefusedUntouched(string deviceClass, string action, string rule, double days)
    {
        using var folder = new TempDirectory();
        var store = new MemoryRuleStore { Rules = { [OfficeChildProcesses] = 2 } };
        var engine = new LabChangeEngine(store, folder.Path, () => deviceClass, new FixedClock(Start));

        Assert.Equal("Refused", engine.Apply(Change(Guid.NewGuid(), action, rule, days)).Status);
        Assert.Equal(2, store.Rules[OfficeChildProcesses]);
    }

    [Fact]
    public void LabChange_HandlerParameters_ReachTheEngineAndGarbageIsRefused()
    {
        // The handler the dispatcher runs, with its wire parameters; unreadable ones become an empty request.
        var handler = LabChangeHandlers.Create().Single(h => h.Operation == "ApplyLabChange");
        var refused = ((Dalvoza.Fleet.Agent.IFleetParameterizedOperationHandler)handler).ExecuteAsync("{not json", default).Result;
        Assert.Equal("Refused", JsonSerializer.Deserialize<LabChangeResult>(refused, FleetJson.Options)!.Status);
    }

    [Fact]
    public void AsrExclusion_AppliedThenRemoved_TakesOffOnlyWhatTheAgentAdded()
    {
        using var folder = new TempDirectory();
        var store = new MemoryExclusionStore { Paths = { @"C:\Vendor\tool.exe" } };
        var engine = new AsrExclusionEngine(store, folder.Path, new FixedClock(Start));
        var request = Guid.NewGuid();

        var applied = engine.Apply(new AsrExclusionParameters
        {
            RequestId = request, RuleId = OfficeChildProcesses, Path = @"C:\LineOfBusiness\app.exe",
            NotAfterUtc = Start.AddHours(1), ExpiresUtc = Start.AddDays(7)
        });
        Assert.Equal("Applied", applied.Status);
        Assert.Contains(@"C:\LineOfBusiness\app.exe", store.Paths);

        // Someone else's exclusion is refused, and a removal the agent holds no record of changes nothing.
        Assert.Equal("Refused", engine.Apply(new AsrExclusionParameters
        {
            RequestId = Guid.NewGuid(), RuleId = OfficeChildProcesses, Path = @"c:\vendor\tool.exe\", NotAfterUtc = Start.AddHours(1)
        }).Status);
        Assert.Equal("Removed", engine.Remove(Guid.NewGuid()).Status);
        Assert.Equal(2, store.Paths.Count);

        Assert.Equal("Removed", engine.Remove(request).Status);
        Assert.Equal([@"C:\Vendor\tool.exe"], store.Paths);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AsrExclusion_ThatDoesNotStay_FailsAndLeavesNoLease(bool addThrows)
    {
        using var folder = new TempDirectory();
        var store = new MemoryExclusionStore { HeldByPolicy = true, AddThrows = addThrows };
        var engine = new AsrExclusionEngine(store, folder.Path, new FixedClock(Start));
        var request = new AsrExclusionParameters
        {
            RequestId = Guid.NewGuid(), RuleId = OfficeChildProcesses, Path = @"C:\LineOfBusiness\app.exe", NotAfterUtc = Start.AddHours(1)
        };

        Assert.Equal("Failed", engine.Apply(request).Status);
        Assert.Empty(Directory.GetFiles(folder.Path));
        // A console that retries the same request is not told it was applied.
        Assert.Equal("Failed", engine.Apply(request).Status);
    }

    [Fact]
    public void AsrExclusion_PastItsTime_IsTakenOffByTheGuard()
    {
        using var folder = new TempDirectory();
        var store = new MemoryExclusionStore();
        var clock = new FixedClock(Start);
        var engine = new AsrExclusionEngine(store, folder.Path, clock);
        engine.Apply(new AsrExclusionParameters
        {
            RequestId = Guid.NewGuid(), RuleId = OfficeChildProcesses, Path = @"C:\LineOfBusiness\app.exe",
            NotAfterUtc = Start.AddHours(1), ExpiresUtc = Start.AddDays(1)
        });

        Assert.Equal(0, engine.RemoveExpired());
        clock.Now = Start.AddDays(1);
        Assert.Equal(1, engine.RemoveExpired());
        Assert.Empty(store.Paths);
    }
}
