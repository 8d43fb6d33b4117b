using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Security.DeviceCredentials;

/// <summary>
/// The public key an enrollment signing request actually proves possession of.
/// </summary>
/// <remarks>
/// The request is loaded with <see cref="CertificateRequest.LoadSigningRequest"/>, which accepts
/// only a correctly self-signed PKCS#10; the public key is then constrained to a named P-256
/// curve of 256 bits.
/// </remarks>
public static class DeviceCsrReader
{
    public const int MaxLength = 4 * 1024;
    public const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>Reads a self-signed P-256 PKCS#10; on rejection, <paramref name="failure"/> names
    /// the reason for the audit record.</summary>
    public static bool TryRead(ReadOnlySpan<byte> pkcs10, out byte[] subjectPublicKeyInfo, out string failure)
    {
        subjectPublicKeyInfo = [];
        // The size check comes before parsing, so an oversized buffer is never decoded.
        if (pkcs10.IsEmpty || pkcs10.Length > MaxLength)
        {
            failure = "Signing request is missing or oversized.";
            return false;
        }

        CertificateRequest request;
        try
        {
            // Throws unless the self-signature verifies, which is what proves the client holds the
            // private key.
            request = CertificateRequest.LoadSigningRequest(
                pkcs10,
                HashAlgorithmName.SHA256,
                out var bytesConsumed);
            // A request followed by extra bytes is refused, so only a buffer that is exactly one
            // PKCS#10 is accepted.
            if (bytesConsumed != pkcs10.Length)
            {
                failure = "Signing request has trailing data.";
                return false;
            }
        }
        catch (CryptographicException)
        {
            failure = "Signing request is malformed or its signature does not verify.";
            return false;
        }

        using var ecdsa = request.PublicKey.GetECDsaPublicKey();
        if (ecdsa is null)
        {
            failure = "Signing request key is not ECDSA.";
            return false;
        }

        ECParameters parameters;
        try
        {
            parameters = ecdsa.ExportParameters(includePrivateParameters: false);
        }
        catch (CryptographicException)
        {
            failure = "Signing request key cannot be read.";
            return false;
        }

        // Explicit curves are refused even with matching parameters; a named curve must also be
        // 256 bits and identify as P-256.
        if (!parameters.Curve.IsNamed || ecdsa.KeySize != 256 || !IsP256(parameters.Curve.Oid))
        {
            failure = "Signing request key is not on curve P-256.";
            return false;
        }

        // Only the key is taken from the request: no extension the client supplied is returned.
        subjectPublicKeyInfo = request.PublicKey.ExportSubjectPublicKeyInfo();
        // Empty on success; every rejection sets a non-empty reason.
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Platforms may report the curve by friendly name with no OID value, so each known P-256 name
    /// is accepted.
    /// </summary>
    private static bool IsP256(Oid oid) =>
        oid.Value == P256Oid
        || oid.FriendlyName is "nistP256" or "ECDSA_P256" or "secp256r1";
}
