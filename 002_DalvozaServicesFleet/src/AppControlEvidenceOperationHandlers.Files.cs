using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

internal static partial class AppControlEvidenceOperationHandlers
{
    /// <summary>
    /// GetApplicationFiles: the program files of one installed application, found by its Windows
    /// Installer components (<see cref="WindowsInstallerProductFiles"/>), its Store package or its
    /// Uninstall entry, each with its hashes, version information and signer.
    /// </summary>
    internal sealed class ApplicationFiles : IFleetParameterizedOperationHandler
    {
        private const FileSystemRights WriteRights =
            FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        private static readonly string[] Programs = [".exe", ".dll", ".sys", ".ocx", ".cpl", ".scr"];

        // Everyone, Authenticated Users, Users and Interactive: accounts that are not administrators.
        private static readonly string[] NonAdministrators = ["S-1-1-0", "S-1-5-11", "S-1-5-32-545", "S-1-5-4"];

        public string Operation => FleetOperations.GetApplicationFiles;

        public Task<string> ExecuteAsync(CancellationToken cancellationToken) => ExecuteAsync(null, cancellationToken);

        public Task<string> ExecuteAsync(string? parameters, CancellationToken cancellationToken) => Task.Run(() =>
        {
            var request = Valid(Parse<ApplicationFilesRequest>(parameters));
            return JsonSerializer.Serialize(request is null
                ? new ApplicationFilesResult { Reason = "The request does not name an application." }
                : Collect(request, cancellationToken), FleetJson.Options);
        }, cancellationToken);

        /// <summary>The request when it names an application within the limits; null otherwise.</summary>
        internal static ApplicationFilesRequest? Valid(ApplicationFilesRequest? request) =>
            request is not null && !string.IsNullOrWhiteSpace(request.Name)
            && new[] { request.Name, request.Publisher, request.ProductCode, request.PackageFamilyName }
                .All(text => text is null || text.Length <= ApplicationFilesRequest.MaxTextLength)
            && (request.ProductCode is null || Guid.TryParseExact(request.ProductCode, "B", out _))
            && (request.PackageFamilyName is null || request.PackageFamilyName.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
                ? request
                : null;

        private static ApplicationFilesResult Collect(ApplicationFilesRequest request, CancellationToken cancellationToken)
        {
            (string Folder, string FoundBy, string? Uninstaller)? found;
            try
            {
                found = Locate(request);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
            {
                return new ApplicationFilesResult { Reason = $"Where applications are installed could not be read: {ex.GetType().Name}." };
            }

            return found is { } at
                ? Scan(at.Folder, at.FoundBy, at.Uninstaller, cancellationToken)
                : new ApplicationFilesResult { Reason = "No folder was found for the application." };
        }

        private static (string, string, string?)? Locate(ApplicationFilesRequest request)
        {
            if (request.ProductCode is { } code && CommonFolder(WindowsInstallerProductFiles.KeyPathFolders(code)) is { } components)
                return (components, "The folders of its Windows Installer components.", null);

            var apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            if (request.PackageFamilyName is { } family && Directory.Exists(apps)
                && Directory.EnumerateDirectories(apps)
                    .Where(d => string.Equals(InstalledApplications.FromPackage(Path.GetFileName(d), string.Empty)?.PackageFamilyName, family, StringComparison.OrdinalIgnoreCase))
                    .Order(StringComparer.OrdinalIgnoreCase).LastOrDefault() is { } package)
                return (package, "The install folder of its Store package.", null);

            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hive.OpenSubKey(InstalledApplications.Uninstall);
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var key = uninstall!.OpenSubKey(name);
                    if (key?.GetValue("DisplayName") is not string display || !display.Trim().Equals(request.Name.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    if (request.Publisher is { } publisher && !publisher.Trim().Equals((key.GetValue("Publisher") as string)?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    // The system's own uninstaller (msiexec) is not the application's.
                    var uninstaller = PersistenceInventoryHandler.ResolveExecutable(key.GetValue("UninstallString") as string ?? string.Empty);
                    if (uninstaller?.StartsWith(Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase) == true) uninstaller = null;
                    if ((key.GetValue("InstallLocation") as string)?.Trim().Trim('"').TrimEnd('\\') is { Length: > 3 } location && Directory.Exists(location))
                        return (location, "The install location of its Uninstall entry.", uninstaller);
                    if (Path.GetDirectoryName(PersistenceInventoryHandler.ResolveExecutable((key.GetValue("DisplayIcon") as string ?? string.Empty).Split(',')[0]))
                        is { Length: > 3 } icon && Directory.Exists(icon))
                        return (icon, "The folder of its Uninstall entry's icon.", uninstaller);
                }
            }

            return null;
        }

        /// <summary>
        /// The folder the component folders share; the first of them when what they share is no
        /// deeper than a top-level folder such as Program Files.
        /// </summary>
        internal static string? CommonFolder(IReadOnlyList<string> folders)
        {
            if (folders.Count == 0) return null;
            var common = folders[0];
            foreach (var folder in folders)
            {
                while (common.Length > 0 && !folder.Equals(common, StringComparison.OrdinalIgnoreCase) && !folder.StartsWith(common + @"\", StringComparison.OrdinalIgnoreCase))
                    common = common[..Math.Max(0, common.LastIndexOf('\\'))];
            }

            return common.Count(c => c == '\\') >= 2 ? common : folders[0];
        }

        /// <summary>The program files under <paramref name="folder"/>, and the uninstaller, with the signers they carry.</summary>
        internal static ApplicationFilesResult Scan(string folder, string foundBy, string? uninstaller, CancellationToken cancellationToken)
        {
            var paths = Directory.EnumerateFiles(folder, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint
                })
                .Where(p => Programs.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .Take(ApplicationFilesResult.MaxFilesRead + 1).ToList();
            var targets = paths.Take(ApplicationFilesResult.MaxFilesRead).Select(p => (Path: p, Kind: "file")).ToList();
            if (uninstaller is not null && File.Exists(uninstaller))
            {
                targets.RemoveAll(t => t.Path.Equals(uninstaller, StringComparison.OrdinalIgnoreCase));
                targets.Add((uninstaller, "uninstall_exe"));
            }

            var signers = new List<ApplicationFileSigner>();
            var files = new List<ApplicationFileEntry>();
            foreach (var (path, kind) in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Inspect(path, kind, signers) is { } file) files.Add(file);
            }

            var shown = RedactPath(folder);
            var kept = Fit(files, list => new ApplicationFilesResult { Available = true, Located = true, Folder = shown, FoundBy = foundBy, Signers = signers, Files = list });
            return new ApplicationFilesResult
            {
                Available = true,
                Located = true,
                Folder = shown,
                FoundBy = foundBy,
                FilesInspected = files.Count,
                Truncated = paths.Count > ApplicationFilesResult.MaxFilesRead || kept.Count < files.Count,
                Signers = signers,
                Files = kept,
                UnsignedFiles = files.Count(f => f.Signer is null)
            };
        }

        private static ApplicationFileEntry? Inspect(string path, string kind, List<ApplicationFileSigner> signers)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
                var authenticode = AuthenticodeHasher.Compute(stream);
                var signer = EmbeddedSignatureReader.Read(stream);
                int? index = null;
                if (signer is not null)
                {
                    index = signers.FindIndex(s => s.PublisherTbsHash == signer.PublisherTbsHash && s.Publisher == signer.Publisher);
                    if (index < 0)
                    {
                        signers.Add(new ApplicationFileSigner
                        {
                            Publisher = signer.Publisher, Issuer = signer.Issuer, PublisherTbsHash = signer.PublisherTbsHash, IssuerTbsHash = signer.IssuerTbsHash
                        });
                        index = signers.Count - 1;
                    }

                    signers[index.Value] = signers[index.Value] with { Files = signers[index.Value].Files + 1 };
                }

                var version = FileVersionInfo.GetVersionInfo(path);
                return new ApplicationFileEntry
                {
                    Path = RedactPath(path)!,
                    Kind = kind,
                    OriginalFileName = version.OriginalFilename,
                    Product = version.ProductName,
                    Version = version.FileVersion,
                    Size = stream.Length,
                    Sha256 = sha256,
                    AuthenticodeSha256 = authenticode?.Sha256,
                    AuthenticodeSha1 = authenticode?.SignedSha1,
                    Signer = index,
                    UserWritable = UserWritable(path)
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static bool? UserWritable(string path)
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                return new FileInfo(path).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>()
                    .Any(r => r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & WriteRights) != 0
                        && NonAdministrators.Contains(r.IdentityReference.Value));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                return null;
            }
        }
    }
}
