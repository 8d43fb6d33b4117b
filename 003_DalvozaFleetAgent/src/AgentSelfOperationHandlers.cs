using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Builds the agent's self-readable operation handlers: version, health, and capabilities. Each handler produces
/// a JSON document the management service reads back.
/// </summary>
/// <remarks>These are read-only, self-about operations.</remarks>
public static class AgentSelfOperationHandlers
{
    /// <summary>Returns the handler set the agent exposes.</summary>
    /// <param name="agentVersion">The agent binary version reported by <c>GetAgentVersion</c>.</param>
    /// <param name="healthProbe">The probe that classifies the agent's current health.</param>
    /// <param name="capabilityProvider">The capability publisher reported by <c>GetCapabilities</c>.</param>
    public static IReadOnlyList<IFleetOperationHandler> Create(string agentVersion, IAgentHealthProbe healthProbe,
        IAgentCapabilityProvider capabilityProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        ArgumentNullException.ThrowIfNull(healthProbe);
        ArgumentNullException.ThrowIfNull(capabilityProvider);

        // Each handler's constructor checks its operation name against the allowlist, so an
        // unapproved name here throws when the set is created.
        return
        [
            new DelegateOperationHandler("GetAgentVersion", () => Serialize(new
            {
                agentVersion,
                contractVersion = "1.0"
            })),
            new DelegateOperationHandler("GetAgentHealth", () => Serialize(new
            {
                status = healthProbe.GetHealth().ToString()
            })),
            new DelegateOperationHandler("GetCapabilities", () => Serialize(new
            {
                capabilities = capabilityProvider.GetCapabilities().Select(c => new
                {
                    name = c.Name,
                    version = c.Version,
                    accessLevel = c.AccessLevel.ToString(),
                    enabled = c.Enabled,
                    supportedOperations = c.SupportedOperations
                })
            }))
        ];
    }

    /// <summary>
    /// All three handlers share FleetJson.Options so property naming matches what the service reads
    /// back.
    /// </summary>
    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, FleetJson.Options);
}

/// <summary>
/// An operation handler backed by a small synchronous producer. The <paramref name="operation"/> must be on the
/// approved allowlist so a self-read handler can only ever execute an approved operation.
/// </summary>
public sealed class DelegateOperationHandler : IFleetOperationHandler
{
    private readonly Func<string> _collect;

    /// <summary>Creates a handler for one approved operation.</summary>
    public DelegateOperationHandler(string operation, Func<string> collect)
    {
        // Checked at construction, so an unapproved operation fails when the handler set is built
        // rather than when it is executed.
        if (!FleetOperations.IsApproved(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation),
                "Operation is not in the Dalvoza fleet allowlist.");
        }

        Operation = operation;
        _collect = collect ?? throw new ArgumentNullException(nameof(collect));
    }

    /// <inheritdoc />
    public string Operation { get; }

    /// <inheritdoc />
    public Task<string> ExecuteAsync(CancellationToken cancellationToken)
    {
        // The producer is synchronous, so cancellation is only observed before it starts; once
        // _collect runs it completes.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_collect());
    }
}
