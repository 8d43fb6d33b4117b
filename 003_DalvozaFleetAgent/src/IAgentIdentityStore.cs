/*
 * Supplies the agent's identity, either loading it or creating one when needed.
 */
namespace Dalvoza.Fleet.Agent;

public interface IAgentIdentityStore
{
    Task<AgentIdentity> GetOrCreateAsync(CancellationToken cancellationToken);
    Task<AgentIdentity?> TryLoadAsync(CancellationToken cancellationToken);
}
