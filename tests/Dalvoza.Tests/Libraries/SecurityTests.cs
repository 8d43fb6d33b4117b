using System.Buffers.Text;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;
using Dalvoza.Fleet.Security.DeviceCredentials;

namespace Dalvoza.Tests.Libraries;

internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

public class DeviceRequestSignatureTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"x\":1}");

    private static (ECDsa Key, DeviceRequestToken Token) Signed(TimeSpan? lifetime = null, DateTimeOffset? at = null)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var claims = DeviceRequestSignature.CreateClaims("https://fleet.test/api", "post", "/api/fleet/poll?x=1", Body, at ?? Now, lifetime ?? TimeSpan.FromSeconds(60));
        var jws = DeviceRequestSignature.Create(key, "kid-1", claims);
        Assert.True(DeviceRequestSignature.TryParse(jws, out var token, out var failure), failure);
        return (key, token!);
    }

    private static DeviceRequestExpectations Expect(string path = "/api/fleet/poll?x=1", byte[]? body = null) =>
        new("https://FLEET.test/api/", "POST", path, DeviceRequestSignature.ComputeBodyHash(body ?? Body), Now, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(5));

    [Fact]
    public void A_signed_request_parses_and_verifies_with_the_device_key()
    {
        var (key, token) = Signed();
        Assert.Equal("kid-1", token.KeyId);
        Assert.True(DeviceRequestSignature.Verify(token, key, Expect()).IsAllowed);
    }

    [Theory]
    [InlineData("other-path", "Device signature was made for a different request.")]
    [InlineData("other-body", "Request body is not the one that was signed.")]
    [InlineData("other-key", "Device signature does not verify with the recorded key.")]
    [InlineData("too-long", "Device signature lifetime is not acceptable.")]
    [InlineData("too-old", "Device signature is outside its validity window.")]
    public void Verify_refuses_a_signature_for_anything_else(string change, string reason)
    {
        var (key, token) = change switch
        {
            "too-long" => Signed(TimeSpan.FromMinutes(10)),
            "too-old" => Signed(at: Now.AddMinutes(-10)),
            _ => Signed(),
        };
        var decision = DeviceRequestSignature.Verify(
            token,
            change == "other-key" ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : key,
            change switch
            {
                "other-path" => Expect("/api/fleet/poll?x=2"),
                "other-body" => Expect(body: [1, 2, 3]),
                _ => Expect(),
            });
        Assert.False(decision.IsAllowed);
        Assert.Equal("HW-AUTH-001", decision.ErrorCode);
        Assert.Equal(reason, decision.Reason);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("a.b")]
    [InlineData("!!.??.**")]
    public void TryParse_refuses_malformed_tokens(string? token)
    {
        Assert.False(DeviceRequestSignature.TryParse(token, out var parsed, out var failure));
        Assert.Null(parsed);
        Assert.NotEmpty(failure);
    }
}

public class DeviceCertificateTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    internal static X509Certificate2 Authority(string commonName, out RSA key)
    {
        key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(Now.AddYears(-1), Now.AddYears(1));
    }

    [Fact]
    public void A_device_certificate_is_issued_from_a_csr_and_reads_back()
    {
        using var deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csr = new CertificateRequest("CN=ignored", deviceKey, HashAlgorithmName.SHA256).CreateSigningRequest();
        Assert.True(DeviceCsrReader.TryRead(csr, out var spki, out var failure), failure);

        using var ca = Authority("Dalvoza Device CA", out var caKey);
        var agentId = Guid.NewGuid();
        var entraId = Guid.NewGuid();
        using var issued = DeviceCertificateFactory.Create(ca, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), HashAlgorithmName.SHA256,
            spki, new DeviceCertificateSubject(agentId, "Build-07.Lab.Local.", entraId), Now, Now.AddYears(5));

        Assert.True(DeviceCertificateFactory.TryReadAgentId(issued, out var readId));
        Assert.Equal(agentId, readId);
        Assert.Contains(DeviceCertificateFactory.EntraDeviceUriPrefix + entraId, DeviceCertificateFactory.ReadUris(issued));
        Assert.Equal(ca.NotAfter, issued.NotAfter);   // capped at the issuer
        var identity = FleetCertificateReader.Read(issued);
        Assert.Equal("build-07", identity.SubjectCommonName);
        Assert.Equal("build-07.lab.local", identity.AssertedName);
        Assert.Equal(FleetCertificateReader.ComputeThumbprint(issued), identity.Thumbprint);
        Assert.True(FleetCertificateNameMatcher.Corroborates(identity, "BUILD-07", null));
    }

    [Fact]
    public void Csr_reader_refuses_other_curves_trailing_data_and_rsa()
    {
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.False(DeviceCsrReader.TryRead(new CertificateRequest("CN=x", p384, HashAlgorithmName.SHA256).CreateSigningRequest(), out _, out var curve));
        Assert.Equal("Signing request key is not on curve P-256.", curve);
        using var p256 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(DeviceCsrReader.TryRead([.. new CertificateRequest("CN=x", p256, HashAlgorithmName.SHA256).CreateSigningRequest(), 0], out _, out var trailing));
        Assert.Equal("Signing request has trailing data.", trailing);
        using var rsa = RSA.Create(2048);
        Assert.False(DeviceCsrReader.TryRead(new CertificateRequest("CN=x", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest(), out _, out var notEc));
        Assert.Equal("Signing request key is not ECDSA.", notEc);
    }

    [Theory]
    [InlineData("Host.Example.", "host.example")]
    [InlineData("-bad.example", null)]
    [InlineData("a..b", null)]
    [InlineData("under_score", null)]
    public void Device_names_are_dns_host_names(string name, string? expected)
        => Assert.Equal(expected, DeviceCertificateFactory.NormalizeDeviceName(name));

    [Theory]
    [InlineData("host.example.com", "HOST", null, true)]
    [InlineData("host.example.com", "other", "host.example.com.", true)]
    [InlineData("host.a.com", null, "host.b.com", false)]
    [InlineData("host", "host2", null, false)]
    [InlineData("", "host", null, false)]
    public void Names_corroborate_on_exact_match_or_first_label_against_a_short_name(string asserted, string? deviceName, string? fqdn, bool expected)
        => Assert.Equal(expected, FleetCertificateNameMatcher.Corroborates(asserted, deviceName, fqdn));

    [Fact]
    public void A_common_name_corroborates_only_when_the_certificate_has_no_dns_name()
    {
        var withSan = new FleetCertificateIdentity("AB", "legacy-pc", ["host.example.com"], "CN=CA", Now, Now, "01");
        Assert.False(FleetCertificateNameMatcher.Corroborates(withSan, "legacy-pc", null));
        Assert.True(FleetCertificateNameMatcher.Corroborates(withSan with { DnsNames = [] }, "legacy-pc", null));
    }
}

public class DeviceAttestationTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly byte[] Challenge = RandomNumberGenerator.GetBytes(32);

    private sealed record Device(X509Certificate2 Certificate, RSA Key, Guid Id, byte[] Csr);

    private static Device NewDevice(string issuer = "MS-Organization-Access")
    {
        var id = Guid.NewGuid();
        using var ca = DeviceCertificateTests.Authority(issuer, out var caKey);
        var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={id:D}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), Now.AddDays(-1), Now.AddDays(30), [1, 2, 3]);
        using var fleetKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new Device(certificate, key, id, new CertificateRequest("CN=x", fleetKey, HashAlgorithmName.SHA256).CreateSigningRequest());
    }

    private static byte[] Statement(Device device, Action<Dictionary<string, object>>? change = null)
    {
        var claims = new Dictionary<string, object>
        {
            ["purpose"] = DeviceAttestationStatement.CurrentPurpose,
            ["aud"] = "https://fleet.test/",
            ["tid"] = Guid.NewGuid(),
            ["entraDeviceId"] = device.Id,
            ["challenge"] = Base64Url.EncodeToString(Challenge),
            ["iat"] = Now.ToUnixTimeSeconds(),
            ["csrSha256"] = Base64Url.EncodeToString(SHA256.HashData(device.Csr)),
            ["keyProtection"] = "software",
        };
        change?.Invoke(claims);
        return JsonSerializer.SerializeToUtf8Bytes(claims);
    }

    private static DeviceAttestationVerification Verify(Device device, byte[] statement, byte[]? signature = null) =>
        DeviceAttestationVerifier.Verify(statement, signature ?? device.Key.SignData(statement, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            device.Certificate, device.Csr, new DeviceAttestationExpectations("https://fleet.test", Challenge, Now, TimeSpan.FromMinutes(2)));

    [Fact]
    public void A_statement_signed_by_the_entra_device_key_is_accepted_with_the_csr_key()
    {
        var device = NewDevice();
        var result = Verify(device, Statement(device));
        Assert.True(result.Decision.IsAllowed, result.Decision.Reason);
        Assert.Equal(device.Id, result.Statement!.EntraDeviceId);
        Assert.True(DeviceCsrReader.TryRead(device.Csr, out var spki, out _));
        Assert.Equal(spki, result.FleetPublicKey);
    }

    [Theory]
    [InlineData("device", "Attestation statement names a device other than the certificate's.")]
    [InlineData("challenge", "Attestation statement does not answer the issued challenge.")]
    [InlineData("aud", "Attestation statement was made for a different service.")]
    [InlineData("iat", "Attestation statement is outside the permitted clock window.")]
    [InlineData("csr", "Signing request is not the one the statement was signed over.")]
    [InlineData("purpose", "Attestation statement purpose is not recognised.")]
    [InlineData("extra", "Attestation statement is not valid JSON.")]
    public void Verify_refuses_a_statement_that_does_not_bind(string change, string reason)
    {
        var device = NewDevice();
        var statement = Statement(device, c =>
        {
            switch (change)
            {
                case "device": c["entraDeviceId"] = Guid.NewGuid(); break;
                case "challenge": c["challenge"] = Base64Url.EncodeToString([9, 9, 9]); break;
                case "aud": c["aud"] = "https://evil.test/"; break;
                case "iat": c["iat"] = Now.AddMinutes(-5).ToUnixTimeSeconds(); break;
                case "csr": c["csrSha256"] = Base64Url.EncodeToString(SHA256.HashData([1])); break;
                case "purpose": c["purpose"] = "other"; break;
                case "extra": c["more"] = 1; break;
            }
        });
        var result = Verify(device, statement);
        Assert.False(result.Decision.IsAllowed);
        Assert.Equal(reason, result.Decision.Reason);
    }

    [Fact]
    public void Verify_refuses_a_tampered_statement_and_a_non_entra_certificate()
    {
        var device = NewDevice();
        var statement = Statement(device);
        var signature = device.Key.SignData(statement, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        statement[^2] ^= 1;
        Assert.Equal("Attestation signature does not verify with the Entra device certificate.", Verify(device, statement, signature).Decision.Reason);
        var other = NewDevice("Some Other CA");
        Assert.Equal("Presented certificate does not have the shape of an Entra device certificate.", Verify(other, Statement(other)).Decision.Reason);
    }
}

public class CertificateTrustTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Guid Tenant = Guid.NewGuid();
    private static readonly string CaThumb = new('A', 64);

    private static FleetCertificateIdentity Leaf(string thumb = "BB") => new(thumb.PadRight(64, 'B'), "host", [], "CN=ca", Now.AddDays(-1), Now.AddDays(1), "01");

    private static Dictionary<string, FleetCertificateAuthorityDescriptor> Authorities(bool enabled = true, Guid? tenant = null) => new()
    {
        [CaThumb] = new(tenant ?? Tenant, CaThumb, enabled, Now.AddYears(-1), Now.AddYears(1)),
    };

    [Fact]
    public void A_leaf_chaining_to_an_installed_authority_is_allowed_with_its_tenant()
    {
        var result = FleetCertificateTrustEvaluator.Evaluate(Leaf(), ["aa:" + CaThumb[2..].ToLowerInvariant()], Authorities(), Now);
        Assert.True(result.IsAllowed, result.Reason);
        Assert.Equal(Tenant, result.TenantId);
        Assert.Equal(CaThumb, result.AuthorityThumbprint);
    }

    [Theory]
    [InlineData("unknown", "The presented certificate was not issued by a certificate authority registered with this deployment.")]
    [InlineData("disabled", "The certificate authority that issued this certificate has been disabled.")]
    [InlineData("self", "The presented certificate is self-signed and cannot vouch for itself.")]
    [InlineData("expired", "The presented certificate is outside its validity window.")]
    [InlineData("nochain", "The presented certificate does not chain to any certificate authority.")]
    [InlineData("notenant", "The certificate authority that issued this certificate is not associated with a tenant.")]
    public void Evaluate_denies_with_the_reason(string case_, string reason)
    {
        var leaf = case_ == "self" ? Leaf(CaThumb) : Leaf();
        ImmutableArray<string> chain = case_ switch { "unknown" => [new string('C', 64)], "nochain" => [], _ => [CaThumb] };
        var result = FleetCertificateTrustEvaluator.Evaluate(leaf, chain,
            Authorities(enabled: case_ != "disabled", tenant: case_ == "notenant" ? Guid.Empty : null),
            case_ == "expired" ? Now.AddDays(2) : Now);
        Assert.False(result.IsAllowed);
        Assert.Equal("HW-CERT-001", result.ErrorCode);
        Assert.Equal(reason, result.Reason);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("", "")]
    [InlineData("\u200eab cd:EF", "ABCDEF")]
    public void Normalize_keeps_hex_digits_upper_case(string? value, string expected)
        => Assert.Equal(expected, FleetCertificateTrustEvaluator.Normalize(value));
}

public class AuditAndLogTests
{
    [Fact]
    public void Audit_events_are_redacted_and_bounded_when_created()
    {
        var at = DateTimeOffset.UtcNow;
        var e = AuditEvent.Create(AuditEventType.FleetModelEgressFailed, occurredAt: at, allowed: false, requestId: Guid.Empty,
            reason: "token Bearer abcdefghijklmnop from 10.1.2.3 by bob@contoso.com\r\nforged", actor: new string('x', 500));
        Assert.Equal(at, e.TimestampUtc);
        Assert.Equal(Guid.Empty, e.CorrelationId);
        Assert.DoesNotContain("abcdefghijklmnop", e.Reason);
        Assert.DoesNotContain("10.1.2.3", e.Reason);
        Assert.DoesNotContain("bob@contoso.com", e.Reason);
        Assert.DoesNotContain("\n", e.Reason);
        Assert.True(e.ActorIdentity!.Length <= 128);
    }

    [Fact]
    public async Task In_memory_audit_writer_keeps_the_newest_within_capacity()
    {
        var writer = new InMemoryAuditEventWriter(capacity: 2);
        foreach (var reason in new[] { "a", "b", "c" })
            await writer.WriteAsync(AuditEvent.Create(AuditEventType.AgentHeartbeat, DateTimeOffset.UtcNow, true, reason: reason), CancellationToken.None);
        Assert.Equal(["b", "c"], writer.Events.Select(e => e.Reason));
    }

    [Theory]
    [InlineData(null, 256, "(null)")]
    [InlineData("\r\n  a\t\tb  ", 256, "a b")]
    [InlineData("abcdefghij", 8, "abcde...")]
    [InlineData("abcdefghij", 3, "abc")]
    public void Sanitize_flattens_controls_and_truncates(string? value, int max, string expected)
        => Assert.Equal(expected, LogSanitizer.Sanitize(value, max));

    [Fact]
    public void Redact_masks_tokens_addresses_and_principals()
        => Assert.Equal("[redacted] [redacted] [redacted] [redacted] [redacted] ok",
            LogSanitizer.Redact("Bearer abc.def eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.sig alice@contoso.com fe80:0:0:0:1:2:3:4 fe80::1 ok"));
}

public class RequestGuardTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(0, null, true, null)]
    [InlineData(-7 * 60, null, true, null)]        // at the edge: age 5 + skew 2
    [InlineData(-7 * 60 - 1, null, false, "HW-REQUEST-001")]
    [InlineData(2 * 60 + 1, null, false, "HW-REQUEST-001")]
    [InlineData(0, 0, false, "HW-REQUEST-006")]    // expiry not after issue
    [InlineData(-6 * 60, -3 * 60, false, "HW-REQUEST-001")]
    public void Freshness_allows_the_age_and_skew_window(int issuedOffsetSeconds, int? expiresOffsetSeconds, bool allowed, string? code)
    {
        var validator = new RequestFreshnessValidator(new FixedClock(Now), new FleetFreshnessOptions());
        var decision = validator.Validate(Now.AddSeconds(issuedOffsetSeconds), expiresOffsetSeconds is { } e ? Now.AddSeconds(e) : null);
        Assert.Equal(allowed, decision.IsAllowed);
        Assert.Equal(code, decision.ErrorCode);
    }

    [Fact]
    public void Bad_freshness_options_fail_when_built()
        => Assert.Throws<InvalidOperationException>(() => new RequestFreshnessValidator(TimeProvider.System, new FleetFreshnessOptions { MaxRequestAge = TimeSpan.Zero }));

    [Fact]
    public async Task Replay_guard_consumes_a_nonce_once_per_tenant()
    {
        var store = new InMemoryNonceStore();
        var clock = new FixedClock(Now);
        var guard = new ReplayGuard(store, clock, new FleetFreshnessOptions());
        var nonce = FleetNonce.Create();
        Guid tenant = Guid.NewGuid(), other = Guid.NewGuid();
        Assert.True((await guard.ValidateAsync(tenant, nonce, default)).IsAllowed);
        Assert.Equal("HW-REQUEST-003", (await guard.ValidateAsync(tenant, nonce, default)).ErrorCode);
        Assert.True((await guard.ValidateAsync(other, nonce, default)).IsAllowed);
        Assert.Equal("HW-REQUEST-006", (await guard.ValidateAsync(tenant, "bad nonce", default)).ErrorCode);
        Assert.Equal("HW-TENANT-001", (await guard.ValidateAsync(Guid.Empty, FleetNonce.Create(), default)).ErrorCode);

        Assert.Equal(0, await store.PruneAsync(Now.AddMinutes(8), 100, default));    // still retained (5 + 2 + 2 minutes)
        Assert.Equal(2, await store.PruneAsync(Now.AddMinutes(9), 100, default));
        Assert.True((await guard.ValidateAsync(tenant, nonce, default)).IsAllowed);
    }

    [Fact]
    public void Tenant_boundaries()
    {
        var v = new TenantBoundaryValidator();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        Assert.True(v.ValidateClaim(a, a).IsAllowed);
        Assert.Equal("HW-TENANT-001", v.ValidateClaim(a, b).ErrorCode);
        Assert.Equal("HW-AUTH-001", v.ValidateClaim(Guid.Empty, a).ErrorCode);
        Assert.True(v.ValidateDeviceTenant(a, null).IsAllowed);
        Assert.False(v.ValidateDeviceTenant(a, b).IsAllowed);
        Assert.False(v.ValidateSameTenant(a, Guid.Empty).IsAllowed);
    }

    [Theory]
    [InlineData(false, new string[0], new[] { "anything" }, true)]
    [InlineData(true, new[] { "Contoso.com." }, new[] { "other.com", "CONTOSO.COM" }, true)]
    [InlineData(true, new[] { "contoso.com" }, new[] { "sub.contoso.com" }, false)]
    [InlineData(true, new[] { "contoso.com" }, new string[0], false)]
    [InlineData(true, new string[0], new[] { "contoso.com" }, false)]
    [InlineData(true, new[] { "contoso.com" }, new[] { "contoso.com:443" }, false)]
    public void Domain_allowlist(bool enforce, string[] allowed, string[] claimed, bool expected)
        => Assert.Equal(expected, new DomainBoundaryValidator().Validate(allowed, enforce, claimed).IsAllowed);

    [Fact]
    public void An_attested_device_without_a_domain_passes_the_allowlist()
    {
        Assert.True(new DomainBoundaryValidator().ValidateAttested(["contoso.com"], true, "(none)").IsAllowed);
        Assert.False(new DomainBoundaryValidator().ValidateAttested(["contoso.com"], true, "other.com").IsAllowed);
    }
}

public class CapabilityAndLivenessTests
{
    [Fact]
    public void Capabilities_resolve_to_approved_operations_by_access_level()
    {
        var service = new CapabilityAuthorizationService();
        AgentCapabilityDescriptor[] reported =
        [
            new() { Name = "read", Version = "1", AccessLevel = CapabilityAccessLevel.ReadOnly, SupportedOperations = [FleetOperations.GetAgentHealth, FleetOperations.ApplyLabChange, "Format-Disk"] },
            new() { Name = "change", Version = "1", AccessLevel = CapabilityAccessLevel.LimitedChange, SupportedOperations = [FleetOperations.ApplyAsrExclusion, FleetOperations.GetAsrStatus] },
            new() { Name = "off", Version = "1", Enabled = false, SupportedOperations = [FleetOperations.GetWdacStatus] },
        ];
        var resolution = service.Resolve(reported);
        Assert.Equal([FleetOperations.GetAgentHealth, FleetOperations.ApplyAsrExclusion], resolution.Approved);
        Assert.Equal(["Format-Disk"], resolution.Rejected);

        Assert.True(service.Authorize(FleetOperations.GetAgentHealth, resolution.Approved).IsAllowed);
        Assert.Equal("HW-CAP-001", service.Authorize(FleetOperations.GetWdacStatus, resolution.Approved).ErrorCode);
        Assert.Equal("HW-REQUEST-004", service.Authorize("Format-Disk", ["Format-Disk"]).ErrorCode);
        Assert.Equal("HW-CAP-001", service.Authorize(FleetOperations.GetAgentHealth, null).ErrorCode);
    }

    [Theory]
    [InlineData(null, 60, AgentLiveness.NeverReported)]
    [InlineData(30, 0, AgentLiveness.Unknown)]
    [InlineData(-30, 60, AgentLiveness.Online)]       // a beat from the future is not silence
    [InlineData(119, 60, AgentLiveness.Online)]
    [InlineData(120, 60, AgentLiveness.Stale)]
    [InlineData(360, 60, AgentLiveness.Offline)]
    public void Liveness_follows_missed_heartbeats(int? secondsAgo, int interval, AgentLiveness expected)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(expected, new AgentLivenessEvaluator().Evaluate(secondsAgo is { } s ? now.AddSeconds(-s) : null, now, interval));
    }

    [Fact]
    public void Liveness_thresholds_must_leave_room_for_stale()
        => Assert.Throws<ArgumentOutOfRangeException>(() => new AgentLivenessEvaluator(new AgentLivenessThresholds(3, 3)));
}
