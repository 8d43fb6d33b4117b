using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;

namespace Dalvoza.Tests.Fleet002;

/// <summary>GetFirewallActivity: the connection audit read, grouped, and the filter behind each flow named.</summary>
public sealed class FirewallTests
{
    private sealed class FakeFilters : IWfpFilterLookup
    {
        public List<ulong> Asked { get; } = [];

        public FilterAnswer Find(ulong id)
        {
            Asked.Add(id);
            return new FilterAnswer("Block SMB " + id, Guid.Empty, "Windows Firewall", DateTimeOffset.UnixEpoch);
        }
    }

    private static string Record(int id, string direction, string source, string dest, int protocol = 6, long filter = 71234) => $"""
        <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
          <System><EventID>{id}</EventID><TimeCreated SystemTime="2026-12-01T09:15:00.000Z"/></System>
          <EventData>
            <Data Name="ProcessID">4</Data><Data Name="Application">\device\harddiskvolume3\windows\system32\svchost.exe</Data>
            <Data Name="Direction">{direction}</Data><Data Name="SourceAddress">{source}</Data><Data Name="SourcePort">445</Data>
            <Data Name="DestAddress">{dest}</Data><Data Name="DestPort">50123</Data><Data Name="Protocol">{protocol}</Data>
            <Data Name="FilterRTID">{filter}</Data><Data Name="LayerName">%%14610</Data>
          </EventData>
        </Event>
        """;

    [Fact]
    public void Parse_ReadsOneAuditedConnection()
    {
        var parsed = FirewallActivityHandler.Parse(Record(5157, "%%14592", "10.0.0.5", "10.0.0.99"));

        Assert.NotNull(parsed);
        Assert.Equal(("Block", "Inbound", "TCP", "10.0.0.5", 445, "10.0.0.99", 50123, 4, 71234L),
            (parsed.Action, parsed.Direction, parsed.Protocol, parsed.LocalAddress, parsed.LocalPort, parsed.RemoteAddress,
             parsed.RemotePort, parsed.ProcessId, parsed.FilterId));
        Assert.Null(FirewallActivityHandler.Parse(Record(4663, "%%14592", "a", "b")));
    }

    [Fact]
    public void Summarize_GroupsFlowsByHourAndNamesEachFilterOnce()
    {
        var filters = new FakeFilters();
        var events = new[]
        {
            Record(5157, "%%14592", "10.0.0.5", "10.0.0.99"),
            Record(5157, "%%14592", "10.0.0.5", "10.0.0.99"),
            Record(5156, "%%14593", "10.0.0.5", "192.0.2.7", protocol: 17, filter: 900),
        }.Select(x => FirewallActivityHandler.Parse(x)!).Select(e => new WfpAuditReader.Entry(e.Time, e.EventId, e.Action, e.Direction,
            e.Protocol, e.LocalAddress, e.LocalPort, e.RemoteAddress, e.RemotePort, e.Application, e.ProcessId, e.FilterId, e.Layer)).ToList();
        var read = new WfpAuditReader.Result(new WfpAuditReader.AuditStatus(FirewallReadiness.Ready, true, true), events, false, []);

        var result = FirewallActivityHandler.Summarize(read, new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero), filters);

        Assert.Equal([2, 1], result.Groups.Select(g => g.Count));
        var blocked = result.Groups[0];
        Assert.Equal(("2026-12-01T09:00:00Z", "Block", 445, (int?)null, "Block SMB 71234"),
            (blocked.Hour, blocked.Action, blocked.LocalPort, blocked.RemotePort, blocked.FilterName));
        Assert.Equal(("UDP", 50123), (result.Groups[1].Protocol, result.Groups[1].RemotePort));
        Assert.Equal(3, result.Samples.Count);
        Assert.Equal([71234UL, 900UL], filters.Asked);
        Assert.Equal((FirewallReadiness.Ready, 3, false), (result.Readiness, result.EventsRead, result.Truncated));
    }

    [Theory]
    [InlineData(true, true, false, FirewallReadiness.Ready)]
    [InlineData(true, false, true, FirewallReadiness.Ready)]
    [InlineData(false, true, false, FirewallReadiness.Partial)]
    [InlineData(false, false, false, FirewallReadiness.NotEnabled)]
    public void Readiness_NeedsAllowsAndBlocksAudited(bool success, bool failure, bool drop, string expected)
        => Assert.Equal(expected, FirewallActivityHandler.Readiness(new(success, failure, drop, false, false)));

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("10.0.0.1", false)]
    [InlineData("", false)]
    public void IsLoopback_OnlyForThisMachine(string address, bool expected)
        => Assert.Equal(expected, FirewallActivityHandler.IsLoopback(address));
}
