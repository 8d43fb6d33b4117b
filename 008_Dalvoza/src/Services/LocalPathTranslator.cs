/*
 * Turns a folder path, possibly in native device form, into a drive-letter folder, and names the
 * folders a local search walks and skips. ToLocalFolder expands environment variables, then hands
 * the path to TranslateDevicePath. TranslateDevicePath matches it against the device-to-drive
 * pairs that DeviceMap builds by calling QueryDosDevice for each logical drive. ToLocalFolder then
 * drops a trailing file name and trailing separators. The device map is rebuilt on every
 * translation, not cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvoza.Services;

/// <summary>Translates native NT device paths (`\Device\HarddiskVolume4\...`) into drive-letter paths,
/// using the live `\Device\...` ↔ drive-letter mapping of this machine.</summary>
internal static class LocalPathTranslator
{
    /// <summary>
    /// Returns null for blank input. Example: "\Device\HarddiskVolume4\Tools\app.exe" with fileName
    /// "app.exe" and that volume mapped to C: becomes "C:\Tools\app.exe", then "C:\Tools".
    /// </summary>
    public static string? ToLocalFolder(string? folderPath, string? fileName)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return null;
        var path = Environment.ExpandEnvironmentVariables(folderPath.Trim());
        path = TranslateDevicePath(path);
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // The file name is stripped only when a separator precedes it, so a folder whose name
        // merely ends with the same text is kept.
        if (!string.IsNullOrWhiteSpace(fileName) && path.EndsWith(Path.DirectorySeparatorChar + fileName, StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                path = directory;
        }
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A drive root "C:\" trims to "C:". A path made only of separators would trim to nothing,
        // so it is returned untrimmed.
        return trimmed.Length > 0 ? trimmed : path;
    }

    private static string TranslateDevicePath(string path)
    {
        if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            return path;
        foreach (var (device, drive) in DeviceMap())
        {
            if (!path.StartsWith(device, StringComparison.OrdinalIgnoreCase))
                continue;
            if (path.Length > device.Length && path[device.Length] != Path.DirectorySeparatorChar)
                continue; // `…\Device\HarddiskVolume1` must not match `…Volume10`
            // Leading separators are removed so Path.Combine does not treat the remainder as
            // rooted and drop the drive. A bare device path becomes "C:\".
            return Path.Combine(drive + Path.DirectorySeparatorChar, path[device.Length..].TrimStart(Path.DirectorySeparatorChar));
        }
        return path; // unmapped volume (removed/network/snapshot)
    }

    /// <summary>
    /// A lazy iterator, so drives are queried afresh each time it is enumerated.
    /// </summary>
    private static IEnumerable<(string Device, string Drive)> DeviceMap()
    {
        foreach (var logical in Directory.GetLogicalDrives())
        {
            // QueryDosDevice takes "C:" without the trailing backslash.
            var drive = logical.TrimEnd(Path.DirectorySeparatorChar);
            var buffer = new StringBuilder(512);
            // A zero return means the lookup failed, and that drive is left out of the map.
            if (QueryDosDevice(drive, buffer, buffer.Capacity) != 0 && buffer.ToString() is var device && !string.IsNullOrWhiteSpace(device))
                yield return (device, drive);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int max);
}

/// <summary>Where a local search on this machine looks, and which folders it skips.</summary>
internal static class LocalSearchRoots
{
    /// <summary>The system folder, both program-files folders and the Windows folder, in search order.</summary>
    public static IEnumerable<string> Roots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.System);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    }

    /// <summary>Folders that hold component-store, update and installer copies; pruned from the search.</summary>
    public static bool IsPruned(string directory)
    {
        // Only the last path segment is compared, case-insensitively, so a folder with one of
        // these names is pruned at any depth.
        var name = Path.GetFileName(directory);
        return name.Equals("WinSxS", StringComparison.OrdinalIgnoreCase)
            || name.Equals("servicing", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SoftwareDistribution", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Installer", StringComparison.OrdinalIgnoreCase)
            || name.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase);
    }
}
