using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>Reports which assessment and hardening controls the endpoint currently supports.</summary>
public interface IAgentCapabilityProvider
{
    /// <summary>Returns a payload-free view of the capabilities sent with enrollment and heartbeats.</summary>
    IReadOnlyList<AgentCapabilityDescriptor> GetCapabilities();
}
