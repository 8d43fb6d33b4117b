using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Agent;

public sealed class FleetOperationDispatcherTests
{
    private sealed class Handler(string operation, Func<string?, CancellationToken, Task<string>> run) : IFleetParameterizedOperationHandler
    {
        public string Operation { get; } = operation;
        public Task<string> ExecuteAsync(CancellationToken cancellationToken) => run(null, cancellationToken);
        public Task<string> ExecuteAsync(string parameters, CancellationToken cancellationToken) => run(parameters, cancellationToken);
    }

    private static FleetOperationDispatcher Create(params IFleetOperationHandler[] handlers) =>
        new(handlers, new FleetAgentOptions { RequestTimeoutSeconds = 1, MaxResultCharacters = 256 }, new FleetServerClock(TimeProvider.System), NullFleetLog.Instance);

    private static AgentMessageEnvelope Message(string operation, string? parameters = null, int expiresInSeconds = 60) => new()
    {
        MessageId = Guid.NewGuid(),
        Operation = operation,
        CorrelationId = Guid.NewGuid(),
        IssuedAtUtc = DateTimeOffset.UtcNow,
        ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds),
        Parameters = parameters
    };

    [Theory]
    [InlineData("DeleteEverything", 60, "HW-REQUEST-004")] // not on the allow-list
    [InlineData("GetAgentVersion", -1, "HW-REQUEST-001")]  // expired
    [InlineData("GetDefenderStatus", 60, "HW-CAP-001")]    // approved, but no handler here
    [InlineData("GetWdacStatus", 60, "HW-REQUEST-001")]    // timed out
    [InlineData("GetAsrStatus", 60, "HW-CAP-001")]         // the handler threw
    public async Task Refused_or_failed_operations_are_submitted_as_failures(string operation, int expiresInSeconds, string errorCode)
    {
        var ran = false;
        var dispatcher = Create(
            new Handler("GetAgentVersion", (_, _) => { ran = true; return Task.FromResult("{}"); }),
            new Handler("GetWdacStatus", (_, _) => new TaskCompletionSource<string>().Task),
            new Handler("GetAsrStatus", (_, _) => throw new PlatformNotSupportedException()));

        AgentMessageResultSubmission result = await dispatcher.ExecuteAsync(Message(operation, expiresInSeconds: expiresInSeconds), "device", CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Null(result.ResultJson);
        Assert.False(ran);
        Assert.True(FleetNonce.IsWellFormed(result.Nonce));
    }

    [Theory]
    [InlineData(null, 10, "plain")]
    [InlineData("{\"x\":1}", 10, "{\"x\":1}")]
    [InlineData(null, 1000, null)]
    public async Task Runs_the_parameterized_overload_and_clips_long_results(string? parameters, int length, string? expectedStart)
    {
        var dispatcher = Create(new Handler("GetAgentHealth", (p, _) => Task.FromResult((p ?? "plain").PadRight(length, '.'))));

        AgentMessageResultSubmission result = await dispatcher.ExecuteAsync(Message("GetAgentHealth", parameters), "device", CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(Math.Min(length, 256), result.ResultJson!.Length);
        if (expectedStart is not null)
            Assert.StartsWith(expectedStart, result.ResultJson);
    }
}
