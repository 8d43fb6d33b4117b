using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;
using Dalvoza.Fleet.Security.DeviceCredentials;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Assembles the agent half of the device attestation (<see cref="DeviceAttestationRequest"/>): a PKCS #10
/// signing request for the agent's fleet-owned key, plus the serialized statement, its signature, and the device
/// certificate.
/// </summary>
/// <remarks>
/// The statement is signed with the device certificate's private key; the statement carries the SHA-256 hash of
/// the signing request.
/// </remarks>
public static class DeviceAttestationBuilder
{
    /// <summary>The subject named in the signing request.</summary>
    public const string SigningRequestSubject = "CN=Dalvoza Fleet Device";

    /// <summary>Longest challenge the agent accepts for signing, so a malformed service response cannot balloon a request.</summary>
    public const int MaxChallengeLength = 512;

    /// <summary>
    /// Builds a PKCS #10 signing request for the agent's fleet-owned key.
    /// </summary>
    /// <remarks>
    /// The request is self-signed with the fleet key and carries no extensions or attributes.
    /// </remarks>
    /// <param name="fleetKey">The agent's fleet-owned key; the request is signed with it and its public half is the subject public key.</param>
    public static byte[] CreateSigningRequest(ECDsa fleetKey)
    {
        ArgumentNullException.ThrowIfNull(fleetKey);

        // Signed with SHA-256 over the fleet key; the same bytes returned here must be passed to
        // CreateStatement so its hash matches what is sent.
        var request = new CertificateRequest(SigningRequestSubject, fleetKey, HashAlgorithmName.SHA256);
        return request.CreateSigningRequest();
    }

    /// <summary>
    /// Whether <paramref name="challenge"/> is a well-formed, bounded service challenge the agent will sign.
    /// </summary>
    /// <remarks>
    /// The challenge must be non-empty base64url text no longer than <see cref="MaxChallengeLength"/> that decodes
    /// to at least one byte.
    /// </remarks>
    /// <param name="challenge">The challenge token from the service's enrollment response.</param>
    public static bool IsAcceptableChallenge(string? challenge)
    {
        // The length limit is checked before decoding, so an oversized value is refused without
        // allocating a decode buffer.
        if (string.IsNullOrEmpty(challenge) || challenge.Length > MaxChallengeLength)
        {
            return false;
        }

        try
        {
            // Text that is well-formed base64url but decodes to zero bytes is still refused.
            return Base64Url.DecodeFromChars(challenge).Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the statement the device signs.
    /// </summary>
    /// <param name="audience">The service's audience identifier.</param>
    /// <param name="tenantId">The tenant the device believes it is joined to.</param>
    /// <param name="entraDeviceId">The device's Entra object id.</param>
    /// <param name="challenge">The challenge token from the service's enrollment response, echoed verbatim.</param>
    /// <param name="issuedAt">The attestation time.</param>
    /// <param name="signingRequest">The signing request signed in the same attestation; its SHA-256 hash is carried.</param>
    /// <param name="keyProtection">The custody of the private key.</param>
    public static DeviceAttestationStatement CreateStatement(string audience, Guid tenantId, Guid entraDeviceId,
        string challenge, DateTimeOffset issuedAt, byte[] signingRequest, DeviceKeyProtection keyProtection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        ArgumentException.ThrowIfNullOrWhiteSpace(challenge);
        ArgumentNullException.ThrowIfNull(signingRequest);

        return new DeviceAttestationStatement
        {
            Purpose = "dalvoza-attest-v1",
            Audience = audience,
            TenantId = tenantId,
            EntraDeviceId = entraDeviceId,
            Challenge = challenge,
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
            CsrSha256 = Base64Url.EncodeToString(SHA256.HashData(signingRequest)),
            KeyProtection = keyProtection.ToString()
        };
    }

    /// <summary>Serializes the canonical statement bytes.</summary>
    /// <remarks>
    /// Serialization uses the default serializer options.
    /// </remarks>
    public static byte[] SerializeStatement(DeviceAttestationStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        // Uses the default options rather than FleetJson.Options; the bytes signed here are the
        // bytes sent, so changing options changes the signed payload.
        return JsonSerializer.SerializeToUtf8Bytes(statement);
    }

    /// <summary>Assembles the request body for the attestation step.</summary>
    /// <param name="entraCertificate">The agent's Entra device certificate; the statement is signed with its private key.</param>
    /// <param name="statement">The statement that is serialized and signed.</param>
    /// <param name="signingRequest">The signing request sent with the statement.</param>
    /// <param name="device">The device identity the agent collected.</param>
    /// <param name="agentVersion">The agent version.</param>
    /// <param name="correlationId">The correlation id of the enclosing enrollment.</param>
    public static DeviceAttestationRequest CreateRequest(EntraDeviceCertificate entraCertificate,
        DeviceAttestationStatement statement, byte[] signingRequest, DeviceIdentity device, string agentVersion,
        Guid correlationId)
    {
        ArgumentNullException.ThrowIfNull(entraCertificate);
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(signingRequest);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentVersion);

        // The statement is serialized once and the same bytes are both signed and sent, so the
        // signature always covers exactly what the service decodes.
        byte[] statementBytes = SerializeStatement(statement);
        byte[] signature = entraCertificate.SignStatement(statementBytes);

        return new DeviceAttestationRequest
        {
            Statement = Base64Url.EncodeToString(statementBytes),
            Signature = Base64Url.EncodeToString(signature),
            DeviceCertificate = Base64Url.EncodeToString(entraCertificate.Certificate.RawData),
            SigningRequest = Base64Url.EncodeToString(signingRequest),
            Device = device,
            AgentVersion = agentVersion,
            ContractVersion = "1.0",
            CorrelationId = correlationId
        };
    }
}
