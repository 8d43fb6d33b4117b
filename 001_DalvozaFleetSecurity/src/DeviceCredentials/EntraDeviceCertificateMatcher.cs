/*
 * Builds and recognizes the recorded key values tied to a device certificate, and reads a device
 * identifier from that certificate. Each value is the prefix, then the certificate's 40-character
 * uppercase hex SHA-1 thumbprint, then the 44-character Base64 SHA-256 of its public key, all
 * encoded as UTF-16LE. With the 21-character prefix that comes to 105 characters, or 210 bytes.
 * Matches computes both parts once, passes each recorded value through TryDecode, and compares the
 * thumbprint ignoring case and the hash exactly. TryReadDeviceId stands apart from the key values
 * and checks only the issuer and subject names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Dalvoza.Fleet.Security.DeviceCredentials;

/// <summary>
/// Reads Microsoft Entra's device certificate and matches it against recorded
/// values that combine the certificate thumbprint and the hash of its public key.
/// </summary>
public static class EntraDeviceCertificateMatcher
{
    public const string KeyPrefix = "X509:<SHA1-TP-PUBKEY>";
    public const string DeviceCertificateIssuer = "MS-Organization-Access";

    // Caps what one request can be made to decode.
    public const int MaxEntries = 16;
    /// <summary>
    /// Counted in bytes of UTF-16, so at most 512 characters.
    /// </summary>
    public const int MaxEntryLength = 1024;

    private const int ThumbprintLength = 40;

    public static byte[] ComputeKey(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Produces exactly the shape TryDecode accepts, so values written here can be found again
        // by Matches.
        return Encoding.Unicode.GetBytes(
            KeyPrefix + ComputeThumbprint(certificate) + ComputePublicKeyHash(certificate)
        );
    }

    /// <summary>
    /// Whether the certificate's own thumbprint and public key combination appears
    /// in the recorded roster.
    /// </summary>
    public static bool Matches(X509Certificate2 certificate, IEnumerable<byte[]> recordedKeys)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(recordedKeys);

        string thumbprint = ComputeThumbprint(certificate);
        string publicKeyHash = ComputePublicKeyHash(certificate);

        int seen = 0;
        foreach (byte[] recorded in recordedKeys)
        {
            // Counted before decoding, so a seventeenth value ends the search with false even if
            // it would match; only the first 16 are ever compared.
            if (++seen > MaxEntries)
            {
                return false;
            }
            if (
                TryDecode(recorded, out string recordedThumbprint, out string recordedPublicKey)
                && string.Equals(recordedThumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)
                && string.Equals(recordedPublicKey, publicKeyHash, StringComparison.Ordinal)
            )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a recorded value has the expected shape, and its parts if it has.
    /// </summary>
    public static bool TryDecode(
        byte[] recorded,
        out string thumbprint,
        out string publicKeyHash
    )
    {
        thumbprint = string.Empty;
        publicKeyHash = string.Empty;

        // UTF-16 needs two bytes per character, so an odd length cannot be a whole string.
        if (recorded is null || recorded.Length == 0 || recorded.Length > MaxEntryLength || recorded.Length % 2 != 0)
        {
            return false;
        }

        string value = Encoding.Unicode.GetString(recorded);
        if (!value.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        ReadOnlySpan<char> remainder = value.AsSpan(KeyPrefix.Length);
        // A remainder of 40 characters or fewer leaves no room for the public-key part after the
        // thumbprint.
        if (remainder.Length <= ThumbprintLength)
        {
            return false;
        }

        ReadOnlySpan<char> recordedThumbprint = remainder[..ThumbprintLength];
        if (!IsHex(recordedThumbprint))
        {
            return false;
        }
        thumbprint = recordedThumbprint.ToString();

        ReadOnlySpan<char> publicKey = remainder[ThumbprintLength..];
        // A 45-character part led by '+' is accepted with the sign dropped; any other length but
        // 44, the Base64 size of a 32-byte hash, fails.
        if (publicKey.Length == 45 && publicKey[0] == '+')
        {
            publicKey = publicKey[1..];
        }
        if (publicKey.Length != 44)
        {
            return false;
        }

        publicKeyHash = publicKey.ToString();
        return true;
    }

    /// <summary>
    /// Reads the device identifier from a certificate issued by
    /// MS-Organization-Access.
    /// </summary>
    public static bool TryReadDeviceId(X509Certificate2 certificate, out Guid deviceId)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        deviceId = Guid.Empty;
        if (
            !string.Equals(
                certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                DeviceCertificateIssuer,
                StringComparison.Ordinal
            )
        )
        {
            return false;
        }
        // The "D" format takes 32 hex digits in hyphenated groups without braces; a parsed
        // all-zero identifier is still refused.
        return Guid.TryParseExact(
                   certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                   "D",
                   out deviceId
               )
            && deviceId != Guid.Empty;
    }

    /// <summary>
    /// Uppercase hex; Matches ignores case, so a recorded lowercase thumbprint still matches.
    /// </summary>
    private static string ComputeThumbprint(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA1.HashData(certificate.RawDataMemory.Span));

    private static string ComputePublicKeyHash(X509Certificate2 certificate) =>
        Convert.ToBase64String(SHA256.HashData(certificate.GetPublicKey()));

    private static bool IsHex(ReadOnlySpan<char> value)
    {
        foreach (char character in value)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }
        return true;
    }
}
