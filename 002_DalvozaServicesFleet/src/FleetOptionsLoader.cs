using System.Globalization;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Builds the agent's options from policy. Each option is the policy value named
/// <see cref="FleetAgentOptions.PolicyPrefix"/> + the option's name (FleetManagementServiceUri,
/// FleetRegistryWatchEnabled, ...); a value that is not set keeps the option's default.
/// </summary>
public static class FleetOptionsLoader
{
    /// <summary>
    /// Reads the options, with the portal's last configuration in <paramref name="store"/> taking
    /// precedence over the device's own value for each switch it names, unless the device's
    /// policy turns FleetAcceptPortalConfiguration off. That switch itself is only ever read from
    /// the device.
    /// </summary>
    public static FleetAgentOptions LoadWithPortal(IFleetPolicyReader policy, PortalConfigurationStore store)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(store);

        var accept = policy.GetBoolean(Name(nameof(FleetAgentOptions.AcceptPortalConfiguration))) ?? true;
        IFleetPolicyReader reader = accept
            ? new PortalOverridePolicyReader(policy, store.Load()?.Settings ?? new Dictionary<string, bool>())
            : policy;
        return Load(reader) with { AcceptPortalConfiguration = accept };
    }

    private static FleetAgentOptions Load(IFleetPolicyReader reader)
    {
        var defaults = new FleetAgentOptions();
        bool Flag(string option, bool fallback) => reader.GetBoolean(Name(option)) ?? fallback;
        int Number(string option, int fallback) => reader.GetInt32(Name(option)) ?? fallback;
        string? Text(string option, string? fallback) => reader.GetString(Name(option)) ?? fallback;

        var features = new FleetFeatureFlags
        {
            DistributedAgentsEnabled = Flag(nameof(FleetFeatureFlags.DistributedAgentsEnabled), false),
            DirectAgentCommunicationEnabled = Flag(nameof(FleetFeatureFlags.DirectAgentCommunicationEnabled), false),
            AgentRegistrationEnabled = Flag(nameof(FleetFeatureFlags.AgentRegistrationEnabled), false),
            CapabilityDiscoveryEnabled = Flag(nameof(FleetFeatureFlags.CapabilityDiscoveryEnabled), false),
            BrokeredMessagingEnabled = Flag(nameof(FleetFeatureFlags.BrokeredMessagingEnabled), false),
            RegistryWatchEnabled = Flag(nameof(FleetFeatureFlags.RegistryWatchEnabled), false),
            RegistryAuditEnabled = Flag(nameof(FleetFeatureFlags.RegistryAuditEnabled), false),
            FileWatchEnabled = Flag(nameof(FleetFeatureFlags.FileWatchEnabled), false)
        };

        // A relative or malformed address is kept as given where it parses at all, so Validate
        // can say what is wrong with it instead of reporting it missing.
        var address = Text(nameof(FleetAgentOptions.ManagementServiceUri), null);
        Uri.TryCreate(address, UriKind.RelativeOrAbsolute, out var managementServiceUri);

        var tenant = Text(nameof(FleetAgentOptions.ExpectedTenantId), null);

        return new FleetAgentOptions
        {
            Features = features,
            ManagementServiceUri = managementServiceUri,
            ManagementAudience = Text(nameof(FleetAgentOptions.ManagementAudience), defaults.ManagementAudience),
            ExpectedTenantId = Guid.TryParse(tenant, out var tenantId) ? tenantId : defaults.ExpectedTenantId,
            HeartbeatIntervalSeconds = Number(nameof(FleetAgentOptions.HeartbeatIntervalSeconds), defaults.HeartbeatIntervalSeconds),
            RequestPollIntervalSeconds = Number(nameof(FleetAgentOptions.RequestPollIntervalSeconds), defaults.RequestPollIntervalSeconds),
            MaxMessagesPerPoll = Number(nameof(FleetAgentOptions.MaxMessagesPerPoll), defaults.MaxMessagesPerPoll),
            MaxResultCharacters = Number(nameof(FleetAgentOptions.MaxResultCharacters), defaults.MaxResultCharacters),
            RequestTimeoutSeconds = Number(nameof(FleetAgentOptions.RequestTimeoutSeconds), defaults.RequestTimeoutSeconds),
            MaxPayloadBytes = Number(nameof(FleetAgentOptions.MaxPayloadBytes), defaults.MaxPayloadBytes),
            AuthenticationMode = Mode(reader),
            ClientCertificateThumbprint = Text(nameof(FleetAgentOptions.ClientCertificateThumbprint), defaults.ClientCertificateThumbprint),
            ClientCertificateSubject = Text(nameof(FleetAgentOptions.ClientCertificateSubject), defaults.ClientCertificateSubject),
            ClientCertificateStoreName = Text(nameof(FleetAgentOptions.ClientCertificateStoreName), defaults.ClientCertificateStoreName),
            UseMachineCertificateStore = Flag(nameof(FleetAgentOptions.UseMachineCertificateStore), defaults.UseMachineCertificateStore),
            RequireHardwareKey = Flag(nameof(FleetAgentOptions.RequireHardwareKey), defaults.RequireHardwareKey),
            ReportLastLoggedOnUser = Flag(nameof(FleetAgentOptions.ReportLastLoggedOnUser), defaults.ReportLastLoggedOnUser),
            IdentityFilePath = Text(nameof(FleetAgentOptions.IdentityFilePath), defaults.IdentityFilePath)
        };
    }

    /// <summary>
    /// The mode by name ("EntraId", "ClientCertificate", "DeviceCertificate", any case) or by its
    /// number; not set is the default mode, anything else Unsupported, which Validate refuses.
    /// </summary>
    private static FleetAuthenticationMode Mode(IFleetPolicyReader reader)
    {
        var name = Name(nameof(FleetAgentOptions.AuthenticationMode));
        var text = reader.GetString(name);
        if (text is null)
            return reader.GetInt32(name) is { } number ? ByNumber(number) : default;

        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return ByNumber(value);

        return Enum.TryParse<FleetAuthenticationMode>(text, ignoreCase: true, out var mode) ? mode : FleetAuthenticationMode.Unsupported;

        static FleetAuthenticationMode ByNumber(int number) =>
            Enum.IsDefined((FleetAuthenticationMode)number) ? (FleetAuthenticationMode)number : FleetAuthenticationMode.Unsupported;
    }

    private static string Name(string option) => FleetAgentOptions.PolicyPrefix + option;
}
