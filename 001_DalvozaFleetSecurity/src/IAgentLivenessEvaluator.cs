using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// A null last heartbeat means none was ever received.
/// </summary>
public interface IAgentLivenessEvaluator
{
    /// <summary>
    /// Evaluates liveness from the most recent heartbeat.
    /// </summary>
    AgentLiveness Evaluate(DateTimeOffset? lastHeartbeatUtc, DateTimeOffset now, int heartbeatIntervalSeconds);
}
