namespace Dalvoza.Fleet.Security.DeviceCredentials;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The unsigned content a device signs with its Entra device key, proving once per issuance
/// that the device requesting a certificate is the device Entra registered.
/// </summary>
/// <remarks>
/// <b>Every field is covered by the signature.</b>
///
/// <para>
/// <see cref="TenantId"/> is the tenant the device is enrolling into — a claim the caller
/// must check, not an authority.
/// </para>
/// </remarks>
public sealed record DeviceAttestationStatement
{
    /// <summary>The only purpose value this vocabulary accepts.</summary>
    public const string CurrentPurpose = "dalvoza-attest-v1";

    /// <summary>
    /// The operation this statement authorises.
    /// </summary>
    [JsonPropertyName("purpose")]
    public string Purpose { get; init; } = string.Empty;

    /// <summary>
    /// The service the statement was made for. OWASP A08:2025 expects a signed constraint
    /// to state where it is meant to be honoured: without this binding, a statement a device
    /// made for one service could be presented to another and verify.
    /// </summary>
    [JsonPropertyName("aud")]
    public string Audience { get; init; } = string.Empty;

    /// <summary>
    /// The tenant the device is requesting a certificate for — a claim, not an authority.
    /// </summary>
    [JsonPropertyName("tid")]
    public Guid TenantId { get; init; }

    /// <summary>
    /// The device's Entra identity, which must equal the Entra certificate's. This is the
    /// pivot that makes the attestation mean anything: it is what lets a statement signed
    /// with the Entra device key vouch for a certificate that key did not sign.
    /// </summary>
    [JsonPropertyName("entraDeviceId")]
    public Guid EntraDeviceId { get; init; }

    /// <summary>
    /// A challenge issued before signing (base64url), defeating replay of an older statement.
    /// </summary>
    [JsonPropertyName("challenge")]
    public string Challenge { get; init; } = string.Empty;

    /// <summary>
    /// Unix time, in seconds, at which the device signed the statement.
    /// </summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    /// <summary>
    /// SHA-256 of the PKCS#10 the device asked to be signed (base64url). Without this the
    /// signature would vouch for the identity but nothing for the key it is wrapped around.
    /// </summary>
    [JsonPropertyName("csrSha256")]
    public string CsrSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Where the device's key actually lives — OWASP A07:2025 expects a device to keep its
    /// identity key in protected key material. Carried, not enforced: the decision about what
    /// a given protection mechanism is worth belongs to the caller, not to this package.
    /// </summary>
    [JsonPropertyName("keyProtection")]
    public string KeyProtection { get; init; } = string.Empty;
}
