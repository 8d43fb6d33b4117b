using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class WfpEventsViewModelTests
{
    private static readonly WfpAuditReader.Entry Blocked = new(DateTimeOffset.UtcNow, 5157, "Block", "Outbound", "TCP",
        "10.0.0.5", 50000, "192.0.2.10", 443, @"\device\harddiskvolume3\tool.exe", 4242, 70001, "ALE Auth Connect v4");

    [Theory]
    [InlineData(FirewallReadiness.Ready, true, true, 1, false)]
    [InlineData(FirewallReadiness.Partial, false, true, 1, true)]
    [InlineData(FirewallReadiness.NotEnabled, false, false, 0, true)]
    [InlineData(FirewallReadiness.Unsupported, false, false, 0, false)]
    public async Task Audit_state_decides_between_events_and_the_auditpol_guidance(string readiness, bool allows, bool blocks, int events, bool guidance)
    {
        var vm = new WfpEventsViewModel(_ => new WfpAuditReader.Result(
            new WfpAuditReader.AuditStatus(readiness, allows, blocks),
            events == 0 ? [] : [Blocked], false, ["auditpol: not available"]));

        await vm.LoadAsync();

        Assert.Equal(events, vm.Events.Count);
        Assert.Equal(guidance, vm.ShowGuidance);
        Assert.False(vm.IsLoading);
    }

    [Fact]
    public async Task A_failing_read_is_reported_instead_of_thrown()
    {
        var vm = new WfpEventsViewModel(_ => throw new PlatformNotSupportedException("Security log"));
        await vm.LoadAsync();
        Assert.Contains("Security log", vm.Status);
        Assert.Empty(vm.Events);
    }
}
