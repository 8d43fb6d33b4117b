/*
 * Builds a read-only disk report for the local or a remote machine. Get first reads fixed-volume
 * capacity, using DriveInfo locally and Win32_LogicalDisk over WMI remotely. It then reads
 * BitLocker state from Win32_EncryptableVolume and joins the two by drive letter. The encryption
 * read uses its own connection to a separate namespace and runs even when capacity failed, but
 * only volumes found by the capacity read appear in the result. Caught read failures come back as
 * a capacity error string or an empty encryption map. ToLong and ToInt turn unreadable raw WMI
 * values into zero.
 */
using System.IO;
using System.Management;
using System.Security;
using Dalvoza.Models;
using System.Linq;
using System.Globalization;

namespace Dalvoza.Services;

/// <summary>
/// Collects the device's real disk health, read-only: volume capacity from
/// WMI/DriveInfo plus encryption state from Win32_EncryptableVolume.
///
/// Transport: WMI/DCOM, never CIM/WinRM — it reuses the same <see cref="WmiConnection"/>
/// credential chain as every other remote read.
/// </summary>
public static class StorageHealthService
{
    /// <summary>
    /// Reads one target's volumes and encryption. Always returns a valid
    /// <see cref="StorageHealth"/>; failures surface as <see cref="StorageHealth.Error"/>.
    /// </summary>
    public static StorageHealth Get(
        string? targetMachine = null,
        TimeSpan? timeout = null,
        string? domain = null,
        string? user = null,
        SecureString? password = null,
        CancellationToken ct = default)
    {
        // Ten seconds unless the caller supplies a timeout; the same value bounds both the
        // capacity and the encryption connections.
        var wmiTimeout = timeout ?? TimeSpan.FromSeconds(10);
        var local = WmiConnection.IsLocal(targetMachine);

        var capacityError = (string?)null;
        // capacityError stays null when capacity was read without error; the remote path also sets
        // it when the connection itself fails.
        var raw = local
            ? ReadLocalCapacity(out capacityError)
            : ReadRemoteCapacity(targetMachine!, wmiTimeout, domain, user, password, ct, out capacityError);

        // local decides whether the encryption query uses the default local WMI connection or a
        // new remote one with the given credentials.
        var encryption = ReadEncryption(targetMachine, wmiTimeout, domain, user, password, ct, local);

        var volumes = new System.Collections.Generic.List<StorageVolume>();
        // Volumes are ordered by letter, case-insensitive, so C: precedes D: whatever order
        // DriveInfo or WMI returned.
        foreach (var v in raw
                     .OrderBy(v => v.Letter, StringComparer.OrdinalIgnoreCase))
        {
            // A volume with no BitLocker entry leaves enc null, giving BitLockerProtected null and
            // an empty EncryptionMethod instead of a claim that it is unencrypted.
            encryption.TryGetValue(v.Letter, out var enc);
            volumes.Add(new StorageVolume
            {
                Letter = v.Letter,
                Label = v.Label,
                IsSystemVolume = v.IsSystem,
                TotalBytes = v.Total,
                FreeBytes = v.Free,
                BitLockerProtected = enc?.Protected,
                EncryptionMethod = enc?.Method ?? string.Empty,
            });
        }

        // Error is set only when the list is empty, falling back to a generic message when the
        // read reported no error; CapacityRead and EncryptionRead just record whether each source
        // returned anything.
        return new StorageHealth
        {
            Volumes = volumes,
            CapacityRead = volumes.Count > 0,
            EncryptionRead = encryption.Count > 0,
            Error = volumes.Count > 0 ? null : capacityError ?? "No fixed volumes were returned."
        };
    }

    /// <summary>
    /// Letter has its trailing backslash removed, e.g. "C:", matching the keys of the encryption
    /// map.
    /// </summary>
    sealed record RawVolume(string Letter, string Label, long Total, long Free, bool IsSystem);
    sealed record RawEncryption(bool? Protected, string Method);

    /// <summary>
    /// For a system directory of C:\Windows\system32, GetPathRoot gives C:\ and the trim gives C:,
    /// the same shape as the letters compared against it.
    /// </summary>
    static string SystemLetter() =>
        (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');

    /// <summary>Fixed local volumes only (DriveType 3): removable, optical and network drives are never reported.</summary>
    static System.Collections.Generic.List<RawVolume> ReadLocalCapacity(out string? error)
    {
        error = null;
        var volumes = new System.Collections.Generic.List<RawVolume>();
        var systemLetter = SystemLetter();
        // Two levels of catch: a failing GetDrives records its message, while a failure on one
        // drive is skipped silently and leaves error null.
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady is checked before reading size or label; AvailableFreeSpace is the
                    // space usable by the current user, so it can be below the raw free space when
                    // quotas apply.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var letter = drive.Name.TrimEnd('\\');
                    volumes.Add(new RawVolume(
                        letter,
                        drive.VolumeLabel ?? string.Empty,
                        drive.TotalSize,
                        drive.AvailableFreeSpace,
                        letter.Equals(systemLetter, StringComparison.OrdinalIgnoreCase)));
                }
                catch
                {
                    // A single unreadable drive must not abort the rest.
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        return volumes;
    }

    /// <summary>Win32_LogicalDisk over WMI/DCOM; used for any remote target.</summary>
    static System.Collections.Generic.List<RawVolume> ReadRemoteCapacity(
        string machine, TimeSpan timeout, string? domain, string? user, SecureString? password,
        CancellationToken ct, out string? error)
    {
        var volumes = new System.Collections.Generic.List<RawVolume>();
        // On connection failure TryConnect supplies the error and the empty list goes back, so Get
        // reports that message.
        if (!WmiConnection.TryConnect(machine, "root\\cimv2", timeout, out var scope, out error,
                domain, user, password, ct))
        {
            return volumes;
        }

        // TryConnect's error output is cleared after a successful connect so only a query failure
        // can set it.
        error = null;
        try
        {
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DeviceID, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3"));
            // Falls back to C: when Win32_OperatingSystem cannot be read.
            var systemDrive = RemoteSystemLetter(scope) ?? "C:";

            // A failure while enumerating keeps the volumes already added and records the message,
            // though Get shows it only when the list ends up empty.
            foreach (var logical in searcher.Get().Cast<ManagementObject>())
            {
                var letter = ((logical["DeviceID"] as string) ?? string.Empty).TrimEnd('\\');
                // Instances without a DeviceID are skipped so no volume is keyed by an empty
                // letter.
                if (letter.Length == 0) continue;

                volumes.Add(new RawVolume(
                    letter,
                    (logical["VolumeName"] as string) ?? string.Empty,
                    ToLong(logical["Size"]),
                    ToLong(logical["FreeSpace"]),
                    letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        return volumes;
    }

    static string? RemoteSystemLetter(ManagementScope scope)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT SystemDirectory FROM Win32_OperatingSystem"));
            foreach (ManagementObject os in searcher.Get().Cast<ManagementObject>())
            {
                // The first two characters of a path such as C:\Windows\system32 give C:; the
                // first instance with a usable path wins, and any failure yields null.
                if (os["SystemDirectory"] is string dir && !string.IsNullOrWhiteSpace(dir) && dir.Length >= 2)
                    return dir.Substring(0, 2);
            }
        }
        catch
        {
            // Fall through to the caller's default.
        }
        return null;
    }

    /// <summary>
    /// BitLocker state per drive letter from Win32_EncryptableVolume. A provider that
    /// is missing or refuses the query yields an empty map rather than an error.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, RawEncryption> ReadEncryption(
        string? machine, TimeSpan timeout, string? domain, string? user, SecureString? password,
        CancellationToken ct, bool local)
    {
        // Keys compare case-insensitively so the provider's letter casing still joins with the
        // capacity letters in Get.
        var result = new System.Collections.Generic.Dictionary<string, RawEncryption>(StringComparer.OrdinalIgnoreCase);
        try
        {
            ManagementObjectSearcher searcher;
            if (local)
            {
                searcher = new ManagementObjectSearcher("root\\CIMV2\\Security\\MicrosoftVolumeEncryption",
                    "SELECT DriveLetter, ProtectionStatus, EncryptionMethod, ConversionStatus FROM Win32_EncryptableVolume");
            }
            else
            {
                // The connection error is discarded; Get's error text comes only from the capacity
                // read.
                if (!WmiConnection.TryConnect(machine!, "root\\CIMV2\\Security\\MicrosoftVolumeEncryption", timeout,
                        out var scope, out _, domain, user, password, ct))
                {
                    // Nothing was read, so no encryption state is reported.
                    return result;
                }
                searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT DriveLetter, ProtectionStatus, EncryptionMethod, ConversionStatus FROM Win32_EncryptableVolume"));
            }

            using (searcher)
            {
                foreach (var volume in searcher.Get().Cast<ManagementObject>())
                {
                    // Volumes with no drive letter cannot be joined to a capacity entry and are
                    // skipped.
                    var letter = ((volume["DriveLetter"] as string) ?? string.Empty).TrimEnd('\\');
                    if (letter.Length == 0) continue;

                    var protection = ToInt(volume["ProtectionStatus"]);
                    var method = ToInt(volume["EncryptionMethod"]);
                    var conversion = ToInt(volume["ConversionStatus"]);
                    var percent = ConversionPercent(volume, conversion);

                    // A missing or unconvertible ProtectionStatus also reads as 0 through ToInt
                    // and so becomes false; only values other than 0 and 1 give null.
                    bool? isProtected = protection switch
                    {
                        0 => false,
                        1 => true,
                        _ => null,
                    };
                    // Indexer assignment means a repeated letter overwrites the earlier entry
                    // instead of throwing.
                    result[letter] = new RawEncryption(isProtected, Describe(method, conversion, percent, isProtected));
                }
            }
        }
        catch
        {
            // A provider that cannot answer must not hide the capacity already collected.
        }
        // Entries gathered before any failure are returned, so a provider that fails
        // mid-enumeration still yields a partial map.
        return result;
    }

    /// <summary>Win32_EncryptableVolume.GetConversionStatus — the percentage behind an in-progress or paused conversion.</summary>
    static int ConversionPercent(ManagementObject volume, int conversion)
    {
        // Only states 2 to 5, which Describe labels encrypting, decrypting or paused, call the
        // provider method; any other state returns 0 without a call.
        if (conversion is not (2 or 3 or 4 or 5))
            return 0;
        try
        {
            var output = volume.InvokeMethod("GetConversionStatus", null, null);
            // A null result or missing EncryptionPercentage gives 0, which Describe shows as no
            // percentage suffix.
            return output is null ? 0 : ToInt(output["EncryptionPercentage"]);
        }
        catch
        {
            // If the method fails, the conversion state still stands alone.
            return 0;
        }
    }

    /// <summary>
    /// ConversionStatus first: a volume mid-encryption already has a real
    /// EncryptionMethod value, and "Encrypting (54%)" is more useful than that cipher name.
    /// </summary>
    static string Describe(int method, int conversion, int percent, bool? isProtected)
    {
        // Conversion 2 with percent 54 gives "Encrypting (54%)", and percent 0 drops the suffix;
        // conversion 0 with protection off gives "Not encrypted"; conversion 1 with protection off
        // skips that arm and shows the cipher, e.g. method 7 gives "XTS-AES 256"; unknown
        // protection also falls to the cipher table.
        var suffix = percent > 0 ? $" ({percent}%)" : string.Empty;
        return conversion switch
        {
            2 => "Encrypting" + suffix,
            3 => "Decrypting" + suffix,
            4 => "Encryption paused",
            5 => "Decryption paused",
            _ when isProtected == false && conversion != 1 => "Not encrypted",
            _ => method switch
            {
                0 => "Not encrypted",
                1 => "AES 128 with diffuser",
                2 => "AES 256 with diffuser",
                3 => "AES 128",
                4 => "AES 256",
                5 => "Hardware encryption",
                6 => "XTS-AES 128",
                7 => "XTS-AES 256",
                _ => "Unknown cipher",
            },
        };
    }

    static long ToLong(object? v)
    {
        // Null or any value Convert rejects, including a UInt64 above long.MaxValue, becomes 0
        // instead of throwing.
        try { return v is null ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        catch { return 0L; }
    }

    static int ToInt(object? v)
    {
        // Same rule as ToLong for 32-bit values, so callers cannot tell a missing property from a
        // real 0.
        try { return v is null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }
}
