using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvoza.Services;

/// <summary>
/// The published description of the latest release (latest.json):
/// <c>{"version":"1.4.0","client":{"file":"Dalvoza.msi","url":"https://…/Dalvoza.msi","size":123,"sha256":"…"}}</c>.
/// Untrusted input: UpdateService checks its download address and hash before using it.
/// </summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("client")] public ReleaseFile? Client { get; set; }

    /// <summary>One downloadable installer of a release.</summary>
    public sealed class ReleaseFile
    {
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>Null for anything that is not a manifest with a parseable version.</summary>
    public static ReleaseManifest? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return manifest is not null && System.Version.TryParse(manifest.Version, out _) ? manifest : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True when this release's version is above <paramref name="currentVersion"/>; an unparseable current version counts as older.</summary>
    public bool IsNewerThan(string currentVersion)
        => System.Version.TryParse(Version, out var offered)
           && (!System.Version.TryParse(currentVersion, out var current) || offered > current);

    /// <summary>An https address on the same host as the manifest itself.</summary>
    public static bool IsTrustedUrl(string? url, string manifestUrl)
        => Uri.TryCreate(url, UriKind.Absolute, out var candidate)
           && Uri.TryCreate(manifestUrl, UriKind.Absolute, out var trusted)
           && candidate.Scheme == Uri.UriSchemeHttps
           && string.Equals(candidate.Host, trusted.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the file's SHA-256 equals the published hex hash (case-insensitive).</summary>
    public static bool HashMatches(string path, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return false;
        using var stream = System.IO.File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
