using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// What a file's signing says: the verdict ("Valid", "Invalid", "None" or "Unknown"), where it
/// came from ("Embedded" or "Catalog"; null when unsigned or unread), and the signer's chain as
/// far as the file shows it, signer first.
/// </summary>
internal sealed record SigningEvidence(string Signature, string? Source, IReadOnlyList<TrustCertificate> Chain);

/// <summary>
/// Reads a PE file's signing evidence: the embedded Authenticode signature through
/// <see cref="EmbeddedSignatureReader"/>, verified by the system's trust provider, and, for a file
/// with none, the system catalogs looked up by its Authenticode hash from
/// <see cref="AuthenticodeHasher"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SigningEvidenceReader
{
    internal static SigningEvidence Read(string path)
    {
        var signer = EmbeddedSignatureReader.Read(path);
        if (signer is not null)
            return new SigningEvidence(Verify(path), "Embedded", Chain(signer));

        (string Sha256, string SignedSha1)? hashes;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            hashes = AuthenticodeHasher.Compute(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SigningEvidence("Unknown", null, []);
        }

        // Not a PE file, or one that changed while it was read: nothing can be said.
        if (hashes is not { } hash)
            return new SigningEvidence("Unknown", null, []);

        return InCatalog(hash.Sha256, hash.SignedSha1) switch
        {
            true => new SigningEvidence("Valid", "Catalog", []),
            false => new SigningEvidence("None", null, []),
            null => new SigningEvidence("Unknown", null, [])
        };
    }

    /// <summary>The embedded signature checked by the registered trust provider; Unknown where there is none.</summary>
    private static string Verify(string path)
    {
        try
        {
            return PersistenceInventoryHandler.VerifyEmbedded(path);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Signer, then its issuer. The issuer is named Root when the machine's root store holds it,
    /// which is also the only place that can say so.
    /// </summary>
    internal static IReadOnlyList<TrustCertificate> Chain(EmbeddedSigner signer)
    {
        var chain = new List<TrustCertificate>
        {
            new() { Role = TrustCertificateRoles.Signer, Subject = signer.Publisher ?? string.Empty, Issuer = signer.Issuer ?? string.Empty, TbsHash = signer.PublisherTbsHash }
        };

        // A self-signed signer is its own issuer and is listed once.
        if (signer.IssuerTbsHash is null || string.Equals(signer.IssuerTbsHash, signer.PublisherTbsHash, StringComparison.OrdinalIgnoreCase))
            return chain;

        var inRoot = InRootStore(signer.IssuerTbsHash);
        chain.Add(new TrustCertificate
        {
            Role = inRoot == true ? TrustCertificateRoles.Root : TrustCertificateRoles.Intermediate,
            Subject = signer.Issuer ?? string.Empty,
            TbsHash = signer.IssuerTbsHash,
            InRootStore = inRoot
        });
        return chain;
    }

    private static bool? InRootStore(string tbsHash)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            foreach (var certificate in store.Certificates)
            {
                using (certificate)
                {
                    if (string.Equals(EmbeddedSignatureReader.TbsHash(certificate), tbsHash, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a system catalog lists the file by its SHA-256 or, for older catalogs, its SHA-1
    /// Authenticode hash; null when the catalogs cannot be asked.
    /// </summary>
    private static bool? InCatalog(string sha256, string sha1)
    {
        try
        {
            return Listed("SHA256", Convert.FromHexString(sha256)) || Listed(null, Convert.FromHexString(sha1));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static bool Listed(string? algorithm, byte[] hash)
    {
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
            return false;

        try
        {
            var catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, (uint)hash.Length, 0, IntPtr.Zero);
            if (catalog == IntPtr.Zero)
                return false;

            CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
            return true;
        }
        finally
        {
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string? hashAlgorithm,
        IntPtr strongHashPolicy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashLength, uint flags,
        IntPtr previousCatalog);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catalog, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);
}
