using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Publishes one capability per operation handler the agent runs: its operation, the agent's
/// version, and whether it only reads or may make a limited change.
/// </summary>
public sealed class HandlerCapabilityProvider : IAgentCapabilityProvider
{
    private readonly Func<IEnumerable<IFleetOperationHandler>> _handlers;
    private readonly string _agentVersion;
    private readonly TimeProvider _timeProvider;

    /// <param name="handlers">The handlers the dispatcher runs, read on every call.</param>
    /// <param name="agentVersion">The version each capability is published under.</param>
    /// <param name="timeProvider">Stamps when the capabilities were evaluated.</param>
    public HandlerCapabilityProvider(Func<IEnumerable<IFleetOperationHandler>> handlers, string agentVersion, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _handlers = handlers;
        _agentVersion = agentVersion;
        _timeProvider = timeProvider;
    }

    public IReadOnlyList<AgentCapabilityDescriptor> GetCapabilities()
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        return _handlers()
            .Select(h => h.Operation)
            .Where(FleetOperations.IsApproved)
            .Distinct(StringComparer.Ordinal)
            .Select(operation => new AgentCapabilityDescriptor
            {
                Name = operation,
                Version = _agentVersion,
                AccessLevel = FleetOperations.IsLimitedChange(operation) ? CapabilityAccessLevel.LimitedChange : CapabilityAccessLevel.ReadOnly,
                Enabled = true,
                LastEvaluatedUtc = now,
                SupportedOperations = [operation]
            })
            .ToList();
    }
}

/// <summary>
/// The agent's health from what it already knows: invalid options make it unhealthy, a failed
/// exchange with the service or a failed operation degrades it until the next success.
/// </summary>
public sealed class AgentHealthProbe : IAgentHealthProbe
{
    private readonly FleetAgentOptions _options;
    private int _consecutiveFailures;

    public AgentHealthProbe(FleetAgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>Records how an exchange or operation went.</summary>
    public void Record(bool succeeded)
    {
        if (succeeded)
            Interlocked.Exchange(ref _consecutiveFailures, 0);
        else
            Interlocked.Increment(ref _consecutiveFailures);
    }

    public AgentHealthStatus GetHealth()
    {
        if (!_options.Validate().IsValid)
            return AgentHealthStatus.Unhealthy;
        return Volatile.Read(ref _consecutiveFailures) > 0 ? AgentHealthStatus.Degraded : AgentHealthStatus.Healthy;
    }
}
