/*
 * Builds a read-only inventory of Windows persistence anchors: local Administrators members, Run
 * and RunOnce registry values, Startup-folder files and non-Microsoft scheduled task definitions.
 * ExecuteAsync runs Collect on a worker thread under a time limit and serializes the result to
 * JSON. Collect reads each source through Try, so a source that throws is recorded by name in the
 * unreadable list instead of ending the collection. Enrich then hashes and signature-checks each
 * distinct executable path once, redacts the path and sorts the items before the list is bounded.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Dalvoza.Fleet.Agent;
using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

// Read-only local Administrators, Run-key, Startup-folder and scheduled-task inventory. It never changes a
// principal or starts, repairs, enables, disables, or runs anything.
internal sealed class PersistenceInventoryHandler : IFleetOperationHandler
{
    /// <summary>
    /// WaitAsync throws a TimeoutException once this elapses.
    /// </summary>
    private static readonly TimeSpan CollectionTimeout = TimeSpan.FromSeconds(50);
    private static readonly XNamespace TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Files larger than 64 MiB get no SHA-256, but Inspect still reads their signature.
    /// </summary>
    private const long MaxHashedBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Caps parsed non-Microsoft tasks; once it is reached the enumeration stops.
    /// </summary>
    private const int MaxTasks = 400;
    /// <summary>
    /// After this many distinct paths, each further new path is reported as "Unknown" without being
    /// opened.
    /// </summary>
    private const int MaxDistinctFiles = 400;
    /// <summary>
    /// Items past this count in the sorted list are dropped before Fit runs.
    /// </summary>
    private const int MaxItems = 600;
    private const int CommandLimit = 260;

    /// <summary>
    /// At level 2 the returned buffer holds a contiguous array of LocalGroupMembersInfo2 records
    /// that must be released with NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? serverName, string localGroupName, int level, out IntPtr buffer, int preferredMaximumLength,
        out int entriesRead, out int totalEntries, ref IntPtr resumeHandle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

    public string Operation => "GetPersistenceInventory";

    public static PersistenceInventoryHandler Create() => new();

    public async Task<string> ExecuteAsync(CancellationToken cancellationToken)
    {
        // WaitAsync stops only the awaiting; on timeout the worker keeps running Collect until it
        // next checks the token.
        var result = await Task.Run(() => Collect(cancellationToken), cancellationToken)
            .WaitAsync(CollectionTimeout, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Serialize(result, FleetJson.Options);
    }

    internal static PersistenceInventoryResult Collect(CancellationToken cancellationToken)
    {
        var items = new List<PersistenceItem>();
        var unreadable = new List<string>();
        var available = false;

        // Each reader builds its own list before AddRange, so a source that throws contributes no
        // partial items. Available is true if at least one source succeeded.
        available |= Try("LocalAdministrators", unreadable, () => items.AddRange(ReadLocalAdministrators()));
        available |= Try("RunKeys", unreadable, () => items.AddRange(ReadRunKeys()));
        available |= Try("StartupFolders", unreadable, () => items.AddRange(ReadStartupFolders()));
        // Stays 0 when the scheduled-task source fails.
        int skipped = 0;
        available |= Try("ScheduledTasks", unreadable, () =>
        {
            var (tasks, dropped) = ReadScheduledTasks(cancellationToken);
            items.AddRange(tasks);
            skipped = dropped;
        });

        // Enrich is outside Try, so a cancellation raised there propagates to the caller.
        var enriched = Enrich(items, cancellationToken);
        var total = enriched.Count;
        // Fit gets at most 600 items and a factory that wraps a candidate list in a result.
        // Truncated compares its output with the full count, so a cut by either Take or Fit sets
        // it; for example, 750 items leave at most 600.
        var bounded = AppControlEvidenceOperationHandlers.Fit(enriched.Take(MaxItems).ToList(), list => new PersistenceInventoryResult
        {
            Available = available,
            Items = list,
            Unreadable = unreadable
        });
        return new PersistenceInventoryResult
        {
            Available = available, SkippedMicrosoftTasks = skipped,
            Truncated = bounded.Count < total, Unreadable = unreadable, Items = bounded
        };
    }

    /// <summary>
    /// Any exception is caught, including OperationCanceledException from the task reader. A
    /// cancellation during task enumeration therefore marks ScheduledTasks unreadable instead of
    /// ending the collection.
    /// </summary>
    private static bool Try(string source, List<string> unreadable, Action read)
    {
        try { read(); return true; }
        catch (Exception) { unreadable.Add(source); return false; }
    }

    private static List<PersistenceItem> ReadLocalAdministrators()
    {
        // The group is found by its well-known SID, so a localized name such as
        // "BUILTIN\Administrators" still works. Only the part after the backslash is passed to the
        // API.
        var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
        var groupName = adminsSid[(adminsSid.IndexOf('\\', StringComparison.Ordinal) + 1)..];
        var resume = IntPtr.Zero;
        // A single call is made; the resume handle is never passed back for further pages.
        var code = NetLocalGroupGetMembers(null, groupName, 2, out var buffer, -1, out var read, out _, ref resume);
        // A nonzero status becomes an exception, which Try records as LocalAdministrators
        // unreadable.
        if (code != 0)
        {
            throw new InvalidOperationException("The Administrators group could not be read.");
        }
        try
        {
            var list = new List<PersistenceItem>(read);
            var size = Marshal.SizeOf<LocalGroupMembersInfo2>();
            for (var index = 0; index < read; index++)
            {
                // Records lie back to back, so record n starts at buffer + n * record size.
                var member = Marshal.PtrToStructure<LocalGroupMembersInfo2>(buffer + index * size);
                var sid = new SecurityIdentifier(member.Sid).Value;
                // Falls back to the SID string when the native name pointer is null.
                var domainAndName = Marshal.PtrToStringUni(member.DomainAndName) ?? sid;
                list.Add(AdministratorItem(domainAndName, sid, member.SidUsage, Environment.MachineName));
            }
            return list;
        }
        finally
        {
            // Runs even if a SID conversion throws, so the native buffer is always released.
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>
    /// Classification is first match wins. "S-1-5-21-1-2-3-500" gives "Built-in Administrator". A
    /// name "HOST\ops" on machine HOST with usage 1 gives "Local account". The name "CORP\ops" with
    /// usage 4 gives "Domain group".
    /// </summary>
    internal static PersistenceItem AdministratorItem(string name, string sid, int sidUsage, string machineName)
    {
        // Usage values 2, 4 and 5 count as groups; every other value counts as an account.
        var group = sidUsage is 2 or 4 or 5;
        var kind = sid.StartsWith("S-1-12-1-", StringComparison.Ordinal) ? "Entra ID principal"
            : sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) && sid.EndsWith("-500", StringComparison.Ordinal) ? "Built-in Administrator"
            : sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) && sid.EndsWith("-512", StringComparison.Ordinal) ? "Domain Admins"
            : sid == "S-1-5-18" ? "SYSTEM"
            : (name.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase) ? "Local " : "Domain ") + (group ? "group" : "account");
        return new PersistenceItem
        {
            Category = "LocalAdministrator", Name = Clip(name, 128) ?? string.Empty, Location = "Local Administrators",
            Account = kind, Detail = sid
        };
    }

    /// <summary>
    /// These are read through the 64-bit registry view, so the WOW6432Node paths reach the 32-bit
    /// branch explicitly.
    /// </summary>
    private static readonly string[] RunKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
    ];

    private static List<PersistenceItem> ReadRunKeys()
    {
        var items = new List<PersistenceItem>();
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            foreach (var path in RunKeys)
            {
                ReadRunKey(machine, path, $@"HKLM\{path}", items);
            }
        }

        // HKU lists only hives that are currently loaded, so profiles that are not loaded are not
        // seen here.
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        foreach (var sid in users.GetSubKeyNames())
        {
            // Keeps only SIDs starting S-1-5-21- and skips their _Classes companions, so service
            // accounts and .DEFAULT are ignored.
            if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) || sid.EndsWith("_Classes", StringComparison.Ordinal))
            {
                continue;
            }
            foreach (var suffix in new[] { "Run", "RunOnce" })
            {
                var path = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\{suffix}";
                // The shown location uses * in place of the SID, so per-user entries report no
                // account identity.
                ReadRunKey(users, path, $@"HKU\*\Software\Microsoft\Windows\CurrentVersion\{suffix}", items);
            }
        }
        return items;
    }

    private static void ReadRunKey(RegistryKey root, string path, string shown, List<PersistenceItem> items)
    {
        // A missing key is skipped silently, not treated as a failure.
        using var key = root.OpenSubKey(path);
        if (key is null)
        {
            return;
        }
        foreach (var name in key.GetValueNames())
        {
            // Non-string values and blank commands are ignored.
            if (key.GetValue(name) is not string command || string.IsNullOrWhiteSpace(command))
            {
                continue;
            }
            items.Add(new PersistenceItem
            {
                Category = "RunKey", Name = Clip(name, 128) ?? string.Empty, Location = shown,
                Command = RedactedCommand(command), ExecutablePath = ResolveExecutable(command)
            });
        }
    }

    private static List<PersistenceItem> ReadStartupFolders()
    {
        // Per-user Startup folders are assumed to sit under Users on the system drive. Folders
        // that do not exist are filtered out below.
        var profiles = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
        // Falls back to C:\ when the system directory has no root.
        var usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
        if (Directory.Exists(usersRoot))
        {
            foreach (var profile in Directory.EnumerateDirectories(usersRoot))
            {
                profiles.Add(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
            }
        }
        var items = new List<PersistenceItem>();
        foreach (var folder in profiles.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
        {
            // Only files directly in each folder are listed; subfolders are not searched.
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Location is redacted here, but ExecutablePath keeps the raw path so Enrich can
                // open the file before redacting it.
                items.Add(new PersistenceItem
                {
                    Category = "StartupFolder", Name = Clip(name, 128) ?? string.Empty,
                    Location = AppControlEvidenceOperationHandlers.RedactPath(folder), ExecutablePath = path,
                    Detail = Path.GetExtension(name).ToLowerInvariant()
                });
            }
        }
        return items;
    }

    private static (List<PersistenceItem> Items, int Microsoft) ReadScheduledTasks(CancellationToken cancellationToken)
    {
        // Task definitions are read as XML files under the system directory's Tasks folder rather
        // than through a scheduler API.
        var tasksRoot = Path.Combine(Environment.SystemDirectory, @"Tasks");
        var items = new List<PersistenceItem>();
        var skipped = 0;
        // Enumeration is lazy; an access error thrown mid-walk escapes to Try and discards every
        // task gathered so far.
        foreach (var path in Directory.EnumerateFiles(tasksRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For example, ...\System32\Tasks\Vendor\Update becomes "\Vendor\Update".
            var relative = @"\" + Path.GetRelativePath(tasksRoot, path);
            // Only the Microsoft OS namespace is recognized inbox; a vendor task is never skipped.
            if (relative.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }
            // The break also ends the Microsoft count, so the skipped total covers only files met
            // before the cap.
            if (items.Count >= MaxTasks)
            {
                break;
            }
            try
            {
                // DTDs are ignored and no resolver is set, so no external entity is fetched while
                // loading.
                using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                var item = ParseTask(relative, XDocument.Load(reader));
                if (item is not null)
                {
                    items.Add(item);
                }
            }
            catch (Exception)
            {
                // An unparsable task is unreadable; it never becomes a durable-persistence finding.
            }
        }
        return (items, skipped);
    }

    /// <summary>
    /// Returns null unless the root is named Task. Child lookups use the task namespace, so a root
    /// in another namespace yields an item with empty fields.
    /// </summary>
    internal static PersistenceItem? ParseTask(string taskPath, XDocument document)
    {
        var task = document.Root;
        if (task is null || task.Name.LocalName != "Task")
        {
            return null;
        }
        // Only a literal "false" disables; a missing Enabled element counts as enabled.
        var enabled = !string.Equals(
            task.Element(TaskNs + "Settings")?.Element(TaskNs + "Enabled")?.Value, "false", StringComparison.OrdinalIgnoreCase);
        var principal = task.Element(TaskNs + "Principals")?.Element(TaskNs + "Principal");
        // Only the first Principal is read, and UserId wins over GroupId.
        var account = (string?)principal?.Element(TaskNs + "UserId") ?? (string?)principal?.Element(TaskNs + "GroupId");
        var runLevel = (string?)principal?.Element(TaskNs + "RunLevel");
        // Element names lose "Trigger" and duplicates are removed; two LogonTrigger elements give
        // the single entry "Logon".
        var triggers = (task.Element(TaskNs + "Triggers")?.Elements()
            .Select(e => e.Name.LocalName.Replace("Trigger", string.Empty, StringComparison.Ordinal)).Distinct().ToList()) ?? [];
        var actions = task.Element(TaskNs + "Actions")?.Elements().ToList() ?? [];
        // Only the first Exec action supplies the command; a task with only COM handler actions
        // has none.
        var exec = actions.FirstOrDefault(a => a.Name.LocalName == "Exec");
        string? command = null;
        if (exec is not null)
        {
            var commandValue = ((string?)exec.Element(TaskNs + "Command"))?.Trim();
            var arguments = ((string?)exec.Element(TaskNs + "Arguments"))?.Trim();
            // Command "powershell.exe" with Arguments "-File a.ps1" gives "powershell.exe -File
            // a.ps1".
            command = string.IsNullOrEmpty(arguments) ? commandValue : $"{commandValue} {arguments}";
        }
        // Null parts are dropped. A typical result is "Enabled; RunLevel HighestAvailable;
        // Triggers: Logon; 2 actions".
        var detail = string.Join("; ", new[]
        {
            enabled ? "Enabled" : "Disabled",
            runLevel is null ? null : $"RunLevel {runLevel}",
            triggers.Count == 0 ? null : $"Triggers: {string.Join(", ", triggers)}",
            task.Element(TaskNs + "RegistrationInfo")?.Element(TaskNs + "Author")?.Value is { Length: > 0 } author ? $"Author {Clip(author, 64)}" : null,
            actions.Count > 1 ? $"{actions.Count.ToString()} actions" : null,
            actions.Any(a => a.Name.LocalName == "ComHandler") ? "COM handler action" : null
        }.Where(s => s is not null));
        return new PersistenceItem
        {
            Category = "ScheduledTask", Name = Clip(taskPath[(taskPath.LastIndexOf('\\') + 1)..], 128) ?? taskPath,
            Location = Clip(taskPath, 256), Account = Clip(account, 128),
            Command = command is null ? null : RedactedCommand(command),
            ExecutablePath = command is null ? null : ResolveExecutable(command),
            Detail = Clip(detail, 256)
        };
    }

    // Only a path the command unmistakably names on disk earns a hash and signature. A command
    // that cannot be resolved is reported as-is: the handler never runs a user's command text.
    internal static string? ResolveExecutable(string command)
    {
        // Blank commands resolve to nothing.
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        // Variables are expanded first, so "%SystemRoot%\app.exe" becomes an absolute path that
        // the drive-letter pattern can match.
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        try
        {
            // The lazy match stops at the first listed extension followed by a quote, whitespace
            // or end. Both "\"C:\Program Files\A\a.exe\" /x" and the unquoted form yield
            // C:\Program Files\A\a.exe. Existence is not checked here; Inspect reports a missing
            // file as "Unknown".
            var quoted = ExecutableInCommand.Match(expanded);
            if (quoted.Success)
            {
                return quoted.Groups["path"].Value;
            }
            // A bare program name resolves only in the system directory.
            var bare = BareProgram.Match(expanded);
            if (bare.Success)
            {
                // "rundll32.exe x.dll,Entry" resolves to the system directory's rundll32.exe only
                // if that file exists; names containing separators never match.
                var candidate = Path.Combine(Environment.SystemDirectory, bare.Groups["name"].Value);
                return File.Exists(candidate) ? candidate : null;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // A match that exceeds the one-second regex limit is treated as unresolved.
            return null;
        }
        return null;
    }

    private static readonly Regex ExecutableInCommand = new(
        @"^\s*""?(?<path>[A-Za-z]:\\[^""]*?\.(?:exe|com|bat|cmd|ps1|vbs|js|dll|msi|scr|lnk|cpl))(?=[""\s]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private static readonly Regex BareProgram = new(
        @"^\s*""?(?<name>[A-Za-z0-9_\-\.]+\.(?:exe|com|bat|cmd))(?=[""\s]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    // Redacts the paths in the command text and bounds its length.
    private static string RedactedCommand(string command)
        => Clip(AppControlEvidenceOperationHandlers.RedactPath(command.Trim()), CommandLimit)!;

    /// <summary>
    /// Evidence is cached by case-insensitive path. Items without a path pass through unchanged;
    /// the rest are copied with a redacted path and their hash, signature and publisher.
    /// </summary>
    private static List<PersistenceItem> Enrich(List<PersistenceItem> items, CancellationToken cancellationToken)
    {
        // One hash and one signature per distinct bounded path, however many anchors point at it.
        var evidence = new Dictionary<string, (string? Sha256, string Signature, string? Publisher)>(StringComparer.OrdinalIgnoreCase);
        var result = new List<PersistenceItem>(items.Count);
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = item.ExecutablePath;
            if (path is null)
            {
                result.Add(item);
                continue;
            }
            if (!evidence.TryGetValue(path, out var inspected))
            {
                // The 401st distinct path gets ("null", "Unknown", "null") and is cached, so
                // repeats of it are not opened either.
                inspected = evidence.Count >= MaxDistinctFiles ? (null, "Unknown", null) : Inspect(path);
                evidence[path] = inspected;
            }
            result.Add(item with
            {
                ExecutablePath = AppControlEvidenceOperationHandlers.RedactPath(path),
                Sha256 = inspected.Sha256, Signature = inspected.Signature, Publisher = inspected.Publisher
            });
        }
        // The order is category (ordinal) and then name (case-insensitive), which decides which
        // items survive the MaxItems cut.
        return result.OrderBy(i => i.Category, StringComparer.Ordinal).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static (string? Sha256, string Signature, string? Publisher) Inspect(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return (null, "Unknown", null);
            }
            string? sha256 = null;
            if (info.Length <= MaxHashedBytes)
            {
                // Sharing ReadWrite and Delete lets a file that another process holds open still
                // be hashed.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            // Authenticode is read only for the PE/portable types; a script or shortcut keeps its hash.
            if (!PortableExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase))
            {
                // Non-PE files return the hash with signature "Unknown" and no publisher.
                return (sha256, "Unknown", null);
            }
            var evidence = SigningEvidenceReader.Read(path);
            // Publisher is the subject of the first chain entry, clipped to 128 characters, or
            // null when the chain is empty.
            return (sha256, evidence.Signature, Clip(evidence.Chain.FirstOrDefault()?.Subject, 128));
        }
        catch (Exception)
        {
            // Any file that cannot be read is unknown.
            return (null, "Unknown", null);
        }
    }

    private static readonly string[] PortableExtensions = [".exe", ".dll", ".sys", ".scr", ".ocx", ".cpl"];

    // Authenticode through the registered WINTRUST action.
    internal static string VerifyEmbedded(string path)
    {
        // The file record is copied into unmanaged memory because WintrustData refers to it by
        // pointer; the pointer must stay valid until WinVerifyTrust returns.
        var fileInfo = new WintrustFileInfo { Size = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = path };
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pointer, false);
            var data = new WintrustData
            {
                Size = (uint)Marshal.SizeOf<WintrustData>(), UiChoice = 2, RevocationChecks = 0,
                UnionChoice = 1, File = pointer, StateAction = 0, ProviderFlags = 0x00001010
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // The HRESULT is reinterpreted as unsigned so that negative codes compare against the
            // hex literals below. Zero maps to "Valid", the three listed codes map to "None", and
            // anything else maps to "Invalid".
            var code = unchecked((uint)WinVerifyTrust(new IntPtr(-1), ref action, ref data));
            return code switch
            {
                0 => "Valid",
                0x800B0100 or 0x800B0001 or 0x800B0003 => "None",
                _ => "Invalid"
            };
        }
        finally
        {
            // Freed in finally, so the allocation is released even if the call throws.
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Whitespace or null gives null, which is why callers add "?? fallback"; Clip("abcdef", 4)
    /// gives "abcd".
    /// </summary>
    private static string? Clip(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : value.Length <= max ? value : value[..max];

    /// <summary>
    /// The field order must match the native level-2 member record: SID pointer, usage value, then
    /// name pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LocalGroupMembersInfo2
    {
        public IntPtr Sid;
        public int SidUsage;
        public IntPtr DomainAndName;
    }

    /// <summary>
    /// The path is marshalled as a UTF-16 string pointer inside the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Sequential layout is the default for C# structs, so the field order here must follow the
    /// native structure exactly.
    /// </summary>
    private struct WintrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
