using System.Collections.Immutable;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// Decides whether a certificate-asserted name and a device-reported name identify the same host.
/// </summary>
/// <remarks>
/// A certificate asserts an identity; evidence delivered over the mutually authenticated connection reports
/// one. Corroboration means the two agree - it is none of ownership, approval, cryptographic binding, or
/// proof that the device controls the certificate's private key.
/// </remarks>
public static class FleetCertificateNameMatcher
{
    /// <summary>
    /// True when <paramref name="certificate"/> asserts a name that corroborates the device's reported
    /// <paramref name="deviceName"/> or <paramref name="deviceFqdn"/>.
    /// </summary>
    /// <param name="certificate">Identity the connection's certificate asserts.</param>
    /// <param name="deviceName">Self-reported hostname. Case-insensitive, whitespace-trimmed.</param>
    /// <param name="deviceFqdn">Self-reported fully qualified name, when supplied. Supersedes the hostname.</param>
    /// <returns>
    /// <para>
    /// True on an exact, case-insensitive match - or when exactly one of the two is an FQDN and their first labels agree.
    /// </para>
    /// <para>
    /// The label rule serves the common case of a certificate carrying <c>host.example.com</c> while the host reports
    /// <c>host</c>.
    /// </para>
    /// </returns>
    public static bool Corroborates(
        FleetCertificateIdentity certificate,
        string? deviceName,
        string? deviceFqdn)
    {
        var asserted = AssertedNames(certificate);
        // A certificate with neither a DNS name nor a common name asserts nothing, so it never
        // corroborates any report.
        if (asserted.IsDefaultOrEmpty)
        {
            return false;
        }

        // Any asserted name may match, not only AssertedName; the first success wins.
        foreach (var name in asserted)
        {
            if (CorroboratesReportedNames(name, deviceName, deviceFqdn))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every name the certificate asserts, independent of the device's self-reported identity:
    /// its DNS names, or its common name when it has none. Each is <see cref="NormalizeHostName"/> normalized
    /// and deduplicated; empties are dropped.
    /// </summary>
    public static ImmutableArray<string> AssertedNames(FleetCertificateIdentity certificate)
    {
        var names = ImmutableArray.CreateBuilder<string>();

        if (!certificate.DnsNames.IsDefaultOrEmpty)
        {
            foreach (var dnsName in certificate.DnsNames)
            {
                var normalized = NormalizeHostName(dnsName);
                if (normalized.Length > 0 && !names.Contains(normalized))
                {
                    names.Add(normalized);
                }
            }
        }

        // The common name counts only when the certificate carries no DNS name: RFC 6125 forbids
        // identifying a host by its CN when any subjectAltName is present.
        var commonName = NormalizeHostName(certificate.SubjectCommonName);
        if (commonName.Length > 0 && names.Count == 0)
        {
            names.Add(commonName);
        }

        return names.ToImmutable();
    }

    /// <summary>
    /// True when an asserted name corroborates the device's self-reported names, by the same rule
    /// <see cref="Corroborates(FleetCertificateIdentity,string,string)"/> applies.
    /// </summary>
    /// <remarks>
    /// Serves a name that was stored rather than read from a certificate. The asserted name is normalized here
    /// before it is matched.
    /// </remarks>
    public static bool Corroborates(string assertedName, string? deviceName, string? deviceFqdn)
    {
        var asserted = NormalizeHostName(assertedName);
        if (asserted.Length == 0)
        {
            return false;
        }

        // The reported names are NOT pre-normalized: they are normalized inside
        // CorroboratesReportedNames/Matches, exactly as the certificate path does.
        return CorroboratesReportedNames(asserted, deviceName, deviceFqdn);
    }

    private static bool CorroboratesReportedNames(string asserted, string? deviceName, string? deviceFqdn)
    {
        // A non-blank FQDN supersedes the hostname entirely: when it is present the hostname is
        // never consulted, even if the FQDN fails to match.
        var reported = NormalizeHostName(deviceFqdn);
        if (reported.Length <= 0)
        {
            return Matches(asserted, deviceName);
        }

        return Matches(asserted, reported);
    }

    /// <summary>
    /// Exact and case-insensitive, or agreeing on the first label when exactly one of the two names is an FQDN:
    /// device hostnames commonly report the short form.
    /// </summary>
    private static bool Matches(string asserted, string? reported)
    {
        var deviceReported = NormalizeHostName(reported);

        if (asserted.Length == 0 || deviceReported.Length == 0)
        {
            return false;
        }

        // Both sides are already lowercased, so ordinal comparison is case-insensitive in effect.
        if (string.Equals(asserted, deviceReported, StringComparison.Ordinal))
        {
            return true;
        }

        // Only when exactly one of the pair is an FQDN does the rule consider equality on the first label alone.
        var assertedIsFqdn = asserted.Contains('.', StringComparison.Ordinal);
        var reportedIsFqdn = deviceReported.Contains('.', StringComparison.Ordinal);
        // Two FQDNs must match exactly; "host.a.com" and "host.b.com" share a first label but are
        // refused here. Two short names have already failed the exact test.
        if (assertedIsFqdn == reportedIsFqdn)
        {
            return false;
        }

        var assertedFirstLabel = FirstLabel(asserted);
        var reportedFirstLabel = FirstLabel(deviceReported);

        // "host.example.com" against "host" matches on "host". A name such as ".x" has an empty
        // first label and never matches.
        return assertedFirstLabel.Length > 0 && string.Equals(assertedFirstLabel, reportedFirstLabel, StringComparison.Ordinal);
    }

    private static string FirstLabel(string value)
    {
        var dot = value.IndexOf('.', StringComparison.Ordinal);
        return dot >= 0 ? value[..dot] : value;
    }

    /// <summary>Trims, lowercases, and removes trailing dots.</summary>
    public static string NormalizeHostName(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().TrimEnd('.').ToLowerInvariant();
    }
}
