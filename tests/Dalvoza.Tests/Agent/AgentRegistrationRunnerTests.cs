using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Tests.Agent;

public sealed class AgentRegistrationRunnerTests
{
    private sealed class Client(FleetClientResult<AgentRegistrationResponse> answer) : IAgentRegistrationClient
    {
        public int Calls;

        public Task<FleetClientResult<AgentRegistrationResponse>> RegisterAsync(AgentRegistrationRequest request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answer);
        }
    }

    private sealed class Identity : IAgentIdentityStore
    {
        private readonly AgentIdentity _identity = new(Guid.NewGuid(), DateTimeOffset.UtcNow, "1.0.0", 1);
        public Task<AgentIdentity> GetOrCreateAsync(CancellationToken cancellationToken) => Task.FromResult(_identity);
        public Task<AgentIdentity?> TryLoadAsync(CancellationToken cancellationToken) => Task.FromResult<AgentIdentity?>(_identity);
    }

    private static readonly Guid Tenant = Guid.NewGuid();

    [Theory]
    [InlineData(200, "https://fleet.test/api/fleet/", true, AgentRegistrationOutcome.Registered, null, 1)]
    [InlineData(403, "https://fleet.test/api/fleet/", true, AgentRegistrationOutcome.Rejected, "HW-TENANT-001", 1)]
    [InlineData(503, "https://fleet.test/api/fleet/", true, AgentRegistrationOutcome.Failed, null, 1)]
    [InlineData(null, "https://fleet.test/api/fleet/", true, AgentRegistrationOutcome.Failed, null, 1)]
    [InlineData(200, "http://fleet.test/api/fleet/", true, AgentRegistrationOutcome.InvalidConfiguration, "HW-REQUEST-006", 0)]
    [InlineData(200, "https://fleet.test/api/fleet/", false, AgentRegistrationOutcome.InvalidConfiguration, "HW-TENANT-001", 0)]
    public async Task Maps_the_service_answer_and_the_configuration_to_an_outcome(int? status, string uri, bool tenantConfigured,
        AgentRegistrationOutcome expected, string? errorCode, int calls)
    {
        FleetClientResult<AgentRegistrationResponse> answer = status == 200
            ? FleetClientResult<AgentRegistrationResponse>.Success(new AgentRegistrationResponse
            {
                AgentId = Guid.NewGuid(), TenantId = Tenant, Status = AgentStatus.Active, TrustLevel = DeviceTrustLevel.TenantVerified,
                ContractVersion = "1.0", RegisteredAtUtc = DateTimeOffset.UtcNow, HeartbeatIntervalSeconds = 120
            }, 200)
            : FleetClientResult<AgentRegistrationResponse>.Failure(status == 403 ? "HW-TENANT-001" : null, "no", status);
        var client = new Client(answer);
        var audit = new InMemoryAuditEventWriter();
        var options = new FleetAgentOptions
        {
            Features = new FleetFeatureFlags { DistributedAgentsEnabled = true, AgentRegistrationEnabled = true },
            ManagementServiceUri = new Uri(uri),
            AuthenticationMode = FleetAuthenticationMode.DeviceCertificate,
            ExpectedTenantId = tenantConfigured ? Tenant : null
        };
        var runner = new AgentRegistrationRunner(options, new Identity(), new TestDeviceIdentityProvider(), client, audit,
            TimeProvider.System, NullFleetLog.Instance, "1.0.0");

        AgentRegistrationRunResult result = await runner.RunAsync(CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Equal(calls, client.Calls);
        if (expected == AgentRegistrationOutcome.Registered)
        {
            Assert.Equal(120, result.HeartbeatIntervalSeconds);
            Assert.Equal("test-device-id", result.DeviceId);
        }
    }

    [Fact]
    public async Task An_access_token_that_cannot_be_had_is_retried_until_the_agent_is_stopped()
    {
        using var data = new TempDirectory();
        using var stop = new CancellationTokenSource();
        var log = new ListFleetLog();
        var options = new FleetAgentOptions
        {
            Features = new FleetFeatureFlags { DistributedAgentsEnabled = true, AgentRegistrationEnabled = true },
            ManagementServiceUri = new Uri("https://fleet.test/api/fleet/"),
            AuthenticationMode = FleetAuthenticationMode.EntraId,
            ManagementAudience = "api://dalvoza-fleet",
            ExpectedTenantId = Tenant
        };
        // No token provider: the token is refused before any request leaves.
        Task<AgentStatus?> running = new FleetAgentRunner(options, log, "1.0.0",
            new FleetAgentPlatform { DeviceIdentity = new TestDeviceIdentityProvider(), DataDirectory = data.Path }).RunAsync([], stop.Token);

        await InProcessFleetServer.WaitUntilAsync(() => log.ToString().Contains("trying again"), running, log, CancellationToken.None);
        stop.Cancel();

        Assert.Null(await running);
        Assert.Contains("No access token is available", log.ToString());
    }
}
