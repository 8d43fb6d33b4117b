namespace Dalvoza.Fleet.Agent;

/// <summary>The fleet switches read from policy; every one is off unless policy turns it on.</summary>
public sealed record FleetFeatureFlags
{
    /// <summary>The master switch: without it the agent takes no part in a fleet.</summary>
    public bool DistributedAgentsEnabled { get; init; }

    /// <summary>Direct agent-to-agent communication; not implemented, and refused by validation.</summary>
    public bool DirectAgentCommunicationEnabled { get; init; }

    /// <summary>Whether the agent registers with the management service.</summary>
    public bool AgentRegistrationEnabled { get; init; }

    /// <summary>Whether the agent publishes its capabilities.</summary>
    public bool CapabilityDiscoveryEnabled { get; init; }

    /// <summary>Whether the agent polls for and runs operations.</summary>
    public bool BrokeredMessagingEnabled { get; init; }

    /// <summary>Whether the registry watch runs.</summary>
    public bool RegistryWatchEnabled { get; init; }

    /// <summary>Whether the registry watch turns on auditing to name the writer.</summary>
    public bool RegistryAuditEnabled { get; init; }

    /// <summary>Whether the registry watch also watches files.</summary>
    public bool FileWatchEnabled { get; init; }

    /// <summary>The master switch is on and at least one fleet activity is.</summary>
    public bool AnyFleetActivityEnabled =>
        DistributedAgentsEnabled && (AgentRegistrationEnabled || BrokeredMessagingEnabled || CapabilityDiscoveryEnabled);
}
