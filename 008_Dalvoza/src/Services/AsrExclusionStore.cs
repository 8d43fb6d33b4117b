using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

public static class AsrExclusionStore
{
    /// <summary>
    /// This serializes ledger access within one process only. Load takes it too, so a read never
    /// interleaves with an in-process write.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza");

    public static string LedgerPath => Path.Combine(DataDirectory, "asr-exclusions.json");

    /// <summary>Sidecar file held open (FileShare.None) for the duration of Mutate. Prevents concurrent processes from stomping each other's read-modify-write.</summary>
    public static string LockPath => Path.Combine(DataDirectory, "asr-exclusions.lock");

    /// <summary>
    /// Applies an explicit DACL to <see cref="DataDirectory"/>: SYSTEM and Administrators get
    /// FullControl (inheritable), BUILTIN\Users gets inheritable read-only, Administrators
    /// become owner, and any inherited ACEs are stripped. Returns <see langword="true"/>
    /// only when this call itself applied the restriction; failures are swallowed and the
    /// directory keeps its ambient (possibly user-writable) ACL.
    /// </summary>
    public static bool EnsureSecureDataDirectory()
    {
        var dir = DataDirectory;
        try
        {
            Directory.CreateDirectory(dir);
            DirectoryInfo info = new(dir);

            var security = new DirectorySecurity();

            void Allow(IdentityReference id, FileSystemRights rights) =>
                security.AddAccessRule(new FileSystemAccessRule(
                    id,
                    rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

            // Strip inherited ACEs so a user-writable parent (e.g. a redirected %AppData%) can't
            // let that identity replace the DACL or create new files.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
            Allow(administrators, FileSystemRights.FullControl);
            Allow(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Read | FileSystemRights.ExecuteFile | FileSystemRights.ListDirectory);

            try
            {
                // SetOwner only records the owner in the in-memory descriptor. The real ownership
                // change happens at SetAccessControl.
                security.SetOwner(administrators);
            }
            catch (InvalidOperationException)
            {
                // If the token can't take ownership, leave the explicit DACL in place anyway.
            }

            // This replaces the folder's DACL, and its owner when SetOwner succeeded. Without the
            // rights to do so it throws, and the outer catch returns false.
            info.SetAccessControl(security);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when the directory exists and is owned by SYSTEM or BUILTIN\Administrators.
    /// Lets callers refuse a ledger planted by an unprivileged user in a
    /// user-writable location, which could otherwise supply tampered guid+path pairs that a later
    /// elevated process would pass to Remove-MpPreference.
    /// </summary>
    public static bool IsDataDirectoryTrusted()
    {
        try
        {
            if (!Directory.Exists(DataDirectory))
            {
                return false;
            }

            DirectoryInfo info = new(DataDirectory);
            // The owner is asked for as a SID, so the check does not depend on resolving account
            // names.
            var owner = info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null)
            {
                return false;
            }

            // Only the owner is checked here. A folder owned by SYSTEM or Administrators passes
            // even if its DACL lets others write.
            return owner.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                   owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls until we can hold an exclusive handle on the lock file or the deadline passes.
    /// Caller releases it with Dispose. Returns null when the timeout elapses or access is
    /// denied; Mutate then proceeds under the in-process lock only.
    /// </summary>
    private static FileStream? AcquireCrossProcessLock(int timeoutMs = 5000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // At 50 ms per retry, the default 5000 ms allows roughly 100 attempts before giving up
        // with null.
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                // FileShare.None makes any second open fail with IOException while this handle
                // lives. That failure is what the retry loop waits on.
                return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.None);
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied will not clear by waiting, so this returns at once instead of
                // polling out the timeout.
                return null;
            }
        }
        return null;
    }

    public static List<AsrExclusionRecord> Load()
    {
        lock (Gate)
        {
            return ReadLedger().Records;
        }
    }

    private readonly record struct LedgerRead(List<AsrExclusionRecord> Records, bool ParseFailed);

    /// <summary>
    /// ParseFailed = file exists but could not be read or parsed (corrupt/truncated). Callers that
    /// would write back must quarantine first or they clobber the last good copy.
    /// </summary>
    private static LedgerRead ReadLedger()
    {
        if (!File.Exists(LedgerPath))
        {
            return new LedgerRead(new List<AsrExclusionRecord>(), ParseFailed: false);
        }

        string json;
        try
        {
            json = File.ReadAllText(LedgerPath);
        }
        catch
        {
            return new LedgerRead(new List<AsrExclusionRecord>(), ParseFailed: true);
        }

        // A whitespace-only ledger reads as an empty list, not as corrupt, so the next write
        // replaces it without quarantining it.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new LedgerRead(new List<AsrExclusionRecord>(), ParseFailed: false);
        }

        try
        {
            // A JSON literal null deserializes to null and becomes an empty list.
            return new LedgerRead(JsonSerializer.Deserialize<List<AsrExclusionRecord>>(json, JsonOptions) ?? new List<AsrExclusionRecord>(), ParseFailed: false);
        }
        catch
        {
            return new LedgerRead(new List<AsrExclusionRecord>(), ParseFailed: true);
        }
    }

    private static void WriteLedger(List<AsrExclusionRecord> records)
    {
        string payload = JsonSerializer.Serialize(records, JsonOptions);
        // Unique temp name per process+call: with a shared temp path, two processes writing at
        // once could race so that one's File.Move found its temp file already moved away and
        // threw FileNotFoundException.
        string temporaryPath = LedgerPath + "." + Environment.ProcessId.ToString() + "." +
            Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, payload);
            // Serialization happens before the temp file is written. A serializer exception
            // therefore leaves the ledger as it was, and the finally removes any leftover temp
            // file when the write or the move throws.
            File.Move(temporaryPath, LedgerPath, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    private static void Mutate(Action<List<AsrExclusionRecord>> mutation)
    {
        lock (Gate)
        {
            // Best-effort lock-down of the data directory before writing to it.
            EnsureSecureDataDirectory();

            // Best-effort cross-process guard. CreateFromPath / revert both mutate the same
            // file; without this they can stomp each other (or read a half-written file if
            // the lower-level temp+move ever fails on AV lock). On timeout we proceed - the
            // in-process lock still serialises inside one process, which is the common case
            // and we don't want a hung peer to silently drop ledger entries.
            using (AcquireCrossProcessLock())
            {
                // The read happens inside both locks, so the read-modify-write sees the file as
                // the last holder left it.
                LedgerRead read = ReadLedger();

                // On a parse failure, quarantine the bad bytes before writing over the corrupt
                // file, so the last real pending exclusions are not lost.
                if (read.ParseFailed && File.Exists(LedgerPath))
                {
                    try
                    {
                        // The name has one-second resolution and the copy overwrites. Two
                        // quarantines within the same second keep only the later copy.
                        string quarantine = LedgerPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                        File.Copy(LedgerPath, quarantine, overwrite: true);
                    }
                    catch
                    {
                        // If we cannot preserve the bytes, do not overwrite.
                        return;
                    }
                }

                List<AsrExclusionRecord> list = read.Records;
                mutation(list);
                WriteLedger(list);
            }
        }
    }

    public static void Add(AsrExclusionRecord record)
    {
        Mutate(records => records.Add(record));
    }

    public static void Update(AsrExclusionRecord record)
    {
        Mutate(records =>
        {
            // Ids match case-insensitively. An unknown Id is appended, so Update also serves as an
            // upsert.
            int index = records.FindIndex(r => string.Equals(r.Id, record.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                records[index] = record;
            }
            else
            {
                records.Add(record);
            }
        });
    }

    /// <summary>Everything still live in Defender.</summary>
    public static List<AsrExclusionRecord> GetActive()
    {
        // Newest first by CreatedUtc.
        return Load().Where(r => r.IsActive).OrderByDescending(r => r.CreatedUtc).ToList();
    }

    /// <summary>
    /// What a sweep pass needs to look at: exclusions whose
    /// expiry deadline has passed (<see cref="AsrExclusionRecord.IsDue"/>) plus exclusions
    /// whose removal has failed and is eligible for a retry.
    /// </summary>
    public static List<AsrExclusionRecord> GetDue() =>
        Load().Where(r => r.IsDue || r.IsRetryable).ToList();

    /// <summary>
    /// Machine-wide identity check used to stop a second rule from layering a duplicate
    /// permanent exclusion on a path that's already excluded. Path comparison is case-insensitive
    /// because Defender and NTFS both are.
    /// </summary>
    public static bool ExistsActive(AsrExclusionScope scope, string ruleGuid, string? path)
    {
        // The scope is matched by its enum name against the stored string, case-insensitively. A
        // null guid or path argument is compared as an empty string.
        string scopeName = scope.ToString();
        return Load().Any(r =>
            r.IsActive &&
            string.Equals(r.Scope, scopeName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.RuleGuid, ruleGuid ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Path, path ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when another *active* ledger record already covers the same rule GUID and
    /// path string as <paramref name="record"/> (stacking created extra rows). Call
    /// before reverting; the live Defender exclusion is keyed by guid+path, not record id,
    /// so removing one row must not drop coverage still held by another row.
    /// </summary>
    public static bool HasOtherActiveCoverage(AsrExclusionRecord record, IEnumerable<AsrExclusionRecord>? all = null)
    {
        // A record with no path never counts as covered by another row, so it always goes on to
        // its own removal.
        if (record == null || string.IsNullOrWhiteSpace(record.Path))
        {
            return false;
        }

        // When the caller passes a snapshot, coverage is judged against it and the ledger is not
        // re-read, so the sweep and reconcile loops cost one load each.
        List<AsrExclusionRecord> records = all?.ToList() ?? Load();
        return records.Any(r =>
            !string.Equals(r.Id, record.Id, StringComparison.OrdinalIgnoreCase) &&
            r.IsActive &&
            string.Equals(r.Scope, record.Scope, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.RuleGuid ?? "", record.RuleGuid ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Path ?? "", record.Path ?? "", StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<int> SweepExpiredAsync(CancellationToken ct = default)
    {
        // This snapshot is read outside the write path. Each Update re-reads the ledger under the
        // locks and replaces only the matching Id, so rows that other processes added meanwhile
        // are kept.
        List<AsrExclusionRecord> all = Load();
        List<AsrExclusionRecord> due = all.Where(r => r.IsDue || r.IsRetryable).ToList();
        if (due.Count == 0)
        {
            return 0;
        }

        int reverted = 0;
        foreach (AsrExclusionRecord record in due)
        {
            ct.ThrowIfCancellationRequested();

            // Records in due are the same instances as in all, so a status change made earlier in
            // this loop shows up in later coverage checks. A superseded row is not counted in the
            // returned total.
            if (HasOtherActiveCoverage(record, all))
            {
                record.Status = "Superseded";
                record.RevertedUtc = DateTime.UtcNow;
                record.LastError = "Expired, but another active exclusion covers the same rule and path, so the exclusion was left in place.";
                Update(record);
                continue;
            }

            string? resolvedGuid = null;
            if (!record.IsGlobal)
            {
                resolvedGuid = await AsrExclusionWriterService.ResolveStoredRuleGuidAsync(record.RuleGuid, ct).ConfigureAwait(false);
                // A null result means the stored rule GUID no longer resolves. The row is ledgered
                // as Reverted without running any removal command, and it is counted.
                if (resolvedGuid == null)
                {
                    record.Status = "Reverted";
                    record.RevertedUtc = DateTime.UtcNow;
                    record.LastError = "";
                    reverted++;
                    Update(record);
                    continue;
                }
            }

            string command = AsrExclusionWriterService.BuildRemoveCommand(record, resolvedGuid);
            if (string.IsNullOrWhiteSpace(command))
            {
                record.Status = "Failed";
                record.LastError = "Ledger entry is missing the path or rule GUID needed to revert it.";
                Update(record);
                continue;
            }

            (bool removed, string error) = await AsrExclusionWriterService.RunPowerShellAsync(command, ct).ConfigureAwait(false);
            if (removed)
            {
                // Same verify-after-success step as global unapply: a removal that reported
                // success but left the exclusion behind must not be ledgered as Reverted.
                bool? stillPresent = await AsrExclusionWriterService.IsExclusionPresentAsync(record, ct).ConfigureAwait(false);
                // Only a definite true keeps the row Failed, so it stays eligible for a retry
                // through IsRetryable on a later pass.
                if (stillPresent == true)
                {
                    record.Status = "Failed";
                    record.LastError = AsrExclusionWriterService.SilentRemovalFailureHint;
                }
                else
                {
                    record.Status = "Reverted";
                    record.RevertedUtc = DateTime.UtcNow;
                    // A null result means removal reported success but live state is unknown. The
                    // row is still treated as Reverted and counted, with a note rather than an
                    // empty error.
                    record.LastError = stillPresent == false ? "" : "Removed, but live state could not be verified.";
                    reverted++;
                }
            }
            else
            {
                record.Status = "Failed";
                record.LastError = error;
            }

            Update(record);
        }

        return reverted;
    }

    /// <summary>
    /// Reconciles the ledger against Defender's actual live state, in both directions:
    /// records marked active must really be present, and records marked reverted/failed
    /// must really be absent. Without this a swallowed Remove-MpPreference failure stays
    /// labelled "Reverted" forever, which is the one way a toolkit can tell its users an
    /// exclusion is gone when it isn't.
    /// </summary>
    public static async Task<string> ReconcileAsync(CancellationToken ct = default)
    {
        List<AsrExclusionRecord> all = Load();
        List<AsrExclusionRecord> claimedActive = all.Where(i => i.IsActive).ToList();
        List<AsrExclusionRecord> notActive = all
            .Where(k => !k.IsActive && !string.IsNullOrWhiteSpace(k.Path))
            .ToList();

        int verified = 0;
        int missing = 0;
        int lingering = 0;
        int unknown = 0;

        foreach (AsrExclusionRecord record in claimedActive)
        {
            ct.ThrowIfCancellationRequested();
            bool? present = await AsrExclusionWriterService.IsExclusionPresentAsync(record, ct).ConfigureAwait(false);
            if (present == true)
            {
                verified++;
                continue;
            }

            // Null means the live check could not decide. The row is counted as unknown and keeps
            // its status.
            if (present != false)
            {
                unknown++;
                continue;
            }

            missing++;
            record.Status = "Missing";
            record.LastError = "Marked active in the ledger, but Defender no longer has this exclusion. It was removed outside the toolkit, or a policy refresh reverted it.";
            Update(record);
        }

        foreach (AsrExclusionRecord record in notActive)
        {
            ct.ThrowIfCancellationRequested();

            // A superseded row is not supposed to be live; don't shout about Defender having it.
            if (HasOtherActiveCoverage(record, all))
            {
                continue;
            }

            bool? present = await AsrExclusionWriterService.IsExclusionPresentAsync(record, ct).ConfigureAwait(false);
            // Only a definite true is reported as lingering. An unknown result is skipped and not
            // counted.
            if (present != true)
            {
                continue;
            }

            lingering++;
            // Only LastError changes. The status stays as it was, so IsActive still reads false
            // for this row.
            record.LastError = "Ledger says this was reverted, but Defender still has the exclusion. " + AsrExclusionWriterService.SilentRemovalFailureHint;
            Update(record);
        }

        // The confirmed count is always listed, even when it is zero. The other parts appear only
        // when nonzero.
        List<string> parts = [$"{verified} active exclusion(s) confirmed in Defender"];
        if (missing > 0)
        {
            parts.Add($"{missing} marked active but MISSING from Defender");
        }

        if (lingering > 0)
        {
            parts.Add($"{lingering} reported reverted but STILL PRESENT in Defender");
        }

        if (unknown > 0)
        {
            parts.Add($"{unknown} could not be verified");
        }

        return string.Join("; ", parts) + ".";
    }
}
