using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The registered agent's two loops: the heartbeat, which reports health and takes the portal's
/// configuration, and the poll, which fetches operations, runs them and submits their results.
/// </summary>
public sealed class FleetAgentLoops
{
    private readonly FleetAgentOptions _options;
    private readonly IAgentHeartbeatClient _heartbeat;
    private readonly IAgentMessageClient _messages;
    private readonly FleetOperationDispatcher _dispatcher;
    private readonly AgentHealthProbe _health;
    private readonly PortalConfigurationStore? _portalConfiguration;
    private readonly FleetServerClock _clock;
    private readonly IFleetLog _log;
    private readonly string _agentVersion;
    private readonly Guid _agentId;
    private readonly Guid _tenantId;
    private readonly string _deviceId;
    private readonly Action<IFleetLog>? _eachPoll;
    private readonly Action? _pollStopped;
    private readonly DeviceIdentityCoordinator? _credential;
    private long _sequence;
    private TimeSpan _heartbeatInterval;

    /// <param name="registration">The accepted registration: the agent, tenant and device the loops speak for.</param>
    /// <param name="eachPoll">Run before each poll (the registry watch reconciles with policy there).</param>
    /// <param name="pollStopped">Run once when the poll loop ends.</param>
    /// <param name="credential">DeviceCertificate mode: renewed, or replaced after a refusal, before each heartbeat.</param>
    public FleetAgentLoops(FleetAgentOptions options, AgentRegistrationRunResult registration, IAgentHeartbeatClient heartbeat,
        IAgentMessageClient messages, FleetOperationDispatcher dispatcher, AgentHealthProbe health,
        PortalConfigurationStore? portalConfiguration, FleetServerClock clock, IFleetLog log, string agentVersion,
        Action<IFleetLog>? eachPoll = null, Action? pollStopped = null, DeviceIdentityCoordinator? credential = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(heartbeat);
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(health);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);

        _options = options;
        _heartbeat = heartbeat;
        _messages = messages;
        _dispatcher = dispatcher;
        _health = health;
        _portalConfiguration = portalConfiguration;
        _clock = clock;
        _log = log;
        _agentVersion = agentVersion;
        _agentId = registration.AgentId ?? throw new ArgumentException("The registration names no agent.", nameof(registration));
        _tenantId = registration.TenantId ?? throw new ArgumentException("The registration names no tenant.", nameof(registration));
        _deviceId = registration.DeviceId ?? throw new ArgumentException("The registration names no device.", nameof(registration));
        _eachPoll = eachPoll;
        _pollStopped = pollStopped;
        _credential = credential;
        _heartbeatInterval = TimeSpan.FromSeconds(registration.HeartbeatIntervalSeconds is >= 30 and <= 86_400
            ? registration.HeartbeatIntervalSeconds.Value
            : options.HeartbeatIntervalSeconds);
    }

    /// <summary>
    /// Runs both loops until cancelled, or until a heartbeat answers that the agent is revoked or
    /// disabled, which stops both; returns that status, or null when cancelled.
    /// </summary>
    public async Task<AgentStatus?> RunAsync(CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<AgentStatus?> heartbeat = RunHeartbeatLoopAsync(stop.Token);
        Task poll = _options.Features.BrokeredMessagingEnabled ? RunPollLoopAsync(stop.Token) : Task.CompletedTask;

        AgentStatus? stopped = await heartbeat.ConfigureAwait(false);
        await stop.CancelAsync().ConfigureAwait(false);
        await poll.ConfigureAwait(false);
        return stopped;
    }

    /// <summary>
    /// Sends one heartbeat. Returns the status the service answered with, or null when it did not answer.
    /// </summary>
    public async Task<AgentStatus?> HeartbeatOnceAsync(CancellationToken cancellationToken)
    {
        if (_credential is not null)
        {
            // Renews from RenewAfterUtc, or replaces a certificate the service refused; a failure
            // is logged there and the current certificate signs until it expires.
            await _credential.EnsureCredentialAsync(cancellationToken).ConfigureAwait(false);
        }

        int? pending = FleetChangeHint.PendingOrNull;
        var request = new AgentHeartbeatRequest
        {
            AgentId = _agentId,
            TenantId = _tenantId,
            DeviceId = _deviceId,
            ContractVersion = "1.0",
            AgentVersion = _agentVersion,
            Health = _health.GetHealth(),
            Sequence = Interlocked.Increment(ref _sequence),
            IssuedAtUtc = _clock.GetServerNow(),
            PendingChangeCount = pending,
            CorrelationId = Guid.NewGuid()
        };

        FleetClientResult<AgentHeartbeatResponse> result =
            await _heartbeat.HeartbeatAsync(request, cancellationToken).ConfigureAwait(false);
        _health.Record(result.IsSuccess);
        if (result is not { IsSuccess: true, Value: { } response })
        {
            // The pending changes stay counted; the next cycle comes at the full interval.
            _log.Write(FleetLogLevel.Warning, $"Fleet heartbeat was not accepted: {result.ErrorCode ?? result.Message}.");
            return null;
        }

        // Only what this heartbeat carried is acknowledged; changes recorded since stay pending.
        FleetChangeHint.Acknowledge(pending ?? 0);
        if (response.ServerTimeUtc != default)
        {
            _clock.Observe(response.ServerTimeUtc, _clock.TimeProvider.GetUtcNow());
        }

        if (_options.AcceptPortalConfiguration && response.ClientConfiguration is { } configuration)
        {
            _portalConfiguration?.Save(configuration);
        }

        if (response.NextHeartbeatSeconds is >= 30 and <= 86_400)
        {
            _heartbeatInterval = TimeSpan.FromSeconds(response.NextHeartbeatSeconds);
        }

        return response.Status;
    }

    /// <summary>
    /// Polls once, runs what came (at most MaxMessagesPerPoll) and submits each result. Returns how
    /// long to wait before the next poll.
    /// </summary>
    public async Task<TimeSpan> PollOnceAsync(CancellationToken cancellationToken)
    {
        var ceiling = TimeSpan.FromSeconds(_options.RequestPollIntervalSeconds);
        var request = new AgentMessagePollRequest
        {
            ContractVersion = "1.0",
            DeviceId = _deviceId,
            IssuedAtUtc = _clock.GetServerNow(),
            MaxMessages = _options.MaxMessagesPerPoll,
            PendingChangeCount = FleetChangeHint.PendingOrNull,
            CorrelationId = Guid.NewGuid()
        };

        FleetClientResult<AgentMessagePollResponse> polled = await _messages.PollAsync(request, cancellationToken).ConfigureAwait(false);
        _health.Record(polled.IsSuccess);
        if (polled is not { IsSuccess: true, Value: { } response })
        {
            _log.Write(FleetLogLevel.Warning, $"Fleet poll was not accepted: {polled.ErrorCode ?? polled.Message}.");
            return ceiling;
        }

        foreach (AgentMessageEnvelope message in response.Messages.Take(_options.MaxMessagesPerPoll))
        {
            AgentMessageResultSubmission submission = await _dispatcher.ExecuteAsync(message, _deviceId, cancellationToken).ConfigureAwait(false);
            FleetClientResult<AgentMessageResultAccepted> submitted =
                await _messages.SubmitResultAsync(submission, cancellationToken).ConfigureAwait(false);
            if (!submitted.IsSuccess)
            {
                _log.Write(FleetLogLevel.Warning, $"The result of {message.Operation} was not accepted: {submitted.ErrorCode ?? submitted.Message}.");
            }
        }

        return response.NextPollSeconds > 0 && TimeSpan.FromSeconds(response.NextPollSeconds) < ceiling
            ? TimeSpan.FromSeconds(response.NextPollSeconds)
            : ceiling;
    }

    private async Task<AgentStatus?> RunHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Read before the cycle, so a change that lands while it runs wakes the next one at once.
            long seen = FleetChangeHint.Version;
            try
            {
                AgentStatus? status = await HeartbeatOnceAsync(cancellationToken).ConfigureAwait(false);
                if (status is AgentStatus.Revoked or AgentStatus.Disabled)
                {
                    _log.Write(FleetLogLevel.Warning, $"The management service reports this agent as {status}; the fleet loops stop.");
                    return status;
                }

                await Task.WhenAny(
                    Task.Delay(_heartbeatInterval, _clock.TimeProvider, cancellationToken),
                    FleetChangeHint.WaitForNewerAsync(seen, cancellationToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A fault in one cycle (a store that could not be written) waits for the next one.
                _health.Record(false);
                _log.Write(FleetLogLevel.Error, "The fleet heartbeat cycle failed.", exception);
                await DelayAsync(_heartbeatInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        return null;
    }

    private async Task RunPollLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TimeSpan wait = TimeSpan.FromSeconds(_options.RequestPollIntervalSeconds);
                try
                {
                    _eachPoll?.Invoke(_log);
                    wait = await PollOnceAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _health.Record(false);
                    _log.Write(FleetLogLevel.Error, "The fleet poll cycle failed.", exception);
                }

                await Task.Delay(wait, _clock.TimeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            _pollStopped?.Invoke();
        }
    }

    private async Task DelayAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(wait, _clock.TimeProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
