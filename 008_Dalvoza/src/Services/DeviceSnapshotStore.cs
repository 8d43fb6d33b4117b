using System.IO;
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Persists device snapshots from real machines (5.1 #3 step 2 — reproducing
/// rules off a real handoff without a full fixture pipeline yet).
///
/// <para>Capture is OPT-IN: a snapshot is a complete point-in-time machine state
/// (both registry hives, command output, every process path, on-device log
/// candidates incl. Intune logs), and auto-saving that silently for every
/// investigated device would be surprising behaviour and needless retention. Set
/// the <c>DALVOZA_CAPTURE_SNAPSHOTS</c> environment variable to <c>1</c> (or
/// <c>true</c>) before handing-off/investigating a real problem device; each
/// completed investigation then writes a timestamped JSON.</para>
///
/// <para>Files live under
/// <c>%LOCALAPPDATA%\Dalvoza\snapshots\</c>. This is offline triage data from a
/// machine you're actively servicing — keep it local, don't commit it.</para>
/// </summary>
public static class DeviceSnapshotStore
{
    public const string CaptureVariable = "DALVOZA_CAPTURE_SNAPSHOTS";

    /// <summary>
    /// Snapshot files go in a "snapshots" folder under the per-user LocalApplicationData folder,
    /// which is created on first save.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvoza", "snapshots");

    /// <summary>
    /// True when the operator has opted into automatic capture via the
    /// <c>DALVOZA_CAPTURE_SNAPSHOTS</c> env var (<c>1</c>, or <c>true</c> in any case).
    /// </summary>
    public static bool CaptureEnabled
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(CaptureVariable);
            // Only "1", or "true" in any letter case, turns capture on. Values are not trimmed, so
            // " 1", "yes" or "on" leave it off.
            return !string.IsNullOrWhiteSpace(value)
                && (value.Equals("1", StringComparison.Ordinal) || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Saves the snapshot and returns the written path, or null on failure.</summary>
    public static string? TrySave(MachineInvestigationService.DeviceSnapshot? snapshot, string? directory = null)
    {
        if (snapshot is null) return null;
        try
        {
            var dir = directory ?? DefaultDirectory;
            Directory.CreateDirectory(dir);
            // The stamp is UTC with one-second resolution. Two saves of the same device within one
            // second get the same path, and the later one overwrites the earlier.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var path = Path.Combine(dir, SafeName(snapshot.DeviceName) + "-" + stamp + ".json");
            File.WriteAllText(path, snapshot.ToJson());
            return path;
        }
        catch
        {
            // Any failure (directory, serialization or write) becomes null, so this never throws.
            // Callers must treat null as "not saved".
            return null;
        }
    }

    /// <summary>
    /// Unlike TrySave, this does not catch anything: a missing file or unreadable JSON throws to
    /// the caller.
    /// </summary>
    public static MachineInvestigationService.DeviceSnapshot? Load(string path)
        => MachineInvestigationService.DeviceSnapshot.FromJson(File.ReadAllText(path));

    public static IReadOnlyList<string> ListSnapshots(string? directory = null)
    {
        try
        {
            var dir = directory ?? DefaultDirectory;
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            // Newest first, ordered by the file's last write time rather than the stamp in its
            // name.
            return Directory.GetFiles(dir, "*.json").OrderByDescending(p => File.GetLastWriteTimeUtc(p)).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string SafeName(string? name)
    {
        // A null or blank device name still gives a usable file name.
        if (string.IsNullOrWhiteSpace(name)) return "device";
        // Every character outside ASCII letters, digits, '.', '_' and '-' becomes '_', so "Lab
        // PC#2" gives "Lab_PC_2". The result is then cut to 60 characters.
        var sanitized = Regex.Replace(name, @"[^A-Za-z0-9._-]", "_");
        return sanitized.Length <= 60 ? sanitized : sanitized[..60];
    }
}
