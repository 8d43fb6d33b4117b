namespace Dalvoza.Services;

using System.Text.Json;

using Dalvoza.Services.Fleet;

/// <summary>
/// The endpoint side of the fleet leg: every 8 hours the enforcement pass drops one
/// config snapshot (the same merged host-truth the inventory reports — it already got
/// that data, this is the matching file the watchdog mirrors) into the machine cache
/// folder (CommonAppData\Dalvoza\cache\, LocalAppData\Dalvoza\cache\ as fallback).
/// The machine's own watchdog — LocalSystem, already watching that folder — mirrors it
/// to the shared cache, where the runner's sweep picks it up.
///
/// Governed by policy via DalvozaFleetPolicyReader: SettingsSnapshotsEnabled gates the
/// periodic drop (a manual trigger ignores it, it's an explicit ask),
/// SettingsSnapshotIntervalMinutes the cadence, CacheFolder the machine folder.
/// </summary>
public static class SettingsSnapshotWriter
{
    /// <summary>
    /// Per-machine folder: the machine's own watchdog mirrors it to the shared cache.
    /// CommonApplicationData on purpose — the device's server-SYSTEM runner has no
    /// DOMAIN\user profile (ProfileList -> C:\Windows\system32\config\systemprofile);
    /// the user folder below is the identity-independent fallback.  The CacheFolder
    /// policy value overrides it.
    ///
    /// Prune deletes individual files only — never the folder itself.
    /// </summary>
    public static string MachineFolder()
    {
        try
        {
            using var reader = new DalvozaFleetPolicyReader();
            var folder = reader.GetString("CacheFolder");
            if (folder is not null)
            {
                return folder; // CacheFolder overrides the per-machine folder
            }
        }
        catch
        {
            // default intact
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Dalvoza",
            "cache");
    }

    /// <summary>
    /// Per-user fallback folder — where a writer that IS a logged-on user's own process
    /// drops when its per-machine folder isn't writable.  NEVER CacheFolder-overridden (the
    /// per-machine-only naming principle): redirecting a user-profile path is exactly the
    /// GPO-folder-redirection problem, on a path no runner or deploy channel takes as a
    /// hard dependency.  A server has no logged-on user, so its per-machine folder holds.
    /// </summary>
    public static string UserFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvoza",
            "cache");

    /// <summary>The folders a report of this identity may drop into: per-machine
    /// (what the machine's own watchdog mirrors over) first, per-user behind it.</summary>
    public static IReadOnlyList<string> Folders() => [MachineFolder(), UserFolder()];

    /// <summary>
    /// The first of <see cref="Folders"/> that takes a real write — a server is SYSTEM end
    /// to end, so the per-machine folder always does; a per-user process falls
    /// through to the per-user fallback when its per-machine folder isn't writable from
    /// its trust level.
    /// </summary>
    public static string? WritableFolder()
    {
        foreach (var folder in Folders())
        {
            try
            {
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ".write-test-" + Environment.ProcessId);
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return folder;
            }
            catch
            {
                // this folder not writable from here — next one
            }
        }

        return null;
    }

    /// <summary>
    /// Snapshots kept per folder: the newest N survive a prune.
    /// </summary>
    public const int MaxFiles = 90;
    public const string FilePattern = "snapshot_*.json";

    /// <summary>The SettingsSnapshotsEnabled policy; enabled unless policy says otherwise.</summary>
    public static bool Enabled()
    {
        try
        {
            using var reader = new DalvozaFleetPolicyReader();
            return reader.GetBoolean("SettingsSnapshotsEnabled") ?? true;
        }
        catch
        {
            return true; // policy read failed — default enabled
        }
    }

    /// <summary>
    /// The card's single guarded interval: Dalvoza Policy leaf override, else the ADMX
    /// default (8 h) — clamped hourly..daily so a junk policy value can't open a write storm
    /// or starve the treatments.  Callers pass it to <see cref="WriteIfDue"/> from their pass.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(8);

    public static TimeSpan Interval()
    {
        try
        {
            using var reader = new DalvozaFleetPolicyReader();
            if (reader.GetInt32("SettingsSnapshotIntervalMinutes") is { } minutes)
            {
                return TimeSpan.FromMinutes(Math.Clamp(minutes, 60, 1440));
            }
        }
        catch
        {
            // default intact
        }

        return DefaultInterval;
    }

    /// <param name="interval">The collection cadence — the card's leaf ("Settings
    /// snapshot interval"), floor 60 min; pass it from <see cref="Interval"/>.</param>
    /// <param name="extraSummary">Enforcement rollup (counts, outcomes) to merge into
    /// the document's Summary — what the deployment dashboard reads instead of
    /// parsing logs.</param>
    /// <param name="force">A manual trigger: write now regardless of age — an explicit
    /// ask needs a fresh drop, not whatever snapshot is newest on disk.</param>
    /// <returns>Written file path, or null (too soon, or folder unwritable — every
    /// failure swallowed; reporting never breaks the pass).</returns>
    public static string? WriteIfDue(
        TimeSpan interval,
        IReadOnlyDictionary<string, object?>? extraSummary = null,
        bool force = false)
    {
        try
        {
            if (!force)
            {
                var newest = NewestSnapshotUtc();
                if (newest is not null
                    && DateTime.UtcNow - newest.Value < interval - TimeSpan.FromMinutes(10))
                {
                    return null;
                }
            }

            var folder = WritableFolder();
            if (folder is null)
            {
                return null; // neither folder took a real write — a report that could go nowhere is not a report
            }

            var path = Write(folder, Build(extraSummary));
            Prune(folder);
            return path;
        }
        catch
        {
            return null;
        }
    }

    public static DateTime? NewestSnapshotUtc()
    {
        DateTime? newest = null;
        foreach (var folder in Folders())
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                foreach (var fi in new DirectoryInfo(folder).GetFiles(FilePattern))
                {
                    if (newest is null || fi.LastWriteTimeUtc > newest)
                    {
                        newest = fi.LastWriteTimeUtc;
                    }
                }
            }
            catch
            {
                // this folder unreadable — the other one still answers
            }
        }

        return newest;
    }

    private static Dictionary<string, object?> Build(
        IReadOnlyDictionary<string, object?>? extra)
    {
        // The full-fidelity policy inventory rides the same 8h beat as everything
        // else — the fleet takes whole configs, never deltas, so every drop is
        // self-describing.
        var collected = PolicyInventoryService.Collect(
            PolicyInventoryService.MaxValues);

        // Summary + whitelisted extras form the small, human-usable top of every report:
        // Hostname/OsVersion guarantee the fleet file is identifiable even standalone;
        // the runnerless path merges its rollup and domain/VPN state over the top.
        var summary = new Dictionary<string, object?>
        {
            ["Hostname"] = Environment.MachineName,
            ["OsVersion"] = Environment.OSVersion.VersionString,
        };
        if (extra is not null)
        {
            foreach (var pair in extra)
            {
                summary[pair.Key] = pair.Value;
            }
        }

        return new Dictionary<string, object?>
        {
            ["SchemaVersion"] = "1.0",
            // Report/source identity carried inside the document, independent of
            // file metadata and transport target.
            ["CollectedUtc"] = DateTime.UtcNow,
            ["MachineName"] = Environment.MachineName,
            ["OsVersion"] = Environment.OSVersion.VersionString,
            ["CollectorVersion"] = typeof(SettingsSnapshotWriter).Assembly
                .GetName().Version?.ToString() ?? "",

            // Top-level map sections keep the report self-explanatory: bounded summary,
            // raw policy evidence, then inventory truth/failure details.
            ["Summary"] = summary,
            ["PolicyInventory"] = collected.Values,
            ["PolicyInventoryMeta"] = new
            {
                Count = collected.Count,
                Truncated = collected.Truncated,
                Elevated = collected.Elevated,
                TruncatedRoots = collected.TruncatedRoots,
                CountsByArea = collected.CountsByArea,
                Unreadable = collected.Unreadable,
            },
        };
    }

    private static string Write(string folder, Dictionary<string, object?> doc)
    {
        var name = $"snapshot_{Environment.MachineName}_{DateTime.UtcNow:yyyyMMddTHHmmssZ}.json";
        var final = Path.Combine(folder, name);
        var tmp = final + ".tmp"; // watchdog skips .tmp until the atomic move

        File.WriteAllText(tmp, JsonSerializer.Serialize(doc));
        File.Move(tmp, final, overwrite: true);
        return final;
    }

    /// <summary>Keep the newest MaxFiles.  Best-effort, locked peers skipped.</summary>
    private static void Prune(string folder)
    {
        try
        {
            foreach (var fi in new DirectoryInfo(folder).GetFiles(FilePattern)
                .OrderByDescending(static f => f.LastWriteTimeUtc)
                .Skip(MaxFiles))
            {
                try
                {
                    fi.Delete();
                }
                catch
                {
                }
            }
        }
        catch
        {
            // folder gone, nothing to prune
        }
    }
}
