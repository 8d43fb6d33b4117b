using Azure.Identity;

namespace Dalvoza.Services;

/// <summary>
/// Persists the <see cref="AuthenticationRecord"/> returned by an interactive sign-in so later
/// runs can reconstruct a <see cref="InteractiveBrowserCredential"/> without triggering a second
/// browser prompt.
///
/// The file holds no secret material, only account identifiers (authority host, tenant id,
/// account id and username). It is stored as plain JSON in <c>%APPDATA%\Dalvoza</c>.
/// </summary>
internal static class AuthRecordStore
{
    /// <summary>Folder name under the user's application data that holds the record.</summary>
    public const string TokenCacheName = "Dalvoza";

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        TokenCacheName,
        "auth-record.json");

    /// <summary>
    /// Writes the record to disk through a temporary file, overwriting any existing file.
    /// I/O failures are not caught and propagate to the caller.
    /// </summary>
    public static void Save(AuthenticationRecord record)
    {
        var path = FilePath;
        // CreateDirectory is a no-op when the folder already exists, so this is safe to repeat on
        // every save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // FileMode.Create truncates any leftover temporary file from an earlier interrupted save.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            record.Serialize(stream);
        // The record is written to a side file and then moved over the real one, so a crash
        // mid-write leaves the previous record intact instead of a truncated JSON file that
        // TryLoad would discard.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Reads the record from disk, or <c>null</c> if no file exists or it cannot be deserialised
    /// (corrupt, schema drift, etc.). Never throws — callers must treat null as "not cached".
    /// </summary>
    public static AuthenticationRecord? TryLoad()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return null;
            // FileShare.Read lets another reader open the file at the same time, but a concurrent
            // Save's move may still fail while this stream is open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return AuthenticationRecord.Deserialize(stream);
        }
        catch
        {
            // Corrupt / unreadable file — treat as absent so we fall back to an interactive prompt
            // rather than failing to sign in.
            return null;
        }
    }

    /// <summary>Removes the persisted record.</summary>
    public static void Clear()
    {
        try
        {
            var path = FilePath;
            // The existence check avoids a needless delete, and any failure, such as a locked
            // file, is swallowed by the catch below.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best-effort — ignored silently.
        }
    }
}
