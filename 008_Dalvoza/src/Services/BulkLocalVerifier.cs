using System.Collections.Concurrent;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>Outcome of a bulk verification run, shown to the analyst once the scan has finished.</summary>
public sealed record BulkVerificationSummary(
    int Examined,
    int Recovered,
    int FoundButUnsigned,
    int NotFound,
    int HashMismatch)
{
    /// <summary>How many candidates were already decided in the on-disk cache and never touched the disk again.</summary>
    public int FromCache { get; init; }

    /// <summary>
    /// Lists only the non-zero categories, so a run with 3 examined, 2 from cache and 1 recovered
    /// reads "Checked 3 file(s) against this machine (2 from cache), 1 signer(s) recovered."
    /// </summary>
    public string Display
    {
        get
        {
            // An empty candidate set is reported separately so the analyst is not shown "Checked 0
            // file(s)".
            if (Examined == 0)
                return "No files needed checking - every row already carries signer information.";

            var parts = new List<string> { $"Checked {Examined} file(s) against this machine" + (FromCache > 0 ? $" ({FromCache} from cache)" : "") };
            if (Recovered  > 0) parts.Add($"{Recovered} signer(s) recovered");
            if (FoundButUnsigned > 0) parts.Add($"{FoundButUnsigned} genuinely unsigned");
            if (HashMismatch > 0) parts.Add($"{HashMismatch} present but a different build");
            if (NotFound > 0) parts.Add($"{NotFound} not on this machine");

            return string.Join(", ", parts) + ".";
        }
    }
}

/// <summary>
/// Resolves file content for every hunting event that arrived without any signer information and
/// records the result on the event.
///
/// Results are cached by SHA256, so a later run over the same period can be answered from the cache
/// without touching the files again.
/// </summary>
public static class BulkLocalVerifier
{
    // Capped so the scan does not saturate the CPU on machines with many logical cores.
    private static readonly int MaxConcurrency = Math.Min(4, Environment.ProcessorCount);

    /// <summary>Candidates are events that carry a hash but have no local details and no usable signer information.</summary>
    public static IReadOnlyList<AdvancedHuntingEvent> SelectCandidates(IEnumerable<AdvancedHuntingEvent> events)
    {
        // Later filters dereference each event, so a null sequence is rejected up front rather
        // than failing inside the query.
        ArgumentNullException.ThrowIfNull(events);
        return events
            .Where(e => !string.IsNullOrWhiteSpace(e.SHA256))
            .Where(e => e.LocalDetails is null)
            .Where(e => string.IsNullOrWhiteSpace(e.IssuerTBSHash))
            .Where(e => !e.Signers.Any(s => s.IsUsable))
            .ToList();
    }

    public static async Task<BulkVerificationSummary> VerifyAllAsync(
        IEnumerable<AdvancedHuntingEvent> events,
        IProgress<BulkVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Each candidate is counted once in Examined, whether it is answered from the cache or
        // resolved from disk.
        var candidates = SelectCandidates(events);
        if (candidates.Count == 0)
            return new BulkVerificationSummary(0, 0, 0, 0, 0);

        // Answer from the cache first. A re-opened session over the same period can then complete
        // without a single event file being read, instead of rehashing the whole window again.
        var toResolve = new List<AdvancedHuntingEvent>();
        int cachedRecovered = 0, cachedUnsigned = 0, cachedNotFound = 0, cachedMismatch = 0;
        foreach (var target in candidates)
        {
            // The null-forgiving operator holds because SelectCandidates keeps only events with a
            // non-blank SHA256.
            var cached = LocalVerificationCache.TryGet(target.SHA256!);
            if (cached is null)
            {
                toResolve.Add(target);
                continue;
            }

            // Cached results are still recorded on the event so the row looks the same as a
            // freshly verified one.
            LocalEventFileLocator.Record(target, cached);
            switch (cached.Status)
            {
                // A Verified result without a usable signer is counted in no category, so the
                // category totals can add up to less than Examined.
                case LocalVerificationStatus.Verified when cached.Signer?.IsUsable == true: cachedRecovered++; break;
                case LocalVerificationStatus.Unsigned: cachedUnsigned++; break;
                case LocalVerificationStatus.NotFound: cachedNotFound++; break;
                case LocalVerificationStatus.HashMismatch: cachedMismatch++; break;
            }
        }

        // Returning here skips both the index build and the cache save, since nothing new was
        // learned.
        if (toResolve.Count == 0)
            return new BulkVerificationSummary(candidates.Count, cachedRecovered, cachedUnsigned, cachedNotFound, cachedMismatch) { FromCache = candidates.Count };

        int completed = 0;
        int recovered = 0, unsigned = 0, notFound = 0, mismatch = 0;

        // The one-time index build below walks the user profile and both Program Files trees and
        // hashes every executable it finds - on a non-trivial workstation that is minutes of disk
        // I/O. Without this line the bar sits frozen at "0 of N" for the whole of it and looks
        // dead.
        progress?.Report(new BulkVerificationProgress(0, toResolve.Count, 0) { IsIndexing = true });
        // The index is built only when at least one candidate missed the cache, and cancellation
        // can stop it before any file is verified.
        var index = await Task.Run(() => LocalFileIndex.Build(cancellationToken), cancellationToken).ConfigureAwait(false);

        using var limiter = new SemaphoreSlim(MaxConcurrency);
        async Task VerifyCoreAsync(AdvancedHuntingEvent target)
        {
            // Cancellation while waiting here throws before the try block, so Release is never
            // called for a slot that was not taken.
            await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var result = await LocalEventFileLocator.VerifyAndRecordAsync(target, index, cancellationToken).ConfigureAwait(false);

                // Every outcome, NotFound and HashMismatch included, is cached so later runs do
                // not search for the same hash again.
                LocalVerificationCache.Put(target.SHA256!, result);
                switch (result.Status)
                {
                    // Shared counters are changed only through Interlocked because up to
                    // MaxConcurrency verifications finish at the same time.
                    case LocalVerificationStatus.Verified when result.Signer?.IsUsable == true:
                        Interlocked.Increment(ref recovered); break;
                    case LocalVerificationStatus.Unsigned:
                        Interlocked.Increment(ref unsigned); break;
                    case LocalVerificationStatus.HashMismatch:
                        Interlocked.Increment(ref mismatch); break;
                    case LocalVerificationStatus.NotFound:
                        Interlocked.Increment(ref notFound); break;
                }

                // The completed count comes from the increment's return value, so each report
                // carries a distinct number up to toResolve.Count.
                progress?.Report(new BulkVerificationProgress(
                    Interlocked.Increment(ref completed), toResolve.Count, Volatile.Read(ref recovered)));
            }
            finally
            {
                limiter.Release();
            }
        }

        // Each call awaits its own acquire, so only MaxConcurrency calls do work at any instant and
        // the rest wait here without running.
        await Task.WhenAll(toResolve.Select(VerifyCoreAsync)).ConfigureAwait(false);

        // Written once, after every remaining candidate has been resolved.
        LocalVerificationCache.Save();

        // Fresh and cached counts are added per category; FromCache is the number of candidates
        // that were never resolved from disk.
        return new BulkVerificationSummary(candidates.Count, Volatile.Read(ref recovered) + cachedRecovered, Volatile.Read(ref unsigned) + cachedUnsigned, Volatile.Read(ref notFound) + cachedNotFound, Volatile.Read(ref mismatch) + cachedMismatch)
        {
            FromCache = candidates.Count - toResolve.Count,
        };
    }
}
