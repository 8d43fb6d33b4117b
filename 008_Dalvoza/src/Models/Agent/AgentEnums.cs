/*
 * Both enums number implicitly from 0, so unset fields read User and Unknown.
 */
namespace Dalvoza.Models.Agent;

public enum AgentRole
{
    User,
    Assistant,
    Tool,
    System
}

public enum ResearchTier
{
    Unknown,
    Community,
    VendorAdjacent,
    Vendor
}
