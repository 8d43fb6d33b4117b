using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Models;
using Dalvoza.Services.Fleet;

namespace Dalvoza.Services;

/// <summary>
/// Checks one file on this machine: that it exists, that it is the file an event names (SHA-256),
/// and that its embedded Authenticode signature is intact (the signature verifies and the PE image
/// digest it signs matches the file). A verified file yields the signer with the TBS hashes an App
/// Control rule pins. Catalog signing is not checked here; such a file reads as Unsigned.
/// </summary>
public static class LocalFileVerifier
{
    private const ushort WinCertTypePkcsSignedData = 0x0002;

    public static LocalVerificationResult Verify(string path, string? expectedSha256 = null, DateTime? asOf = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new LocalVerificationResult(LocalVerificationStatus.NotFound, $"No file at {path}.", null, path);

            var bytes = File.ReadAllBytes(path);
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.IsNullOrWhiteSpace(expectedSha256) &&
                !string.Equals(sha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new LocalVerificationResult(LocalVerificationStatus.HashMismatch,
                    $"{path} has the same name but a different SHA-256 ({sha256}), so it is not the file in the event.", null, path, sha256);
            }

            var result = CheckSignature(bytes, path, sha256, asOf);
            return WithVersionInfo(result, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LocalVerificationResult(LocalVerificationStatus.Error, $"{path} could not be read: {ex.Message}", null, path);
        }
    }

    private static LocalVerificationResult CheckSignature(byte[] file, string path, string sha256, DateTime? asOf)
    {
        var layout = ReadLayout(file);
        if (layout is null || layout.Value.CertSize == 0)
            return new LocalVerificationResult(LocalVerificationStatus.Unsigned,
                "The file carries no embedded signature (a catalog signature is not checked here).", null, path, sha256);

        var (checksumOffset, certEntryOffset, certOffset, certSize) = layout.Value;
        SignedCms cms;
        try
        {
            cms = DecodeCertificateTable(file.AsSpan((int)certOffset, (int)certSize))
                  ?? throw new CryptographicException("The certificate table holds no PKCS#7 signature.");
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException ex)
        {
            return new LocalVerificationResult(LocalVerificationStatus.SignatureInvalid, "The embedded signature does not verify: " + ex.Message, null, path, sha256);
        }

        // The signature covers a digest of the PE image; the file must still hash to it.
        var (algorithm, signedDigest) = ReadIndirectDigest(cms.ContentInfo.Content);
        using var hash = IncrementalHash.CreateHash(algorithm);
        hash.AppendData(file, 0, (int)checksumOffset);
        hash.AppendData(file, (int)checksumOffset + 4, (int)(certEntryOffset - checksumOffset - 4));
        hash.AppendData(file, (int)certEntryOffset + 8, (int)(certOffset - certEntryOffset - 8));
        var tail = certOffset + certSize;
        if (tail < file.Length) hash.AppendData(file, (int)tail, (int)(file.Length - tail));
        if (!hash.GetHashAndReset().AsSpan().SequenceEqual(signedDigest))
            return new LocalVerificationResult(LocalVerificationStatus.SignatureInvalid,
                "The file was changed after it was signed: its contents no longer match the signature.", null, path, sha256);

        var leaf = cms.SignerInfos[0].Certificate;
        if (leaf is null)
            return new LocalVerificationResult(LocalVerificationStatus.SignatureInvalid, "The signature names no signing certificate.", null, path, sha256);
        var issuer = FindIssuer(leaf, cms.Certificates, asOf);

        var signer = new AdvancedHuntingSigner
        {
            PublisherName = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            PublisherTBSHash = EmbeddedSignatureReader.TbsHash(leaf),
            IssuerName = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            IssuerTBSHash = issuer is null ? null : EmbeddedSignatureReader.TbsHash(issuer),
            Source = SignerSource.LiveVerification,
            VerifiedAtUtc = DateTime.UtcNow,
            VerifiedOnDevice = Environment.MachineName
        };
        return new LocalVerificationResult(LocalVerificationStatus.Verified,
            $"Signed by {signer.PublisherName} (issued by {signer.IssuerName}); the signature matches the file.", signer, path, sha256);
    }

    /// <summary>Offsets the Authenticode digest leaves out, or null when the bytes are not a PE image.</summary>
    private static (long ChecksumOffset, long CertEntryOffset, long CertOffset, long CertSize)? ReadLayout(byte[] file)
    {
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z') return null;
        var pe = BitConverter.ToInt32(file, 0x3C);
        if (pe <= 0 || pe + 24 + 2 > file.Length || BitConverter.ToUInt32(file, pe) != 0x00004550) return null;
        var optional = pe + 24;
        var magic = BitConverter.ToUInt16(file, optional);
        var directories = magic switch { 0x10B => optional + 96, 0x20B => optional + 112, _ => -1 };
        if (directories < 0) return null;
        var certEntry = directories + 4 * 8;
        if (certEntry + 8 > file.Length) return null;
        long certOffset = BitConverter.ToUInt32(file, certEntry);
        long certSize = BitConverter.ToUInt32(file, certEntry + 4);
        if (certSize > 0 && (certOffset < certEntry + 8 || certOffset + certSize > file.Length)) return null;
        return (optional + 64, certEntry, certOffset, certSize);
    }

    private static SignedCms? DecodeCertificateTable(ReadOnlySpan<byte> table)
    {
        var offset = 0;
        while (offset + 8 <= table.Length)
        {
            var length = BitConverter.ToInt32(table.Slice(offset, 4));
            var type = BitConverter.ToUInt16(table.Slice(offset + 6, 2));
            if (length < 8 || length > table.Length - offset) return null;
            if (type == WinCertTypePkcsSignedData)
            {
                var blob = table.Slice(offset + 8, length - 8).ToArray();
                var encoded = new AsnReader(blob, AsnEncodingRules.BER).ReadEncodedValue();
                var cms = new SignedCms();
                cms.Decode(encoded.Span);
                return cms.SignerInfos.Count == 0 ? null : cms;
            }
            offset += (length + 7) & ~7;
        }
        return null;
    }

    /// <summary>The digest algorithm and value in SpcIndirectDataContent (data, DigestInfo).</summary>
    private static (HashAlgorithmName Algorithm, byte[] Digest) ReadIndirectDigest(byte[] content)
    {
        var indirect = new AsnReader(content, AsnEncodingRules.BER).ReadSequence();
        indirect.ReadEncodedValue();
        var digestInfo = indirect.ReadSequence();
        var algorithm = digestInfo.ReadSequence().ReadObjectIdentifier();
        var digest = digestInfo.ReadOctetString();
        return (algorithm switch
        {
            "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256
        }, digest);
    }

    private static X509Certificate2? FindIssuer(X509Certificate2 leaf, X509Certificate2Collection certificates, DateTime? asOf)
    {
        foreach (var candidate in certificates)
        {
            if (candidate.SubjectName.RawData.AsSpan().SequenceEqual(leaf.IssuerName.RawData) &&
                !candidate.RawData.AsSpan().SequenceEqual(leaf.RawData))
                return candidate;
        }
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.ChainPolicy.VerificationTime = asOf ?? DateTime.Now;
            chain.ChainPolicy.ExtraStore.AddRange(certificates);
            chain.Build(leaf);
            return chain.ChainElements.Count > 1 ? chain.ChainElements[1].Certificate : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static LocalVerificationResult WithVersionInfo(LocalVerificationResult result, string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return result with
            {
                OriginalFileName = Blank(info.OriginalFilename),
                FileVersion = Blank(info.FileVersion),
                ProductName = Blank(info.ProductName),
                InternalName = Blank(info.InternalName)
            };
        }
        catch (Exception)
        {
            return result;
        }
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
