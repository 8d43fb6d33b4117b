namespace Dalvoza.Fleet.Security.DeviceCredentials;

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// What the attestation must answer to, supplied by the caller because none of it is
/// something this package can know on its own.
/// </summary>
/// <param name="Audience">
/// This service's own identity. The statement's <c>aud</c> must match it after URI
/// normalisation — without that check the signature proves only that some attestation
/// was made, not one made for this service.
/// </param>
/// <param name="Challenge">
/// The challenge issued for this session (opaque bytes), which the device placed in the
/// statement base64url-encoded.
/// </param>
/// <param name="Now">The caller's clock reading.</param>
/// <param name="AllowedSkew">
/// Largest tolerated difference, either side of <paramref name="Now"/>, between the
/// statement's issue time and the caller's clock.
/// </param>
public readonly record struct DeviceAttestationExpectations(
    string Audience,
    ReadOnlyMemory<byte> Challenge,
    DateTimeOffset Now,
    TimeSpan AllowedSkew);

/// <summary>
/// The result of verifying an attestation: the decision and, when allowed, the statement
/// and the public key taken from the signing request.
/// </summary>
public sealed record DeviceAttestationVerification
{
    /// <summary>Gets whether the attestation was accepted, and why not if it was not.</summary>
    public TrustDecision Decision { get; init; }

    /// <summary>Gets the verified statement; <see langword="null"/> when denied.</summary>
    public DeviceAttestationStatement? Statement { get; init; }

    /// <summary>Gets the public key read from the signing request; <see langword="null"/> when denied.</summary>
    public byte[]? FleetPublicKey { get; init; }
}

/// <summary>
/// Verifies a statement the device signed with its Entra device key.
/// </summary>
/// <remarks>
/// <para>
/// The signature is checked against the RSA key of the Entra device certificate the device
/// presented, and the statement's fields are then checked against the caller's expectations
/// and the signing request. Nothing here trusts the device to say what the device is.
/// </para>
/// <para>
/// Every failure denies, fail-closed.
/// </para>
/// </remarks>
public static class DeviceAttestationVerifier
{
    /// <summary>Largest attestation statement this package will parse.</summary>
    public const int MaxStatementLength = 4096;

    /// <summary>Largest device certificate this package will parse.</summary>
    public const int MaxCertificateLength = 8192;

    /// <summary>
    /// Smallest RSA key on the device certificate this package will accept.
    /// </summary>
    public const int MinimumRsaKeySize = 2048;

    /// <summary>
    /// Verifies that the holder of <paramref name="deviceCertificate"/>'s key signed
    /// <paramref name="statement"/>, and that the statement binds
    /// <paramref name="signingRequest"/>.
    /// </summary>
    /// <remarks>
    /// Every check here denies with nothing in the result but the decision and a reason
    /// safe to log.
    /// </remarks>
    /// <param name="statement">UTF-8 JSON, at most <see cref="MaxStatementLength"/> bytes.</param>
    /// <param name="signature">PKCS#1 v1.5, raw.</param>
    /// <param name="deviceCertificate">
    /// The Entra device certificate the device presented.
    /// </param>
    public static DeviceAttestationVerification Verify(
        ReadOnlySpan<byte> statement,
        ReadOnlySpan<byte> signature,
        X509Certificate2 deviceCertificate,
        ReadOnlySpan<byte> signingRequest,
        DeviceAttestationExpectations expected)
    {
        ArgumentNullException.ThrowIfNull(deviceCertificate);

        // The size caps bound the work done before any cryptography runs. A 1024-byte signature
        // covers RSA keys up to 8192 bits.
        if (statement.IsEmpty
            || statement.Length > MaxStatementLength
            || signature.IsEmpty
            || signature.Length > 1024)
        {
            return Deny("Attestation statement or signature is missing or oversized.");
        }

        if (!EntraDeviceCertificateMatcher.TryReadDeviceId(
                deviceCertificate,
                out var certificateDeviceId))
        {
            return Deny("Presented certificate does not have the shape of an Entra device certificate.");
        }

        // The certificate must be within its validity period at the caller's clock reading.
        var now = expected.Now.UtcDateTime;
        // Both limits are inclusive, so a certificate is still accepted at exactly NotBefore or
        // exactly NotAfter.
        if (now < deviceCertificate.NotBefore.ToUniversalTime()
            || now > deviceCertificate.NotAfter.ToUniversalTime())
        {
            return Deny("Entra device certificate is outside its validity period.");
        }

        using var devicePublicKey = deviceCertificate.GetRSAPublicKey();
        if (devicePublicKey is null || devicePublicKey.KeySize < MinimumRsaKeySize)
        {
            return Deny("Entra device certificate key is not RSA of at least 2048 bits.");
        }

        // The signature is checked over the raw bytes before any JSON parsing, so unsigned content
        // never reaches the deserializer. Any change to the bytes, including whitespace, fails
        // here.
        if (!devicePublicKey.VerifyData(
                statement,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            return Deny("Attestation signature does not verify with the Entra device certificate.");
        }

        DeviceAttestationStatement? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<DeviceAttestationStatement>(statement, JsonOptions);
        }
        catch (JsonException)
        {
            return Deny("Attestation statement is not valid JSON.");
        }

        if (parsed is null)
        {
            return Deny("Attestation statement is empty.");
        }

        if (!string.Equals(
                parsed.Purpose,
                DeviceAttestationStatement.CurrentPurpose,
                StringComparison.Ordinal))
        {
            return Deny("Attestation statement purpose is not recognised.");
        }

        if (!AudienceMatches(parsed.Audience, expected.Audience))
        {
            return Deny("Attestation statement was made for a different service.");
        }

        if (parsed.TenantId == Guid.Empty)
        {
            return Deny("Attestation statement names no tenant.");
        }

        // This comparison is the one that links the signed content to the certificate's identity.
        // Without it, any valid Entra key could vouch for another device.
        if (parsed.EntraDeviceId != certificateDeviceId)
        {
            return Deny("Attestation statement names a device other than the certificate's.");
        }

        // The expected challenge is checked for emptiness so that an empty session challenge can
        // never match. FixedTimeEquals keeps the comparison time independent of where the bytes
        // differ.
        if (!TryDecodeBase64Url(parsed.Challenge, out var challenge)
            || expected.Challenge.IsEmpty
            || !CryptographicOperations.FixedTimeEquals(challenge, expected.Challenge.Span))
        {
            return Deny("Attestation statement does not answer the issued challenge.");
        }

        // Clamped to the range DateTimeOffset can represent, so an out-of-range timestamp
        // is denied by the window check rather than thrown on.
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(
            Math.Clamp(parsed.IssuedAt, 0L, 253402300799L));
        // The window is symmetric around now. With a skew of 2 minutes, an iat of now − 3 minutes
        // is denied, and so is now + 3 minutes.
        if ((issuedAt - expected.Now).Duration() > expected.AllowedSkew)
        {
            return Deny("Attestation statement is outside the permitted clock window.");
        }

        // The CSR hash is compared against the exact bytes supplied. Re-encoding the same CSR
        // produces a different hash and is denied.
        if (!TryDecodeBase64Url(parsed.CsrSha256, out var recordedCsrSha256)
            || !CryptographicOperations.FixedTimeEquals(
                recordedCsrSha256,
                SHA256.HashData(signingRequest)))
        {
            return Deny("Signing request is not the one the statement was signed over.");
        }

        // Last, because its cost is a parse rather than a comparison, and by the time the
        // checks above have run the CSR is known to be one the device stands behind.
        if (!DeviceCsrReader.TryRead(signingRequest, out var publicKey, out var shapeError))
        {
            // Reaching this point means every check that depends only on the signature has already
            // passed, so the shape error is the only reason left to deny.
            return Deny(shapeError);
        }

        return new DeviceAttestationVerification
        {
            Decision = TrustDecision.Allow(),
            Statement = parsed,
            FleetPublicKey = publicKey
        };
    }

    /// <summary>
    /// Whether a statement made for <paramref name="presented"/> is one about
    /// <paramref name="expected"/> — the same resource once both are normalised.
    /// </summary>
    /// <remarks>
    /// Scheme, host and port compare case-insensitively, and a trailing slash on the path
    /// is ignored; the rest of the path compares exactly. Query and fragment are not compared.
    /// </remarks>
    public static bool AudienceMatches(string presented, string expected)
    {
        // Both values must be absolute URIs. A relative or empty audience never matches, even when
        // it equals the expected string.
        if (!Uri.TryCreate(presented, UriKind.Absolute, out var a)
            || !Uri.TryCreate(expected, UriKind.Absolute, out var b))
        {
            return false;
        }

        return Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                   StringComparison.OrdinalIgnoreCase) == 0
            && string.Equals(a.AbsolutePath.TrimEnd('/'), b.AbsolutePath.TrimEnd('/'),
                   StringComparison.Ordinal);
    }

    // Base64url only and bounded in length; an empty decoded value counts as a failure.
    internal static bool TryDecodeBase64Url(string value, out byte[] bytes)
    {
        bytes = [];
        // The 512-character cap bounds how much a decode can allocate, before any decoding is
        // attempted.
        if (string.IsNullOrEmpty(value) || value.Length > 512)
        {
            return false;
        }

        try
        {
            bytes = Base64Url.DecodeFromChars(value);
            // A value that decodes to zero bytes is treated as absent, so an empty challenge or
            // hash never compares equal.
            return bytes.Length != 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every attestation failure uses the one code HW-AUTH-001, and only the reason text tells the
    /// failures apart.
    /// </summary>
    private static DeviceAttestationVerification Deny(string reason) =>
        new()
        {
            Decision = TrustDecision.Deny("HW-AUTH-001", reason)
        };

    // Strict: property names match exactly, unknown members and deep nesting are rejected.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4
    };
}
