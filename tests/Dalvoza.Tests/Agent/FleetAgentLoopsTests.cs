using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Agent;

[CollectionDefinition(nameof(FleetChangeHint), DisableParallelization = true)]
public sealed class FleetChangeHintCollection;

[Collection(nameof(FleetChangeHint))]
public sealed class FleetAgentLoopsTests
{
    private sealed class FakeService(AgentStatus status) : IAgentHeartbeatClient, IAgentMessageClient
    {
        public List<AgentHeartbeatRequest> Heartbeats { get; } = [];
        public List<AgentMessageResultSubmission> Results { get; } = [];
        public int Polls;

        public Task<FleetClientResult<AgentHeartbeatResponse>> HeartbeatAsync(AgentHeartbeatRequest request, CancellationToken cancellationToken)
        {
            Heartbeats.Add(request);
            var settings = new Dictionary<string, bool> { ["FleetKernelAssuranceEnabled"] = false };
            return Task.FromResult(FleetClientResult<AgentHeartbeatResponse>.Success(new AgentHeartbeatResponse
            {
                AgentId = request.AgentId,
                TenantId = request.TenantId,
                Status = status,
                ContractVersion = "1.0",
                ServerTimeUtc = DateTimeOffset.UtcNow,
                ClientConfiguration = new AgentClientConfiguration { Revision = ClientSignals.Revision(settings), Settings = settings }
            }, 200));
        }

        public Task<FleetClientResult<AgentMessagePollResponse>> PollAsync(AgentMessagePollRequest request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Polls);
            return Task.FromResult(FleetClientResult<AgentMessagePollResponse>.Success(new AgentMessagePollResponse
            {
                ContractVersion = "1.0",
                NextPollSeconds = 1,
                Messages = Polls == 1
                    ? [new AgentMessageEnvelope { MessageId = Guid.NewGuid(), Operation = "GetAgentVersion", ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(1) }]
                    : []
            }, 200));
        }

        public Task<FleetClientResult<AgentMessageResultAccepted>> SubmitResultAsync(AgentMessageResultSubmission submission, CancellationToken cancellationToken)
        {
            Results.Add(submission);
            return Task.FromResult(FleetClientResult<AgentMessageResultAccepted>.Success(new AgentMessageResultAccepted { MessageId = submission.MessageId, ContractVersion = "1.0" }, 200));
        }
    }

    private static (FleetAgentLoops Loops, PortalConfigurationStore Portal) Create(FakeService service, TempDirectory data, Action? pollStopped = null)
    {
        var options = new FleetAgentOptions { Features = new FleetFeatureFlags { DistributedAgentsEnabled = true, BrokeredMessagingEnabled = true } };
        var clock = new FleetServerClock(TimeProvider.System);
        var health = new AgentHealthProbe(options);
        var dispatcher = new FleetOperationDispatcher(
            AgentSelfOperationHandlers.Create("1.2.3", health, new HandlerCapabilityProvider(() => [], "1.2.3", TimeProvider.System)),
            options, clock, NullFleetLog.Instance);
        var portal = new PortalConfigurationStore(data.File("portal.json"));
        var registration = new AgentRegistrationRunResult(AgentRegistrationOutcome.Registered, Guid.NewGuid(), AgentStatus.Active, null, null,
            tenantId: Guid.NewGuid(), deviceId: "device", heartbeatIntervalSeconds: 30);
        return (new FleetAgentLoops(options, registration, service, service, dispatcher, health, portal, clock, NullFleetLog.Instance, "1.2.3",
            pollStopped: pollStopped), portal);
    }

    [Fact]
    public async Task Heartbeat_reports_pending_changes_acknowledges_them_and_keeps_the_portal_configuration()
    {
        using var data = new TempDirectory();
        var service = new FakeService(AgentStatus.Active);
        var (loops, portal) = Create(service, data);
        FleetChangeHint.Reset();
        FleetChangeHint.Record(3);

        Assert.Equal(AgentStatus.Active, await loops.HeartbeatOnceAsync(CancellationToken.None));

        Assert.Equal(3, service.Heartbeats.Single().PendingChangeCount);
        Assert.Equal(0, FleetChangeHint.Pending);
        Assert.False(portal.Load()!.Settings["FleetKernelAssuranceEnabled"]);
    }

    [Theory]
    [InlineData(AgentStatus.Revoked)]
    [InlineData(AgentStatus.Disabled)]
    public async Task Revoked_or_disabled_agent_stops_both_loops(AgentStatus status)
    {
        using var data = new TempDirectory();
        var service = new FakeService(status);
        var pollStopped = false;
        var (loops, _) = Create(service, data, () => pollStopped = true);

        AgentStatus? stopped = await loops.RunAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        Assert.Equal(status, stopped);
        Assert.Single(service.Heartbeats);
        Assert.True(pollStopped);
    }

    [Fact]
    public async Task Poll_runs_the_queued_operation_and_submits_its_result()
    {
        using var data = new TempDirectory();
        var service = new FakeService(AgentStatus.Active);
        var (loops, _) = Create(service, data);

        TimeSpan next = await loops.PollOnceAsync(CancellationToken.None);

        Assert.Equal(TimeSpan.FromSeconds(1), next);
        AgentMessageResultSubmission result = Assert.Single(service.Results);
        Assert.True(result.Succeeded);
        Assert.Contains("1.2.3", result.ResultJson);
    }
}
