using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Finds the file an Advanced Hunting event is about on this machine and verifies it.
///
/// The event only describes the file. <see cref="LocalFileVerifier"/> turns that description into
/// something checked, but it still needs a path to check — and the event's FolderPath is the path on
/// the endpoint where the event happened, which need not exist here. This class bridges the two: it
/// asks where the file would be locally, falls back to a named search, and stops at the first copy
/// that is not a miss or a hash mismatch.
///
/// Three places are tried in order and the order is the point:
///
///   1. The path translated from the endpoint's folder to a local one
///   2. The file name directly under each of the local search roots
///   3. The shared <see cref="LocalFileIndex"/> when one is given, otherwise a bounded breadth-first
///      sweep from the local search roots
///
/// The hash check is not optional. A name-only match, or a path-only match, can return a file that
/// has nothing to do with the event; only a matching SHA-256 hash ties the local copy to it.
/// </summary>
public static class LocalEventFileLocator
{
    /// <summary>Wall-clock budget for the sweep. A drive can hold a hundred thousand directories and
    /// the app must stay responsive, so the search is bounded rather than completed.</summary>
    private static readonly TimeSpan SearchBudget = TimeSpan.FromSeconds(8);

    /// <summary>Hard upper bound on directories visited, as a second guard against a budget that a
    /// slow volume could otherwise stretch without limit.</summary>
    private const int MaxDirectories = 40000;

    public static Task<LocalVerificationResult> VerifyAsync(
        AdvancedHuntingEvent target,
        LocalFileIndex? index = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The token only prevents the task from starting. Verify never observes it, so a sweep
        // already underway runs to its own limits.
        return Task.Run(() => Verify(target, index), cancellationToken);
    }

    /// <summary>
    /// Verifies the file and, when it is genuine, fills in the detail the original event could not
    /// supply: original file name, version, product and internal name.
    ///
    /// Kept separate from <see cref="Record"/> so a caller with its own verification route can reuse
    /// the enrichment.
    /// </summary>
    public static async Task<LocalVerificationResult> VerifyAndRecordAsync(
        AdvancedHuntingEvent target,
        LocalFileIndex? index = null,
        CancellationToken cancellationToken = default)
    {
        var result = await VerifyAsync(target, index, cancellationToken).ConfigureAwait(false);
        Record(target, result);
        return result;
    }

    public static void Record(AdvancedHuntingEvent target, LocalVerificationResult result)
    {
        // Overwritten on every call, including NotFound, so the event always shows the latest
        // attempt.
        target.LocalDetails = result.Display;

        // A usable signer from a local copy whose hash did not mismatch is added independent of
        // whether the result itself is verified.
        if (result.Status != LocalVerificationStatus.HashMismatch &&
            result.Signer is { IsUsable: true } signer &&
            !target.Signers.Any(s => string.Equals(s.IssuerTBSHash, signer.IssuerTBSHash, StringComparison.OrdinalIgnoreCase)))
        {
            // Signers are de-duplicated by IssuerTBSHash, so repeated verification of one event
            // adds each signer once.
            target.Signers.Add(signer);
        }

        // Metadata from a missing or mismatched copy would describe a different file, so only a
        // verified result fills fields.
        if (!result.IsVerified) return;

        target.OriginalFileName = Fill(target.OriginalFileName, result.OriginalFileName);
        target.FileVersion = Fill(target.FileVersion, result.FileVersion);
        target.ProductName = Fill(target.ProductName, result.ProductName);
        target.InternalName = Fill(target.InternalName, result.InternalName);
    }

    /// <summary>Keeps what the event already said. A recovered value only ever fills a hole, it never
    /// overrides the record the event itself carried.</summary>
    private static string Fill(string existing, string recovered) =>
        string.IsNullOrWhiteSpace(existing) ? recovered : existing;

    private static LocalVerificationResult Verify(AdvancedHuntingEvent target, LocalFileIndex? index)
    {
        // FileName wins. OriginalFileName is used only when FileName is blank.
        var fileName = FirstNonEmpty(target.FileName, target.OriginalFileName);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return new LocalVerificationResult(LocalVerificationStatus.NotFound, "This event carries no file name, so there is nothing to look for locally.", null, null, null);
        }

        if (string.IsNullOrWhiteSpace(target.SHA256))
        {
            // Without the event's hash there is nothing to verify against, and a name match alone is
            // not evidence of anything. Say that rather than presenting name-only results as verified.
            return new LocalVerificationResult(LocalVerificationStatus.NotFound, "This event carries no SHA-256 hash, so a local file could not be confirmed to be the same file.", null, null, null);
        }

        LocalVerificationResult? nameMatchedButDifferent = null;

        foreach (var candidate in Candidates(target, fileName, index))
        {
            // Candidates is lazy. A decisive result stops it before the index lookup or the sweep
            // ever runs.
            var result = LocalFileVerifier.Verify(candidate, target.SHA256);

            switch (result.Status)
            {
                case LocalVerificationStatus.NotFound:
                    continue;
                case LocalVerificationStatus.HashMismatch:
                    // Remember the first one that matched the name, so if nothing else matches the
                    // caller is told *why* rather than simply that it could not find anything.
                    nameMatchedButDifferent ??= result;
                    continue;
                // Any status other than the two skipped ends the search, even one that is not a
                // confirmed match.
                default:
                    return result;
            }
        }

        // A hash mismatch is reported in preference to the generic not-found message.
        return nameMatchedButDifferent
            ?? new LocalVerificationResult(LocalVerificationStatus.NotFound, $"No copy of '{fileName}' with a matching SHA-256 hash was found on this machine.", null, null, null);
    }

    /// <summary>
    /// Ordered candidate list. The translated path comes first because it is the one that actually
    /// places the file where the event says it was; everything after it is a recovery guess and gets
    /// hash-checked before it is believed.
    /// </summary>
    private static IEnumerable<string> Candidates(AdvancedHuntingEvent target, string fileName, LocalFileIndex? index)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var translated = LocalPathTranslator.ToLocalFolder(target.FolderPath, fileName);
        if (!string.IsNullOrWhiteSpace(translated))
        {
            var path = SafeCombine(translated, fileName);
            // Unlike the root probes below, this path is not checked for existence. A missing file
            // comes back NotFound from the verifier and is skipped.
            if (path != null && seen.Add(path)) yield return path;
        }

        // The search roots themselves next, because it costs only a handful of probes. Doing this
        // before the index or the sweep avoids a slow volume delaying the most likely candidates.
        foreach (var root in LocalSearchRoots.Roots())
        {
            var path = SafeCombine(root, fileName);
            // The path is recorded even when absent. The sweep starts from these same roots and
            // would find the same files again; seen drops those repeats.
            if (path != null && seen.Add(path) && File.Exists(path)) yield return path;
        }

        // Index paths reflect the disk as it was at Build time and may no longer exist. The
        // verifier's NotFound covers that.
        var remainder = index is not null ? index.Find(fileName) : SearchRoots(fileName);

        foreach (var candidate in remainder)
            if (seen.Add(candidate))
                yield return candidate;
    }

    /// <summary>
    /// Breadth-first sweep from the local search roots for a file with the given name, bounded by
    /// both time and directory count.
    /// </summary>
    private static IEnumerable<string> SearchRoots(string fileName)
    {
        // The iterator body runs on the first MoveNext, so the clock starts then. Time the caller
        // spends hashing yielded files also counts against the budget.
        var deadline = DateTime.UtcNow + SearchBudget;

        var queue = new Queue<string>(LocalSearchRoots.Roots());
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var examined = 0;

        // Hitting either limit ends the sweep silently, and the caller sees the same outcome as a
        // file that is not there.
        while (queue.Count > 0 && examined < MaxDirectories && DateTime.UtcNow < deadline)
        {
            var directory = queue.Dequeue();
            // A directory reached twice, for example a root nested inside another root, is
            // examined once.
            if (!visited.Add(directory)) continue;

            examined++;

            var path = SafeCombine(directory, fileName);
            if (path != null && File.Exists(path)) yield return path;

            string[] subdirectories;
            try
            {
                subdirectories = Directory.GetDirectories(directory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A directory that cannot be listed still counts towards MaxDirectories.
                continue;
            }

            foreach (var subdirectory in subdirectories)
            {
                // Only subdirectories are tested for pruning. A root itself is always visited.
                if (LocalSearchRoots.IsPruned(subdirectory)) continue;
                queue.Enqueue(subdirectory);
            }
        }
    }

    /// <summary>
    /// A file name a malformed event supplies must not abort verification of everything else, so an
    /// <see cref="ArgumentException"/> from combining yields no candidate.
    /// </summary>
    private static string? SafeCombine(string folder, string fileName)
    {
        // Path.Combine returns fileName unchanged when it is rooted. For example, ("C:\x",
        // "D:\y.exe") gives "D:\y.exe".
        try { return Path.Combine(folder.Trim(), fileName.Trim()); }
        catch (ArgumentException) { return null; }
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value;
        // An empty result triggers the no-file-name NotFound in Verify.
        return string.Empty;
    }
}
