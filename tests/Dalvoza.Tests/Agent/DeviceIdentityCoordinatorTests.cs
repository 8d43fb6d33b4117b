using System.Buffers.Text;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security.DeviceCredentials;
using Dalvoza.Stubs.FleetServer;

namespace Dalvoza.Tests.Agent;

public sealed class DeviceIdentityCoordinatorTests
{
    /// <summary>Issues certificates for the CSRs it is sent, through the stand-in's issuing authority.</summary>
    private sealed class IssuingClient(FleetServerState issuer, bool renewalFails = false) : IDeviceCredentialClient
    {
        private readonly Guid _agentId = Guid.NewGuid();
        public int Enrolments;
        public int Renewals;

        public Task<FleetClientResult<DeviceChallengeResponse>> GetChallengeAsync(CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<FleetClientResult<DeviceCertificateResponse>> AttestAsync(DeviceAttestationRequest request, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<FleetClientResult<DeviceCertificateResponse>> EnrollWithSecretAsync(DeviceSecretEnrollmentRequest request, CancellationToken cancellationToken)
        {
            Enrolments++;
            return Task.FromResult(Issue(request.SigningRequest));
        }

        public Task<FleetClientResult<DeviceCertificateResponse>> RenewAsync(DeviceCertificateRenewalRequest request, CancellationToken cancellationToken)
        {
            Renewals++;
            return Task.FromResult(renewalFails
                ? FleetClientResult<DeviceCertificateResponse>.Failure(null, "down", 503)
                : Issue(request.SigningRequest));
        }

        private FleetClientResult<DeviceCertificateResponse> Issue(string csr)
        {
            Assert.True(DeviceCsrReader.TryRead(Base64Url.DecodeFromChars(csr), out var publicKey, out _));
            return FleetClientResult<DeviceCertificateResponse>.Success(
                issuer.Issue(_agentId, new TestDeviceIdentityProvider().GetDeviceIdentity(), null, publicKey), 200);
        }
    }

    private sealed class Secret(string? value) : IEnrollmentSecretStore
    {
        public string? Value = value;
        public string? TryRead() => Value;
        public void Consume() => Value = null;
    }

    private static DeviceIdentityCoordinator Create(TempDirectory data, IssuingClient client, Secret secret) => new(
        new FleetAgentOptions { ManagementServiceUri = new Uri("https://fleet.test/api/fleet/"), ExpectedTenantId = Guid.NewGuid() },
        new ECDsaDeviceKeyStore(data.File("key.pem"), requireHardwareKey: false, NullFleetLog.Instance),
        new FileDeviceCredentialStore(data.File("credential.json"), NullFleetLog.Instance),
        client, new TestDeviceIdentityProvider(), null, secret, new DeviceIdentityState(new FleetServerClock(TimeProvider.System)),
        "1.0.0", NullFleetLog.Instance);

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task Renews_from_half_way_and_keeps_the_current_certificate_when_renewal_fails(bool renewalFails, bool keepsOldKeyId)
    {
        using var data = new TempDirectory();
        using var issuer = new FleetServerState(Guid.NewGuid(), [], 60, 10) { CertificateLifetime = TimeSpan.FromMinutes(4) };
        var client = new IssuingClient(issuer, renewalFails);
        var secret = new Secret("secret");
        // Valid from 5 minutes ago for 4 more: past half-way, so due for renewal.
        using (var first = Create(data, client, secret))
        {
            Assert.True((await first.EnsureCredentialAsync(CancellationToken.None)).IsNewlyIssued);
        }

        string issuedKeyId = new FileDeviceCredentialStore(data.File("credential.json"), NullFleetLog.Instance).TryLoad() is { } stored
            ? DeviceRequestSignature.ComputeKeyId(stored.Certificate) : "";
        using var restarted = Create(data, client, secret);
        DeviceCredentialResult result = await restarted.EnsureCredentialAsync(CancellationToken.None);

        Assert.True(result.IsReady);
        Assert.Equal(1, client.Enrolments);
        Assert.Equal(1, client.Renewals);
        Assert.Null(secret.Value);
        Assert.Equal(keepsOldKeyId, restarted.Current!.KeyId == issuedKeyId);
    }

    [Theory]
    [InlineData(true, 2, 2)]   // a credential from an earlier run is refused: re-enrol once, register again
    [InlineData(false, 1, 1)]  // the credential was just issued: no second attempt this cycle
    public async Task Refused_credential_is_replaced_once_before_registering_again(bool credentialFromEarlierRun, int enrolments, int registrations)
    {
        using var data = new TempDirectory();
        using var issuer = new FleetServerState(Guid.NewGuid(), [], 60, 10);
        var client = new IssuingClient(issuer);
        var secret = new Secret("secret");
        if (credentialFromEarlierRun)
        {
            using var earlier = Create(data, client, secret);
            await earlier.EnsureCredentialAsync(CancellationToken.None);
            secret.Value = "second secret";
        }

        using var coordinator = Create(data, client, secret);
        var signedWith = new List<string>();
        AgentRegistrationRunResult result = await DeviceCredentialRegistration.RegisterAsync(coordinator, _ =>
        {
            signedWith.Add(coordinator.Current!.KeyId);
            return Task.FromResult(signedWith.Count == 1
                ? new AgentRegistrationRunResult(AgentRegistrationOutcome.Rejected, null, null, "HW-AUTH-001", "refused")
                : new AgentRegistrationRunResult(AgentRegistrationOutcome.Registered, Guid.NewGuid(), AgentStatus.Active, null, null));
        }, NullFleetLog.Instance, CancellationToken.None);

        Assert.Equal(enrolments, client.Enrolments);
        Assert.Equal(registrations, signedWith.Count);
        Assert.Equal(registrations == 2 ? AgentRegistrationOutcome.Registered : AgentRegistrationOutcome.Rejected, result.Outcome);
        Assert.Equal(registrations, signedWith.Distinct().Count());
    }

    [Fact]
    public async Task Without_a_secret_or_Entra_certificate_the_device_is_not_joined_and_backs_off()
    {
        using var data = new TempDirectory();
        using var issuer = new FleetServerState(Guid.NewGuid(), [], 60, 10);
        using var coordinator = Create(data, new IssuingClient(issuer), new Secret(null));

        DeviceCredentialResult first = await coordinator.EnsureCredentialAsync(CancellationToken.None);
        DeviceCredentialResult again = await coordinator.EnsureCredentialAsync(CancellationToken.None);

        Assert.Equal(DeviceCredentialFailure.NotJoined, first.Failure);
        Assert.Equal(TimeSpan.FromSeconds(30), first.RetryAfter);
        Assert.Equal(DeviceCredentialFailure.NotJoined, again.Failure);
        Assert.True(again.RetryAfter <= first.RetryAfter);
        Assert.Null(coordinator.Current);
    }

    [Theory]
    [InlineData(false, null, null, true)]                          // created, then reopened as the same key
    [InlineData(true, null, null, false)]                          // policy requires a hardware key
    [InlineData(false, DeviceKeyProtection.Tpm, null, false)]      // the credential names a TPM key
    [InlineData(false, null, "not a key", false)]                  // an unreadable key file is never replaced
    public void Software_key_store_opens_the_same_key_or_refuses(bool requireHardwareKey, DeviceKeyProtection? recorded, string? fileContent, bool opens)
    {
        using var data = new TempDirectory();
        if (fileContent is not null)
            File.WriteAllText(data.File("key.pem"), fileContent);
        var store = new ECDsaDeviceKeyStore(data.File("key.pem"), requireHardwareKey, NullFleetLog.Instance);

        using FleetDeviceKey? first = store.OpenOrCreate(recorded).Key;
        using FleetDeviceKey? second = store.OpenOrCreate(DeviceKeyProtection.Software).Key;

        Assert.Equal(opens, first is not null);
        if (opens)
            Assert.Equal(first!.Key.ExportSubjectPublicKeyInfo(), second!.Key.ExportSubjectPublicKeyInfo());
        if (fileContent is not null)
            Assert.Equal(fileContent, File.ReadAllText(data.File("key.pem")));
    }
}
