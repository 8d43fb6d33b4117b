namespace Dalvoza.Services;

using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Checks that an App Control policy file can be written back, and takes and removes
/// timestamped <c>.orig.xml</c> backups beside it.
/// </summary>
public static class PolicyFileBackup
{
    /// <summary>
    /// A reason the file cannot be written back, or <c>null</c> when it can. Resolved before
    /// any write, because these are not programming errors: they are the machine's state.
    /// </summary>
    public static string? CheckCanAppend(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return $"{name} no longer exists.";

            if (info.IsReadOnly)
                return $"{name} is read-only. Clear the read-only attribute or choose another file.";

            XDocument doc;
            // DTD processing is prohibited and no resolver is set, so the file can neither expand
            // entities nor fetch external resources while it is being parsed.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(path, settings))
                doc = XDocument.Load(reader);
            // The root is compared by local name only, so an <SiPolicy> root is accepted in any
            // namespace.
            if (doc.Root is null || doc.Root.Name.LocalName != "SiPolicy")
                return $"{name} is not an App Control policy (no <SiPolicy> root element).";

            // An exclusive read-write open is the last check: it fails with IOException when
            // another process holds the file, and with UnauthorizedAccessException when the ACL
            // denies writing.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return null;
        }
        catch (System.Xml.XmlException ex)
        {
            return $"{name} is not valid XML: {ex.Message}";
        }
        catch (UnauthorizedAccessException)
        {
            return $"You do not have permission to change {name}.";
        }
        catch (IOException ex)
        {
            return $"{name} is in use or cannot be opened for writing: {ex.Message}";
        }
    }

    /// <summary>
    /// <c>&lt;name&gt;.&lt;timestamp&gt;.orig.xml</c> beside <paramref name="path"/>, choosing
    /// the first unused name so two backups in the same second do not collide.
    /// </summary>
    public static string CreateBackup(string path, DateTime? now = null)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        // The second-resolution stamp gives names such as "Policy.20240101-093005"; a later backup
        // in the same second becomes "Policy.20240101-093005-2".
        var stamp = $"{Path.GetFileNameWithoutExtension(full)}.{(now ?? DateTime.Now):yyyyMMdd-HHmmss}";

        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(dir, (n == 1 ? stamp : $"{stamp}-{n}") + ".orig.xml");
            // A name that already exists is skipped, so an earlier backup is never overwritten.
            if (File.Exists(candidate))
                continue;
            try
            {
                // File.Copy without an overwrite flag throws when the name was taken between the
                // existence check and the copy.
                File.Copy(full, candidate);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) && n < 1000)
            {
                // Lost the race for that name; safe to retry the next one.
            }
        }
    }

    /// <summary>
    /// Deletes <paramref name="backupPath"/>, ignoring I/O and permission failures.
    /// </summary>
    public static void TryDelete(string? backupPath)
    {
        if (string.IsNullOrEmpty(backupPath))
            return;
        // Any other exception, such as one caused by a malformed path, still propagates to the
        // caller.
        try { File.Delete(backupPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
