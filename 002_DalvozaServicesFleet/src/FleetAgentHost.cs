using System.Runtime.InteropServices;
using Azure.Identity;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Builds the fleet agent from its options and runs the fleet runner (registration, heartbeat,
/// poll, the dispatcher over every operation handler of this assembly) until stopped: the one
/// start both hosts share, the DalvozaFleetAgent service and the desktop program when it hosts
/// the agent (<see cref="FleetAgentHostArbitration.ShouldDesktopHostRunAgent(IFleetLog)"/>).
/// </summary>
public static class FleetAgentHost
{
    /// <param name="policy">The device's fleet policy (registry, or a policy file).</param>
    /// <param name="portal">The switches the management service pushed.</param>
    /// <param name="dataDirectory">Where the agent keeps its files; null for the machine-wide fleet folder.</param>
    /// <returns>The agent's status when the server stopped it, or null when cancelled.</returns>
    public static async Task<AgentStatus?> RunAsync(
        IFleetPolicyReader policy, PortalConfigurationStore portal, string? dataDirectory, IFleetLog log,
        string agentVersion, CancellationToken cancellationToken)
    {
        FleetAgentOptions options = FleetOptionsLoader.LoadWithPortal(policy, portal);

        // Each ClientSignals switch is an opt-out, the portal's record over the device's own.
        IFleetPolicyReader signals = options.AcceptPortalConfiguration
            ? new PortalOverridePolicyReader(policy, portal.Load()?.Settings ?? new Dictionary<string, bool>())
            : policy;
        bool On(string key) => signals.GetBoolean(key) ?? true;

        var handlers = new List<IFleetOperationHandler>();
        handlers.AddRange(WindowsSecurityOperationHandlers.Create(agentVersion, options.ReportLastLoggedOnUser));
        if (On("FleetPolicySettingsEnabled")) handlers.Add(PolicySettingsHandler.Create(options.MaxResultCharacters));
        if (On("FleetPolicyProvenanceEnabled")) handlers.Add(PolicyProvenanceHandler.Create());
        if (On("FleetRegistryWatchEnabled")) handlers.Add(RegistryChangesHandler.Create(options.MaxResultCharacters));
        if (On("FleetFirewallReportingEnabled"))
        {
            handlers.Add(FirewallInventoryHandler.Create());
            handlers.Add(FirewallActivityHandler.Create());
        }

        if (On("FleetKernelAssuranceEnabled")) handlers.Add(KernelAssuranceHandler.Create());
        if (On("FleetPersistenceAuditEnabled")) handlers.Add(PersistenceInventoryHandler.Create());
        if (On("FleetAiSecurityEnabled")) handlers.Add(AiSecurityHandler.Create());
        if (On("FleetCustomChecksEnabled")) handlers.Add(new CustomChecksOperationHandler());
        handlers.AddRange(AppControlEvidenceOperationHandlers.Create(On("FleetAppControlReportingEnabled"), On("FleetAppControlFileScanEnabled")));
        if (On("FleetSoftwareTrustEnabled")) handlers.Add(SoftwareTrustHandler.Create());
        if (On("FleetHealthSignalsEnabled"))
        {
            handlers.Add(HealthSignalsHandler.Create());
            handlers.Add(AsrEventsHandler.Create());
        }

        handlers.AddRange(LabChangeHandlers.Create());
        handlers.AddRange(AsrExclusionHandlers.Create());
        handlers.Add(SelfTestsHandler.Create(options.ManagementServiceUri));

        bool windows = OperatingSystem.IsWindows();
        var platform = new FleetAgentPlatform
        {
            DeviceIdentity = windows ? new WindowsDeviceIdentityProvider(log) : new MachineDeviceIdentityProvider(),
            KeyStore = windows && options.AuthenticationMode == FleetAuthenticationMode.DeviceCertificate
                ? new CngFleetKeyStore(options.RequireHardwareKey, log)
                : null,
            EntraCertificates = windows ? new EntraDeviceCertificateLocator(log) : null,
            TokenProvider = options.AuthenticationMode == FleetAuthenticationMode.EntraId ? new EntraFleetTokenProvider(CreateCredential()) : null,
            ClientCertificates = options.AuthenticationMode == FleetAuthenticationMode.ClientCertificate
                ? new MachineStoreFleetCertificateProvider(options, log)
                : null,
            DataDirectory = dataDirectory,
            EachPoll = FleetRegistryWatch.Reconcile,
            PollStopped = FleetRegistryWatch.Stop
        };

        log.Write(FleetLogLevel.Info, $"Dalvoza fleet agent {agentVersion} starting ({options.AuthenticationMode}, {options.ManagementServiceUri}).");
        return await new FleetAgentRunner(options, log, agentVersion, platform)
            .RunAsync(handlers, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// EntraId mode: the Entra client credentials (AZURE_TENANT_ID, AZURE_CLIENT_ID and a client
    /// secret or certificate) in the cloud machine policy names.
    /// </summary>
    private static EnvironmentCredential CreateCredential()
    {
        FleetCloudOptions cloud = OperatingSystem.IsWindows() ? FleetCloudOptions.FromMachinePolicy() : new FleetCloudOptions();
        Uri authority = Uri.TryCreate(cloud.AuthorityHostOverride, UriKind.Absolute, out var overridden)
            ? overridden
            : cloud.AzureEnvironment?.Replace("Azure", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant() switch
            {
                "USGOVERNMENT" or "USGOV" or "GOVERNMENT" => AzureAuthorityHosts.AzureGovernment,
                "CHINA" => AzureAuthorityHosts.AzureChina,
                _ => AzureAuthorityHosts.AzurePublicCloud
            };
        return new EnvironmentCredential(new TokenCredentialOptions { AuthorityHost = authority });
    }
}

/// <summary>
/// The device identity where the registry's join records are not there (not Windows): the
/// machine id and name, as a workgroup device.
/// </summary>
internal sealed class MachineDeviceIdentityProvider : IDeviceIdentityProvider
{
    public DeviceIdentity GetDeviceIdentity()
    {
        string? machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        return new DeviceIdentity
        {
            DeviceId = string.IsNullOrWhiteSpace(machineId) ? Environment.MachineName : machineId,
            DeviceName = Environment.MachineName,
            JoinType = DeviceJoinType.Workgroup,
            OperatingSystem = RuntimeInformation.OSDescription
        };
    }
}
