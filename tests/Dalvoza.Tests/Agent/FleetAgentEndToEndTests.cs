using System.Net.Http.Json;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Agent;

public sealed class FleetAgentEndToEndTests
{
    [Fact]
    public async Task Agent_enrols_registers_heartbeats_and_returns_a_queued_operation_result()
    {
        await using var server = await InProcessFleetServer.StartAsync("--FleetServer:PollSeconds=1");
        using var data = new TempDirectory();
        File.WriteAllText(data.File("enrollment.secret"), "dev-enrollment-secret");
        var log = new ListFleetLog();
        var options = new FleetAgentOptions
        {
            Features = new FleetFeatureFlags
            {
                DistributedAgentsEnabled = true, AgentRegistrationEnabled = true, BrokeredMessagingEnabled = true, CapabilityDiscoveryEnabled = true
            },
            ManagementServiceUri = server.ManagementServiceUri,
            AuthenticationMode = FleetAuthenticationMode.DeviceCertificate,
            ExpectedTenantId = InProcessFleetServer.TenantId,
            RequireHardwareKey = false,
            HeartbeatIntervalSeconds = 30,
            RequestPollIntervalSeconds = 10
        };
        var runner = new FleetAgentRunner(options, log, "9.8.7", new FleetAgentPlatform
        {
            DeviceIdentity = new TestDeviceIdentityProvider(),
            DataDirectory = data.Path,
            CreateTransport = server.CreateTransport
        });

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Task<AgentStatus?> running = runner.RunAsync([], stop.Token);
        using var person = server.CreateOperatorClient();
        try
        {
            // Enrolment by secret and registration, then a heartbeat.
            while (server.State.Devices is not [{ RegisteredAtUtc: not null, LastHeartbeatUtc: not null }])
            {
                Assert.False(running.IsCompleted, log.ToString());
                await Task.Delay(100, stop.Token);
            }

            Assert.False(File.Exists(data.File("enrollment.secret")));
            var queued = await person.PostAsJsonAsync("/api/operator/operations", new { device = "test-device", operation = "GetAgentVersion" }, stop.Token);
            string messageId = (await queued.Content.ReadFromJsonAsync<JsonElement>(stop.Token)).GetProperty("messageId").GetString()!;

            JsonElement operation;
            do
            {
                await Task.Delay(200, stop.Token);
                operation = await person.GetFromJsonAsync<JsonElement>($"/api/operator/operations/{messageId}", stop.Token);
            }
            while (operation.GetProperty("status").GetString() is "Queued" or "Delivered");

            Assert.Equal("Succeeded", operation.GetProperty("status").GetString());
            Assert.Equal("9.8.7", JsonDocument.Parse(operation.GetProperty("result").GetString()!).RootElement.GetProperty("agentVersion").GetString());
        }
        finally
        {
            await stop.CancelAsync();
        }

        Assert.Null(await running);
    }
}
