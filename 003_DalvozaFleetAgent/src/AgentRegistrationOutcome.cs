namespace Dalvoza.Fleet.Agent;

/// <summary>How a single registration attempt ended, surfaced to the host for status reporting.</summary>
public enum AgentRegistrationOutcome
{
    /// <summary>Registration is not enabled on this device.</summary>
    Disabled,

    /// <summary>No tenant or client credential is configured.</summary>
    NotConfigured,

    /// <summary>The portal accepted the registration.</summary>
    Registered,

    /// <summary>The portal refused the registration.</summary>
    Rejected,

    /// <summary>The attempt failed and may be retried.</summary>
    Failed,

    /// <summary>The fleet options are invalid, or no tenant could be determined; nothing was sent.</summary>
    InvalidConfiguration
}
