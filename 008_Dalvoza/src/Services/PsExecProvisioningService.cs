/*
 * Fetches the PSTools archive into a temp file, extracts one PsExec executable into a private
 * staging folder, and accepts it only after three checks pass: WinVerifyTrust must return zero,
 * the signer certificate's subject organization must equal "Microsoft Corporation" exactly, and
 * the root of the built chain must name Microsoft. Only a file that passes all three is moved into
 * the Program Files tools folder. Every failure becomes a DownloadOutcome with Success false and a
 * readable message rather than an exception. The temp zip and staging folder are removed in a
 * finally block whatever the result.
 */
namespace Dalvoza.Services;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Downloads PsExec from Microsoft Sysinternals. PsExec is an executable, so it is
/// Authenticode-verified and checked to be Microsoft's before it is accepted.
/// </summary>
public static class PsExecProvisioningService
{
    /// <summary>
    /// The download and documentation addresses are public so callers can display them; only
    /// DownloadUrl is fetched here.
    /// </summary>
    public const string DownloadUrl = "https://download.sysinternals.com/files/PSTools.zip";
    public const string LicenseUrl = "https://learn.microsoft.com/en-us/sysinternals/license-terms";
    public const string PsExecDocsUrl = "https://learn.microsoft.com/en-us/sysinternals/downloads/psexec";

    /// <summary>
    /// Where the download is installed: a Tools folder under Program Files.
    /// </summary>
    public static string DefaultInstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "Dalvoza", "Tools");

    /// <summary>
    /// Downloads PSTools.zip, extracts the matching architecture of PsExec, verifies its
    /// Authenticode signature, and writes it into <see cref="DefaultInstallFolder"/>.
    /// </summary>
    public static async Task<DownloadOutcome> DownloadAsync(
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Both paths start null so the finally block deletes only what was actually created, even
        // when an early step throws.
        string? tempZip = null;
        string? stagingDir = null;
        try
        {
            progress?.Report("Downloading PSTools.zip from download.sysinternals.com...");

            // A GUID in the name keeps repeated or concurrent downloads from sharing one temp
            // file.
            tempZip = Path.Combine(Path.GetTempPath(), $"PSTools_{Guid.NewGuid():N}.zip");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Dalvoza");
                // ResponseHeadersRead lets the status be checked before the body is streamed
                // straight to disk instead of buffered in memory.
                using var response = await http.GetAsync(DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which the handler below
                // reports as an unreachable host.
                response.EnsureSuccessStatusCode();
                await using var netStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // Both streams are disposed when this block closes, so the zip is complete and
                // unlocked before ZipFile.OpenRead reads it.
                await using var fileStream = File.Create(tempZip);
                await netStream.CopyToAsync(fileStream, ct).ConfigureAwait(false);
            }

            progress?.Report("Extracting PsExec...");
            // Prefer the architecture Windows itself is running; fall back to plain PsExec.exe.
            var wanted = Environment.Is64BitOperatingSystem
                ? new[] { "PsExec64.exe", "PsExec.exe" }
                : new[] { "PsExec.exe" };

            // Extraction goes to a fresh temp folder rather than the install folder, so an
            // unverified binary never lands where it would be run.
            stagingDir = Path.Combine(Path.GetTempPath(), $"Dalvoza_PsExec_{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDir);

            string? chosenSource = null;
            string? chosenName = null;
            using (var zip = ZipFile.OpenRead(tempZip))
            {
                // The order of wanted decides the pick: on a 64-bit OS PsExec64.exe wins when
                // present, else PsExec.exe; only the first match is extracted. Entries are matched
                // by file name case-insensitively, so one inside a subfolder of the zip still
                // matches.
                foreach (var name in wanted)
                {
                    var entry = zip.Entries.FirstOrDefault(e =>
                        string.Equals(Path.GetFileName(e.FullName), name, StringComparison.OrdinalIgnoreCase));
                    if (entry is null) continue;
                    var dest = Path.Combine(stagingDir, name);
                    entry.ExtractToFile(dest, overwrite: true);
                    chosenSource = dest;
                    chosenName = name;
                    break;
                }
            }

            // Reached when none of the wanted names occurs anywhere in the archive.
            if (chosenSource is null || chosenName is null)
                return new DownloadOutcome(false, null,
                    "The archive downloaded but contained no PsExec executable.");

            progress?.Report("Verifying the Authenticode signature...");
            // The staged copy is verified and then moved, so the installed file is the same file
            // that was checked.
            var (trusted, detail) = VerifyMicrosoftSignature(chosenSource);
            if (!trusted)
                return new DownloadOutcome(false, null,
                    "The downloaded file was rejected because its signature could not be verified: " + detail);

            Directory.CreateDirectory(DefaultInstallFolder);
            var finalPath = Path.Combine(DefaultInstallFolder, chosenName);
            // overwrite replaces an earlier install of the same name; this runs only after
            // verification succeeded.
            File.Move(chosenSource, finalPath, overwrite: true);

            return new DownloadOutcome(true, finalPath,
                "PsExec installed to " + finalPath + ". " + detail);
        }
        catch (OperationCanceledException)
        {
            // HttpClient's three-minute timeout surfaces as TaskCanceledException, a subclass of
            // OperationCanceledException, so a timeout also lands here and reports as cancelled.
            return new DownloadOutcome(false, null, "Download cancelled.");
        }
        catch (HttpRequestException ex)
        {
            return new DownloadOutcome(false, null,
                "Could not reach download.sysinternals.com: " + ex.Message
                + " Many managed networks block this host; you can download PSTools.zip manually and"
                + " point the PsExec path at it.");
        }
        catch (Exception ex)
        {
            return new DownloadOutcome(false, null, "Download failed: " + ex.Message);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the outcome already being
            // returned.
            if (tempZip is not null) { try { File.Delete(tempZip); } catch { } }
            if (stagingDir is not null) { try { Directory.Delete(stagingDir, recursive: true); } catch { } }
        }
    }

    /// <summary>
    /// Verifies an executable's Authenticode signature and that its publisher is Microsoft.
    /// </summary>
    public static (bool Success, string Message) VerifyMicrosoftSignature(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return (false, "File not found.");

            // Zero means the signature and chain passed the generic verify policy with no UI; any
            // other status is turned into text by DescribeTrustError.
            var trust = WinVerifyTrust(filePath);
            if (trust != 0)
                return (false, DescribeTrustError(trust));

            // Chain trust does not by itself prove the publisher; that is the actual defence
            // against a binary signed by any other CA's certificate.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // Only the first O= component of the subject is compared, exactly and
            // case-sensitively.
            if (!SubjectOrganizationIs(cert, "Microsoft Corporation"))
                return (false, "Signature is valid but the publisher is unexpected: " + cert.Subject);
            if (!ChainsToMicrosoftRoot(cert, out var root))
                return (false, "Signature is valid but does not chain to a Microsoft root: " + root);

            return (true, "Authenticode signature verified (Microsoft Corporation).");
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // CreateFromSignedFile throws this when the file carries no readable signature; it
            // must precede the general handler to be reached.
            return (false, "The file is not Authenticode signed.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Splits the subject on commas and decides on the first O= part, with quotes trimmed: "CN=X,
    /// O=\"Microsoft Corporation\", C=US" gives true, and a subject with no O= part gives false.
    /// </summary>
    private static bool SubjectOrganizationIs(X509Certificate2 cert, string expected)
    {
        foreach (var part in cert.Subject.Split(','))
        {
            var kv = part.Trim();
            if (kv.StartsWith("O=", StringComparison.OrdinalIgnoreCase))
                return string.Equals(kv[2..].Trim().Trim('"'), expected, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Whether the chain's root is a Microsoft root, checked by subject rather than by
    /// thumbprint.
    /// </summary>
    private static bool ChainsToMicrosoftRoot(X509Certificate2 cert, out string detail)
    {
        // An out parameter must be assigned on every path, including the exception path.
        detail = "";
        try
        {
            using var chain = new X509Chain();
            // This build only identifies the root: revocation is not checked and expired
            // certificates are tolerated, so old but validly signed binaries still resolve their
            // root.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                                                | X509VerificationFlags.IgnoreCtlNotTimeValid
                                                | X509VerificationFlags.IgnoreNotTimeNested;
            // The return value of Build is not used; the elements it produced are inspected either
            // way.
            chain.Build(cert);
            if (chain.ChainElements.Count == 0)
            {
                detail = "the certificate chain could not be built";
                return false;
            }
            // The last element is the topmost certificate reached. The root is accepted when its
            // O= is Microsoft Corporation or its subject contains either root authority name
            // anywhere, ignoring case.
            var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            detail = root.Subject;
            return SubjectOrganizationIs(root, "Microsoft Corporation")
                || root.Subject.IndexOf("Microsoft Root Certificate Authority", StringComparison.OrdinalIgnoreCase) >= 0
                || root.Subject.IndexOf("Microsoft Root Authority", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Maps a handful of WinVerifyTrust statuses to messages; any other value is shown as eight hex
    /// digits, so a status of -1 becomes "0xFFFFFFFF".
    /// </summary>
    private static string DescribeTrustError(int status) => status switch
    {
        unchecked((int)0x80096010) => "The file's digital signature does not match its contents.",
        unchecked((int)0x800B0100) => "The file is not signed.",
        unchecked((int)0x800B0101) => "The signing certificate has expired and no valid timestamp was found.",
        unchecked((int)0x800B0109) => "The signing certificate chains to an untrusted root.",
        unchecked((int)0x800B010C) => "The signing certificate was explicitly distrusted.",
        _ => $"Signature verification failed (0x{status:X8}).",
    };

    // ---------------------------------------------------------------
    // WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2)
    // ---------------------------------------------------------------

    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// PsExecPath is set only when Success is true; Message is always filled for display.
    /// </summary>
    public sealed record DownloadOutcome(bool Success, string? PsExecPath, string Message);

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// WINTRUST_DATA refers to the file info by pointer, so the file info is marshalled into
    /// unmanaged memory that must outlive the native call.
    /// </summary>
    private static int WinVerifyTrust(string filePath)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // false because the block is freshly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(fileInfo, filePtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = null,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                dwUIContext = 0,
            };

            // The action GUID is copied to a local because it is passed by ref and a static
            // readonly field cannot be.
            var action = WintrustActionGenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            // DestroyStructure releases the path string that StructureToPtr allocated, before the
            // block itself is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Sequential layout with Unicode strings keeps field order and LPWStr paths matching the
    /// native structure byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        /// <summary>
        /// Set to the marshalled size of the structure so the native side knows how many bytes it
        /// received.
        /// </summary>
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// With the state action set to ignore, WinVerifyTrust keeps no state handle, so no second call
    /// is needed to close one.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;
    private const uint WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
}
