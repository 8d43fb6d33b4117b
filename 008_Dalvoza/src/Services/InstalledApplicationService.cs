using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Dalvoza.Services;

public sealed class InstalledApplication
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";

    /// <summary>
    /// Where the program's files live. Empty when no trustworthy folder was found.
    /// </summary>
    public string InstallFolder { get; init; } = "";

    public string Source { get; init; } = "";

    /// <summary>
    /// The package family name of a Store app. Empty for anything else.
    /// </summary>
    public string PackageFamilyName { get; init; } = "";
}

/// <summary>
/// Every program Windows recorded in add/remove programs, across three
/// registry views: 64-bit machine-wide, the 32-bit view of the same keys,
/// and the current user's - plus, on request, the Store packages.
///
/// The install location is read back from the registry first; folders too
/// broad to stand for one program are never used.
/// </summary>
public static partial class InstalledApplicationService
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<InstalledApplication> Enumerate(bool includeStore, CancellationToken ct = default)
    {
        var apps = new List<InstalledApplication>();
        // MsiFolders fills this cache lazily while Read runs. Clearing it here means one call pays
        // for a single MSI registry scan, and a new call always sees current data.
        _msiFolders = null; // forget the last run's answers and read the registry again

        // 64-bit machine-wide, the 32-bit view of the same keys, and the current user's
        Read(RegistryHive.LocalMachine, RegistryView.Registry64, "Machine", apps);
        Read(RegistryHive.LocalMachine, RegistryView.Registry32, "Machine (32-bit)", apps);
        Read(RegistryHive.CurrentUser, RegistryView.Default, "User", apps);

        ct.ThrowIfCancellationRequested();

        if (includeStore)
            apps.AddRange(ReadStorePackages(ct));

        // Deduplicate runs before the folder search so that each collapsed entry is searched only
        // once. Entries that get a folder by name after this point are not collapsed again.
        return FillMissingFolders(Deduplicate(apps), ct);
    }

    // ------------------------------------------------ finding an entry's folder by name

    /// <summary>
    /// What the machine itself offers when the registry is silent, for entries
    /// which recorded no location. Looks for folders named after the product
    /// under the standard install roots, one level then two (vendor\product,
    /// the common shape).
    ///
    /// Each directory's listing is read once and remembered, since every entry
    /// walks the same roots.
    /// </summary>
    private static IReadOnlyList<InstalledApplication> FillMissingFolders(
        IReadOnlyList<InstalledApplication> apps, CancellationToken ct)
    {
        // Nothing to do when every non-Store entry already has a folder. This also skips reading
        // any directories.
        if (!apps.Any(a => a.InstallFolder.Length == 0 && a.Source != "Store"))
            return apps;

        var roots = new[] {
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") }
            .Where(r => !string.IsNullOrEmpty(r)).Select(r => r!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        var userRoots = string.IsNullOrEmpty(local)
            ? new List<string>()
            : new List<string> { System.IO.Path.Combine(local, "Programs") };

        // Cache keys ignore case, because "Program Files" and "program files" are the same folder
        // on Windows.
        var cache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> Children(string dir)
        {
            if (cache.TryGetValue(dir, out var known)) return known;
            var found = new List<string>();
            // Directories that cannot be listed count as empty. The empty result is cached as
            // well, so the failure is not retried.
            try { found.AddRange(System.IO.Directory.EnumerateDirectories(dir)); }
            catch (Exception) { /* unreadable or gone */ }
            return cache[dir] = found;
        }

        // How many apps the same publisher has - the reason to match a folder
        // against the publisher's own name. Counted once instead of rescanned
        // against the whole list for every entry it decides on.
        var byPublisher = apps.GroupBy(a => NormalizeName(a.Publisher))
            .ToDictionary(g => g.Key, g => g.Count());

        var result = new List<InstalledApplication>(apps.Count);
        foreach (var app in apps)
        {
            ct.ThrowIfCancellationRequested();
            if (app.InstallFolder.Length > 0 || app.Source == "Store")
            {
                result.Add(app);
                continue;
            }
            // True when the publisher has more than one entry in the list. In that case
            // ResolveFolderByName will not score a folder that merely matches the publisher's
            // name.
            var soleSource = byPublisher.TryGetValue(NormalizeName(app.Publisher), out var n) && n > 1;

            var found = ResolveFolderByName(
                app,
                app.Source.StartsWith("User", StringComparison.Ordinal) ? userRoots : roots,
                Children,
                soleSource);

            // The original entry is kept unchanged when no folder is found. The " (found by name)"
            // suffix keeps guessed folders apart from recorded ones.
            result.Add(found.Length == 0 ? app : new InstalledApplication
            {
                Name = app.Name,
                Publisher = app.Publisher,
                Version = app.Version,
                InstallFolder = found,
                Source = app.Source + " (found by name)",
                PackageFamilyName = app.PackageFamilyName
            });
        }
        return result;
    }

    /// <summary>
    /// Guesses an entry's folder when its registry key did not record one.
    /// Looks one and two levels under the given roots for a folder named after
    /// the product. Empty when nothing is a trustworthy match.
    /// </summary>
    public static string ResolveFolderByName(InstalledApplication app, IEnumerable<string> roots,
        Func<string, IEnumerable<string>> subDirs, bool publisherHasOtherApps)
    {
        var name = NormalizeName(app.Name);
        // Four characters is the minimum after NormalizeName. A shorter name would match too many
        // unrelated folders by prefix.
        if (name.Length < 4)
            return ""; // too short to tell one program's folder from another's

        var pub = NormalizeName(app.Publisher);
        var rootList = roots.ToList();

        // The .NET runtime puts every version in one folder called dotnet, so
        // every .NET entry maps to that folder.
        if (name.StartsWith("microsoftnet", StringComparison.Ordinal)
            || (name.StartsWith("net", StringComparison.Ordinal) && app.Name.TrimStart().StartsWith(".NET", StringComparison.OrdinalIgnoreCase)))
        {
            // Only the first level of each root is searched for dotnet. The first root that holds
            // one decides.
            foreach (var root in rootList)
            foreach (var sub in subDirs(root))
                if (string.Equals(System.IO.Path.GetFileName(sub), "dotnet", StringComparison.OrdinalIgnoreCase))
                    return sub;
        }

        // The install folder normally matches the vendor or the product, and
        // only rarely the specific build one level down. So look two levels,
        // descending only into folders named after the publisher.
        string best = "";
        int bestScore = 0;

        void Consider(string dir)
        {
            var f = NormalizeName(System.IO.Path.GetFileName(dir));
            // Broad folders are never candidates, even when their names match exactly.
            if (f.Length < 4 || IsTooBroad(dir))
                return;

            int score;
            // Scores run from 3 (exact match) through 2 (the folder name extends the product name)
            // to 1 (the product name extends the folder name). Only a strictly higher score
            // replaces the best, so on a tie the first folder found wins. Roots and listings are
            // visited in order.
            if (f == name) score = 3;
            else if (f.StartsWith(name, StringComparison.Ordinal)) score = 2;
            else if (name.StartsWith(f, StringComparison.Ordinal) && f.Length >= 5
                    && !(publisherHasOtherApps && pub.StartsWith(f, StringComparison.Ordinal)))
                score = 1; // a vendor-named folder only when the vendor makes nothing else
            else score = 0;

            if (score > bestScore) { best = dir; bestScore = score; }
        }

        foreach (var root in rootList)
        foreach (var first in subDirs(root))
        {
            Consider(first);
            var firstName = NormalizeName(System.IO.Path.GetFileName(first));
            // The search only goes into a second level when the first-level folder and the
            // publisher share a prefix in either direction, and both are at least 3 characters
            // long.
            if (pub.Length >= 3 && firstName.Length >= 3
                && (pub.StartsWith(firstName, StringComparison.Ordinal)
                    || firstName.StartsWith(pub, StringComparison.Ordinal)))
                foreach (var second in subDirs(first))
                    Consider(second);
        }
        return best;
    }

    /// <summary>
    /// The three registry views can report the same program more than once.
    /// Entries with the same name, version and folder are collapsed into the
    /// first one found.
    /// </summary>
    public static IReadOnlyList<InstalledApplication> Deduplicate(IEnumerable<InstalledApplication> apps)
    {
        // Name and folder are compared without regard to case, and the folder also ignores a
        // trailing backslash. The version is only trimmed, so "1.0" and "1.00" stay as separate
        // entries. Because the first entry in each group is kept, the order of the Read calls
        // decides which Source survives: Machine first, then the 32-bit view, then User.
        return apps
            .GroupBy(a => (a.Name.Trim().ToUpperInvariant(),
                           a.Version.Trim(),
                           a.InstallFolder.TrimEnd('\\').ToUpperInvariant()))
            .Select(g => g.First())
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ------------------------------------------------ registry

    private static void Read(RegistryHive hive, RegistryView view, string source, List<InstalledApplication> list)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) return;

            foreach (var subName in uninstall.GetSubKeyNames())
            {
                try
                {
                    using var key = uninstall.OpenSubKey(subName);
                    if (key is null) continue;

                    var app = FromValues(n => key.GetValue(n)?.ToString(), source, System.IO.Directory.Exists);
                    // The MSI lookup only happens for keys named by a GUID that recorded no usable
                    // folder.
                    if (app is not null && app.InstallFolder.Length == 0 && Guid.TryParse(subName, out var product)
                        && MsiFolders().TryGetValue(Squish(product), out var recorded))
                        app = new InstalledApplication
                        {
                            Name = app.Name, Publisher = app.Publisher, Version = app.Version,
                            InstallFolder = recorded, Source = app.Source + " (MSI)"
                        };

                    if (app is not null)
                        list.Add(app);
                }
                catch (Exception)
                {
                    // one unreadable entry never aborts the rest
                }
            }
        }
        catch (Exception)
        {
            // that view of the registry may not exist on this system
        }
    }

    /// <summary>
    /// Reads one uninstall entry's values. Kept as a key/value accessor rather
    /// than a registry key so the rules can be tested without touching the
    /// machine's registry.
    /// </summary>
    public static InstalledApplication? FromValues(Func<string, string?> get, string source,
        Func<string, bool>? folderExists = null)
    {
        var name = get("DisplayName")?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        // Windows components and updates, not separately installed programs.
        if (get("SystemComponent") == "1")
            return null;
        if (!string.IsNullOrWhiteSpace(get("ParentKeyName")))
            return null;
        var releaseType = get("ReleaseType") ?? "";
        if (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase)
            || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))
            return null;

        // With no check supplied, the first candidate is accepted as it stands.
        folderExists ??= _ => true; // tests use values with no install folder at all

        var folder = CandidateFolders(
            get("InstallLocation"), get("DisplayIcon"), get("UninstallString"))
            .FirstOrDefault(folderExists) ?? "";

        return new InstalledApplication
        {
            Name = name,
            Publisher = get("Publisher")?.Trim() ?? "",
            Version = get("DisplayVersion")?.Trim() ?? "",
            InstallFolder = folder,
            Source = source
        };
    }

    /// <summary>
    /// Every folder an uninstall entry offers as evidence: the recorded
    /// location first, then the folders of its icon and its uninstaller.
    /// Folders too broad to stand for one program are skipped.
    /// </summary>
    public static IEnumerable<string> CandidateFolders(string? installLocation, string? displayIcon,
        string? uninstallString)
    {
        // Surrounding quotes and a trailing backslash are removed so that the result compares the
        // same way the other folders do.
        var recorded = Unquote(installLocation).TrimEnd('\\');
        if (recorded.Length > 0 && !IsTooBroad(recorded))
            yield return recorded;
        foreach (var command in new[] { displayIcon, uninstallString })
        {
            var folder = FolderOfCommand(command);
            if (folder.Length > 0 && !IsTooBroad(folder))
                yield return folder;
        }
    }

    // ---------------------------------------------------------- install folder resolution
    //
    // An entry's folder is not always written down. The uninstall string then
    // is the only clue left - and sometimes not even that: many MSIs register
    // under their ProductCode and record nothing. Those are looked up through
    // the MSI component records, and after that by name (ResolveFolderByName).

    private static string Unquote(string? s) => (s ?? "").Trim().Trim('"').Trim();

    private static string FolderOfCommand(string? command)
    {
        var c = (command ?? "").Trim();
        // msiexec command lines point at Windows' own installer, not at the program, so they give
        // no folder.
        if (c.Length == 0 || c.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            return "";

        if (c.StartsWith('"'))
        {
            // "C:\dir\app.exe" /args -> C:\dir
            var close = c.IndexOf('"', 1);
            // With no closing quote, the remaining quotes are simply stripped.
            c = close > 0 ? c.Substring(1, close - 1) : c.Trim('"');
        }
        else
        {
            // C:\dir\app.exe,0  |  C:\dir\app.exe /args   (unquoted, but unambiguous)
            var exeEnd = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Cuts after the first ".exe", which drops unquoted arguments. A folder with ".exe" in
            // its own name would be cut there too.
            if (exeEnd > 0) c = c.Substring(0, exeEnd + 4);
            var comma = c.LastIndexOf(',');
            // Only a numeric suffix counts as an icon index. Example: "C:\dir\app.exe,0" becomes
            // "C:\dir\app.exe", and the folder is then "C:\dir".
            if (comma > 0 && int.TryParse(c.Substring(comma + 1).Trim(), out _))
                c = c.Substring(0, comma);
        }

        try
        {
            // GetDirectoryName returns null for a root, and that becomes "".
            return System.IO.Path.GetDirectoryName(c.Trim())?.TrimEnd('\\') ?? "";
        }
        catch (ArgumentException)
        {
            return "";
        }
    }

    // --------------------------------------------------------- MSI component → folder
    //
    // Windows records, per component, the path it installed
    // (HKLM\...\Installer\UserData\<SID>\Components\<component>\<product>).
    // Both key names are GUIDs in compressed form (see Squish).

    private static Dictionary<string, string>? _msiFolders;

    private static Dictionary<string, string> MsiFolders() => _msiFolders ??= ReadMsiComponentFolders();

    /// <summary>
    /// The compressed-GUID form Windows Installer uses for its registry keys:
    /// the first three groups reversed character by character, the remaining
    /// sixteen characters swapped in pairs.
    /// </summary>
    public static string Squish(Guid g)
    {
        static string Pairs(string x)
        {
            var c = x.ToCharArray();
            // With an odd length, the last character stays where it is.
            for (int i = 0; i + 1 < c.Length; i += 2) (c[i], c[i + 1]) = (c[i + 1], c[i]);
            return new string(c);
        }

        var h = g.ToString("N").ToUpperInvariant();
        // Example: the first group "01234567" becomes "76543210", and each later four-character
        // pair group "0123" becomes "1032". The result stays 32 upper-case hex characters, so it
        // can be compared with the value names ReadMsiComponentFolders keeps.
        return Reversed(h[..8]) + Reversed(h.Substring(8, 4)) + Reversed(h.Substring(12, 4))
             + Pairs(h.Substring(16, 4)) + Pairs(h[20..]);
    }

    private static Dictionary<string, string> ReadMsiComponentFolders()
    {
        var files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // HKLM\...\Installer\UserData\<SID>\Components\<32-char>, one <SID> per installing identity
            using var ud = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            if (ud is null) return new(StringComparer.OrdinalIgnoreCase);
            foreach (var sid in ud.GetSubKeyNames())
            {
                using var comps = ud.OpenSubKey(sid + @"\Components");
                if (comps is null) continue;
                foreach (var cd in comps.GetSubKeyNames())
                {
                    using var leaf = comps.OpenSubKey(cd);
                    if (leaf is null) continue;
                    foreach (var value in leaf.GetValueNames())
                    {
                        // Value names under a component are compressed product codes, which are
                        // always 32 characters long. Any other value name, or a value that is not
                        // a string, is skipped.
                        if (value.Length != 32 || leaf.GetValue(value) is not string desc)
                            continue;
                        // Only drive paths (X:\ or the X?\ form) point at
                        // something concrete; anything else is skipped.
                        if (desc.Length < 4 || !char.IsLetter(desc[0]) || desc[1] is not (':' or '?') || desc[2] != '\\')
                            continue;
                        // The "X?\" form is rewritten as "X:\" so the path can go through the same
                        // folder handling as the rest.
                        var file = CleanComponentPath(desc[0] + ":" + desc[2..]);
                        if (file.Length == 0) continue;
                        if (!files.TryGetValue(value, out var list)) files[value] = list = new();
                        list.Add(file);
                    }
                }
            }
        }
        catch (Exception) { /* unreadable - keep what was gathered */ }

        var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, paths) in files)
        {
            var f = FolderFor(paths);
            if (f.Length > 0) folders[k] = f;
        }
        return folders;
    }

    /// <summary>
    /// Drops the "?" segments component paths can carry; a path that still
    /// holds one is useless as a location.
    /// </summary>
    public static string CleanComponentPath(string path)
    {
        // Example: "C:\\?\dir\f" becomes "C:\dir\f". The two-slash form is replaced first, so the
        // shorter pattern cannot break it apart.
        var p = path.Replace(@"\\?\", @"\").Replace(@"\?\", @"\");
        if (p.Contains('?'))
            return ""; // unresolved segment - useless as a location
        return p;
    }

    /// <summary>The folder most components of an application live in, walking up while more components sit in a parent.</summary>
    public static string FolderFor(IReadOnlyCollection<string> paths)
    {
        // Paths ending in a backslash are already folders. Any other path is treated as a file,
        // and its directory is used.
        var dirs = paths.Select(p => p.EndsWith('\\') ? p.TrimEnd('\\') : System.IO.Path.GetDirectoryName(p) ?? "")
            .Where(d => d.Length > 0 && !IsTooBroad(d)).ToList();
        if (dirs.Count == 0) return "";
        // The directory named most often is the starting point. On a tie, the one seen first wins.
        var best = dirs.GroupBy(d => d, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).First().Key;
        // Walks upward while the parent holds more component directories than the current best.
        // Example: with the directories A\B\x twice, A\B\y and A\C, the best starts at A\B\x with
        // 2. A\B covers 3 of them, so it becomes the best. A covers all 4 and is taken too, unless
        // IsTooBroad rejects it.
        while (true)
        {
            var parent = System.IO.Path.GetDirectoryName(best);
            // The walk never climbs into a broad folder, so the result always passes IsTooBroad.
            if (string.IsNullOrEmpty(parent) || IsTooBroad(parent)) break;
            var inParent = dirs.Count(d => d.Equals(parent, StringComparison.OrdinalIgnoreCase) || d.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase));
            var inBest = dirs.Count(d => d.Equals(best, StringComparison.OrdinalIgnoreCase) || d.StartsWith(best + "\\", StringComparison.OrdinalIgnoreCase));
            // A tie stops the walk, so the deepest folder holding the same components wins.
            if (inParent <= inBest) break;
            best = parent;
        }
        return best;
    }

    // ------------------------------------------------ safety

    /// <summary>
    /// A folder broad enough to allow most of the machine. Rejecting these is
    /// the point of the whole exercise: "Users\" as an application folder
    /// would allow every user profile.
    /// </summary>
    public static bool IsTooBroad(string folder)
    {
        var f = folder.TrimEnd('\\');
        // Three characters or fewer, such as "C:" or "C:\" once the backslash is trimmed.
        if (f.Length <= 3)
            return true; // a bare drive root

        var parts = f.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A path with no backslash at all, for example a relative name, also ends up here.
        if (parts.Length < 2)
            return true;

        // Only drive-letter paths are expected. With a UNC path, parts[0] would be the server
        // name.
        var root = parts[1]; // parts[0] is the drive

        // Never the whole Windows directory.
        if (root.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            return true;

        // The top-level folders themselves, and their shared folders one level
        // below.
        if (parts.Length == 2 && (root.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
            || root.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
            || root.Equals("Users", StringComparison.OrdinalIgnoreCase)))
            return true;

        if (parts.Length == 3 && (root.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
            || root.Equals("ProgramData", StringComparison.OrdinalIgnoreCase))
            && parts[2].Equals("Common Files", StringComparison.OrdinalIgnoreCase))
            return true;

        // Example: C:\Users\<name>\AppData splits into 4 parts and is rejected.
        // C:\Users\<name>\AppData\Local\Programs\X has 7 parts and passes this check.
        if (root.Equals("Users", StringComparison.OrdinalIgnoreCase) && parts.Length <= 4)
            return true; // Users\<name>, and the profile folders directly below it

        // The shared AppData folders and Local\Programs, which hold many programs.
        if (root.Equals("Users", StringComparison.OrdinalIgnoreCase) && parts.Length <= 6
            && parts[3].Equals("AppData", StringComparison.OrdinalIgnoreCase)
            && (parts.Length == 5 || (parts[4].Equals("Local", StringComparison.OrdinalIgnoreCase)
                && parts[5].Equals("Programs", StringComparison.OrdinalIgnoreCase))))
            return true;

        // An installer's cache, not an install.
        if (parts.Any(p => p.Equals("Package Cache", StringComparison.OrdinalIgnoreCase)
            || (p.Equals("Installer", StringComparison.OrdinalIgnoreCase)
                && parts[1].Equals("Windows", StringComparison.OrdinalIgnoreCase))))
            return true;

        // Publisher-level folders that hold many products, not one application.
        if (parts.Length == 3 && (root.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
            || root.Equals("ProgramData", StringComparison.OrdinalIgnoreCase))
            && parts[2].Equals("Microsoft", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    // ------------------------------------------------ Microsoft Store

    /// <summary>
    /// Store apps live under WindowsApps, which standard users cannot enumerate,
    /// so the list is gathered by PowerShell.
    /// </summary>
    private static IEnumerable<InstalledApplication> ReadStorePackages(CancellationToken ct)
    {
        const string script =
            "Get-AppxPackage | Where-Object { -not $_.IsFramework -and $_.SignatureKind -ne 'System' -and $_.InstallLocation } | " +
            "Select-Object Name,Publisher,Version,InstallLocation,PackageFamilyName | ConvertTo-Json -Compress";

        string json;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null) return Array.Empty<InstalledApplication>();

            var read = process.StandardOutput.ReadToEndAsync(ct);
            // The output is read asynchronously before waiting. A full stdout pipe would otherwise
            // stop PowerShell from exiting.
            if (!process.WaitForExit(60000))  // give up on a query that hangs
            {
                // Kill can fail if the process has already exited. Either way, the result is an
                // empty list.
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                return Array.Empty<InstalledApplication>();
            }
            json = read.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            return Array.Empty<InstalledApplication>();
        }

        return ParseStoreJson(json);
    }

    /// <summary>
    /// Parses `Get-AppxPackage | ConvertTo-Json`, which is an object for one
    /// package and an array for many.
    /// </summary>
    public static IReadOnlyList<InstalledApplication> ParseStoreJson(string json)
    {
        var list = new List<InstalledApplication>();
        if (string.IsNullOrWhiteSpace(json))
            return list;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // A single package comes back as a bare object, not an array of one.
            var packages = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement };

            foreach (var p in packages)
            {
                string S(string n) => p.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "" : "";

                var location = S("InstallLocation");
                // Packages without a name or a location cannot support a rule, so they are
                // dropped.
                if (S("Name").Length == 0 || location.Length == 0)
                    continue;

                list.Add(new InstalledApplication
                {
                    Name = S("Name"),
                    Publisher = CommonName(S("Publisher")),   // "CN=…" DN → just the name
                    Version = S("Version"),
                    InstallFolder = location.TrimEnd('\\'),
                    Source = "Store",
                    PackageFamilyName = S("PackageFamilyName"),
                });
            }
        }
        catch (JsonException)
        {
            // Unexpected output from the query is not fatal.
        }
        return list;
    }

    private static string CommonName(string dn)
    {
        // Splitting on ',' assumes the CN value itself contains no comma. A string with no CN part
        // is returned unchanged.
        foreach (var part in dn.Split(','))
        {
            var t = part.Trim();
            if (t.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return t[3..].Trim('"');
        }
        return dn;
    }

    // ------------------------------------------------ name matching

    /// <summary>
    /// Decorations that differ between an entry name and the folder it
    /// installed into without saying anything about which folder: the
    /// architecture, a version, "Installer"/"Setup", brackets and all.
    /// </summary>
    private static readonly Regex NoiseRx = new(
        @"\(?\b(x64|x86|amd64|64-bit|32-bit)\b\)?|\bv?\d+(\.\d+)+\b|\b(installer|setup)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A name reduced for matching entries to folders: the noise removed, then only letters and
    /// digits, lower case. "Contoso Tool (x64) 2.1 Setup" gives "contosotool".
    /// </summary>
    private static string NormalizeName(string? name) =>
        new(NoiseRx.Replace(name ?? "", " ").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>A string with its characters in reverse order.</summary>
    internal static string Reversed(string s) => new(s.Reverse().ToArray());
}
