/*
 * Polls the server for agent messages and submits results back, each call wrapping its response in
 * a FleetClientResult.
 */
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

public interface IAgentMessageClient
{
    Task<FleetClientResult<AgentMessagePollResponse>> PollAsync(AgentMessagePollRequest request, CancellationToken cancellationToken);
    Task<FleetClientResult<AgentMessageResultAccepted>> SubmitResultAsync(AgentMessageResultSubmission submission, CancellationToken cancellationToken);
}
