using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// Reads the identity a device certificate asserts out of <see cref="X509Certificate2"/>.
/// </summary>
/// <remarks>
/// Reading never validates a chain, and the thumbprint never substitutes for validation: a caller who sees a
/// thumbprint below has accepted nothing about who holds that certificate's private key.
/// </remarks>
public static class FleetCertificateReader
{
    /// <summary>Maximum number of DNS names carried into the identity. Bounds a pathological certificate.</summary>
    public const int MaxDnsNames = 16;

    /// <summary>Computes the uppercase-hex SHA-256 thumbprint the fleet keys identity on.</summary>
    public static string ComputeThumbprint(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>Reads the identity a certificate asserts.</summary>
    public static FleetCertificateIdentity Read(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        return new FleetCertificateIdentity(
            ComputeThumbprint(certificate),
            ReadCommonName(certificate),
            ReadDnsNames(certificate),
            certificate.Issuer,
            certificate.NotBefore.ToUniversalTime(),
            certificate.NotAfter.ToUniversalTime(),
            certificate.SerialNumber);
    }

    /// <summary>
    /// Reads the subject common name, or <see langword="null"/> when the subject carries none.
    /// </summary>
    /// <remarks>
    /// A subject carrying more than one non-empty CN yields <see langword="null"/> as well.
    /// X509Certificate2.GetNameInfo(Simple) returns only one CN, chosen by position, so a subject that asserts two
    /// names would present under whichever came first, and no admission decision is safe to make on it.
    /// </remarks>
    public static string? ReadCommonName(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        string? found = null;

        // Reversed enumeration walks the subject in its encoded order, so "first" means first as
        // written in the certificate.
        foreach (var relativeDistinguishedName in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            // A relative distinguished name is matched either by its friendly name or by the
            // common-name OID, so a platform that reports no friendly name still finds it.
            if (!string.Equals(relativeDistinguishedName.GetSingleElementType().FriendlyName, "CN", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(relativeDistinguishedName.GetSingleElementType().Value, "2.5.4.3", StringComparison.Ordinal))
            {
                continue;
            }

            var value = relativeDistinguishedName.GetSingleElementValue();
            // Blank CN values are skipped rather than counted, so a blank CN beside one real CN
            // still yields that real name.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // A second non-empty CN makes the subject ambiguous; returning null here refuses both
            // names rather than picking one.
            if (found is not null)
            {
                return null;
            }

            found = value.Trim();
        }

        return found;
    }

    /// <summary>Reads the dnsName entries of the Subject Alternative Name extension, lowercased and deduplicated.</summary>
    public static ImmutableArray<string> ReadDnsNames(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var names = ImmutableArray.CreateBuilder<string>();

        foreach (var extension in certificate.Extensions)
        {
            if (extension is not X509SubjectAlternativeNameExtension subjectAlternativeName)
            {
                continue;
            }

            foreach (var dnsName in subjectAlternativeName.EnumerateDnsNames())
            {
                // Names past MaxDnsNames are skipped, not rejected: a certificate with 20 entries
                // keeps its first 16 distinct non-blank names and drops the rest.
                if (string.IsNullOrWhiteSpace(dnsName) || names.Count >= MaxDnsNames)
                {
                    continue;
                }

                // Normalization mirrors NormalizeHostName in the matcher, so "Host.Example.COM."
                // and "host.example.com" collapse to one entry here and match alike later.
                var normalized = dnsName.Trim().TrimEnd('.').ToLowerInvariant();
                // A name made only of dots trims to empty and is dropped.
                if (normalized.Length > 0 && !names.Contains(normalized))
                {
                    names.Add(normalized);
                }
            }
        }

        return names.ToImmutable();
    }
}
