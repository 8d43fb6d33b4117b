/*
 * Reads a one-time enrollment secret from a text file and removes the file once the secret has
 * been used. TryRead returns the trimmed text only when it is 1 to 512 characters long. It first
 * logs a warning, without refusing the secret, when the file's ACL holds any allow rule for
 * Everyone, Authenticated Users or Users. Consume overwrites a file of 512 bytes or less with '0'
 * characters of the same length and then deletes it. I/O and access failures are logged, and the
 * methods then return null or nothing.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

[SupportedOSPlatform("windows")]
public sealed class FileEnrollmentSecretStore : IEnrollmentSecretStore
{
    /// <summary>
    /// TryRead applies this limit to characters after trimming, while Consume applies it to the
    /// file length in bytes.
    /// </summary>
    private const int MaxSecretLength = 512;

    private readonly string _filePath;
    private readonly IFleetLog _log;

    public FileEnrollmentSecretStore(string filePath, IFleetLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _log = log;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza", "fleet", "enrollment.secret");

    public string FilePath => _filePath;

    public string? TryRead()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            // Advisory only: the secret is still returned after the warning.
            TryWarnIfWorldReadable();

            // Trimming drops surrounding whitespace, including a trailing newline, before the
            // length check; for example, "abc\r\n" gives "abc" with a length of 3.
            var secret = File.ReadAllText(_filePath).Trim();
            if (secret.Length == 0 || secret.Length > MaxSecretLength)
            {
                _log.Write(FleetLogLevel.Warning, "Fleet enrollment secret file is empty or implausibly large.");
                return null;
            }

            return secret;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log.Write(FleetLogLevel.Warning, $"Could not read the fleet enrollment secret at '{LogSanitizer.Sanitize(_filePath)}'.", exception);
            return null;
        }
    }

    public void Consume()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return;
            }

            // Overwrite with zeros before unlink. Additional file system redundancy (copy-on-write
            // SAN snapshots, VSS history) could still hold the old value; the overwrite reduces the
            // exposure window and is the best we can do at the user-mode level.
            var length = new FileInfo(_filePath).Length;
            // A file over 512 bytes skips the overwrite but is still deleted; the bound also keeps
            // the cast to int in range.
            if (length is > 0 and <= MaxSecretLength)
            {
                // ASCII '0' characters written with WriteAllText's default UTF-8 encoding come to
                // exactly length bytes, the same size as the original.
                File.WriteAllText(_filePath, new string('0', (int)length));
            }

            File.Delete(_filePath);
            _log.Write(FleetLogLevel.Info, "Fleet enrollment secret consumed and removed.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the overwrite throws, the delete is skipped as well.
            _log.Write(FleetLogLevel.Warning, "Fleet enrollment succeeded but the secret file could not be removed. Delete it manually.", exception);
        }
    }

    private void TryWarnIfWorldReadable()
    {
        try
        {
            var fileInfo = new FileInfo(_filePath);
            var acl = fileInfo.GetAccessControl();
            // Explicit and inherited rules are both checked, with identities resolved as SIDs so
            // the well-known checks below can be applied.
            var rules = acl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow)
                {
                    continue;
                }

                if (rule.IdentityReference is not SecurityIdentifier sid)
                {
                    continue;
                }

                // Any allow rule for these groups triggers the warning, whatever rights it grants.
                if (sid.IsWellKnown(WellKnownSidType.WorldSid)
                    || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid)
                    || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
                {
                    _log.Write(FleetLogLevel.Warning, "The fleet enrollment secret file is readable by non-administrators. Restrict it to SYSTEM and Administrators.");
                    // One warning per read is enough, so the scan stops at the first match.
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // A failed inspection is logged at Info, and the read still goes ahead.
            _log.Write(FleetLogLevel.Info, "Could not inspect the fleet enrollment secret ACL.", exception);
        }
    }
}
