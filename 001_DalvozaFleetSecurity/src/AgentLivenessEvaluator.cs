using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// How many missed heartbeats push an agent into Stale and then Offline. A heartbeat is missed
/// when no heartbeat arrives within one heartbeat interval of the previous one.
/// </summary>
/// <param name="MissedBeatsBeforeStale">Missed beats before Stale. 2 in <see cref="Default"/>.</param>
/// <param name="MissedBeatsBeforeOffline">Missed beats before Offline. 6 in <see cref="Default"/>. Must exceed Stale.</param>
public readonly record struct AgentLivenessThresholds(
    int MissedBeatsBeforeStale,
    int MissedBeatsBeforeOffline)
{
    /// <summary>
    /// With a 30-second interval, Stale begins at 60 seconds of silence and Offline at 180 seconds.
    /// </summary>
    public static AgentLivenessThresholds Default { get; } = new(2, 6);
}

/// <summary>
/// Classifies agent liveness from heartbeat recency. Deterministic: the same inputs always yield
/// the same state, and there are no hidden settings, environment reads, or wall-clock calls.
/// Callers supply <c>now</c>, which keeps this type unit-testable without sleeping or racing the
/// clock.
/// </summary>
public sealed class AgentLivenessEvaluator : IAgentLivenessEvaluator
{
    private readonly AgentLivenessThresholds _thresholds;

    public AgentLivenessEvaluator(AgentLivenessThresholds thresholds)
    {
        if (thresholds.MissedBeatsBeforeStale < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(thresholds),
                "MissedBeatsBeforeStale must be at least 1.");
        }

        // Equal thresholds would send every agent straight from Reporting to Offline, because the
        // Offline check runs first in Evaluate.
        if (thresholds.MissedBeatsBeforeOffline <= thresholds.MissedBeatsBeforeStale)
        {
            throw new ArgumentOutOfRangeException(
                nameof(thresholds),
                "MissedBeatsBeforeOffline must exceed MissedBeatsBeforeStale, otherwise no agent is ever stale.");
        }

        _thresholds = thresholds;
    }

    public AgentLivenessEvaluator()
        : this(AgentLivenessThresholds.Default)
    {
    }

    public AgentLiveness Evaluate(
        DateTimeOffset? lastHeartbeatUtc,
        DateTimeOffset now,
        int heartbeatIntervalSeconds)
    {
        // A missing timestamp is checked before the interval, so an agent that never reported
        // reads NeverReported even when its interval is invalid.
        if (lastHeartbeatUtc is null)
        {
            return AgentLiveness.NeverReported;
        }

        // A zero or negative interval would make every threshold zero or negative, which would
        // mark every agent Offline, so the state is reported as Unknown instead.
        if (heartbeatIntervalSeconds <= 0)
        {
            return AgentLiveness.Unknown;
        }

        var elapsed = now - lastHeartbeatUtc.Value;
        if (elapsed < TimeSpan.Zero)
        {
            // A beat stamped in the future, e.g. after clock skew. Do not report a silent agent
            // for something that is by definition not silent.
            elapsed = TimeSpan.Zero;
        }

        var interval = TimeSpan.FromSeconds(heartbeatIntervalSeconds);

        // Offline is tested before Stale because any elapsed time past the Offline bound is also
        // past the Stale bound. Reversing the order would keep long-silent agents at Stale.
        if (elapsed >= interval * _thresholds.MissedBeatsBeforeOffline)
        {
            return AgentLiveness.Offline;
        }

        if (elapsed >= interval * _thresholds.MissedBeatsBeforeStale)
        {
            return AgentLiveness.Stale;
        }

        return AgentLiveness.Online;
    }
}
