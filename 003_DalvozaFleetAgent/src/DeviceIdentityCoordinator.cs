using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Owns the device credential in DeviceCertificate mode: opens the device key, obtains a
/// certificate for it (by Entra attestation, or by a single-use enrolment secret where the device
/// has no Entra certificate), renews it from <see cref="StoredDeviceCredential.RenewAfterUtc"/>,
/// backs off after failures and keeps it in the credential store. It is the
/// <see cref="IFleetDeviceCredential"/> the <see cref="DeviceSignatureHandler"/> signs with.
/// </summary>
public sealed class DeviceIdentityCoordinator : IFleetDeviceCredential, IDisposable
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongestRetry = TimeSpan.FromHours(1);

    private readonly FleetAgentOptions _options;
    private readonly IFleetDeviceKeyStore _keyStore;
    private readonly IDeviceCredentialStore _credentialStore;
    private readonly IDeviceCredentialClient _client;
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly IEntraDeviceCertificateSource? _entraSource;
    private readonly IEnrollmentSecretStore? _secretStore;
    private readonly DeviceIdentityState _state;
    private readonly string _agentVersion;
    private readonly IFleetLog _log;

    private FleetDeviceKey? _key;
    private volatile DeviceSigningCredential? _current;
    private StoredDeviceCredential? _stored;

    public DeviceIdentityCoordinator(FleetAgentOptions options, IFleetDeviceKeyStore keyStore,
        IDeviceCredentialStore credentialStore, IDeviceCredentialClient client,
        IDeviceIdentityProvider deviceIdentityProvider, IEntraDeviceCertificateSource? entraSource,
        IEnrollmentSecretStore? secretStore, DeviceIdentityState state, string agentVersion, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.ManagementServiceUri);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(credentialStore);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(deviceIdentityProvider);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);
        ArgumentNullException.ThrowIfNull(log);

        _options = options;
        _keyStore = keyStore;
        _credentialStore = credentialStore;
        _client = client;
        _deviceIdentityProvider = deviceIdentityProvider;
        _entraSource = entraSource;
        _secretStore = secretStore;
        _state = state;
        _agentVersion = agentVersion;
        _log = log;
    }

    /// <inheritdoc />
    public DeviceSigningCredential? Current => _current;

    /// <summary>The agent id the current certificate was issued to; the agent's id in this mode.</summary>
    public Guid? CertifiedAgentId => _stored?.AgentId;

    /// <inheritdoc />
    public void ReportRejected(string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        // The next EnsureCredentialAsync replaces a credential with this key id instead of serving it.
        _state.RejectedKeyId = keyId;
        _log.Write(FleetLogLevel.Warning, "The management service refused this device's fleet certificate; it will be replaced.");
    }

    /// <summary>
    /// Returns a credential ready to sign with, obtaining or renewing one when needed. A failure
    /// comes back in the result, with how long to wait before trying again.
    /// </summary>
    public async Task<DeviceCredentialResult> EnsureCredentialAsync(CancellationToken cancellationToken)
    {
        await _state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _state.Clock.GetServerNow();
            StoredDeviceCredential? stored = _credentialStore.TryLoad();

            if (_key is null)
            {
                FleetDeviceKeyResult opened = _keyStore.OpenOrCreate(stored?.KeyProtection);
                if (opened.Key is null)
                {
                    return Fail(now, opened.IsTemporary ? DeviceCredentialFailure.KeyTemporarilyUnavailable : DeviceCredentialFailure.KeyUnavailable,
                        FleetErrorCodes.DeviceIdentityUnavailable, opened.Failure);
                }

                _key = opened.Key;
            }

            bool usable = stored is not null
                && now < stored.NotAfterUtc
                && MatchesKey(stored.Certificate, _key)
                && !string.Equals(DeviceRequestKeyId(stored.Certificate), _state.RejectedKeyId, StringComparison.Ordinal);

            if (usable)
            {
                Apply(stored!);
                // Renewal is due half-way through the validity; until the end a failed renewal
                // keeps the current certificate and only waits for the next try.
                if (now < stored!.RenewAfterUtc || now < _state.RetryNotBefore)
                {
                    return Ready(stored, isNewlyIssued: false);
                }

                byte[] renewalCsr = DeviceAttestationBuilder.CreateSigningRequest(_key.Key);
                FleetClientResult<DeviceCertificateResponse> renewed = await _client.RenewAsync(new DeviceCertificateRenewalRequest
                {
                    SigningRequest = Base64Url.EncodeToString(renewalCsr),
                    CorrelationId = Guid.NewGuid()
                }, cancellationToken).ConfigureAwait(false);

                DeviceCredentialResult renewal = Accept(renewed, now);
                if (renewal.IsReady)
                {
                    _log.Write(FleetLogLevel.Info, "Renewed the fleet device certificate.");
                    return renewal;
                }

                _log.Write(FleetLogLevel.Warning, $"The fleet device certificate could not be renewed ({renewal.Failure}); the current one stays in use until it expires.");
                Fail(now, renewal.Failure, renewal.ErrorCode, renewal.Detail);
                return Ready(stored, isNewlyIssued: false);
            }

            // Nothing to sign with yet: wait out the back-off after a failed attempt.
            if (_state.LastFailure is { } last && now < _state.RetryNotBefore)
            {
                return last with { RetryAfter = _state.RetryNotBefore - now };
            }

            return await AcquireAsync(now, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _state.Gate.Release();
        }
    }

    private async Task<DeviceCredentialResult> AcquireAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        FleetDeviceKey key = _key!;
        DeviceIdentity device = _deviceIdentityProvider.GetDeviceIdentity();
        byte[] signingRequest = DeviceAttestationBuilder.CreateSigningRequest(key.Key);

        EntraDeviceCertificate? entra = null;
        string entraFailure = "No Entra device certificate source is configured.";
        try
        {
            _entraSource?.TryLocate(out entra, out entraFailure);
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or CryptographicException)
        {
            entraFailure = exception.Message;
        }

        FleetClientResult<DeviceCertificateResponse> issued;
        if (entra is not null)
        {
            using (entra)
            {
                Guid? tenant = _options.ExpectedTenantId ?? entra.TenantId ?? device.EntraTenantId;
                if (tenant is null)
                {
                    return Fail(now, DeviceCredentialFailure.NotJoined, FleetErrorCodes.TenantMismatch,
                        "No tenant could be determined for the device attestation.");
                }

                FleetClientResult<DeviceChallengeResponse> challenge = await _client.GetChallengeAsync(cancellationToken).ConfigureAwait(false);
                if (challenge is not { IsSuccess: true, Value: { } issuedChallenge })
                {
                    return FailFrom(now, challenge);
                }

                if (!DeviceAttestationBuilder.IsAcceptableChallenge(issuedChallenge.Challenge))
                {
                    return Fail(now, DeviceCredentialFailure.InvalidResponse, null, "The management service sent an unusable challenge.");
                }

                var statement = DeviceAttestationBuilder.CreateStatement(_options.ManagementServiceUri!.OriginalString, tenant.Value,
                    entra.DeviceId, issuedChallenge.Challenge, now, signingRequest, key.Protection);
                DeviceAttestationRequest attestation = DeviceAttestationBuilder.CreateRequest(entra, statement, signingRequest,
                    device, _agentVersion, Guid.NewGuid());
                issued = await _client.AttestAsync(attestation, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            string? secret = _secretStore?.TryRead();
            Guid? tenant = _options.ExpectedTenantId ?? device.EntraTenantId;
            if (string.IsNullOrWhiteSpace(secret) || tenant is null)
            {
                return Fail(now, DeviceCredentialFailure.NotJoined, FleetErrorCodes.DeviceIdentityUnavailable,
                    $"The device has no Entra device certificate ({entraFailure}) and no enrolment secret with a configured tenant.");
            }

            issued = await _client.EnrollWithSecretAsync(new DeviceSecretEnrollmentRequest
            {
                EnrollmentSecret = secret,
                TenantId = tenant.Value,
                SigningRequest = Base64Url.EncodeToString(signingRequest),
                KeyProtection = key.Protection.ToString(),
                Device = device,
                AgentVersion = _agentVersion,
                ContractVersion = "1.0",
                CorrelationId = Guid.NewGuid()
            }, cancellationToken).ConfigureAwait(false);

            if (issued.IsSuccess)
            {
                // Single use: the service has spent it.
                _secretStore!.Consume();
            }
        }

        DeviceCredentialResult result = Accept(issued, now);
        if (result.IsReady)
        {
            _log.Write(FleetLogLevel.Info, $"Obtained a fleet device certificate ({(entra is not null ? "Entra attestation" : "enrolment secret")}).");
        }

        return result;
    }

    /// <summary>Checks and keeps an issued certificate, or turns the refusal into a failure.</summary>
    private DeviceCredentialResult Accept(FleetClientResult<DeviceCertificateResponse> issued, DateTimeOffset now)
    {
        if (issued is not { IsSuccess: true, Value: { } response })
        {
            return FailFrom(now, issued);
        }

        if (response.Status == AgentStatus.Revoked)
        {
            return Fail(now, DeviceCredentialFailure.Revoked, FleetErrorCodes.AgentRevoked, "The management service reports this device as revoked.");
        }

        byte[] der;
        List<byte[]> chain;
        DateTimeOffset notBefore;
        try
        {
            der = Base64Url.DecodeFromChars(response.Certificate);
            chain = response.Chain.Select(c => Base64Url.DecodeFromChars(c)).ToList();
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime());
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return Fail(now, DeviceCredentialFailure.InvalidResponse, null, "The issued device certificate could not be read.");
        }

        // A certificate for another key would sign nothing the service accepts.
        if (!MatchesKey(der, _key!))
        {
            return Fail(now, DeviceCredentialFailure.InvalidResponse, null, "The issued device certificate is not for this device's key.");
        }

        var stored = new StoredDeviceCredential
        {
            AgentId = response.AgentId,
            TenantId = response.TenantId,
            Status = response.Status,
            Certificate = der,
            Chain = chain,
            KeyName = _key!.KeyName,
            KeyProtection = _key.Protection,
            NotBeforeUtc = notBefore,
            NotAfterUtc = response.NotAfterUtc,
            ReceivedAtUtc = now
        };
        _credentialStore.Save(stored);
        Apply(stored);
        _state.ConsecutiveFailures = 0;
        _state.RetryNotBefore = DateTimeOffset.MinValue;
        _state.LastFailure = null!;
        _state.RejectedKeyId = null!;
        return Ready(stored, isNewlyIssued: true);
    }

    private void Apply(StoredDeviceCredential stored)
    {
        _stored = stored;
        if (_current is null || !string.Equals(_current.KeyId, DeviceRequestKeyId(stored.Certificate), StringComparison.Ordinal))
        {
            _current = new DeviceSigningCredential(_key!.Key, stored.Certificate, stored.NotAfterUtc);
        }
    }

    private static DeviceCredentialResult Ready(StoredDeviceCredential stored, bool isNewlyIssued) => new()
    {
        IsReady = true,
        Failure = DeviceCredentialFailure.None,
        AgentId = stored.AgentId,
        Status = stored.Status,
        IsNewlyIssued = isNewlyIssued
    };

    private DeviceCredentialResult FailFrom<T>(DateTimeOffset now, FleetClientResult<T> result)
        where T : class
    {
        DeviceCredentialFailure failure = result.HttpStatusCode switch
        {
            null => DeviceCredentialFailure.Unreachable,
            >= 200 and < 300 => DeviceCredentialFailure.InvalidResponse,
            >= 500 => DeviceCredentialFailure.ServiceUnavailable,
            _ => result.ErrorCode switch
            {
                FleetErrorCodes.AgentRevoked => DeviceCredentialFailure.Revoked,
                FleetErrorCodes.DeviceKeyConflict => DeviceCredentialFailure.KeyConflict,
                _ => DeviceCredentialFailure.Refused
            }
        };
        return Fail(now, failure, result.ErrorCode, result.Message);
    }

    /// <summary>Records a failure and the back-off before the next attempt: 30 s doubling to an hour.</summary>
    private DeviceCredentialResult Fail(DateTimeOffset now, DeviceCredentialFailure failure, string? errorCode, string? detail)
    {
        _state.ConsecutiveFailures++;
        double seconds = Math.Min(FirstRetry.TotalSeconds * Math.Pow(2, Math.Min(_state.ConsecutiveFailures - 1, 16)), LongestRetry.TotalSeconds);
        TimeSpan retryAfter = TimeSpan.FromSeconds(seconds);
        _state.RetryNotBefore = now + retryAfter;
        var result = new DeviceCredentialResult
        {
            IsReady = false,
            Failure = failure,
            ErrorCode = errorCode,
            Detail = detail,
            RetryAfter = retryAfter
        };
        _state.LastFailure = result;
        _log.Write(FleetLogLevel.Warning, $"The fleet device credential is not ready ({failure}): {detail}");
        return result;
    }

    private static bool MatchesKey(byte[] certificateDer, FleetDeviceKey key)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
            return certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan()
                .SequenceEqual(key.Key.ExportSubjectPublicKeyInfo());
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static string DeviceRequestKeyId(byte[] certificateDer) =>
        Security.DeviceCredentials.DeviceRequestSignature.ComputeKeyId(certificateDer);

    public void Dispose() => _key?.Dispose();
}
