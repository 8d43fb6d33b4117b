/*
 * Creates random URL-safe nonce strings and checks that a received nonce has an allowed length and
 * uses only the Base64Url character set.
 */
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Dalvoza.Fleet.Contracts;

public static class FleetNonce
{
    public const int MinLength = 16;

    public const int MaxLength = 128;

    public static bool IsWellFormed(string? nonce)
    {
        // Null is rejected along with any length outside 16 to 128 inclusive, so an empty string
        // fails here.
        if (nonce is null || nonce.Length is < MinLength or > MaxLength)
        {
            return false;
        }

        foreach (var value in nonce)
        {
            var valid =
                value is >= 'A' and <= 'Z' ||
                value is >= 'a' and <= 'z' ||
                value is >= '0' and <= '9' ||
                value is '-' or '_';
            if (!valid)
            {
                return false;
            }
        }

        return true;
    }

    public static string Create()
    {
        // 24 random bytes encode to exactly 32 Base64Url characters with no padding, which is
        // inside the accepted length range, so Create output passes IsWellFormed.
        Span<byte> bytes = stackalloc byte[24];
        RandomNumberGenerator.Fill(bytes);
        Span<char> chars = stackalloc char[Base64Url.GetEncodedLength(bytes.Length)];
        Base64Url.EncodeToChars(bytes, chars);
        return new string(chars);
    }
}
