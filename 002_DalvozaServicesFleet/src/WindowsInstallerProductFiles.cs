namespace Dalvoza.Services.Fleet;

using System.Runtime.InteropServices;

/// <summary>
/// The directory of every component an installed Windows Installer product owns, read live from the database so an
/// agent removed after a desktop-version upgrade (whose PackageCode rotated, orphaning the enumerated identity) is
/// still anchored by WHERE IT INSTALLED rather than only by its name and company. Names and companies survive neither
/// an agent rename nor a vendor rename; a seized host can present one product name over a vendor's files, but the
/// component paths belong to the live database that install services [SS-D26][REQ-036]
/// </summary>
internal static class WindowsInstallerProductFiles
{
    /// <summary>Bound on components considered</summary>
    internal const int MaxComponents = 20000;
    /// <summary>Useful component directories kept — the same ceiling as the registry enumeration</summary>
    internal const int MaxPaths = 5000;
    private const uint Success = 0;
    private const uint MoreData = 234;
    private const int InstallStateLocal = 3;
    private const int InstallStateMoreData = -3;

    /// <summary>The component directories the installed product claims, in component order, duplicates retained so the
    /// matcher's own budget is what deduplicates against the registry's partial reads</summary>
    internal static IReadOnlyList<string> KeyPathFolders(string productCode)
    {
        var folders = new List<string>();
        // "B" accepts only the braced form, e.g. {00000000-0000-0000-0000-000000000000}, the form
        // the Msi APIs take.
        if (!OperatingSystem.IsWindows() || !Guid.TryParseExact(productCode, "B", out _))
            return folders;
        try
        {
            // The cached package is read first: the join (and MsiGetComponentPath itself) require a readable package
            // file, and services evaluate exactly when one has been evicted — the same situation the registry's
            // LocalPackage leg already covers. Non-local components (source-advertised) resolve nowhere and are skipped
            var local = ProductInfo(productCode, "LocalPackage");
            // A relative or missing package returns empty before any database is opened.
            if (string.IsNullOrWhiteSpace(local) || !Path.IsPathFullyQualified(local) || !File.Exists(local))
                return folders;
            foreach (var component in ComponentIds(local))
            {
                // Stops at MaxPaths useful folders. Components that resolve to no folder do not
                // count.
                if (folders.Count >= MaxPaths) break;
                var folder = FolderOf(ComponentPath(productCode, component));
                if (folder != null) folders.Add(folder);
            }
        }
        catch (Exception)
        {
        }

        return folders;
    }

    /// <summary>Only fully qualified drive-letter key paths are accepted; anything else, including registry key paths,
    /// is out of scope and posted verbatim would never match the gate</summary>
    internal static string FolderOf(string keyPath)
    {
        // Needs at least "C:\x", a drive letter, colon and backslash. UNC paths and registry key
        // paths, which start with a digit, return null.
        if (string.IsNullOrWhiteSpace(keyPath) || keyPath.Length < 4 || !char.IsAsciiLetter(keyPath[0]) || keyPath[1] != ':' || keyPath[2] != '\\')
            return null;
        // A key path ending in a backslash names a folder itself, so it is trimmed, not cut to its
        // parent. "C:\App\" gives "C:\App".
        if (keyPath.EndsWith('\\')) return keyPath.TrimEnd('\\');
        // A file key path gives its directory, so "C:\App\bin\a.exe" gives "C:\App\bin".
        var folder = Path.GetDirectoryName(keyPath);
        return string.IsNullOrEmpty(folder) ? null : folder;
    }

    /// <summary>ComponentId values of the Component table, read from the local cached package</summary>
    private static IEnumerable<string> ComponentIds(string package)
    {
        var ids = new List<string>();
        // A null persist argument opens the package read-only, so the cached file is never
        // modified.
        if (NativeMethods.MsiOpenDatabaseW(package, IntPtr.Zero, out var database) != Success)
            return ids;
        try
        {
            if (NativeMethods.MsiDatabaseOpenViewW(database, "SELECT `ComponentId` FROM `Component`", out var view) != Success)
                return ids;
            try
            {
                if (NativeMethods.MsiViewExecute(view, IntPtr.Zero) != Success) return ids;
                // MsiViewFetch returns non-success once rows run out, which ends the loop.
                // MaxComponents bounds a very large Component table.
                while (ids.Count < MaxComponents && NativeMethods.MsiViewFetch(view, out var record) == Success)
                {
                    try
                    {
                        var id = RecordString(record, 1);
                        // ComponentId can be empty for unregistered components. Only braced GUIDs
                        // are kept, since MsiGetComponentPathW needs one.
                        if (id is { Length: > 0 } && Guid.TryParseExact(id, "B", out _)) ids.Add(id);
                    }
                    finally
                    {
                        // Each fetched record is its own handle and is closed every iteration,
                        // even if reading it throws.
                        NativeMethods.MsiCloseHandle(record);
                    }
                }
            }
            finally
            {
                // The view is closed before the database that owns it.
                NativeMethods.MsiCloseHandle(view);
            }
        }
        finally
        {
            NativeMethods.MsiCloseHandle(database);
        }

        return ids;
    }

    private static string ProductInfo(string productCode, string property)
    {
        uint capacity = 260;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The buffer holds one extra char for the terminator, and required passes that full
            // size in. On success required is the char count without the terminator, and Math.Min
            // keeps the copy inside the buffer.
            var buffer = new char[capacity + 1];
            var required = capacity + 1;
            var status = NativeMethods.MsiGetProductInfoW(productCode, property, buffer, ref required);
            if (status == Success) return new string(buffer, 0, (int)Math.Min(required, (uint)buffer.Length));
            // MoreData reports in required the length without the terminator, so the second pass
            // allocates required + 1. Lengths over 32767, the longest Windows path, end the
            // attempt with null.
            if (status != MoreData || required > 32767) return null;
            capacity = required;
        }

        return null;
    }

    private static string RecordString(IntPtr record, uint field)
    {
        uint capacity = 64;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var buffer = new char[capacity + 1];
            var required = capacity + 1;
            var status = NativeMethods.MsiRecordGetStringW(record, field, buffer, ref required);
            if (status == Success) return new string(buffer, 0, (int)Math.Min(required, (uint)buffer.Length));
            // A braced ComponentId is 38 chars and fits the first 64-char buffer. The 1024 cap
            // only bounds an unexpected oversized value.
            if (status != MoreData || required > 1024) return null;
            capacity = required;
        }

        return null;
    }

    private static string ComponentPath(string productCode, string componentId)
    {
        uint capacity = 260;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var buffer = new char[capacity + 1];
            var required = capacity + 1;
            var status = NativeMethods.MsiGetComponentPathW(productCode, componentId, buffer, ref required);
            // MsiGetComponentPathW returns a signed install state rather than an error code. Only
            // a local install (3) yields a path; absent, source-only or advertised components fall
            // through to null.
            if (status == InstallStateLocal) return new string(buffer, 0, (int)Math.Min(required, (uint)buffer.Length));
            // The more-data state (-3) also reports the needed length in required. Any other state
            // stops after the first attempt.
            if (status != InstallStateMoreData || required > 32767) return null;
            capacity = required;
        }

        return null;
    }

    private static class NativeMethods
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiGetProductInfoW(
            string szProduct,
            string szProperty,
            [Out] char[] lpValueBuf,
            ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiDatabaseOpenViewW(IntPtr hDatabase, string szQuery, out IntPtr phView);

        [DllImport("msi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

        [DllImport("msi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiViewFetch(IntPtr hView, out IntPtr phRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiRecordGetStringW(IntPtr hRecord, uint iField, [Out] char[] szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int MsiGetComponentPathW(string szProduct, string szComponent, [Out] char[] lpPathBuf, ref uint pcchBuf);

        [DllImport("msi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint MsiCloseHandle(IntPtr hAny);
    }
}
