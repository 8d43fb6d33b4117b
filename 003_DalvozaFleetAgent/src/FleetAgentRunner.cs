using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// What the host platform supplies to the fleet runner: the pieces that read the machine
/// (device identity, key storage, certificates, tokens) and where the agent keeps its files.
/// </summary>
public sealed record FleetAgentPlatform
{
    /// <summary>Reads the device's identity and join facts.</summary>
    public required IDeviceIdentityProvider DeviceIdentity { get; init; }

    /// <summary>DeviceCertificate mode: where the device key is held; the software key store when null.</summary>
    public IFleetDeviceKeyStore? KeyStore { get; init; }

    /// <summary>DeviceCertificate mode: the Entra device certificate to attest with; enrolment by secret when null.</summary>
    public IEntraDeviceCertificateSource? EntraCertificates { get; init; }

    /// <summary>EntraId mode: acquires the bearer token.</summary>
    public IFleetTokenProvider? TokenProvider { get; init; }

    /// <summary>ClientCertificate mode: the certificate presented in TLS.</summary>
    public IFleetClientCertificateProvider? ClientCertificates { get; init; }

    /// <summary>
    /// The folder for the agent's files (identity, device credential and key, enrolment secret,
    /// audit, portal configuration); each store's machine-wide default when null.
    /// </summary>
    public string? DataDirectory { get; init; }

    /// <summary>The innermost HTTP handler; a plain <see cref="SocketsHttpHandler"/> when null.</summary>
    public Func<HttpMessageHandler>? CreateTransport { get; init; }

    /// <summary>Run before each poll (the registry watch reconciles with policy there).</summary>
    public Action<IFleetLog>? EachPoll { get; init; }

    /// <summary>Run when the poll loop ends.</summary>
    public Action? PollStopped { get; init; }

    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}

/// <summary>
/// The fleet agent host loop, the same for the service and the desktop: builds the stores, the
/// identity, the authentication for the configured mode and the HTTP client from the options,
/// registers (retrying with back-off), then runs the heartbeat and poll loops with a dispatcher
/// over the agent's own operations and the platform's, until cancelled or revoked.
/// </summary>
public sealed class FleetAgentRunner
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(15);

    private readonly FleetAgentOptions _options;
    private readonly IFleetLog _log;
    private readonly string _agentVersion;
    private readonly FleetAgentPlatform _platform;

    public FleetAgentRunner(FleetAgentOptions options, IFleetLog log, string agentVersion, FleetAgentPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        ArgumentNullException.ThrowIfNull(platform);
        _options = options;
        _log = log;
        _agentVersion = agentVersion;
        _platform = platform;
    }

    /// <summary>
    /// Runs until cancelled. Returns the status that stopped it (revoked or disabled), or null when
    /// cancelled or when policy leaves the fleet off or the options are invalid.
    /// </summary>
    /// <param name="handlers">The platform's operation handlers, already gated by their switches.</param>
    public async Task<AgentStatus?> RunAsync(IEnumerable<IFleetOperationHandler> handlers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        if (!_options.Features.AnyFleetActivityEnabled || !_options.Features.AgentRegistrationEnabled)
        {
            _log.Write(FleetLogLevel.Info, "Fleet participation is not enabled by policy; the fleet agent has nothing to do.");
            return null;
        }

        FleetOptionsValidationResult verdict = _options.Validate();
        if (!verdict.IsValid)
        {
            _log.Write(FleetLogLevel.Error, $"Fleet configuration is invalid: {string.Join(" ", verdict.Errors)}");
            return null;
        }

        Uri managementServiceUri = _options.ManagementServiceUri!;
        TimeProvider time = _platform.TimeProvider;
        var clock = new FleetServerClock(time);
        using var audit = new FileAuditEventWriter(FilePath("audit.jsonl"), _log);
        var identityFile = new FileAgentIdentityStore(_options.IdentityFilePath ?? FilePath("agent-identity.json") ?? "", _agentVersion, time, _log);
        var secrets = new FileEnrollmentSecretStore(FilePath("enrollment.secret") ?? "", _log);
        var portal = new PortalConfigurationStore(FilePath("portal-configuration.json"), _log);

        var health = new AgentHealthProbe(_options);
        var all = new List<IFleetOperationHandler>();
        var capabilities = new HandlerCapabilityProvider(() => all, _agentVersion, time);
        all.AddRange(AgentSelfOperationHandlers.Create(_agentVersion, health, capabilities));
        all.AddRange(handlers);
        var dispatcher = new FleetOperationDispatcher(all, _options, clock, _log);

        HttpMessageHandler transport = _platform.CreateTransport?.Invoke() ?? new SocketsHttpHandler();
        HttpMessageHandler pipeline = transport;
        DeviceIdentityCoordinator? coordinator = null;
        // The coordinator's own exchanges go over the client it signs for, so it is handed the
        // client once that exists.
        var credentialClient = new LateCredentialClient();
        switch (_options.AuthenticationMode)
        {
            case FleetAuthenticationMode.EntraId:
                pipeline = new FleetBearerTokenHandler(_platform.TokenProvider ?? NoFleetTokenProvider.Instance,
                    FleetBearerTokenHandler.ScopeFor(_options.ManagementAudience!), managementServiceUri)
                {
                    InnerHandler = transport
                };
                break;

            case FleetAuthenticationMode.ClientCertificate:
                X509Certificate2? certificate = _platform.ClientCertificates?.GetClientCertificate();
                if (certificate is null)
                {
                    _log.Write(FleetLogLevel.Error, "No fleet client certificate was found; the agent cannot authenticate.");
                    transport.Dispose();
                    return null;
                }

                if (transport is SocketsHttpHandler sockets)
                {
                    sockets.SslOptions.ClientCertificates = [certificate];
                }
                else if (transport is HttpClientHandler classic)
                {
                    classic.ClientCertificates.Add(certificate);
                }

                break;

            case FleetAuthenticationMode.DeviceCertificate:
                IFleetDeviceKeyStore keys = _platform.KeyStore
                    ?? new ECDsaDeviceKeyStore(FilePath("device-key.pem"), _options.RequireHardwareKey, _log);
                var credentials = new FileDeviceCredentialStore(FilePath("device-credential.json") ?? "", _log);
                coordinator = new DeviceIdentityCoordinator(_options, keys, credentials, credentialClient,
                    _platform.DeviceIdentity, _platform.EntraCertificates, secrets, new DeviceIdentityState(clock), _agentVersion, _log);
                pipeline = new DeviceSignatureHandler(managementServiceUri, coordinator, clock, _options.MaxPayloadBytes, _log)
                {
                    InnerHandler = transport
                };
                break;
        }

        using var http = new HttpClient(pipeline) { Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds) };
        var client = new FleetManagementClient(http, managementServiceUri, _log);
        credentialClient.Inner = client;
        using (coordinator)
        {
            IAgentIdentityStore identity = coordinator is null
                ? identityFile
                : new DeviceCredentialAgentIdentityStore(identityFile, () => coordinator.CertifiedAgentId);
            // In DeviceCertificate mode the secret is spent on the device certificate, not on a separate enrolment.
            var registration = new AgentRegistrationRunner(_options, identity, _platform.DeviceIdentity, client, audit, time,
                _log, _agentVersion, capabilities,
                coordinator is null ? client : null,
                coordinator is null ? secrets : null);

            AgentRegistrationRunResult registered;
            int attempt = 0;
            while (true)
            {
                registered = coordinator is null
                    ? await registration.RunAsync(cancellationToken).ConfigureAwait(false)
                    : await DeviceCredentialRegistration.RegisterAsync(coordinator, registration.RunAsync, _log, cancellationToken).ConfigureAwait(false);
                health.Record(registered.Outcome == AgentRegistrationOutcome.Registered);
                if (registered.Outcome == AgentRegistrationOutcome.Registered)
                {
                    break;
                }

                // Back off 15 s, doubling, up to the heartbeat interval: a refusal may be lifted by an
                // administrator, a missing secret or tenant may be supplied, a failure may pass.
                TimeSpan wait = TimeSpan.FromSeconds(Math.Min(FirstRetry.TotalSeconds * Math.Pow(2, Math.Min(attempt++, 16)),
                    _options.HeartbeatIntervalSeconds));
                _log.Write(FleetLogLevel.Warning, $"Fleet registration {registered.Outcome} ({registered.ErrorCode}); trying again in {wait.TotalSeconds:0} s.");
                try
                {
                    await Task.Delay(wait, time, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
            }

            if (registered.Status is AgentStatus.Revoked or AgentStatus.Disabled)
            {
                _log.Write(FleetLogLevel.Warning, $"The management service registered this agent as {registered.Status}; the fleet loops do not start.");
                return registered.Status;
            }

            var loops = new FleetAgentLoops(_options, registered, client, client, dispatcher, health, portal, clock, _log,
                _agentVersion, _platform.EachPoll, _platform.PollStopped, coordinator);
            return await loops.RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private string? FilePath(string name) =>
        _platform.DataDirectory is { } directory ? Path.Combine(directory, name) : null;

    /// <summary>Hands the coordinator's calls to the client built after it.</summary>
    private sealed class LateCredentialClient : IDeviceCredentialClient
    {
        public IDeviceCredentialClient? Inner { get; set; }

        private IDeviceCredentialClient Client => Inner ?? throw new InvalidOperationException("The fleet client is not built yet.");

        public Task<FleetClientResult<DeviceChallengeResponse>> GetChallengeAsync(CancellationToken cancellationToken) =>
            Client.GetChallengeAsync(cancellationToken);

        public Task<FleetClientResult<DeviceCertificateResponse>> AttestAsync(DeviceAttestationRequest request, CancellationToken cancellationToken) =>
            Client.AttestAsync(request, cancellationToken);

        public Task<FleetClientResult<DeviceCertificateResponse>> EnrollWithSecretAsync(DeviceSecretEnrollmentRequest request, CancellationToken cancellationToken) =>
            Client.EnrollWithSecretAsync(request, cancellationToken);

        public Task<FleetClientResult<DeviceCertificateResponse>> RenewAsync(DeviceCertificateRenewalRequest request, CancellationToken cancellationToken) =>
            Client.RenewAsync(request, cancellationToken);
    }
}
