/*
 * Defines the registry keys and files watched for change by default, and validates entries an
 * operator adds on top of them. Check trims an entry, bounds and screens its note and location,
 * and hands off by kind to CheckRegistry or CheckFile. Those methods normalise the location and
 * return either a tidied entry or a message for the operator. CheckAll rejects the whole list at
 * the first bad entry, or when more than MaxEntries remain after duplicates are dropped. Valid
 * instead skips bad entries and stops once it has MaxEntries. Both drop duplicates on kind and
 * location, ignoring case, and Check itself refuses entries that repeat a shipped default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Fleet.Contracts;

/// <summary>One thing on a computer worth watching for change.</summary>
public sealed record WatchEntry(string Kind, string Location, string Why);

/// <summary>The things watched on a computer by default.</summary>
public static class WatchList
{
    /// <summary>
    /// Registry locations here have no hive prefix, which is the form CheckRegistry produces.
    /// ShippedRegistryRoot and CheckFile compare typed entries against this list, matching Kind
    /// with case-sensitive equality.
    /// </summary>
    public static IReadOnlyList<WatchEntry> Defaults { get; } =
    [
        new("Registry", @"SOFTWARE\Policies",
            "Group Policy and Intune-delivered policy settings, all vendors"),
        new("Registry", @"SOFTWARE\Microsoft\PolicyManager\current\device",
            "Intune (MDM) policy settings as Windows applied them"),
        new("Registry", @"SOFTWARE\Microsoft\Windows Defender",
            "Defender settings set locally"),
        new("Registry", @"SOFTWARE\Microsoft\Windows Advanced Threat Protection",
            "Defender for Endpoint onboarding and status"),
        new("Registry", @"SYSTEM\CurrentControlSet\Control\DeviceGuard",
            "Device Guard, VBS and HVCI"),
        new("Registry", @"SYSTEM\CurrentControlSet\Control\Lsa",
            "LSA protection and credential settings"),
        new("Registry", @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest",
            "WDigest credential caching"),
        new("Registry", @"SYSTEM\CurrentControlSet\Control\CI\Policy",
            "Code Integrity (App Control) state"),
        new("Registry", @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy",
            "Windows Firewall policy"),
        new("Registry", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
            "UAC and other system policies"),
        new("File", @"%SystemRoot%\System32\CodeIntegrity\CiPolicies\Active\*.cip",
            "App Control policy files"),
        new("File", @"%SystemRoot%\System32\CodeIntegrity\SiPolicy.p7b",
            "Single-format App Control policy"),
        new("File", @"%SystemRoot%\System32\drivers\etc\hosts",
            "The hosts file"),
        new("File", @"%ProgramData%\Dalvoza\asr-exclusions.json",
            "Dalvoza ASR exclusions"),
        new("File", @"%ProgramData%\Dalvoza\fleet\portal-configuration.json",
            "Dalvoza Fleet portal settings on the device"),
    ];
}

/// <summary>Whether one entry is safe and makes sense to watch.</summary>
public readonly record struct WatchCheck(WatchEntry? Entry, string? Problem);

/// <summary>Turns what an operator typed into something the agent can safely use.</summary>
public static class WatchRules
{
    /// <summary>
    /// This limit is applied after duplicates are removed. MaxLocation and MaxNote count characters
    /// after trimming.
    /// </summary>
    public const int MaxEntries = 50;
    public const int MaxLocation = 260;
    public const int MaxNote = 200;

    public static bool IsRegistry(string kind) =>
        string.Equals(kind, "Registry", StringComparison.OrdinalIgnoreCase);

    public static bool IsFile(string kind) =>
        string.Equals(kind, "File", StringComparison.OrdinalIgnoreCase);

    /// <summary>Checks one entry and tidies it.</summary>
    public static WatchCheck Check(WatchEntry entry)
    {
        // A null entry gives no WatchEntry and only a message.
        if (entry is null) return new(null, "The entry is empty.");
        // A null note becomes empty, which passes. Trimming comes before the length check, so
        // surrounding spaces do not count toward MaxNote.
        var why = (entry.Why ?? "").Trim();
        if (why.Length > MaxNote) return new(null, $"Keep the note to {MaxNote} characters.");
        // char.IsControl catches tabs, newlines and other control characters anywhere in the note.
        if (HasControlCharacter(why)) return new(null, "The note has a character that isn't allowed.");

        // A location that is only whitespace trims to empty and is refused on the next line.
        var location = (entry.Location ?? "").Trim();
        if (location.Length == 0) return new(null, "Enter a key or a path.");
        if (location.Length > MaxLocation) return new(null, $"Keep the key or path to {MaxLocation} characters.");
        if (HasControlCharacter(location)) return new(null, "The key or path has a character that isn't allowed.");

        // Kind matches case-insensitively and a null Kind matches neither branch. The entry
        // returned always carries the exact spelling "Registry" or "File".
        if (IsRegistry(entry.Kind)) return CheckRegistry(location, why);
        if (IsFile(entry.Kind)) return CheckFile(location, why);
        return new(null, "Choose Registry or File.");
    }

    /// <summary>Drops duplicates and turns the whole list down if any entry isn't safe to watch.</summary>
    public static (IReadOnlyList<WatchEntry> Entries, string? Problem) CheckAll(IEnumerable<WatchEntry>? entries)
    {
        var results = new List<WatchEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null sequence is treated as empty and gives an empty list with no problem.
        foreach (var entry in entries ?? Array.Empty<WatchEntry>())
        {
            var check = Check(entry);
            // The message prefixes the location as typed, before trimming; a null entry gives ":
            // The entry is empty."
            if (check.Entry is null)
                return ([], $"{entry?.Location}: {check.Problem}");

            // Each entry is one thing; the note is only there to say why it is watched.
            if (seen.Add($"{check.Entry.Kind}|{check.Entry.Location}"))
                results.Add(check.Entry);
        }

        // Counting after deduplication means 60 entries containing 15 repeats pass as 45.
        if (results.Count > MaxEntries)
            return ([], $"Keep to {MaxEntries} entries.");

        return (results, null);
    }

    /// <summary>The entries placed on a computer.</summary>
    /// <remarks>
    /// The agent rechecks this. The service already validated what was sent, so this is a second look
    /// at the places that matter.
    /// </remarks>
    public static IReadOnlyList<WatchEntry> Valid(IEnumerable<WatchEntry>? entries)
    {
        var results = new List<WatchEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries ?? Array.Empty<WatchEntry>())
        {
            var check = Check(entry);
            // Unlike CheckAll, a bad entry is dropped quietly and the rest still apply.
            if (check.Entry is null) continue;
            if (!seen.Add($"{check.Entry.Kind}|{check.Entry.Location}")) continue;

            results.Add(check.Entry);
            // Entries past the fiftieth unique valid one are ignored rather than rejecting the
            // list.
            if (results.Count == MaxEntries) break;
        }

        return results;
    }

    /// <summary>The shipped watched location that covers this key, if there is one.</summary>
    public static string? ShippedRegistryRoot(string key) =>
        WatchList.Defaults
            .Where(d => d.Kind == "Registry")
            .Select(d => d.Location)
            .FirstOrDefault(root =>
                key.Equals(root, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each prefix ends in a backslash, and at most one is stripped.
    /// </summary>
    private static readonly string[] RegistryPrefixes =
    [
        @"Computer\HKEY_LOCAL_MACHINE\",
        @"HKEY_LOCAL_MACHINE\",
        @"HKLM\",
    ];

    private static WatchCheck CheckRegistry(string location, string note)
    {
        // Forward slashes become backslashes, so "HKLM/SOFTWARE/Vendor" is accepted.
        var key = location.Replace('/', '\\');
        foreach (var prefix in RegistryPrefixes)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                key = key[prefix.Length..];
                break;
            }
        }
        // For example, "HKLM\SOFTWARE\Vendor\App\" becomes "SOFTWARE\Vendor\App".
        key = key.Trim('\\');

        var parts = key.Split('\\');
        // A first part still starting with HK is another hive such as HKCU, or an HKLM prefix with
        // nothing after it, such as "HKLM" alone.
        if (parts[0].StartsWith("HK", StringComparison.OrdinalIgnoreCase))
            return new(null, "Only keys under HKEY_LOCAL_MACHINE are watched.");

        if (key.Contains('*') || key.Contains('?'))
            return new(null, "Wildcards aren't supported in a key. Name the key; everything under it is watched.");

        // Doubled backslashes inside the key, as in "SOFTWARE\\Vendor", leave an empty part.
        if (parts.Any(s => s.Length == 0 || s == "." || s == ".."))
            return new(null, "The key has an empty or relative part.");

        // The hive check ignores case, but the key is kept with the casing the operator typed.
        if (!parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
            !parts[0].Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
            return new(null, "Only keys under SOFTWARE or SYSTEM can be watched.");

        // "SOFTWARE" on its own would watch the entire hive.
        if (parts.Length < 2)
            return new(null, "Name a key under SOFTWARE or SYSTEM, not the whole hive.");

        // Already watched, under whatever form was typed there.
        var shipped = ShippedRegistryRoot(key);
        // A prefix match also catches subkeys; for example, "SOFTWARE\Policies\Vendor" yields
        // "Already watched by default (SOFTWARE\Policies)".
        if (shipped is not null)
            return new(null, $"Already watched by default ({shipped}).");

        return new(new WatchEntry("Registry", key, note), null);
    }

    // The agent expands these against its own service account; the console has no
    // business knowing what %USERPROFILE% would be there.
    private static readonly string[] FileVariables =
    [
        "%SystemRoot%", "%windir%", "%ProgramData%", "%ProgramFiles%",
        "%ProgramFiles(x86)%", "%SystemDrive%",
    ];

    /// <summary>
    /// These characters cannot appear in a Windows file path.
    /// </summary>
    private static readonly char[] BadFileCharacters = ['<', '>', '|', '"'];

    private static WatchCheck CheckFile(string location, string note)
    {
        var path = location.Replace('/', '\\');

        // This covers UNC shares and device paths such as \\?\.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return new(null, @"Network and device paths aren't supported. Use a local path.");
        // The check for ".." also refuses names that merely contain two dots, such as "a..b.txt".
        if (path.IndexOfAny(BadFileCharacters) >= 0 || path.Contains(".."))
            return new(null, "The path has a character or part that isn't allowed.");

        // A rooted path is a drive letter, a colon and a backslash, as in "C:\".
        var rooted = path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\';
        // The variable must be followed by a backslash, so "%ProgramData%x" does not count.
        var variable = FileVariables.FirstOrDefault(v =>
            path.StartsWith(v + @"\", StringComparison.OrdinalIgnoreCase));
        if (!rooted && variable is null)
            return new(null, @"Use a full local path such as C:\Tools\app.config, or start with %ProgramData%, %ProgramFiles%, %SystemRoot% or %SystemDrive%.");
        // A colon after the drive, as in "C:\a.txt:s", is refused, and a variable path may hold no
        // colon at all. Percent signs are allowed only as the leading variable's two, so
        // "%ProgramData%\%TEMP%\a.txt" fails.
        if (path.IndexOf(':', 2) >= 0
            || (variable is not null && path.IndexOf(':') >= 0)
            || path.Count(c => c == '%') > (variable is null ? 0 : 2))
            return new(null, "The path has a character or part that isn't allowed.");

        // Both accepted forms contain a backslash, so slash is never -1 here.
        var slash = path.LastIndexOf('\\');
        var directory = path[..slash];
        var file = path[(slash + 1)..];
        // A trailing backslash leaves the file name empty.
        if (file.Length == 0)
            return new(null, @"Name a file, or a pattern such as *.config. Folders alone aren't watched.");
        if (directory.Contains('*') || directory.Contains('?'))
            return new(null, "Wildcards work in the file name only.");
        // For example, "*.*" is refused while "*.config" passes.
        if (file.All(c => c is '*' or '.' or '?'))
            return new(null, "Name part of the file too, for example *.config. A bare * isn't allowed.");

        // For "C:\a.txt" the directory is "C:", whose length is 2. "%SystemDrive%\a.txt" is the
        // same drive top.
        if (directory.Length <= 2 || directory.Equals("%SystemDrive%", StringComparison.OrdinalIgnoreCase))
            return new(null, @"Put the file in a folder. The top of a drive isn't watched.");

        // Only an exact, case-insensitive match counts here; the wildcard in the *.cip default is
        // not expanded.
        if (WatchList.Defaults.Any(d => d.Kind == "File" &&
            d.Location.Equals(path, StringComparison.OrdinalIgnoreCase)))
            return new(null, "Already watched by default.");

        return new(new WatchEntry("File", path, note), null);
    }

    /// <summary>
    /// This is shared by the note and location checks in Check.
    /// </summary>
    private static bool HasControlCharacter(string text) => text.Any(char.IsControl);
}
