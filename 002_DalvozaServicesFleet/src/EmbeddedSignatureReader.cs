/*
 * Extracts the publisher and issuer of a PE file's embedded Authenticode signature. A path or
 * stream is opened and AuthenticodeHasher.ReadLayout locates the certificate table. The table is
 * walked entry by entry to the first PKCS signed-data blob, which is decoded as CMS to find the
 * signing certificate and its issuer. Names are cleaned, and the to-be-signed part of each
 * certificate is hashed with the algorithm its own signature uses. Failures along the way yield
 * null rather than an exception.
 */
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The TbsHash fields are uppercase hex digests of each certificate's to-be-signed bytes; when the
/// leaf is self-issued, IssuerTbsHash is the leaf's own hash.
/// </summary>
internal sealed record EmbeddedSigner(string Publisher, string Issuer, string PublisherTbsHash, string IssuerTbsHash);

internal static class EmbeddedSignatureReader
{
    /// <summary>
    /// Upper bound on the certificate table, checked before its buffer is allocated, so a file
    /// whose directory claims a huge size returns null instead of allocating that much.
    /// </summary>
    internal const int MaxCertificateTableSize = 8 * 1024 * 1024;
    private const ushort WinCertTypePkcsSignedData = 0x0002;

    internal static EmbeddedSigner? Read(string path)
    {
        // The share flags let the file be read while other processes hold it open for writing or
        // deletion; open and access errors become null.
        try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return Read(stream); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static EmbeddedSigner? Read(Stream stream)
    {
        var layout = AuthenticodeHasher.ReadLayout(stream);
        // No table, an unreadable layout or a table over the cap all mean no signer.
        if (layout is null || !layout.HasCertificateTable || layout.CertificateTableSize > MaxCertificateTableSize) return null;
        try
        {
            var table = new byte[layout.CertificateTableSize];
            stream.Position = layout.CertificateTableOffset;
            // A short read means the file ends before the offset plus size the layout claims, so
            // it returns null instead of parsing a partly filled buffer.
            if (stream.ReadAtLeast(table, table.Length, throwOnEndOfStream: false) != table.Length) return null;
            return FromCertificateTable(table);
        }
        catch (IOException) { return null; }
    }

    internal static EmbeddedSigner? FromCertificateTable(ReadOnlySpan<byte> table)
    {
        var offset = 0;
        // Each entry has an 8-byte header: a 4-byte length that counts the header itself, a 2-byte
        // revision at offset 4 and a 2-byte type at offset 6.
        while (offset + 8 <= table.Length)
        {
            var length = BitConverter.ToInt32(table.Slice(offset, 4));
            var type = BitConverter.ToUInt16(table.Slice(offset + 6, 2));
            // A length that can't cover its own header or runs past the table ends the walk,
            // because the position of any later entry depends on it.
            if (length < 8 || length > table.Length - offset) return null;
            // Only the first signed-data entry is decoded; entries of other types are skipped.
            if (type == WinCertTypePkcsSignedData) return FromSignedData(table.Slice(offset + 8, length - 8));
            // Entries start on 8-byte boundaries, so the length is rounded up: 13 becomes (13 + 7)
            // & ~7 = 16.
            offset += (length + 7) & ~7;
        }

        return null;
    }

    internal static EmbeddedSigner? FromSignedData(ReadOnlySpan<byte> blob)
    {
        try
        {
            var copy = blob.ToArray();
            // The blob may carry padding after the signature, so only the first BER value is kept
            // and handed to SignedCms; the array copy gives AsnReader the memory it needs.
            var encoded = new AsnReader(copy, AsnEncodingRules.BER).ReadEncodedValue();
            var message = new SignedCms();
            message.Decode(encoded.Span);
            if (message.SignerInfos.Count == 0) return null;
            // Only the first signer is used; when its certificate isn't resolved, the embedded
            // certificates are searched by issuer and serial number.
            var leaf = message.SignerInfos[0].Certificate ?? FindSigner(message);
            if (leaf is null) return null;
            var issuer = FindIssuer(leaf, message.Certificates);
            return new EmbeddedSigner(
                Name(leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: false)),
                Name(leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: true)),
                TbsHash(leaf),
                issuer is null ? null : TbsHash(issuer));
        }
        catch (Exception) { return null; }
    }

    internal static string? TbsHash(X509Certificate2 certificate)
    {
        try
        {
            // A certificate is a SEQUENCE of tbsCertificate, algorithm and signature; entering the
            // outer sequence and reading one encoded value yields the tbsCertificate bytes with
            // their own tag and length.
            var tbs = new AsnReader(certificate.RawData, AsnEncodingRules.DER).ReadSequence().ReadEncodedValue();
            // The digest matches the hash the certificate's signature algorithm uses; a missing
            // OID throws and ends in null.
            return Convert.ToHexString(TbsAlgorithm(certificate.SignatureAlgorithm.Value!) switch
            {
                "SHA384" => SHA384.HashData(tbs.Span),
                "SHA512" => SHA512.HashData(tbs.Span),
                "SHA1" => SHA1.HashData(tbs.Span),
                _ => SHA256.HashData(tbs.Span),
            });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Maps the listed RSA, DSA and ECDSA signature OIDs to their hash name; any other OID, SHA-256
    /// ones included, falls back to SHA256.
    /// </summary>
    internal static string TbsAlgorithm(string signatureAlgorithmOid) => signatureAlgorithmOid switch
    {
        "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => "SHA384",
        "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => "SHA512",
        "1.2.840.113549.1.1.5" or "1.2.840.10040.4.3" or "1.2.840.10045.4.1" => "SHA1",
        _ => "SHA256",
    };

    private static X509Certificate2? FindSigner(SignedCms cms)
    {
        // Only issuer-and-serial identifiers are matched; a subject-key identifier finds nothing
        // and returns null.
        var identifier = cms.SignerInfos[0].SignerIdentifier;
        foreach (X509Certificate2 certificate in cms.Certificates)
        {
            if (identifier.Type == SubjectIdentifierType.IssuerAndSerialNumber
                && identifier.Value is X509IssuerSerial ids
                && string.Equals(certificate.SerialNumber, ids.SerialNumber, StringComparison.OrdinalIgnoreCase)
                && string.Equals(certificate.Issuer, ids.IssuerName, StringComparison.OrdinalIgnoreCase))
                return certificate;
        }

        return null;
    }

    private static X509Certificate2? FindIssuer(X509Certificate2 leaf, X509Certificate2Collection certificates)
    {
        // A self-issued leaf, compared on raw name bytes, is its own issuer.
        if (leaf.SubjectName.RawData.AsSpan().SequenceEqual(leaf.IssuerName.RawData)) return leaf;
        // Next comes an embedded certificate whose subject is the leaf's issuer, skipping a
        // byte-identical copy of the leaf.
        foreach (X509Certificate2 candidate in certificates)
            if (candidate.SubjectName.RawData.AsSpan().SequenceEqual(leaf.IssuerName.RawData)
                && !candidate.RawData.AsSpan().SequenceEqual(leaf.RawData))
                return candidate;

        try
        {
            using var chain = new X509Chain();
            // As a last resort a chain is built with revocation checks and downloads off, so only
            // the embedded certificates and the machine's stores are consulted; Build's result is
            // ignored and the element after the leaf, if any, is taken.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.ChainPolicy.ExtraStore.AddRange(certificates);
            chain.Build(leaf);
            // The issuer is re-created from raw bytes so the returned object is separate from the
            // chain that the using disposes.
            return chain.ChainElements.Count > 1 ? X509CertificateLoader.LoadCertificate(chain.ChainElements[1].Certificate.RawData) : null;
        }
        catch (CryptographicException) { return null; }
    }

    private static string? Name(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Outer whitespace is trimmed, then control characters are dropped: space, Foo, tab, Bar,
        // space becomes FooBar.
        var trimmed = new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
        // Longer names are cut to their first 200 characters.
        return trimmed.Length <= 200 ? trimmed : trimmed[..200];
    }
}
