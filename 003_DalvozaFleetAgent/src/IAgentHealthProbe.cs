using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>Reports how the endpoint is functioning, including any limitation it has run under.</summary>
public interface IAgentHealthProbe
{
    /// <summary>Returns the current health of the endpoint.</summary>
    AgentHealthStatus GetHealth();
}
