using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using System.ServiceProcess;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;

namespace Dalvoza.Tests.Fleet002;

/// <summary>How the agent program starts 002: options from policy and the portal, and operations through the dispatcher.</summary>
public sealed class StartTests
{
    private static PortalConfigurationStore Portal(TempDirectory folder, Dictionary<string, bool> settings)
    {
        var store = new PortalConfigurationStore(folder.File("portal-configuration.json"));
        Assert.True(store.Save(new AgentClientConfiguration { Revision = "r1", Settings = settings }));
        return store;
    }

    [Fact]
    public void LoadWithPortal_ReadsFleetPolicyAndLetsThePortalSwitchOff()
    {
        using var folder = new TempDirectory();
        var policy = new MemoryPolicy(new()
        {
            ["FleetDistributedAgentsEnabled"] = 1, ["FleetBrokeredMessagingEnabled"] = 1, ["FleetRegistryWatchEnabled"] = 1,
            ["FleetManagementServiceUri"] = "https://127.0.0.1:5443/fleet/", ["FleetAuthenticationMode"] = "deviceCertificate",
            ["FleetHeartbeatIntervalSeconds"] = 45, ["FleetReportLastLoggedOnUser"] = 1
        });
        var portal = Portal(folder, new() { ["FleetRegistryWatchEnabled"] = false, ["FleetReportLastLoggedOnUser"] = false });

        var options = FleetOptionsLoader.LoadWithPortal(policy, portal);

        Assert.Equal((true, true, false, false), (options.Features.DistributedAgentsEnabled, options.Features.BrokeredMessagingEnabled,
            options.Features.RegistryWatchEnabled, options.ReportLastLoggedOnUser));
        Assert.Equal((FleetAuthenticationMode.DeviceCertificate, 45, "https://127.0.0.1:5443/fleet/"),
            (options.AuthenticationMode, options.HeartbeatIntervalSeconds, options.ManagementServiceUri?.OriginalString));
        Assert.True(options.Validate().IsValid, string.Join("; ", options.Validate().Errors));
    }

    [Fact]
    public void LoadWithPortal_DeviceThatRefusesThePortal_KeepsItsOwnSwitches()
    {
        using var folder = new TempDirectory();
        var policy = new MemoryPolicy(new() { ["FleetRegistryWatchEnabled"] = 1, ["FleetAcceptPortalConfiguration"] = 0 });

        var options = FleetOptionsLoader.LoadWithPortal(policy, Portal(folder, new() { ["FleetRegistryWatchEnabled"] = false }));

        Assert.Equal((true, false), (options.Features.RegistryWatchEnabled, options.AcceptPortalConfiguration));
    }

    [Theory]
    [InlineData(null, FleetAuthenticationMode.EntraId)]
    [InlineData("ClientCertificate", FleetAuthenticationMode.ClientCertificate)]
    [InlineData("2", FleetAuthenticationMode.DeviceCertificate)]
    [InlineData("7", FleetAuthenticationMode.Unsupported)]
    [InlineData("MutualTls", FleetAuthenticationMode.Unsupported)]
    public void LoadWithPortal_ReadsTheAuthenticationModeByNameOrNumber(string? value, FleetAuthenticationMode expected)
    {
        using var folder = new TempDirectory();
        var values = new Dictionary<string, object>();
        if (value is not null) values["FleetAuthenticationMode"] = value;

        var options = FleetOptionsLoader.LoadWithPortal(new MemoryPolicy(values), new PortalConfigurationStore(folder.File("none.json")));

        Assert.Equal(expected, options.AuthenticationMode);
    }

    [Theory]
    // Answer here: the watcher is not running, the audit is Windows-only, and no profile tree is at the Windows path.
    [InlineData(FleetOperations.GetRegistryChanges, "available", "false")]
    [InlineData(FleetOperations.GetFirewallActivity, "readiness", "\"Unsupported\"")]
    [InlineData(FleetOperations.GetAiSecurity, "available", "true")]
    // No registry, event log or running Windows program here, and no request for the parameterised two.
    [InlineData(FleetOperations.GetInstalledApplications, "available", "false")]
    [InlineData(FleetOperations.GetAppControlEvents, "available", "false")]
    [InlineData(FleetOperations.GetApplicationFiles, "reason", "\"The request does not name an application.\"")]
    [InlineData(FleetOperations.GetAppControlPolicyContent, "available", "false")]
    [InlineData(FleetOperations.GetSoftwareTrust, "available", "false")]
    [InlineData(FleetOperations.GetHealthSignals, "available", "false")]
    [InlineData(FleetOperations.GetAsrEvents, "available", "false")]
    [InlineData(FleetOperations.RunSelfTests, "version", "1")]
    public async Task Dispatcher_RunsTheHandlersTheProgramCollects(string operation, string property, string expected)
    {
        var options = new FleetAgentOptions();
        var dispatcher = new FleetOperationDispatcher(
            [RegistryChangesHandler.Create(options.MaxResultCharacters), FirewallActivityHandler.Create(), AiSecurityHandler.Create(),
             .. AppControlEvidenceOperationHandlers.Create(true, true), SoftwareTrustHandler.Create(), HealthSignalsHandler.Create(),
             AsrEventsHandler.Create(), SelfTestsHandler.Create(null)],
            options, new FleetServerClock(TimeProvider.System), new ListFleetLog());

        var result = await dispatcher.ExecuteAsync(new AgentMessageEnvelope { MessageId = Guid.NewGuid(), Operation = operation }, "device-1", default);

        Assert.True(result.Succeeded, result.ErrorCode);
        using var json = JsonDocument.Parse(result.ResultJson!);
        Assert.Equal(expected, json.RootElement.GetProperty(property).GetRawText());
    }

    [Theory]
    [InlineData(ServiceControllerStatus.Running, null, false)]
    [InlineData(ServiceControllerStatus.StartPending, null, false)]
    [InlineData(ServiceControllerStatus.Stopped, null, true)]
    [InlineData(null, typeof(InvalidOperationException), true)]
    [InlineData(null, typeof(UnauthorizedAccessException), true)]
    public void DesktopHost_RunsTheAgentOnlyWhenTheServiceIsNotRunning(ServiceControllerStatus? status, Type? failure, bool expected)
    {
        ServiceControllerStatus Query() => status ?? throw (Exception)Activator.CreateInstance(failure!)!;

        Assert.Equal(expected, FleetAgentHostArbitration.ShouldDesktopHostRunAgent(new ListFleetLog(), Query));
    }
}
