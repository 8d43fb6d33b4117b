namespace Dalvoza.Fleet.Security;

public static partial class FleetCertificateTrustEvaluator
{
    /// <summary>
    /// The key form of a thumbprint as typed or presented: only its hex digits, upper-case. Separators, spaces and
    /// the invisible marks a copy from a certificate dialog carries are dropped; null or empty gives "".
    /// </summary>
    public static string Normalize(string? thumbprint)
    {
        if (string.IsNullOrEmpty(thumbprint))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(thumbprint.Length);
        foreach (var c in thumbprint)
        {
            if (char.IsAsciiHexDigit(c))
            {
                builder.Append(char.ToUpperInvariant(c));
            }
        }

        return builder.ToString();
    }
}
