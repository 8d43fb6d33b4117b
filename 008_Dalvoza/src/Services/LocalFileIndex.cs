using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dalvoza.Services;

/// <summary>
/// One pass over the local search roots that every event in a session can share.
///
/// <see cref="LocalEventFileLocator"/> on its own walks the disk once per unresolved event — up to
/// 40,000 directory reads each — so a file that is never present costs the whole budget every time
/// it is asked about.
///
/// This indexes the filename lists instead: a single cancellable breadth-first pass, queried per
/// event afterwards at no disk cost.
///
/// The hash verification still runs per event, because many files share a common name and only
/// their content discriminates.
/// </summary>
public sealed class LocalFileIndex
{
    /// <summary>
    /// Keys are compared case-insensitively. Each list holds paths in the order the breadth-first
    /// pass met them.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byName;

    private LocalFileIndex(Dictionary<string, List<string>> byName)
    {
        _byName = byName;
    }

    /// <summary>Number of distinct filenames in the index, for diagnostics.</summary>
    public int NameCount => _byName.Count;

    /// <summary>Every indexed path whose filename matches, case-insensitively.</summary>
    public IReadOnlyList<string> Find(string fileName) =>
        string.IsNullOrWhiteSpace(fileName) || !_byName.TryGetValue(fileName.Trim(), out var paths)
            ? Array.Empty<string>()
            : paths;

    /// <summary>
    /// Enumerates the local search roots once, breadth first, recording every filename seen.
    /// </summary>
    public static LocalFileIndex Build(CancellationToken cancellationToken = default)
    {
        var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        var queue = new Queue<string>(LocalSearchRoots.Roots());
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Unlike the locator's sweep, there is no time or directory cap. Only cancellation ends
        // the pass early.
        while (queue.Count > 0)
        {
            // Checked once per directory, so a very large directory finishes listing before
            // cancellation is noticed.
            cancellationToken.ThrowIfCancellationRequested();

            var directory = queue.Dequeue();
            if (!visited.Add(directory)) continue;

            // Files and subdirectories are read in separate try blocks, so a directory whose file
            // list fails can still be descended.
            try
            {
                foreach (var file in Directory.GetFiles(directory))
                {
                    var name = Path.GetFileName(file);
                    if (!byName.TryGetValue(name, out var paths))
                        byName[name] = paths = new List<string>(1);
                    paths.Add(file);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
            }

            try
            {
                foreach (var subdirectory in Directory.GetDirectories(directory))
                {
                    if (!LocalSearchRoots.IsPruned(subdirectory)) queue.Enqueue(subdirectory);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
            }
        }

        // The index is a snapshot. Files created or deleted afterwards are not reflected until it
        // is rebuilt.
        return new LocalFileIndex(byName);
    }
}
