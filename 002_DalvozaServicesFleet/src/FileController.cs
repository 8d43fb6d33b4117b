using System.Globalization;
using System.IO.Enumeration;
using System.Security.Cryptography;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// One detected change to a watched file: its name, whether it was added,
/// changed or removed, and its fingerprint before and after.
/// </summary>
internal sealed record FileChange(string Name, string Kind, string Before, string After);

/// <summary>
/// One thing to watch on disk: a directory and a file-name filter, which may
/// be a wildcard or a concrete name.
///
/// The audit properties say where this item gets 4663 rules: the path that is
/// audited, whether the rule covers its whole subtree, or only the files
/// directly inside the folder.
/// </summary>
internal sealed record FileTarget(
    string Directory,
    string Filter,
    string? AuditPath = null,
    bool AuditSubtree = false,
    bool AuditFolderFiles = false);

internal static class FileChangeLogic
{
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. Files larger than this are described by their size and write
    /// time instead of a hash.
    /// </summary>
    internal const long HashCap = 64L * 1024 * 1024;
    internal const int MaxFilesPerTarget = 200;
    internal const string Unreadable = "(unreadable)";

    /// <summary>
    /// The watch set for a plain agent: Code Integrity policies, the hosts file,
    /// and the agent's own configuration files under ProgramData.
    /// </summary>
    internal static IReadOnlyList<FileTarget> DefaultTargets()
    {
        // The paths are resolved from the running system instead of being hard-coded drive
        // letters.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var system32 = Path.Combine(windows, "System32");
        var driverPolicy = Path.Combine(system32, "CodeIntegrity");
        var hosts = Path.Combine(system32, "drivers", "etc");
        var pdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var fleet = Path.Combine(pdata, "Dalvoza");

        return
        [
            new FileTarget(Path.Combine(driverPolicy, "CiPolicies", "Active"), "*.cip"),
            // SiPolicy.p7b sits directly in the directory, so watch the file.
            new FileTarget(driverPolicy, "SiPolicy.p7b", AuditPath: driverPolicy,
                AuditSubtree: true),
            // Hash-only.
            new FileTarget(hosts, "hosts", AuditPath: hosts, AuditSubtree: true),
            new FileTarget(fleet, "asr-exclusions.json",
                AuditPath: Path.Combine(fleet, "asr-exclusions.json")),
            new FileTarget(Path.Combine(fleet, "fleet"), "portal-configuration.json",
                AuditPath: Path.Combine(fleet, "fleet", "portal-configuration.json")),
        ];
    }

    /// <summary>
    /// Targets from the supervisor-authored recipe, skipping anything that is
    /// not rooted or still carries an unresolved environment variable after
    /// expansion: such a path would point somewhere the file is never read from.
    /// </summary>
    internal static IReadOnlyList<FileTarget> CustomTargets(IEnumerable<WatchEntry> entries)
    {
        var list = new List<FileTarget>();
        foreach (var entry in WatchRules.Valid(entries).Where(e => WatchRules.IsFile(e.Kind)))
        {
            var resolved = Environment.ExpandEnvironmentVariables(entry.Location);
            // Expansion leaves unknown variables as they are, so a remaining '%' means one was not
            // resolved.
            if (!Path.IsPathRooted(resolved) || resolved.Contains('%', StringComparison.Ordinal)) continue;

            var directory = Path.GetDirectoryName(resolved);
            var name = Path.GetFileName(resolved);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(name)) continue;

            // A wildcard name cannot carry a SACL of its own, so the folder gets a rule that
            // covers only its files.
            var wild = name.AsSpan().IndexOfAny('*', '?') >= 0;
            list.Add(wild
                ? new FileTarget(directory, name, AuditPath: directory, AuditFolderFiles: true)
                : new FileTarget(directory, name, AuditPath: resolved));
        }
        return list;
    }

    internal static bool Matches(string filter, string name)
        => FileSystemName.MatchesSimpleExpression(filter.AsSpan(), name.AsSpan(), ignoreCase: true);

    internal static string Describe(ReadOnlySpan<byte> hash, long length)
    {
        // SHA-256 yields 32 bytes. The first 8 of them give 16 hex characters, for example
        // "SHA-256 0123456789abcdef… (1,024 bytes)".
        var lead = Convert.ToHexStringLower(hash[..Math.Min(8, hash.Length)]);
        return string.Create(CultureInfo.InvariantCulture, $"SHA-256 {lead}… ({length:N0} bytes)");
    }

    internal static string DescribeLarge(long length, DateTime lastWriteUtc)
        => string.Create(CultureInfo.InvariantCulture,
            $"(not hashed, over 64 MB) ({length:N0} bytes, modified {lastWriteUtc:yyyy-MM-dd HH:mm:ss} UTC)");

    /// <summary>
    /// Null when the file exists but cannot be opened. That is distinct from
    /// absence: a deleted file and a locked one are different facts. The
    /// shared read, write and delete modes let a file held open by another
    /// process still be read.
    /// </summary>
    internal static string? Fingerprint(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Absence is a fingerprint of its own, so Diff can compare it like any other value.
            if (!info.Exists) return "(absent)";
            // DescribeLarge includes the length and write time, so a change to a large file is
            // still detected through those values.
            if (info.Length > HashCap) return DescribeLarge(info.Length, info.LastWriteTimeUtc);

            // Hashes exactly the bytes read from the stream, and reports that stream's length
            // instead of the earlier FileInfo length.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan);
            return Describe(SHA256.HashData(stream), stream.Length);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The file can vanish between the Exists check and opening it. That case is reported
            // as absence, not as unreadable.
            return "(absent)";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Null signals that the file was present but could not be read, not that it was
            // absent.
            return null;
        }
    }

    internal static List<FileChange> Diff(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        var changes = new List<FileChange>();
        // Fingerprints are compared ordinally. A key found only in the after set is reported as
        // Added, with "(absent)" as its before value.
        foreach (var (name, fingerprint) in after)
        {
            if (!before.TryGetValue(name, out var previous)) changes.Add(new FileChange(name, "Added", "(absent)", fingerprint));
            else if (!string.Equals(previous, fingerprint, StringComparison.Ordinal))
                changes.Add(new FileChange(name, "Changed", previous, fingerprint));
        }
        // Keys found only in the before set are reported as Removed.
        foreach (var (name, fingerprint) in before)
            if (!after.ContainsKey(name)) changes.Add(new FileChange(name, "Removed", fingerprint, "(absent)"));
        return changes;
    }

    /// <summary>Files carry no writer identity, so the origin rests on Group Policy refresh times alone.</summary>
    internal static (string Origin, string? Detail) Attribute(
        DateTimeOffset at, IReadOnlyList<GroupPolicyWindow> windows)
    {
        // Registry attribution is reused with an empty writer, so the result rests only on the
        // refresh windows.
        var (origin, _) = RegistryChangeLogic.Attribute(string.Empty, at, windows);
        // A Group Policy overlap is reported as Unknown, not as Group Policy, because the overlap
        // alone does not prove what wrote the file.
        return origin switch
        {
            "Local change" => ("Local change", "No Group Policy refresh was running at that time. A management tool that writes files is not ruled out."),
            "Group Policy refresh" => ("Unknown", "A Group Policy refresh was running or had just ended. It may have written the file, or something else did."),
            _ => ("Unknown", "The Group Policy refresh times could not be read."),
        };
    }

    internal static RegistryChangeEvent ToEvent(
        string directory, FileChange change, DateTimeOffset at, IReadOnlyList<GroupPolicyWindow> windows)
    {
        var (origin, detail) = Attribute(at, windows);
        return new RegistryChangeEvent
        {
            Source = "File",
            AtUtc = at,
            Key = directory,
            Name = change.Name,
            Kind = change.Kind,
            Before = change.Before,
            After = change.After,
            Origin = origin,
            OriginDetail = detail,
        };
    }
}
