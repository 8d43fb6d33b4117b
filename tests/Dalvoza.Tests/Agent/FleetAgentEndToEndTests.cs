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
        var log = new ListFleetLog();
        var (options, platform) = server.AgentSetup(data);
        var runner = new FleetAgentRunner(options with { HeartbeatIntervalSeconds = 30 }, log, "9.8.7", platform);

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Task<AgentStatus?> running = runner.RunAsync([], stop.Token);
        using var person = server.CreateOperatorClient();
        try
        {
            // Enrolment by secret and registration, then a heartbeat.
            await InProcessFleetServer.WaitUntilAsync(
                () => server.State.Devices is [{ RegisteredAtUtc: not null, LastHeartbeatUtc: not null }], running, log, stop.Token);

            Assert.False(File.Exists(data.File("enrollment.secret")));
            var operation = await InProcessFleetServer.RunOperationAsync(person, "GetAgentVersion", running, log, stop.Token);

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
