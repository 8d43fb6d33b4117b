namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// The bytes of the RETAINED policy document — served chunk by chunk.
///
/// The hash in the request names the document, so there is no path text for a caller
/// to turn into file access.
/// </summary>
public sealed record AppControlPolicyContentRequest
{
    /// <summary>Bytes per chunk.</summary>
    public const int MaxChunkBytes = 40_000;

    /// <summary>The largest RETAINED document.</summary>
    public const long MaxPolicyBytes = 4L * 1024L * 1024L;

    /// <summary>Hex of the SHA-256. Exactly 64 characters.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Byte position of the requested chunk; with 40,000-byte chunks the second request asks for
    /// 40000.
    /// </summary>
    public long Offset { get; init; }

    /// <summary>Whether <paramref name="value"/> is hex of the full 64 characters.</summary>
    public static bool IsSha256(string? value)
    {
        // A null or wrong-length value fails before any character is looked at.
        if (value is not { Length: 64 })
        {
            return false;
        }

        foreach (var c in value)
        {
            // Both upper and lower case hex digits pass, so callers comparing hashes must ignore
            // case.
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>One chunk. The cursor is a byte offset — the client asks for the next offset
/// until it reaches <see cref="TotalBytes"/>.</summary>
public sealed record AppControlPolicyContentResult
{
    public bool Available { get; init; }

    public string? Reason { get; init; }

    public string? PolicyId { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// The client stops when its next offset reaches this, e.g. 100,000 bytes take three requests.
    /// </summary>
    public long TotalBytes { get; init; }

    public long Offset { get; init; }

    /// <summary>Base64 of the chunk.</summary>
    public string? ChunkBase64 { get; init; }
}
