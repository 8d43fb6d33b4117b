using System.Collections.Immutable;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// The identity a device certificate asserts, read once from the presented certificate.
/// </summary>
/// <remarks>
/// <para>
/// Only what the certificate itself asserts belongs here: its SHA-256 thumbprint, the subject
/// common name, the dnsName entries of its Subject Alternative Name extension, the issuer's name,
/// the validity window, and the serial number.
/// </para>
/// <para>
/// What the certificate's holder claims about itself never belongs here. A device's reported
/// hostname or FQDN is self-reported and merely <i>corroborated</i> against the assertion below;
/// it is never taken from the certificate and must never be substituted for it.
/// </para>
/// <para>
/// A certificate assertion is a claim made by the device's holder, corroborated against what the
/// device itself reports - not an independent enrolment that the gateway can prove.
/// </para>
/// </remarks>
/// <param name="Thumbprint">SHA-256 of the DER-encoded certificate, uppercase hex. The certificate's identity.</param>
/// <param name="SubjectCommonName">
/// The subject common name, or <see langword="null"/> when the certificate carries none.
/// </param>
/// <param name="DnsNames">The dnsName entries of the Subject Alternative Name extension, possibly empty.</param>
/// <param name="IssuerName">The issuer's distinguished name.</param>
/// <param name="NotBeforeUtc">Start of the validity window, UTC.</param>
/// <param name="NotAfterUtc">End of the validity window, UTC.</param>
/// <param name="SerialNumber">Serial number, uppercase hex.</param>
public readonly record struct FleetCertificateIdentity(
    string Thumbprint,
    string? SubjectCommonName,
    ImmutableArray<string> DnsNames,
    string IssuerName,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    string SerialNumber)
{
    /// <summary>
    /// The single name this certificate asserts: the first subject-alternative DNS name, else the
    /// subject common name, which may be <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// DNS names precede the subject common name. RFC 6125 forbids identifying a host by its CN
    /// when any subjectAltName is present.
    /// </remarks>
    public string? AssertedName => DnsNames.IsDefaultOrEmpty ? SubjectCommonName : DnsNames[0];

    /// <summary>True when <paramref name="now"/> falls inside the validity window, end points included.</summary>
    public bool IsTimeValid(DateTimeOffset now) => now >= NotBeforeUtc && now <= NotAfterUtc;
}
