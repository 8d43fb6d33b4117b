using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models
{
    /// <summary>Severity scale for storage signals, ordered from least to most serious.</summary>
    public enum StorageSeverity { Unknown, Ok, Notice, Warning, Critical }

    /// <summary>One logical volume: what it holds, whether BitLocker is on and how much room is left.</summary>
    public sealed class StorageVolume
    {
        public string Letter { get; init; } = string.Empty;
        public bool IsSystemVolume { get; init; }
        public string Label { get; init; } = string.Empty;
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        /// <summary>
        /// Null rather than zero when TotalBytes is 0 or negative, so an unreadable volume never
        /// reads as full; 50 GB free of 200 GB gives 25.0.
        /// </summary>
        public double? FreePercent => TotalBytes > 0 ? 100.0 * FreeBytes / TotalBytes : null;
        /// <summary>Null when BitLocker coverage could not be read (no admin, feature absent) - that is
        /// distinct from a volume that genuinely reports as unencrypted.</summary>
        public bool? BitLockerProtected { get; init; }
        public string EncryptionMethod { get; init; } = string.Empty;

        /// <summary>Formats a byte count with binary (1024-based) units, the way the rest of the shell
        /// shows storage.</summary>
        public static string Format(long bytes)
        {
            // Zero and negative counts both print as "0 GB" rather than "0 MB" or a negative
            // figure.
            if (bytes <= 0) return "0 GB";
            // Thresholds are checked largest first: 1536 GiB prints "1.5 TB", 12.4 GiB prints "12
            // GB", 2.35 GiB prints "2.4 GB", and 0.5 GiB prints "512 MB".
            var gib = bytes / (1024d * 1024 * 1024);
            if (gib >= 1024) return $"{gib / 1024:F1} TB";
            if (gib >= 10) return $"{gib:F0} GB";
            if (gib >= 1) return $"{gib:F1} GB";
            return $"{bytes / (1024d * 1024):F0} MB";
        }

        public string FreeDisplay => Format(FreeBytes);
        public string TotalDisplay => Format(TotalBytes);
        public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

        /// <summary>"161.1 GB free of 241.3 GB (67%)" - the second line of the row, beside the drive label.</summary>
        public string CapacityDisplay => TotalBytes > 0
            ? $"{Format(FreeBytes)} free of {Format(TotalBytes)} ({FreePercent:F0}%)"
            : "Capacity unknown";

        /// <summary>"BitLocker on" / "Not encrypted" / "Unknown" - avoids an empty red/green square when the
        /// query could not run.</summary>
        public string EncryptionDisplay => BitLockerProtected switch
        {
            true => string.IsNullOrWhiteSpace(EncryptionMethod) ? "BitLocker on" : EncryptionMethod,
            false => string.IsNullOrWhiteSpace(EncryptionMethod) ? "Not encrypted" : EncryptionMethod,
            null => "Unknown"
        };

        /// <summary>
        /// Only the system volume can reach Critical: it goes Critical below 5% or under 5 GiB
        /// free, and Warning below 15% or under 20 GiB, so a 2 TB disk at 10% free still warns. A
        /// data volume only warns below 2% and never goes past Warning.
        /// </summary>
        public StorageSeverity CapacitySeverity
        {
            get
            {
                if (TotalBytes <= 0) return StorageSeverity.Unknown;
                // The 100 fallback cannot be reached, because the check above already ensured
                // TotalBytes is positive.
                var pct = FreePercent ?? 100;
                var freeGb = FreeBytes / (1024d * 1024 * 1024);
                if (IsSystemVolume)
                {
                    if (pct < 5 || freeGb < 5) return StorageSeverity.Critical;
                    if (pct < 15 || freeGb < 20) return StorageSeverity.Warning;
                    return StorageSeverity.Ok;
                }
                if (pct < 2) return StorageSeverity.Warning;
                return StorageSeverity.Ok;
            }
        }

        /// <summary>
        /// Null stays Unknown, never Warning, so a refused BitLocker query is not reported as a
        /// finding.
        /// </summary>
        public StorageSeverity EncryptionSeverity => BitLockerProtected switch
        {
            true => StorageSeverity.Ok,
            // An unencrypted system volume is critical; an unencrypted data volume is worth noting
            // but not alarming.
            false => IsSystemVolume ? StorageSeverity.Critical : StorageSeverity.Warning,
            null => StorageSeverity.Unknown
        };
    }

    /// <summary>Disk capacity and BitLocker state across every volume that was read.</summary>
    public sealed class StorageHealth
    {
        public IReadOnlyList<StorageVolume> Volumes { get; init; } = Array.Empty<StorageVolume>();
        public bool CapacityRead { get; init; }
        public bool EncryptionRead { get; init; }
        public string? Error { get; init; }

        public bool HasError => !string.IsNullOrWhiteSpace(Error);
        /// <summary>
        /// Falls back to the first volume when none is flagged as system, and is null only when the
        /// list is empty.
        /// </summary>
        public StorageVolume? SystemVolume => Volumes.FirstOrDefault(v => v.IsSystemVolume) ?? Volumes.FirstOrDefault();

        /// <summary>Worst severity across every volume that was actually read.</summary>
        public StorageSeverity Severity
        {
            get
            {
                // An empty list reports Unknown rather than Ok, so nothing read does not pass as
                // healthy.
                if (Volumes.Count == 0) return StorageSeverity.Unknown;
                // This relies on the enum order: Unknown ranks below Ok, so an unreadable volume
                // never lowers the result or raises it past Ok.
                var worst = StorageSeverity.Ok;
                foreach (var v in Volumes)
                {
                    if (v.CapacitySeverity > worst) worst = v.CapacitySeverity;
                    if (v.EncryptionSeverity > worst) worst = v.EncryptionSeverity;
                }
                return worst;
            }
        }

        /// <summary>
        /// Warning or Critical, taken from either capacity or encryption.
        /// </summary>
        public bool HasWarning => Severity >= StorageSeverity.Warning;

        /// <summary>One plain sentence for the row, leading with whatever needs attention.</summary>
        public string Summary
        {
            get
            {
                // The checks below run in priority order. An unencrypted system volume comes
                // first, then the fullest volume at Warning or above, then other unencrypted
                // volumes, then a BitLocker read that failed.
                if (Volumes.Count == 0) return Error ?? "Storage and encryption state could not be read.";
                var sys = SystemVolume;
                // Only a definite false matches; a null BitLocker state falls through.
                if (sys is { BitLockerProtected: false })
                    return $"{sys.Letter} is not encrypted by BitLocker. Anyone with physical access can read everything on it without going through Windows.";
                // Critical sorts before Warning, and within the same severity the lowest free
                // percentage wins.
                var worst = Volumes
                    .Where(v => v.CapacitySeverity >= StorageSeverity.Warning)
                   .OrderByDescending(v => v.CapacitySeverity)
                   .ThenBy(v => v.FreePercent ?? 100)
                   .FirstOrDefault();
                if (worst != null)
                {
                    return worst.CapacitySeverity == StorageSeverity.Critical
                        ? $"{worst.Letter} has only {worst.FreeDisplay} free ({worst.FreePercent:F0}%). Signature updates fail quietly at low disk, scans get skipped and event logs wrap early - the evidence you would want after an incident goes first."
                        : $"{worst.Letter} is down to {worst.FreeDisplay} free ({worst.FreePercent:F0}%). Worth clearing space before it starts affecting signature updates and log retention.";
                }
                // By this point the system volume is known not to be false, so every volume
                // counted here is a non-system one, as the message says.
                var unencrypted = Volumes.Count(v => v.BitLockerProtected == false);
                if (unencrypted > 0)
                    return $"{unencrypted} non-system volume(s) are not encrypted. Worth checking whether any of them hold data rather than being recovery or removable volumes.";
                // This is reached only when no volume reports false, so a failed read is worded as
                // a permission limit.
                if (!EncryptionRead)
                    return "Disk capacity is healthy. BitLocker state could not be read - that query needs elevation, so this is a permission limit and not a finding.";
                return sys is { BitLockerProtected: true, FreePercent: not null }
                    ? $"{sys.Letter} is encrypted and has {sys.FreeDisplay} free ({sys.FreePercent:F0}%)."
                    : sys != null
                        ? $"{sys.Letter} encryption: {sys.EncryptionDisplay}; {sys.CapacityDisplay}."
                        : "Storage is healthy.";
            }
        }
    }
}
