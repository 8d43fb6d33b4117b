// Stand-in for the fleet management server that commands Dalvoza fleet agents: its in-memory
// state (issuing authority, enrolled devices, queued operations and their results).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security.DeviceCredentials;

namespace Dalvoza.Stubs.FleetServer;

/// <summary>A device holding a certificate this server issued.</summary>
public sealed class EnrolledDevice
{
    public required Guid AgentId { get; init; }
    public required DeviceIdentity Device { get; set; }
    public Guid? EntraDeviceId { get; init; }
    public required byte[] PublicKey { get; set; }
    public AgentStatus Status { get; set; } = AgentStatus.Active;
    public DateTimeOffset? RegisteredAtUtc { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
    public AgentHealthStatus? LastHealth { get; set; }
}

/// <summary>An operation a person queued, and its result once the agent submits one.</summary>
public sealed class QueuedOperation
{
    public required Guid MessageId { get; init; }
    public required Guid AgentId { get; init; }
    public required AgentMessageEnvelope Envelope { get; init; }
    public bool Delivered { get; set; }
    public AgentMessageResultSubmission? Result { get; set; }
}

/// <summary>Everything the stand-in knows, in memory.</summary>
public sealed class FleetServerState : IDisposable
{
    private readonly Lock _gate = new();
    private readonly HashSet<string> _secrets;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _challenges = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _nonces = new(StringComparer.Ordinal);
    private readonly List<EnrolledDevice> _devices = [];
    private readonly Dictionary<string, EnrolledDevice> _byKeyId = new(StringComparer.Ordinal);
    private readonly List<QueuedOperation> _operations = [];
    private readonly ECDsa _authorityKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _authority;

    public FleetServerState(Guid tenantId, IEnumerable<string> enrollmentSecrets, int heartbeatSeconds, int pollSeconds)
    {
        TenantId = tenantId;
        _secrets = new HashSet<string>(enrollmentSecrets, StringComparer.Ordinal);
        HeartbeatSeconds = heartbeatSeconds;
        PollSeconds = pollSeconds;

        var request = new CertificateRequest("CN=Dalvoza Fleet Stand-in Device Authority", _authorityKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        _authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));

        // Every switch on: the configuration the portal would push.
        var settings = ClientSignals.All.ToDictionary(s => s.Key, _ => true, StringComparer.Ordinal);
        ClientConfiguration = new AgentClientConfiguration { Revision = ClientSignals.Revision(settings), Settings = settings };
    }

    public Guid TenantId { get; }
    public int HeartbeatSeconds { get; }
    public int PollSeconds { get; }
    public AgentClientConfiguration ClientConfiguration { get; }

    /// <summary>How long an issued device certificate lasts.</summary>
    public TimeSpan CertificateLifetime { get; set; } = TimeSpan.FromDays(30);

    public IReadOnlyList<EnrolledDevice> Devices
    {
        get { lock (_gate) return _devices.ToList(); }
    }

    public bool SpendSecret(string secret)
    {
        lock (_gate) return _secrets.Remove(secret);
    }

    /// <summary>Adds a single-use enrolment secret.</summary>
    public void AddSecret(string secret)
    {
        lock (_gate) _secrets.Add(secret);
    }

    public DeviceChallengeResponse IssueChallenge()
    {
        string challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        _challenges[challenge] = expires;
        return new DeviceChallengeResponse { Challenge = challenge, ExpiresAtUtc = expires };
    }

    public bool SpendChallenge(string challenge) =>
        _challenges.TryRemove(challenge, out var expires) && expires > DateTimeOffset.UtcNow;

    /// <summary>False when the nonce or token id was seen before: a replay.</summary>
    public bool SpendNonce(string nonce) => _nonces.TryAdd(nonce, 0);

    /// <summary>Issues a device certificate for the key and binds its key id to the agent.</summary>
    public DeviceCertificateResponse Issue(Guid agentId, DeviceIdentity device, Guid? entraDeviceId, byte[] publicKey)
    {
        var now = DateTimeOffset.UtcNow;
        using X509Certificate2 certificate = DeviceCertificateFactory.Create(_authority, X509SignatureGenerator.CreateForECDsa(_authorityKey),
            HashAlgorithmName.SHA256, publicKey, new DeviceCertificateSubject(agentId, device.DeviceName, entraDeviceId),
            now.AddMinutes(-5), now + CertificateLifetime);
        lock (_gate)
        {
            var enrolled = _devices.FirstOrDefault(d => d.AgentId == agentId);
            if (enrolled is null)
            {
                enrolled = new EnrolledDevice { AgentId = agentId, Device = device, EntraDeviceId = entraDeviceId, PublicKey = publicKey };
                _devices.Add(enrolled);
            }

            enrolled.PublicKey = publicKey;
            _byKeyId[DeviceRequestSignature.ComputeKeyId(certificate.RawData)] = enrolled;
            return new DeviceCertificateResponse
            {
                AgentId = agentId,
                TenantId = TenantId,
                Status = enrolled.Status,
                Certificate = Base64Url.EncodeToString(certificate.RawData),
                Chain = [Base64Url.EncodeToString(_authority.RawData)],
                NotAfterUtc = new DateTimeOffset(certificate.NotAfter.ToUniversalTime()),
            };
        }
    }

    public EnrolledDevice? FindByKeyId(string keyId)
    {
        lock (_gate) return _byKeyId.GetValueOrDefault(keyId);
    }

    /// <summary>Records a registration; true when it is the device's first.</summary>
    public bool Register(EnrolledDevice device, AgentRegistrationRequest request)
    {
        lock (_gate)
        {
            device.Device = request.Device;
            bool first = device.RegisteredAtUtc is null;
            device.RegisteredAtUtc ??= DateTimeOffset.UtcNow;
            return first;
        }
    }

    /// <summary>Queues an operation for the device named by agent id, device id or device name.</summary>
    public QueuedOperation? Queue(string device, string operation, string? parameters, TimeSpan expiresIn)
    {
        lock (_gate)
        {
            var target = _devices.FirstOrDefault(d => string.Equals(d.AgentId.ToString(), device, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Device.DeviceId, device, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Device.DeviceName, device, StringComparison.OrdinalIgnoreCase));
            if (target is null)
                return null;

            var now = DateTimeOffset.UtcNow;
            var id = Guid.NewGuid();
            var queued = new QueuedOperation
            {
                MessageId = id,
                AgentId = target.AgentId,
                Envelope = new AgentMessageEnvelope
                {
                    MessageId = id,
                    Operation = operation,
                    CorrelationId = Guid.NewGuid(),
                    IssuedAtUtc = now,
                    ExpiresAtUtc = now + expiresIn,
                    Parameters = parameters
                }
            };
            _operations.Add(queued);
            return queued;
        }
    }

    public IReadOnlyList<AgentMessageEnvelope> Dequeue(EnrolledDevice device, int max)
    {
        lock (_gate)
        {
            var due = _operations.Where(o => o.AgentId == device.AgentId && !o.Delivered).Take(max).ToList();
            due.ForEach(o => o.Delivered = true);
            return due.Select(o => o.Envelope).ToList();
        }
    }

    public bool Complete(EnrolledDevice device, AgentMessageResultSubmission submission)
    {
        lock (_gate)
        {
            var operation = _operations.FirstOrDefault(o => o.MessageId == submission.MessageId && o.AgentId == device.AgentId);
            if (operation is null)
                return false;
            operation.Result = submission;
            return true;
        }
    }

    public QueuedOperation? Find(Guid messageId)
    {
        lock (_gate) return _operations.FirstOrDefault(o => o.MessageId == messageId);
    }

    public void Dispose()
    {
        _authority.Dispose();
        _authorityKey.Dispose();
    }
}
