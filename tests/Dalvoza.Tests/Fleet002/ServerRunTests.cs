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
        var log = new ListFleetLog();
        var (options, platform) = server.AgentSetup(data);
        var polls = 0;
        var runner = new FleetAgentRunner(options, log, "1.2.3", platform with
        {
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
            await InProcessFleetServer.WaitUntilAsync(() => server.State.Devices is [{ RegisteredAtUtc: not null }], running, log, stop.Token);

            async Task<JsonElement> Run(string operation)
            {
                var state = await InProcessFleetServer.RunOperationAsync(person, operation, running, log, stop.Token);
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
