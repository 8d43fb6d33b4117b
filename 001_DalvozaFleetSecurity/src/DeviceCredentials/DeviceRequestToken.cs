using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Security.DeviceCredentials;

/// <summary>
/// The claims bound to one authenticated request.
/// </summary>
public sealed record DeviceRequestClaims
{
    /// <summary>
    /// Short names are the wire field names; renaming a property must keep them or existing tokens
    /// stop binding.
    /// </summary>
    [JsonPropertyName("aud")]
    public string Audience { get; init; } = string.Empty;

    /// <summary>
    /// Seconds since the Unix epoch, like exp.
    /// </summary>
    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; init; }

    [JsonPropertyName("jti")]
    public string TokenId { get; init; } = string.Empty;

    [JsonPropertyName("htm")]
    public string Method { get; init; } = string.Empty;

    /// <summary>Path and query, exactly as the agent requested it.</summary>
    [JsonPropertyName("htu")]
    public string PathAndQuery { get; init; } = string.Empty;

    /// <summary>
    /// SHA-256 of the request body, compared against DeviceRequestExpectations.BodySha256.
    /// </summary>
    [JsonPropertyName("bsh")]
    public string BodySha256 { get; init; } = string.Empty;
}

/// <summary>
/// A signed request token: the identifier of the signing key and the claims it carries.
/// </summary>
public sealed record DeviceRequestToken
{
    public required string KeyId { get; init; }

    public required DeviceRequestClaims Claims { get; init; }

    /// <summary>The exact bytes that were signed.</summary>
    internal byte[] SigningInput { get; init; } = [];

    /// <summary>
    /// Checked against SigningInput, not a re-serialization of Claims, since the serialized form
    /// may differ byte for byte.
    /// </summary>
    internal byte[] Signature { get; init; } = [];
}

/// <summary>
/// Now with AllowedSkew bounds iat and exp; MaxLifetime limits exp minus iat.
/// </summary>
public readonly record struct DeviceRequestExpectations(
    string Audience,
    string Method,
    string PathAndQuery,
    string BodySha256,
    DateTimeOffset Now,
    TimeSpan AllowedSkew,
    TimeSpan MaxLifetime);
