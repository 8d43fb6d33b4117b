using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The Windows reading of one check target. Nothing here enumerates: it opens one named key,
/// value, file, or service.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsCustomCheckProbe : ICustomCheckProbe
{
    // Hashing walks the whole file, so it is bounded by size rather than trusted to be bounded by
    // its path. A file above the cap is reported as too large to hash rather than read.
    private const long MaxHashBytes = 512L * 1024 * 1024;

    public CustomCheckObservation ReadRegistry(string normalizedPath, string? valueName)
    {
        // The normalised path is taken to begin with "HKLM\", whose five characters are sliced
        // off. Only HKEY_LOCAL_MACHINE is opened.
        var subKey = normalizedPath["HKLM\\".Length..];
        // The 64-bit view is requested explicitly, so a 32-bit agent process reads the same keys
        // as a 64-bit one.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(subKey, writable: false);
        if (key is null)
        {
            return new CustomCheckObservation(false, null, null, null);
        }

        if (valueName is null)
        {
            return new CustomCheckObservation(true, "(key present)", null, null);
        }

        // The value is read raw, so an expandable string is reported as written rather than
        // rewritten by the environment of whatever account runs the agent.
        switch (key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames))
        {
            // A named value that is absent reports not present, even though its key exists.
            case null:
                return new CustomCheckObservation(false, null, null, null);
            case int i:
                // Only DWORD and QWORD values carry a Numeric, which the judge uses for
                // value-based comparison.
                return new CustomCheckObservation(true, i.ToString(CultureInfo.InvariantCulture), i, null);
            case long l:
                return new CustomCheckObservation(true, l.ToString(CultureInfo.InvariantCulture), l, null);
            case string s:
                return new CustomCheckObservation(true, s, null, null);
            case string[] many:
                return new CustomCheckObservation(true, string.Join("; ", many), null, null);
            case byte[] bytes:
                // Binary values are reported as hex, at most their first 64 bytes.
                return new CustomCheckObservation(true, Convert.ToHexString(bytes.Length > 64 ? bytes[..64] : bytes), null, null);
            case var other:
                return new CustomCheckObservation(true, Convert.ToString(other, CultureInfo.InvariantCulture), null, null);
        }
    }

    public CustomCheckObservation ReadFile(string path, bool includeHash)
    {
        // Environment variables are expanded and the path made absolute before the root test, so
        // neither "%ProgramFiles%" nor ".." can escape a root.
        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
        if (!IsUnderAllowedRoot(fullPath))
        {
            // A path outside the roots throws, and the caller turns that into Unknown with "Access
            // was denied."
            throw new UnauthorizedAccessException();
        }

        // A junction or symlink on the path is not followed. The console validates the path, but
        // a path that walks through a link produces an answer about somewhere else entirely, and
        // a check is never entitled to be the thing that goes and looks somewhere else.
        if (HasReparsePointOnPath(fullPath))
        {
            return new CustomCheckObservation(false, "A junction or link on the path was not followed.", null, null);
        }

        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            return new CustomCheckObservation(false, null, null, null);
        }

        // The file version is reported only when it is set; an unstamped file reports none.
        string? version = null;
        var vi = FileVersionInfo.GetVersionInfo(fullPath);
        // A version whose four parts are all zero is treated as unstamped and reported as none.
        if (vi.FileMajorPart + vi.FileMinorPart + vi.FileBuildPart + vi.FilePrivatePart > 0)
        {
            version = string.Create(CultureInfo.InvariantCulture, $"{vi.FileMajorPart}.{vi.FileMinorPart}.{vi.FileBuildPart}.{vi.FilePrivatePart}");
        }

        string? hash = null;
        if (includeHash)
        {
            if (info.Length > MaxHashBytes)
            {
                return new CustomCheckObservation(true, version, null, "(too large to hash)");
            }

            // The share flags let other processes keep writing to or deleting the file while it is
            // hashed, so the digest reflects whatever was read at that moment.
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            hash = Convert.ToHexString(SHA256.HashData(stream));
        }

        return new CustomCheckObservation(true, version, null, hash);
    }

    public CustomCheckObservation ReadService(string name)
    {
        // The ServiceController is disposed on every path, including a missing service.
        using var controller = new ServiceController(name);
        try
        {
            // A missing service throws on its first read, which is reported as not installed.
            var state = controller.Status switch
            {
                ServiceControllerStatus.Running => "Running",
                ServiceControllerStatus.Stopped => "Stopped",
                ServiceControllerStatus.Paused => "Paused",
                var other => other.ToString()
            };

            // StartType is read only after Status has succeeded, so a missing service is caught at
            // its first read.
            var start = controller.StartType switch
            {
                ServiceStartMode.Automatic => "Automatic",
                ServiceStartMode.Manual => "Manual",
                ServiceStartMode.Disabled => "Disabled",
                var other => other.ToString()
            };

            return new CustomCheckObservation(true, state, null, start);
        }
        catch (InvalidOperationException)
        {
            return new CustomCheckObservation(false, null, null, null);
        }
    }

    private static bool IsUnderAllowedRoot(string fullPath)
    {
        // The registry roots are an agent invariant, checked when the key is opened. This is the
        // equivalent gate for a file: a check arriving by any route other than the console must
        // not be able to measure anything outside the readable areas.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        };

        // The separator is appended so that a sibling folder such as "Program Files Extra" does
        // not match the "Program Files" root.
        return roots.Where(r => !string.IsNullOrEmpty(r)).Any(r =>
            fullPath.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasReparsePointOnPath(string fullPath)
    {
        var current = fullPath;
        // The walk goes from the full path up through each parent. It stops at the volume root,
        // whose own attributes are not examined.
        while (!string.IsNullOrEmpty(current))
        {
            var parent = Path.GetDirectoryName(current);
            if (parent is null)
            {
                break;
            }

            // Only parts that exist are tested, so a missing file with a plain existing parent
            // returns false here and is reported as not present.
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }

            current = parent;
        }

        return false;
    }
}
