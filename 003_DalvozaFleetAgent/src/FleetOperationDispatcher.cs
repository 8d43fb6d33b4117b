using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Runs the operations the management service hands out: only approved, unexpired ones with a
/// handler here, with parameters when the message has them, within the request timeout, and
/// clipped to the largest result the service accepts. Never throws for a failed operation; the
/// failure is the result submitted.
/// </summary>
public sealed class FleetOperationDispatcher
{
    private readonly Dictionary<string, IFleetOperationHandler> _handlers = new(StringComparer.Ordinal);
    private readonly FleetAgentOptions _options;
    private readonly FleetServerClock _clock;
    private readonly IFleetLog _log;

    public FleetOperationDispatcher(IEnumerable<IFleetOperationHandler> handlers, FleetAgentOptions options,
        FleetServerClock clock, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _options = options;
        _clock = clock;
        _log = log;

        foreach (IFleetOperationHandler handler in handlers)
        {
            // The first handler for an operation wins; a second is a wiring fault worth a line.
            if (!_handlers.TryAdd(handler.Operation, handler))
            {
                log.Write(FleetLogLevel.Warning, $"A second handler for {handler.Operation} was ignored.");
            }
        }
    }

    /// <summary>The operations this agent can run.</summary>
    public IReadOnlyCollection<IFleetOperationHandler> Handlers => _handlers.Values;

    /// <summary>Runs one message and returns the result to submit.</summary>
    public async Task<AgentMessageResultSubmission> ExecuteAsync(AgentMessageEnvelope message, string deviceId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        if (!FleetOperations.IsApproved(message.Operation))
        {
            _log.Write(FleetLogLevel.Warning, $"Refused an operation that is not on the allow-list ({Security.LogSanitizer.Sanitize(message.Operation)}).");
            return Result(message, deviceId, null, FleetErrorCodes.UnsupportedOperation);
        }

        if (message.ExpiresAtUtc != default && message.ExpiresAtUtc <= _clock.GetServerNow())
        {
            _log.Write(FleetLogLevel.Warning, $"Skipped {message.Operation}: it expired at {message.ExpiresAtUtc:u}.");
            return Result(message, deviceId, null, FleetErrorCodes.RequestExpired);
        }

        if (!_handlers.TryGetValue(message.Operation, out IFleetOperationHandler? handler))
        {
            _log.Write(FleetLogLevel.Warning, $"No handler runs {message.Operation} on this device.");
            return Result(message, deviceId, null, FleetErrorCodes.CapabilityUnavailable);
        }

        TimeSpan timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            Task<string> running = message.Parameters is not null && handler is IFleetParameterizedOperationHandler parameterized
                ? parameterized.ExecuteAsync(message.Parameters, timeoutSource.Token)
                : handler.ExecuteAsync(timeoutSource.Token);
            // WaitAsync also ends the wait for a handler that does not watch its token.
            string result = await running.WaitAsync(timeout, _clock.TimeProvider, cancellationToken).ConfigureAwait(false);

            if (result.Length > _options.MaxResultCharacters)
            {
                _log.Write(FleetLogLevel.Warning, $"{message.Operation} returned {result.Length} characters; clipped to {_options.MaxResultCharacters}.");
                result = result[.._options.MaxResultCharacters];
            }

            return Result(message, deviceId, result, null);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && exception is TimeoutException or OperationCanceledException)
        {
            _log.Write(FleetLogLevel.Warning, $"{message.Operation} did not finish within {_options.RequestTimeoutSeconds} seconds.");
            return Result(message, deviceId, null, FleetErrorCodes.RequestExpired);
        }
        catch (UnauthorizedAccessException exception)
        {
            _log.Write(FleetLogLevel.Warning, $"{message.Operation} lacks the local privilege it needs.", exception);
            return Result(message, deviceId, null, FleetErrorCodes.LocalPrivilegeUnavailable);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _log.Write(FleetLogLevel.Warning, $"{message.Operation} failed.", exception);
            return Result(message, deviceId, null, FleetErrorCodes.CapabilityUnavailable);
        }
    }

    private AgentMessageResultSubmission Result(AgentMessageEnvelope message, string deviceId, string? resultJson, string? errorCode) => new()
    {
        ContractVersion = "1.0",
        MessageId = message.MessageId,
        DeviceId = deviceId,
        Operation = message.Operation,
        Succeeded = errorCode is null,
        ResultJson = resultJson,
        ErrorCode = errorCode,
        Nonce = FleetNonce.Create(),
        IssuedAtUtc = _clock.GetServerNow(),
        CorrelationId = message.CorrelationId
    };
}
