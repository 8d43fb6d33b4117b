using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>What one registration pass ended with, for the host to act on.</summary>
public sealed class AgentRegistrationRunResult
{
    public AgentRegistrationRunResult(AgentRegistrationOutcome outcome, Guid? agentId, AgentStatus? status,
        string? errorCode, string? message, Guid? tenantId = null, string? deviceId = null,
        int? heartbeatIntervalSeconds = null)
    {
        Outcome = outcome;
        AgentId = agentId;
        Status = status;
        ErrorCode = errorCode;
        Message = message;
        TenantId = tenantId;
        DeviceId = deviceId;
        HeartbeatIntervalSeconds = heartbeatIntervalSeconds;
    }

    public AgentRegistrationOutcome Outcome { get; }

    /// <summary>The agent id the service bound, or the local one when it answered nothing.</summary>
    public Guid? AgentId { get; }

    public AgentStatus? Status { get; }

    public string? ErrorCode { get; }

    public string? Message { get; }

    /// <summary>The tenant the service registered the agent to; set when registered.</summary>
    public Guid? TenantId { get; }

    /// <summary>The device id sent with the registration; set when registered.</summary>
    public string? DeviceId { get; }

    /// <summary>The heartbeat interval the service asked for; zero or null leaves the configured one.</summary>
    public int? HeartbeatIntervalSeconds { get; }
}
