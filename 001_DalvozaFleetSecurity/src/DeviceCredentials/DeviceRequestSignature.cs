using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Security.DeviceCredentials;

/// <summary>
/// Proof of possession of a device's enrolled key, carried beside the certificate.
/// The agent signs one field per request; the server accepts a request when the
/// signature verifies with the key recorded for that device, for this service,
/// this operation, this body, and now.
/// </summary>
[SuppressMessage(
    "Style",
    "IDE1006:Naming Styles",
    Justification = "JSON claim names are the canonical signed representation, fixed by RFC 7519."
)]
public static class DeviceRequestSignature
{
    /// <summary>
    /// Value of the header's "typ"; TryParse rejects any other type, so a JWT minted for another
    /// purpose cannot pass as a device signature.
    /// </summary>
    public const string Scheme = "DalvozaDevice";
    public const string TokenType = "hwd+jwt";
    /// <summary>
    /// ES256 fixes both the hash (SHA-256) and the 64-byte raw r||s signature length checked in
    /// TryParse.
    /// </summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// Keeps a signature from being parsed from an arbitrary-length string.
    /// </summary>
    public const int MaxTokenLength = 4096;

    /// <summary>
    /// Unknown members fail deserialization instead of being ignored, so a signed payload cannot
    /// carry fields this code never checks. Depth 4 bounds nesting in header and claims.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };

    /// <summary>
    /// Base64url of the SHA-256 of the request body.
    /// </summary>
    public static string ComputeBodyHash(ReadOnlySpan<byte> body) =>
        Base64Url.EncodeToString(SHA256.HashData(body));

    /// <summary>
    /// Base64url SHA-256 of the certificate DER.
    /// </summary>
    public static string ComputeKeyId(ReadOnlySpan<byte> certificateDer) =>
        Base64Url.EncodeToString(SHA256.HashData(certificateDer));

    /// <summary>
    /// Produces a compact JWS: base64url(header).base64url(claims).base64url(signature). The header
    /// and claims are serialized with the same options that parse them.
    /// </summary>
    public static string Create(ECDsa key, string keyId, DeviceRequestClaims claims)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentNullException.ThrowIfNull(claims);

        string headerJson = JsonSerializer.Serialize(
            new Header { Algorithm = Algorithm, Type = TokenType, KeyId = keyId },
            JsonOptions
        );
        // The signed bytes are the two encoded segments joined by a dot, which TryParse rebuilds
        // from the received segments rather than by re-serializing.
        string signingInput =
            Base64Url.EncodeToString(Encoding.UTF8.GetBytes(headerJson))
            + "."
            + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, JsonOptions));

        // IEEE P1363 gives a fixed 64-byte signature for P-256, the shape TryParse requires;
        // DER-encoded signatures would be rejected there.
        byte[] signature = key.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation
        );
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// The claims a call should carry for the given request, with a fresh token
    /// identifier and the current timestamps. The body hash is part of the claims, so
    /// the signature covers it rather than the body being verified separately.
    /// </summary>
    public static DeviceRequestClaims CreateClaims(
        string audience,
        string method,
        string pathAndQuery,
        ReadOnlySpan<byte> body,
        DateTimeOffset now,
        TimeSpan lifetime
    ) =>
        new()
        {
            Audience = audience,
            IssuedAt = now.ToUnixTimeSeconds(),
            ExpiresAt = (now + lifetime).ToUnixTimeSeconds(),
            TokenId = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)),
            Method = method.ToUpperInvariant(),
            PathAndQuery = pathAndQuery,
            BodySha256 = ComputeBodyHash(body),
        };

    /// <summary>
    /// Splits a compact signature without checking the signature itself. The service
    /// reads the key identifier from here before it has a key to check against.
    /// </summary>
    public static bool TryParse(string? token, out DeviceRequestToken? parsed, out string failure)
    {
        parsed = null;
        // The length cap applies before any split or decode, so an oversized value costs nothing
        // to refuse.
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength)
        {
            failure = "Device signature is missing or oversized.";
            return false;
        }

        string[] segments = token.Split('.');
        // Exactly three non-empty segments; an unsigned token with an empty third segment is
        // refused here.
        if (segments.Length != 3 || segments.Any(string.IsNullOrEmpty))
        {
            failure = "Device signature is not a compact JWS.";
            return false;
        }

        try
        {
            Header? header = JsonSerializer.Deserialize<Header>(
                Base64Url.DecodeFromChars(segments[0]),
                JsonOptions
            );
            // The algorithm is pinned to ES256 rather than taken from the header, and the key
            // identifier is capped at 64 characters. A base64url SHA-256 is 43.
            if (
                header is null
                || !string.Equals(header.Algorithm, Algorithm, StringComparison.Ordinal)
                || !string.Equals(header.Type, TokenType, StringComparison.Ordinal)
                || string.IsNullOrEmpty(header.KeyId)
                || header.KeyId.Length > 64
            )
            {
                failure = "Device signature header is not acceptable.";
                return false;
            }

            DeviceRequestClaims? claims = JsonSerializer.Deserialize<DeviceRequestClaims>(
                Base64Url.DecodeFromChars(segments[1]),
                JsonOptions
            );
            // Required properties on a record do not stop an explicit JSON null, so every string
            // claim is checked for null here.
            if (
                claims is null
                || claims.Audience is null
                || claims.TokenId is null
                || claims.Method is null
                || claims.PathAndQuery is null
                || claims.BodySha256 is null
            )
            {
                failure = "Device signature carries missing or null claims.";
                return false;
            }

            byte[] signature = Base64Url.DecodeFromChars(segments[2]);
            // An ES256 signature in P1363 form is always 64 bytes, two 32-byte integers.
            if (signature.Length != 64)
            {
                failure = "Device signature has the wrong length for ES256.";
                return false;
            }

            // SigningInput is built from the segments exactly as received, so Verify checks the
            // bytes the device signed.
            parsed = new DeviceRequestToken
            {
                KeyId = header.KeyId,
                Claims = claims,
                SigningInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]),
                Signature = signature,
            };
            failure = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            failure = "Device signature is malformed.";
            return false;
        }
    }

    /// <summary>
    /// Whether a signature should be acted on. The key must verify the signature
    /// first, so the audience, method, path, body, freshness and token identifier are
    /// only believed once the claims are known to be the ones the device signed.
    /// </summary>
    public static TrustDecision Verify(
        DeviceRequestToken token,
        ECDsa recordedKey,
        DeviceRequestExpectations expected
    )
    {
        // Nothing in the claims is trusted before the signature verifies with the recorded key.
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(recordedKey);

        if (
            !recordedKey.VerifyData(
                token.SigningInput,
                token.Signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            )
        )
        {
            return Deny("Device signature does not verify with the recorded key.");
        }

        DeviceRequestClaims claims = token.Claims;
        if (!DeviceAttestationVerifier.AudienceMatches(claims.Audience, expected.Audience))
        {
            return Deny("Device signature was made for a different service.");
        }

        // The method matches case-insensitively, because CreateClaims upper-cases it. The path and
        // query must match byte for byte.
        if (
            !string.Equals(claims.Method, expected.Method, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(claims.PathAndQuery, expected.PathAndQuery, StringComparison.Ordinal)
        )
        {
            return Deny("Device signature was made for a different request.");
        }

        // Compares the base64url body hashes in fixed time over their ASCII bytes. Hashes of
        // different length fail.
        if (
            !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(claims.BodySha256),
                Encoding.ASCII.GetBytes(expected.BodySha256)
            )
        )
        {
            return Deny("Request body is not the one that was signed.");
        }

        long now = expected.Now.ToUnixTimeSeconds();
        long skew = (long)expected.AllowedSkew.TotalSeconds;
        long maxLifetime = (long)expected.MaxLifetime.TotalSeconds;
        // Issued-at may be at most skew seconds ahead of now, and no older than skew plus maximum
        // lifetime. With skew 60 and lifetime 300 at now = 1000, the allowed range is 640..1060.
        if (claims.IssuedAt > now + skew || claims.IssuedAt < now - skew - maxLifetime)
        {
            return Deny("Device signature is outside its validity window.");
        }

        // The lifetime must be positive and no longer than the maximum, whatever the device asked
        // for.
        if (
            claims.ExpiresAt <= claims.IssuedAt
            || claims.ExpiresAt > claims.IssuedAt + maxLifetime
        )
        {
            return Deny("Device signature lifetime is not acceptable.");
        }

        // Expiry is tolerated up to skew seconds in the past.
        if (claims.ExpiresAt < now - skew)
        {
            return Deny("Device signature is outside its validity window.");
        }

        // Only the identifier's length is checked here, 16 to 64 characters. CreateClaims makes 22
        // from 16 random bytes. Uniqueness is the replay guard's concern.
        if (claims.TokenId.Length is < 16 or > 64)
        {
            return Deny("Device signature identifier is not acceptable.");
        }

        return TrustDecision.Allow();
    }

    private static TrustDecision Deny(string reason) => TrustDecision.Deny("HW-AUTH-001", reason);

    [SuppressMessage(
        "Style",
        "IDE1006:Naming Styles",
        Justification = "JSON header parameters are the canonical signed representation."
    )]
    private sealed record Header
    {
        [JsonPropertyName("alg")]
        public required string Algorithm { get; init; }

        [JsonPropertyName("typ")]
        public required string Type { get; init; }

        [JsonPropertyName("kid")]
        public required string KeyId { get; init; }
    }
}
