using Dalvoza.Fleet.Contracts;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Core of the registry change sensor, kept testable apart from the registry
/// watcher.
/// </summary>
internal static class RegistryChangeLogic
{
    private const char Separator = '|';

    /// <summary>
    /// Value names are clipped to this length before keying, so two long names sharing a prefix can
    /// share one entry.
    /// </summary>
    private const int NameLimit = 200;

    // Slack before a refresh's recorded start and after its end, while settings
    // are still being applied.
    private static readonly TimeSpan StartMargin = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan EndMargin = TimeSpan.FromSeconds(30);

    // A refresh that never wrote an end time - interrupted, or the extension has
    // no entry for it - counts as running only this long.
    private static readonly TimeSpan RunningLimit = TimeSpan.FromHours(1);

    // The operating system's record of Group Policy work: per extension, when its
    // last run started and ended.
    private const string GroupPolicyExtensions =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\Extension-List";

    /// <summary>
    /// The separator goes after the key path, so Split cuts at the first one; a separator inside a
    /// key path would shift the split.
    /// </summary>
    internal static string ValueKey(string keyPath, string name) => keyPath + Separator + name;

    /// <summary>
    /// Events for everything added, changed, or removed between two snapshots, in
    /// before-then-after order.
    /// </summary>
    internal static List<RegistryValueChange> Diff(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        var changes = new List<RegistryValueChange>();

        // Added and changed come from after; removed come from before, so each id is reported at
        // most once.
        foreach (var (id, value) in after)
        {
            var (path, name) = Split(id);
            if (!before.TryGetValue(id, out var old))
                changes.Add(new RegistryValueChange(path, name, "Added", string.Empty, value));
            else if (!string.Equals(old, value, StringComparison.Ordinal))
                changes.Add(new RegistryValueChange(path, name, "Changed", old, value));
        }

        foreach (var (id, old) in before)
        {
            if (after.ContainsKey(id)) continue;
            var (path, name) = Split(id);
            changes.Add(new RegistryValueChange(path, name, "Removed", old, string.Empty));
        }

        return changes;
    }

    private static (string Path, string Name) Split(string id)
    {
        var separator = id.IndexOf(Separator, StringComparison.Ordinal);
        // An id with no separator is treated as a key path with an empty value name.
        return separator < 0 ? (id, string.Empty) : (id[..separator], id[(separator + 1)..]);
    }

    /// <summary>
    /// Snapshot of one key's readable values. An unreadable key contributes
    /// whatever was read before it failed; a key we cannot open at all
    /// contributes nothing, and reads as all its values removed next time.
    /// Returns true when the count hit limit, so the caller stops instead of
    /// ending up with an empty list that reads as "no changes".
    /// </summary>
    internal static bool Collect(RegistryKey key, string path, Dictionary<string, string> into, int limit, int depth)
    {
        // Depth is capped at 12 levels below the starting key; deeper keys are silently left out
        // of the snapshot.
        if (depth > 12 || IsSkipped(path))
            return false;

        try
        {
            foreach (var name in key.GetValueNames())
            {
                // The unnamed default value is keyed as "(Default)", but read with its real empty
                // name.
                var realName = string.IsNullOrEmpty(name) ? "(Default)" : name;

                if (PolicySettingsHandler.SkipValueNames.Contains(realName))
                    continue;

                // Checked before each insert, so the dictionary holds at most limit entries.
                if (into.Count >= limit) return true;

                // Hidden values record a fixed marker, so a change to their content never shows as
                // a change.
                into[ValueKey(path, PolicySettingsHandler.Clip(realName, NameLimit))] =
                    PolicySettingsHandler.Hidden(realName) ? "(hidden)" : PolicySettingsHandler.Render(key, name);
            }

            foreach (var child in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(child);
                if (sub is not null && Collect(sub, $@"{path}\{child}", into, limit, depth + 1))
                    return true;
            }
        }
        catch (Exception _)
        {
            // Unreadable key (e.g. ACL denies us). Skip silently.
        }

        return false;
    }

    // Our own policy branch.
    private const string DalvozaPolicy = @"\Policies\Dalvoza";

    internal static bool IsSkipped(string path)
    {
        // Everything under our own policy branch is watched, at any depth, even where
        // Skip's broader prefixes would catch it.
        var dalvoza = path.IndexOf(DalvozaPolicy, StringComparison.OrdinalIgnoreCase);
        if (dalvoza >= 0)
        {
            var rest = dalvoza + DalvozaPolicy.Length;
            // Matches only a whole segment, so a sibling whose name starts with Dalvoza is not
            // exempted.
            if (rest == path.Length || path[rest] == '\\')
                return false;
        }

        return PolicySettingsHandler.Skip(path);
    }

    /// <summary>
    /// Says what is most likely behind a write, from its key, its time and the
    /// Group Policy refresh windows alone - no event logs, so what it costs is
    /// fixed and bounded.
    /// </summary>
    internal static (string Source, string Reason) Attribute(
        string keyPath, DateTimeOffset at, IReadOnlyList<GroupPolicyWindow>? windows)
    {
        // The PolicyManager\current tree is Intune's, written by the MDM client.
        if (keyPath.Contains(@"\PolicyManager\current", StringComparison.OrdinalIgnoreCase))
            return ("Intune (MDM client)", "The key is in the Intune policy tree, which the MDM client writes.");

        if (windows is null)
            return ("Unknown", "The Group Policy refresh times could not be read.");

        // Any single covering window is enough; the order of the extensions does not matter.
        foreach (var window in windows)
        {
            if (!Covers(window, at))
                continue;

            return ("Group Policy refresh", "A Group Policy refresh was running or had just ended.");
        }

        return ("Local change", "No Group Policy refresh was running at that time.");
    }

    private static bool Covers(GroupPolicyWindow window, DateTimeOffset at)
    {
        // A window with no start never covers; one starting more than ten seconds after the write
        // cannot have caused it.
        if (window.Start is not { } start || start - StartMargin > at)
            return false;

        // No end is the refresh still running; an end before the start is
        // machine-written garbage, and the timeout bounds it the same way.
        if (window.End is { } recorded && recorded >= start)
            return at <= recorded + EndMargin;
        // An interrupted refresh stays open only an hour past its start, not forever.
        return at <= start + RunningLimit;
    }

    /// <summary>
    /// Start/end windows of Group Policy refreshes from the operating system's
    /// record of the work. Null when the record cannot be read at all - the
    /// caller reports the attribution as unknown rather than as "no refresh".
    /// </summary>
    internal static List<GroupPolicyWindow>? ReadGroupPolicyWindows()
    {
        try
        {
            using var extensions = Registry.LocalMachine.OpenSubKey(GroupPolicyExtensions);
            if (extensions is null)
                return []; // No record - Group Policy has never run on this device.

            var windows = new List<GroupPolicyWindow>();
            foreach (var guid in extensions.GetSubKeyNames())
            {
                using var key = extensions.OpenSubKey(guid);
                if (key is null) continue;
                var start = FileTime(key.GetValue("StartTimeLo"), key.GetValue("StartTimeHi"));
                // Extensions without a readable start are dropped rather than treated as always
                // running.
                if (start is null) continue;
                windows.Add(new GroupPolicyWindow(start, FileTime(key.GetValue("EndTimeLo"), key.GetValue("EndTimeHi"))));
            }
            return windows;
        }
        catch (Exception)
        {
            // Null, unlike the empty list above, makes the attribution read as unknown.
            return null;
        }
    }

    /// <summary>
    /// One FILETIME, which the record keeps in two DWORDs. Null when either is
    /// missing or garbage - zero, or anything past the calendar's end.
    /// </summary>
    internal static DateTimeOffset? FileTime(object? low, object? high)
    {
        // The registry hands back DWORD values as int; any other type counts as missing.
        if (low is not int l || high is not int h)
            return null;

        // Both halves go through uint so a high bit set in the low word does not sign-extend over
        // the high word.
        var raw = ((long)(uint)h << 32) | (uint)l;
        // Zero and negatives are rejected, as are values past the largest time FromFileTime can
        // convert.
        if (raw <= 0 || raw > DateTimeOffset.MaxValue.ToFileTime())
            return null;

        return DateTimeOffset.FromFileTime(raw).ToUniversalTime();
    }
}
