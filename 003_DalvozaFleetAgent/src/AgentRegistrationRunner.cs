using System.Security.Cryptography;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Runs the agent's outbound registration. It loads or creates a stable agent identity and collects the device
/// identity. It optionally enrolls with a first-enrollment secret, then builds and sends the registration request.
/// It writes audit evidence for the outcome, logs it, and returns a result the caller can act on.
/// </summary>
/// <remarks>
///     A failed or unreachable registration is reported as a result rather than thrown, so the caller can try
///     again on a later cycle.
/// </remarks>
public sealed class AgentRegistrationRunner
{
    private readonly FleetAgentOptions _options;
    private readonly IAgentIdentityStore _identityStore;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly IAgentRegistrationClient _client;
    private readonly IAuditEventWriter _auditWriter;
    private readonly TimeProvider _timeProvider;
    private readonly IFleetLog _log;
    private readonly string _agentVersion;
    private readonly IAgentCapabilityProvider? _capabilityProvider;
    private readonly IAgentEnrollmentClient? _enrollmentClient;
    private readonly IEnrollmentSecretStore? _enrollmentSecretStore;
    public AgentRegistrationRunner(FleetAgentOptions options, IAgentIdentityStore identityStore,
        IDeviceIdentityProvider deviceIdentityProvider, IAgentRegistrationClient client,
        IAuditEventWriter auditWriter, TimeProvider timeProvider, IFleetLog log, string agentVersion,
        IAgentCapabilityProvider? capabilityProvider = null,
        IAgentEnrollmentClient? enrollmentClient = null,
        IEnrollmentSecretStore? enrollmentSecretStore = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(identityStore);
        ArgumentNullException.ThrowIfNull(deviceIdentityProvider);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(auditWriter);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);

        _options = options;
        _identityStore = identityStore;
        _deviceIdentityProvider = deviceIdentityProvider;
        _client = client;
        _auditWriter = auditWriter;
        _timeProvider = timeProvider;
        _log = log;
        _agentVersion = agentVersion;
        _capabilityProvider = capabilityProvider;
        _enrollmentClient = enrollmentClient;
        _enrollmentSecretStore = enrollmentSecretStore;
    }

    private IReadOnlyList<AgentCapabilityDescriptor> CollectCapabilities()
    {
        // Either a missing provider or the feature switch being off yields an empty list; the
        // request then advertises no capabilities rather than omitting the field.
        if (_capabilityProvider is null || !_options.Features.CapabilityDiscoveryEnabled)
        {
            return Array.Empty<AgentCapabilityDescriptor>();
        }

        try
        {
            // A provider returning null is treated the same as one returning nothing, so the
            // request always carries a non-null list.
            return _capabilityProvider.GetCapabilities() ?? Array.Empty<AgentCapabilityDescriptor>();
        }
        catch (Exception ex)
        {
            _log.Write(FleetLogLevel.Warning, "Fleet capability provider threw; publishing none.", ex);
            return Array.Empty<AgentCapabilityDescriptor>();
        }
    }

    /// <summary>Runs one registration pass and returns what the caller should do next.</summary>
    /// <param name="cancellationToken">Controls cancellation of the registration request.</param>
    public async Task<AgentRegistrationRunResult> RunAsync(CancellationToken cancellationToken)
    {
        // Both switches must be on; when either is off the pass ends here before any identity is
        // loaded, so a disabled agent writes no audit entry and makes no network call.
        if (!_options.Features.AnyFleetActivityEnabled || !_options.Features.AgentRegistrationEnabled)
        {
            return new AgentRegistrationRunResult(AgentRegistrationOutcome.NotConfigured, null, null, null,
                "Fleet registration is disabled.");
        }

        // Validation runs before the identity store is touched, so a misconfigured host never
        // creates or persists an agent identity.
        FleetOptionsValidationResult verdict = _options.Validate();
        if (!verdict.IsValid)
        {
            string detail = string.Join(" ", verdict.Errors);
            _log.Write(FleetLogLevel.Error, $"Fleet configuration is invalid: {detail}");
            return new AgentRegistrationRunResult(AgentRegistrationOutcome.InvalidConfiguration, null, null,
                "HW-REQUEST-006", detail);
        }

        // The identity is loaded before the tenant check so that even the no-tenant audit entry
        // carries an agent id.
        AgentIdentity identity = await _identityStore.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        DeviceIdentity device = _deviceIdentityProvider.GetDeviceIdentity();

        // Resolve the effective tenant. The configured tenant (signed policy) wins when present; otherwise the
        // device's Entra tenant. If neither yields a value, refuse — there is no fallback.
        Guid? tenantId = ResolveTenantId(device);
        // Null only when policy names no tenant and the device reports no Entra tenant; a non-null
        // value here is what makes the later tenantId.Value reads valid.
        if (tenantId is null)
        {
            _log.Write(FleetLogLevel.Warning, "No tenant could be determined. The device reports no Entra " +
                "tenant and no expected tenant is configured in policy.");
            // The rejection is audited with a null tenant because none could be resolved; the
            // result still carries the agent id so the caller can report which agent failed.
            await WriteAuditAsync(AuditEventType.FleetRegistrationRejected, allowed: false, identity.AgentId,
                tenantId: null, device, "HW-TENANT-001",
                "No tenant could be determined. The device reports no Entra tenant and no expected tenant " +
                "is configured in policy.", cancellationToken).ConfigureAwait(false);
            return new AgentRegistrationRunResult(AgentRegistrationOutcome.InvalidConfiguration, identity.AgentId,
                null, "HW-TENANT-001",
                "No tenant could be determined. The device reports no Entra tenant and no expected tenant is " +
                "configured in policy.");
        }

        // If the policy names a tenant and it differs from the device's Entra tenant, log it — the policy tenant
        // is the one registration uses.
        if (_options.ExpectedTenantId is { } expected && device.EntraTenantId is { } deviceTenant
            && expected != deviceTenant)
        {
            _log.Write(FleetLogLevel.Warning, "The tenant configured in policy differs from the tenant this " +
                "device is joined to; registering to the policy tenant.");
        }

        // When this host has a first-enrollment secret, a single enrollment call runs here, before registration.
        // A failed enrollment does not abort registration.
        await TryEnrollAsync(tenantId.Value, device, cancellationToken).ConfigureAwait(false);

        // Capabilities are collected per pass, so a provider that changes its answer is reflected
        // on the next cycle without restarting the agent.
        var request = new AgentRegistrationRequest
        {
            AgentId = identity.AgentId,
            TenantId = tenantId.Value,
            Device = device,
            AgentVersion = _agentVersion,
            ContractVersion = "1.0",
            Capabilities = CollectCapabilities(),
            IssuedAtUtc = _timeProvider.GetUtcNow(),
            CorrelationId = Guid.NewGuid()
        };

        FleetClientResult<AgentRegistrationResponse> result;
        try
        {
            result = await _client.RegisterAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A request that could not be made (no Entra access token to be had) fails like an unreachable service.
            _log.Write(FleetLogLevel.Warning, "Fleet registration could not be sent.", ex);
            result = FleetClientResult<AgentRegistrationResponse>.Failure(null, ex.Message, null);
        }

        // Success requires both the flag and a non-null value; a success flag with no response
        // body falls through and is treated as a failure.
        if (result is { IsSuccess: true, Value: { } response })
        {
            // The accepted audit uses the agent and tenant ids the service returned, which may
            // differ from those sent, so the audit records what the service bound.
            await WriteAuditAsync(AuditEventType.FleetRegistrationAccepted, true, response.AgentId,
                response.TenantId, device, null,
                $"Registered with status {response.Status}.", cancellationToken).ConfigureAwait(false);
            _log.Write(FleetLogLevel.Info,
                $"Fleet registration accepted with status {response.Status}.");
            return new AgentRegistrationRunResult(AgentRegistrationOutcome.Registered, response.AgentId,
                response.Status, null, null, tenantId: response.TenantId, deviceId: device.DeviceId,
                heartbeatIntervalSeconds: response.HeartbeatIntervalSeconds);
        }

        // A failure is audited with the locally known ids, since there is no response to take them
        // from.
        await WriteAuditAsync(AuditEventType.FleetRegistrationRejected, false, identity.AgentId, tenantId,
            device, result.ErrorCode, result.Message, cancellationToken).ConfigureAwait(false);
        _log.Write(FleetLogLevel.Warning, $"Fleet registration was not accepted: {result.ErrorCode}.");

        // A request the service refused outright (4xx) is a rejection; a transport failure or a 5xx is a failure.
        AgentRegistrationOutcome outcome = result.HttpStatusCode is >= 400 and < 500
            ? AgentRegistrationOutcome.Rejected
            : AgentRegistrationOutcome.Failed;
        return new AgentRegistrationRunResult(outcome, identity.AgentId, null, result.ErrorCode, result.Message);
    }

    /// <summary>
    /// The tenant registration binds to. The configured tenant (signed policy) wins when present; otherwise the
    /// device's Entra tenant. Returns <see langword="null"/> when neither is known.
    /// </summary>
    private Guid? ResolveTenantId(DeviceIdentity device) => _options.ExpectedTenantId ?? device.EntraTenantId;

    /// <summary>
    /// Consumes a first-enrollment secret when this host has one. A no-op when enrollment is not wired or when
    /// this host has no secret. A failed enrollment is recorded and logged, and registration still happens.
    /// </summary>
    private async Task TryEnrollAsync(Guid tenantId, DeviceIdentity device, CancellationToken cancellationToken)
    {
        // Both collaborators are optional constructor arguments; enrollment is wired only when
        // both are supplied.
        if (_enrollmentClient is null || _enrollmentSecretStore is null)
        {
            return;
        }

        string? secret;
        try
        {
            // A read failure ends enrollment quietly with a warning; registration still runs
            // because this method never rethrows it.
            secret = _enrollmentSecretStore.TryRead();
        }
        catch (Exception ex)
        {
            _log.Write(FleetLogLevel.Warning, "Fleet enrollment secret could not be read.", ex);
            return;
        }

        // A blank secret counts as no secret, so no enrollment call is made and nothing is
        // audited.
        if (string.IsNullOrWhiteSpace(secret))
        {
            return;
        }

        var enrollment = new AgentEnrollmentRequest
        {
            EnrollmentSecret = secret,
            TenantId = tenantId,
            Device = device,
            AgentVersion = _agentVersion,
            ContractVersion = "1.0",
            IssuedAtUtc = _timeProvider.GetUtcNow(),
            Nonce = FleetNonce.Create(),
            CorrelationId = Guid.NewGuid()
        };

        FleetClientResult<AgentEnrollmentResponse> result;
        try
        {
            result = await _enrollmentClient.EnrollAsync(enrollment, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Write(FleetLogLevel.Warning, "Fleet enrollment failed.", ex);
            return;
        }

        if (result is { IsSuccess: true, Value: { } response })
        {
            // The enrollment succeeded, so consume this host's single-use secret.
            _enrollmentSecretStore.Consume();

            await WriteAuditAsync(AuditEventType.FleetEnrollmentAccepted, true, response.AgentId,
                response.TenantId, device, null,
                $"Enrolled with status {response.Status}.", cancellationToken).ConfigureAwait(false);
            _log.Write(FleetLogLevel.Info,
                $"Fleet enrollment accepted with status {response.Status}.");
            return;
        }

        // The rejected enrollment is audited with no agent id because the service returned none.
        await WriteAuditAsync(AuditEventType.FleetEnrollmentRejected, false, null, tenantId, device,
            result.ErrorCode, result.Message, cancellationToken).ConfigureAwait(false);
        _log.Write(FleetLogLevel.Warning, $"Fleet enrollment was not accepted: {result.ErrorCode}.");
    }

    /// <summary>
    /// Every audit entry is stamped with the current time and the device's id and name; requestId
    /// is always null here.
    /// </summary>
    private Task WriteAuditAsync(AuditEventType eventType, bool allowed, Guid? agentId, Guid? tenantId,
        DeviceIdentity device, string? errorCode, string reason, CancellationToken cancellationToken)
    {
        AuditEvent auditEvent = AuditEvent.Create(
            eventType,
            occurredAt: _timeProvider.GetUtcNow(),
            allowed: allowed,
            tenantId: tenantId,
            agentId: agentId,
            requestId: null,
            deviceId: device.DeviceId,
            deviceName: device.DeviceName,
            errorCode: errorCode,
            reason: reason);
        return _auditWriter.WriteAsync(auditEvent, cancellationToken);
    }
}
