using System.Net.Http.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>Enrolls the agent with the portal, from which it then receives its identity and certificate material.</summary>
public interface IAgentEnrollmentClient
{
    /// <summary>Posts the endpoint inventory the portal uses to assess the device.</summary>
    /// <param name="request">The endpoint's machine name and inventory.</param>
    /// <param name="cancellationToken">Cancels the enrollment call.</param>
    Task<FleetClientResult<AgentEnrollmentResponse>> EnrollAsync(AgentEnrollmentRequest request,
        CancellationToken cancellationToken);
}

/// <summary>Sends the agent's periodic heartbeat so the portal's view of the device and its posture stays current.</summary>
public interface IAgentHeartbeatClient
{
    /// <summary>
    ///     Sends a heartbeat with the current health and posture, returning the portal's directives in the
    ///     response.
    /// </summary>
    /// <param name="request">The presence, health, and drift.</param>
    /// <param name="cancellationToken">Cancels the heartbeat call.</param>
    Task<FleetClientResult<AgentHeartbeatResponse>> HeartbeatAsync(AgentHeartbeatRequest request,
        CancellationToken cancellationToken);
}
