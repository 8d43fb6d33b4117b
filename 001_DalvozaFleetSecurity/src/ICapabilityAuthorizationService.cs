using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Security;

public interface ICapabilityAuthorizationService
{
    /// <summary>
    /// Single enforcement gate for an operation, against the operations the agent is
    /// approved for.
    /// </summary>
    TrustDecision Authorize(string operation, IEnumerable<string> agentApprovedOperations);

    /// <summary>
    /// The operations an agent's capability rows authorize.
    /// </summary>
    IReadOnlyList<string> ResolveApprovedOperations(
        IEnumerable<AgentCapabilityDescriptor> capabilities
    );

    /// <summary>
    /// Resolves the operations an agent's capability rows authorize, together with
    /// what was withheld.
    /// </summary>
    CapabilityResolution Resolve(IEnumerable<AgentCapabilityDescriptor> capabilities);
}
