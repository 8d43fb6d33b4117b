using System.Net.Http.Json;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;

namespace Dalvoza.Tests.Fleet002;

/// <summary>002's handlers run by the agent for the fleet server stand-in, as the program wires them.</summary>
public sealed class ServerRunTests
{
    [Fact]
    public async Task Server_QueuesWindowsOperations_AndReadsTheirAnswers()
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
            RequestPollIntervalSeconds = 10
        };
        var polls = 0;
        var runner = new FleetAgentRunner(options, log, "1.2.3", new FleetAgentPlatform
        {
            DeviceIdentity = new TestDeviceIdentityProvider(),
            DataDirectory = data.Path,
            CreateTransport = server.CreateTransport,
            EachPoll = l => { Interlocked.Increment(ref polls); FleetRegistryWatch.Reconcile(l); },
            PollStopped = FleetRegistryWatch.Stop
        });

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Task<AgentStatus?> running = runner.RunAsync(
            [AiSecurityHandler.Create(), FirewallInventoryHandler.Create(), RegistryChangesHandler.Create(options.MaxResultCharacters)], stop.Token);
        using var person = server.CreateOperatorClient();
        try
        {
            // Enrolment and registration first: the server queues only for a device it knows.
            while (server.State.Devices is not [{ RegisteredAtUtc: not null }])
            {
                Assert.False(running.IsCompleted, log.ToString());
                await Task.Delay(100, stop.Token);
            }

            async Task<JsonElement> Run(string operation)
            {
                var queued = await person.PostAsJsonAsync("/api/operator/operations", new { device = "test-device", operation }, stop.Token);
                string id = (await queued.Content.ReadFromJsonAsync<JsonElement>(stop.Token)).GetProperty("messageId").GetString()!;
                JsonElement state;
                do
                {
                    Assert.False(running.IsCompleted, log.ToString());
                    await Task.Delay(200, stop.Token);
                    state = await person.GetFromJsonAsync<JsonElement>($"/api/operator/operations/{id}", stop.Token);
                }
                while (state.GetProperty("status").GetString() is "Queued" or "Delivered");

                Assert.True(state.GetProperty("status").GetString() == "Succeeded", state.ToString() + log);
                return JsonDocument.Parse(state.GetProperty("result").GetString()!).RootElement.Clone();
            }

            Assert.True((await Run(FleetOperations.GetAiSecurity)).GetProperty("available").GetBoolean());
            Assert.False((await Run(FleetOperations.GetRegistryChanges)).GetProperty("available").GetBoolean());
            var firewall = JsonSerializer.Deserialize<FirewallInventoryResult>((await Run(FleetOperations.GetFirewallInventory)).GetRawText(), FleetJson.Options)!;
            Assert.Equal((false, 0), (firewall.Available, firewall.Rules.Count));
            Assert.True(polls > 0);
        }
        finally
        {
            await stop.CancelAsync();
        }

        await running;
    }
}
