using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Security.DeviceCredentials;

/// <summary>The identity claims an issuing certificate carries.</summary>
public readonly record struct DeviceCertificateSubject(
    Guid AgentId,
    string DeviceName,
    Guid? EntraDeviceId);

/// <summary>Builds the certificate an agent presents for mutual TLS.</summary>
/// <remarks>
/// The certificate is signed by an issuing authority; the signer is injected as an
/// <see cref="X509SignatureGenerator"/> so the same builder serves callers that hold the
/// authority's key and callers that sign through another generator.
/// </remarks>
public static class DeviceCertificateFactory
{
    public const string AgentUriPrefix = "urn:dalvoza:agent:";
    public const string EntraDeviceUriPrefix = "urn:dalvoza:entra-device:";
    public const int MaxDeviceNameLength = 63;

    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

    /// <summary>Issues a client certificate for <paramref name="subjectPublicKeyInfo"/>.</summary>
    /// <param name="authority">
    /// The certificate that will sign the result: the result's issuer is this certificate's
    /// subject and its AKI is this key.
    /// </param>
    /// <param name="signer">Signs the request; the caller states the
    /// <paramref name="hashAlgorithm"/> it signs with.</param>
    /// <param name="subjectPublicKeyInfo">The agent's public key, DER-encoded.</param>
    public static X509Certificate2 Create(
        X509Certificate2 authority,
        X509SignatureGenerator signer,
        HashAlgorithmName hashAlgorithm,
        ReadOnlySpan<byte> subjectPublicKeyInfo,
        DeviceCertificateSubject subject,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(signer);
        if (subject.AgentId == Guid.Empty)
        {
            throw new ArgumentException("An agent identifier is required.", nameof(subject));
        }

        var deviceName = NormalizeDeviceName(subject.DeviceName)
            ?? throw new ArgumentException("The device name is not a usable host name.", nameof(subject));
        // Checked before the cap below, so a period that the issuer's end later shortens to
        // nothing is not caught here.
        if (notAfter <= notBefore)
        {
            throw new ArgumentException("The validity period is empty.", nameof(notAfter));
        }

        // A certificate that outlives the CA cannot verify; cap at the issuer rather than fail.
        var issuerEnd = new DateTimeOffset(authority.NotAfter.ToUniversalTime());
        // Only the end is capped; a notBefore past the issuer's end is not checked here.
        if (notAfter > issuerEnd)
        {
            notAfter = issuerEnd;
        }

        var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);

        var subjectName = new X500DistinguishedNameBuilder();
        // The common name is the first label only, e.g. "build-07.lab.local" gives "build-07"; the
        // full name goes in the DNS SAN.
        subjectName.AddCommonName(deviceName.Split('.')[0]);

        var request = new CertificateRequest(
            subjectName.Build(),
            publicKey,
            hashAlgorithm)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true),
            },
        };

        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(ClientAuthenticationOid) }, critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(
            publicKey, critical: false));
        request.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));

        // DNS name and agent identity URI are separate SANs: DNS is what TLS names, the URI is
        // how a certificate maps back to an agent identifier.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(deviceName);
        san.AddUri(new Uri(AgentUriPrefix + subject.AgentId.ToString("D")));
        // A null or empty device id adds no URI, so readers must treat the second URI as optional.
        if (subject.EntraDeviceId is { } deviceId && deviceId != Guid.Empty)
        {
            san.AddUri(new Uri(EntraDeviceUriPrefix + deviceId.ToString("D")));
        }

        request.CertificateExtensions.Add(san.Build(critical: false));

        // Positive serial whose leading byte is never zero.
        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the DER INTEGER positive; setting the low bit makes the first
        // byte at least 0x01, so the encoding needs no leading zero and keeps all 16 bytes.
        serial[0] &= 0x7F;
        serial[0] |= 0x01;

        return request.Create(authority.SubjectName, signer, notBefore, notAfter, serial);
    }

    /// <summary>The agent identifier an agent certificate asserts, if it asserts one.</summary>
    public static bool TryReadAgentId(X509Certificate2 certificate, out Guid agentId)
    {
        agentId = Guid.Empty;
        foreach (var uri in ReadUris(certificate))
        {
            // Ordinal and exact "D" format: only the hyphenated form Create writes matches; the
            // first matching URI wins.
            if (uri.StartsWith(AgentUriPrefix, StringComparison.Ordinal)
                && Guid.TryParseExact(uri.AsSpan(AgentUriPrefix.Length), "D", out agentId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every URI SAN (at most sixteen), read directly from the raw subject alternative name
    /// extension; empty when the extension is absent or malformed.
    /// </summary>
    public static IReadOnlyList<string> ReadUris(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var extension = certificate.Extensions["2.5.29.17"];
        if (extension is null)
        {
            return [];
        }

        var uris = new List<string>();
        try
        {
            var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
            var sequence = reader.ReadSequence();
            // Trailing bytes after the sequence count as malformed and yield an empty list.
            reader.ThrowIfNotEmpty();

            // GeneralName ::= [6] IA5String (uniformResourceIdentifier)
            var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
            // The cap of sixteen counts URIs only; other name types are skipped without limit.
            while (sequence.HasData && uris.Count < 16)
            {
                if (sequence.PeekTag() == uriTag)
                {
                    uris.Add(sequence.ReadCharacterString(UniversalTagNumber.IA5String, uriTag));
                    continue;
                }

                // Skips any non-URI GeneralName (DNS, IP and so on) whole, so the next tag read is
                // the following entry.
                sequence.ReadEncodedValue();
            }
        }
        catch (AsnContentException)
        {
            // A partly read list is dropped, not returned: malformed input never yields some of
            // its URIs.
            return [];
        }

        return uris;
    }

    /// <summary>Lower-cases and validates a device name; null when it is not usable.</summary>
    public static string? NormalizeDeviceName(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }

        // One trailing dot is stripped as the root, e.g. "Host.Example." becomes "host.example".
        var normalized = deviceName.Trim().TrimEnd('.').ToLowerInvariant();
        // 253 is the longest DNS name written without its trailing dot.
        if (normalized.Length > 253)
        {
            return null;
        }

        foreach (var label in normalized.Split('.'))
        {
            // Labels are ASCII letters, digits and hyphens, not starting or ending with a hyphen;
            // an empty label also rejects "a..b".
            if (label.Length is 0 or > MaxDeviceNameLength
                || label[0] == '-'
                || label[^1] == '-'
                || !label.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                return null;
            }
        }

        return normalized;
    }
}
