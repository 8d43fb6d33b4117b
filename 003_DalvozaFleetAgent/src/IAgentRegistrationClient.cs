/*
 * Registers the agent with the server, wrapping the response in a FleetClientResult.
 */
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

public interface IAgentRegistrationClient
{
    Task<FleetClientResult<AgentRegistrationResponse>> RegisterAsync(AgentRegistrationRequest request, CancellationToken cancellationToken);
}
