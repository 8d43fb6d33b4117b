using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

/// <summary>
///     A portal-issued device credential as the store persists it. A record, so a renewed
///     credential is a <c>with</c> copy rather than a mutation.
/// </summary>
public sealed record StoredDeviceCredential
{
    /// <summary>The on-disk schema this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The file's schema; lets a newer build migrate an old layout rather than misread it.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The fleet agent identifier the portal assigned.</summary>
    public Guid AgentId { get; init; }

    /// <summary>The tenant the credential serves.</summary>
    public Guid TenantId { get; init; }

    /// <summary>Whether the agent is permitted or quarantined.</summary>
    public AgentStatus Status { get; init; }

    /// <summary>The leaf certificate, DER-encoded.</summary>
    public byte[] Certificate { get; init; } = [];

    /// <summary>The portal intermediate that issued, DER-encoded, intermediate-first.</summary>
    public IReadOnlyList<byte[]> Chain { get; init; } = [];

    /// <summary>The name the private key is held under in the platform key store.</summary>
    public string KeyName { get; init; } = string.Empty;

    /// <summary>How the private key is held at rest.</summary>
    public DeviceKeyProtection KeyProtection { get; init; }

    /// <summary>When the credential becomes valid.</summary>
    public DateTimeOffset NotBeforeUtc { get; init; }

    /// <summary>When the credential expires.</summary>
    public DateTimeOffset NotAfterUtc { get; init; }

    /// <summary>When this copy was received, distinguishing a fresh credential from a stale cached one.</summary>
    public DateTimeOffset ReceivedAtUtc { get; init; }

    /// <summary>The agent's own schedule for asking for a replacement: half-way through the validity window.</summary>
    [JsonIgnore]
    public DateTimeOffset RenewAfterUtc =>
        NotBeforeUtc + TimeSpan.FromTicks((NotAfterUtc - NotBeforeUtc).Ticks / 2);
}

/// <summary>
///     The agent's device credential key and an active leaf certificate, held together so a
///     request is signed with the key the portal bound that certificate to.
/// </summary>
public sealed class DeviceSigningCredential
{
    /// <summary>
    /// The key is owned by the caller; this class never disposes it, so it must outlive every call
    /// to Sign.
    /// </summary>
    private readonly ECDsa _key;
    /// <summary>
    /// A single gate per credential, so concurrent requests on one instance queue rather than share
    /// the key.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// The key must be the one the portal bound the certificate to; nothing here checks that they
    /// match.
    /// </summary>
    public DeviceSigningCredential(ECDsa key, byte[] certificateDer, DateTimeOffset notAfterUtc)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(certificateDer);
        _key = key;
        // The key identifier is derived from the certificate bytes once, so every signature made
        // by this instance carries the same identifier.
        KeyId = Security.DeviceCredentials.DeviceRequestSignature.ComputeKeyId(certificateDer);
        NotAfterUtc = notAfterUtc;
    }

    /// <summary>The certificate's thumbprint the portal resolves the public key by.</summary>
    public string KeyId { get; }

    /// <summary>When the certificate expires, so a renewal is scheduled ahead of it.</summary>
    public DateTimeOffset NotAfterUtc { get; }

    /// <summary>Signs one authenticated request. Serialised, so the key is used by one caller at a time.</summary>
    public string Sign(Security.DeviceCredentials.DeviceRequestClaims claims)
    {
        // Holding the gate across Create keeps two signatures from running on the key at the same
        // moment.
        using (_gate.EnterScope())
            return Security.DeviceCredentials.DeviceRequestSignature.Create(_key, KeyId, claims);
    }
}
