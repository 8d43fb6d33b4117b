using Dalvoza.Models;

namespace Dalvoza.Intelligence;

/// <summary>
/// Correlates and groups. Raw Advanced Hunting AppControl events are far too noisy to present as-is:
/// a correlation-linked event and an unlinked event for the same file would otherwise be counted as
/// 2 applications, and the same block would be repeated for every device. This
/// analyzer resolves that into true application identities with impact metrics.
///
/// Pure — no I/O, no UI.
/// </summary>
public static class AppControlEventAnalyzer
{
    /// <summary>
    /// Returns groups sorted for display. Null or empty input yields an empty list. Input events
    /// may be modified while signing data is merged.
    /// </summary>
    public static IReadOnlyList<ApplicationImpactGroup> Analyze(IEnumerable<AdvancedHuntingEvent> events)
    {
        if (events is null)
            return [];

        // 1. Fold the rule's own signing-info rows into the enforcement rows they describe, so
        //    one blocked file is not split into two "applications".
        // 2. Signing-info rows are metadata, never enforcement, so they are dropped afterwards.
        var candidates = MergeSigningInformation(events.Where(e => e is not null))
            .Where(e => !e.IsSigningInfo)
            .ToList();
        // Reached when the input was empty or held only signing-info rows.
        if (candidates.Count == 0)
            return [];

        // 3. Identity, so raw row counts per application are known before de-duplication.
        var rawCountsByIdentity = candidates
            .GroupBy(ApplicationIdentity.FromEvent)
            .ToDictionary(g => g.Key, g => g.Count());

        // 4. Collapse repeated rows, then produce one group per application.
        var groups = SuppressDuplicates(candidates)
            .GroupBy(ApplicationIdentity.FromEvent)
            .Select(g => BuildGroup(g.Key, g.ToList(), rawCountsByIdentity))
            .ToList();

        // Summed as long so many large per-group counts cannot overflow int. Every group holds at
        // least one row and each row counts at least 1, so the guard below only rules out division
        // by zero. Example: groups of 30 and 10 events get shares 0.75 and 0.25.
        var totalEvents = groups.Sum(g => (long)g.EventCount);
        if (totalEvents > 0)
            groups = groups.Select(g => Clone(g, (double)g.EventCount / totalEvents)).ToList();

        // Sort: enforcing action first (block/deny events before audits and kernel-control noise),
        // then most devices affected, then most events.
        return groups
            .OrderByDescending(g => g.IsEnforcing)
            .ThenByDescending(g => g.DeviceCount)
            .ThenByDescending(g => g.EventCount)
            .ToList();
    }

    private static List<AdvancedHuntingEvent> MergeSigningInformation(IEnumerable<AdvancedHuntingEvent> events)
    {
        static void Index(Dictionary<string, List<AdvancedHuntingEvent>> index, string key, AdvancedHuntingEvent ev)
        {
            if (!index.TryGetValue(key, out var list))
                index[key] = list = new List<AdvancedHuntingEvent>();
            list.Add(ev);
        }

        // The input is enumerated twice, so a lazy sequence is materialised once here.
        var all = events as IList<AdvancedHuntingEvent> ?? events.ToList();
        var byCorrelation = new Dictionary<string, List<AdvancedHuntingEvent>>(StringComparer.OrdinalIgnoreCase);
        var byFile = new Dictionary<string, List<AdvancedHuntingEvent>>(StringComparer.OrdinalIgnoreCase);
        // Signing rows are indexed under both correlation id and file hash, so an enforcement row
        // without a correlation id can still find them by hash.
        foreach (var ev in all)
        {
            if (!ev.IsSigningInfo)
                continue;
            if (!string.IsNullOrWhiteSpace(ev.EtwCorrelationId))
                Index(byCorrelation, ev.EtwCorrelationId, ev);
            var file = FileKey(ev);
            if (file is not null)
                Index(byFile, file, ev);
        }

        if (byCorrelation.Count == 0 && byFile.Count == 0)
            return all.ToList();

        var merged = new List<AdvancedHuntingEvent>(all.Count);
        foreach (var ev in all)
        {
            if (ev.IsSigningInfo)
                continue;
            // A correlation-id match wins, and the file hash is only a fallback.
            var signing = Lookup(byCorrelation, ev.EtwCorrelationId) ?? Lookup(byFile, FileKey(ev));
            if (signing is not null)
                Enrich(ev, signing);
            merged.Add(ev);
        }
        // Empty only when every row was signing info. Returning all rows then still yields no
        // candidates, because the caller filters them out.
        return merged.Count > 0 ? merged : all.ToList();
    }

    /// <summary>
    /// The prefixes keep a SHA256 and an Authenticode hash with the same text from colliding.
    /// SHA256 is preferred when both are present.
    /// </summary>
    private static string? FileKey(AdvancedHuntingEvent ev) =>
        !string.IsNullOrWhiteSpace(ev.SHA256) ? "sha256:" + ev.SHA256
        : !string.IsNullOrWhiteSpace(ev.AuthenticodeHash) ? "auth:" + ev.AuthenticodeHash
        : null;

    /// <summary>
    /// Mutates the enforcement row in place. A signer is added only if the signing row has an
    /// issuer hash or publisher and no existing signer matches both. For each field, the first
    /// signing row with a value fills the gap.
    /// </summary>
    private static void Enrich(AdvancedHuntingEvent target, List<AdvancedHuntingEvent> signingRows)
    {
        foreach (var source in signingRows)
        {
            if ((!string.IsNullOrWhiteSpace(source.IssuerTBSHash) || !string.IsNullOrWhiteSpace(source.PublisherName))
                && !target.Signers.Any(s =>
                    string.Equals(s.IssuerTBSHash, source.IssuerTBSHash, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.PublisherName, source.PublisherName, StringComparison.OrdinalIgnoreCase)))
            {
                target.Signers.Add(new AdvancedHuntingSigner
                {
                    PublisherName = source.PublisherName,
                    PublisherTBSHash = source.PublisherTBSHash,
                    IssuerName = source.IssuerName,
                    IssuerTBSHash = source.IssuerTBSHash,
                });
            }
            // The enforcement row may omit metadata the signing row carries; prefer the copy already present.
            if (string.IsNullOrWhiteSpace(target.PublisherName)) target.PublisherName = source.PublisherName;
            if (string.IsNullOrWhiteSpace(target.PublisherTBSHash)) target.PublisherTBSHash = source.PublisherTBSHash;
            if (string.IsNullOrWhiteSpace(target.IssuerName)) target.IssuerName = source.IssuerName;
            if (string.IsNullOrWhiteSpace(target.IssuerTBSHash)) target.IssuerTBSHash = source.IssuerTBSHash;
            if (string.IsNullOrWhiteSpace(target.OriginalFileName)) target.OriginalFileName = source.OriginalFileName;
            if (string.IsNullOrWhiteSpace(target.ProductName)) target.ProductName = source.ProductName;
            if (string.IsNullOrWhiteSpace(target.FileVersion)) target.FileVersion = source.FileVersion;
        }
    }

    /// <summary>
    /// A null or blank key never matches.
    /// </summary>
    internal static List<AdvancedHuntingEvent>? Lookup(
        Dictionary<string, List<AdvancedHuntingEvent>> index, string? key) =>
        !string.IsNullOrWhiteSpace(key) && index.TryGetValue(key, out var hit) ? hit : null;

    /// <summary>
    /// One execution often produces two rows: the main AppControl CodeIntegrity event and an unlinked
    /// status sibling (empty correlation id). Keep one event per correlation id, or per
    /// device/file/action/second when there is none. Aggregated rows are always kept.
    /// </summary>
    private static List<AdvancedHuntingEvent> SuppressDuplicates(IEnumerable<AdvancedHuntingEvent> events)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keep = new List<AdvancedHuntingEvent>();
        foreach (var ev in events)
        {
            // Aggregated rows already stand for many records through EventCount, so they bypass
            // de-duplication.
            if (ev.AggregatedSource)
            {
                keep.Add(ev);
                continue;
            }

            // Uncorrelated rows are keyed to the second, so two rows for the same device, file and
            // action within one second collapse into one. The "etw:" prefix keeps correlation keys
            // apart from these composite keys.
            var key = string.IsNullOrWhiteSpace(ev.EtwCorrelationId)
                ? string.Join(
                    '|',
                    [
                        ev.DeviceId ?? "",
                        ev.SHA256 ?? ev.AuthenticodeHash ?? ev.FileName ?? "",
                        ev.ActionType ?? "",
                        ev.Timestamp?.ToString("yyyyMMddHHmmss") ?? "",
                    ])
                : "etw:" + ev.EtwCorrelationId;
            // The first row seen for a key is kept and later ones are dropped, so input order
            // decides which duplicate survives.
            if (seen.Add(key))
                keep.Add(ev);
        }
        return keep;
    }

    private static ApplicationImpactGroup BuildGroup(
        ApplicationIdentity identity,
        List<AdvancedHuntingEvent> events,
        IReadOnlyDictionary<ApplicationIdentity, int> rawCounts)
    {
        // Groups are never empty, so First cannot throw. The newest timestamp breaks ties.
        var representative = PickRepresentative(events);

        return new ApplicationImpactGroup
        {
            Identity = identity,

            PublisherDisplay = representative.PublisherName?.Trim() ?? "",
            ProductDisplay = (representative.ProductName ?? representative.OriginalFileName ?? representative.FileName)?.Trim() ?? "",
            Representative = representative,

            EventCount = CountEvents(events),
            RawEventCount = rawCounts.TryGetValue(identity, out var raw) ? raw : events.Count,
            DeviceCount = CountDevices(events),
            DistinctFileCount = events
                .Select(e => e.SHA256 ?? e.AuthenticodeHash ?? e.FileName ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(),

            // Blocking and audit are counted from their own flags per event; block is never
            // inferred from the absence of audit.
            BlockCount = events.Where(e => e.IsBlock).Sum(CountEventsFor),
            AuditCount = events.Where(e => e.IsAudit).Sum(CountEventsFor),
            FirstSeenUtc = events.Where(e => e.Timestamp.HasValue).Min(e => e.Timestamp),
            LastSeenUtc = events.Where(e => e.Timestamp.HasValue).Max(e => e.Timestamp),

            IsSigned = events.Any(e => e.IsSigned),
            IsMicrosoftSigned = events.Any(e => e.IsMicrosoftSigned),
            IsKernelMode = events.Any(e => e.IsKernelMode),

            Paths = events
                .Select(e => e.FolderPath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList(),

            PolicyNames = events
                .Select(e => e.PolicyName)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            };
    }

    /// <summary>
    /// The most useful single row for display: one that carries the signing certificate metadata.
    /// Falls back through progressively weaker evidence rather than discarding the group.
    /// </summary>
    private static AdvancedHuntingEvent PickRepresentative(List<AdvancedHuntingEvent> events) =>
        events
            .OrderByDescending(e => !string.IsNullOrWhiteSpace(e.PublisherName))
            .ThenByDescending(e => !string.IsNullOrWhiteSpace(e.IssuerTBSHash))
            .ThenByDescending(e => !string.IsNullOrWhiteSpace(e.OriginalFileName))
            .ThenByDescending(e => !string.IsNullOrWhiteSpace(e.FileVersion))
            .ThenByDescending(e => e.Timestamp ?? DateTime.MinValue)
            .First();

    /// <summary>Total raw telemetry records behind a set of rows (see AdvancedHuntingEvent.EventCount).</summary>
    private static int CountEvents(IEnumerable<AdvancedHuntingEvent> events) =>
        events.Sum(CountEventsFor);

    /// <summary>
    /// A missing, zero or negative EventCount counts as one record, and large values are clamped to
    /// int.MaxValue. Example: 5 gives 5, and null gives 1.
    /// </summary>
    private static int CountEventsFor(AdvancedHuntingEvent ev) =>
        ev.EventCount is > 0 ? (int)Math.Min(ev.EventCount.Value, int.MaxValue) : 1;

    /// <summary>Distinct device IDs in the group — distinct identities, not enforcement count.</summary>
    /// <remarks>
    /// Aggregated rows without a device list carry their count in DeviceCount, so take the larger
    /// of the distinct IDs and that count.
    /// </remarks>
    private static int CountDevices(List<AdvancedHuntingEvent> events)
    {
        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ev in events)
        {
            if (!string.IsNullOrWhiteSpace(ev.DeviceId))
                distinct.Add(ev.DeviceId);
            foreach (var id in ev.DeviceIds.Where(id => !string.IsNullOrWhiteSpace(id)))
                distinct.Add(id);
        }

        // Aggregated rows without a device list contribute their DeviceCount, and the largest one
        // is compared with the distinct IDs rather than added to them. Example: 3 distinct IDs
        // plus an aggregated row reporting 40 devices gives 40, not 43.
        var fromAggregate = events
            .Where(e => e.DeviceIds.Count == 0 && e.DeviceCount is > 0)
            .Select(e => (int)Math.Min(e.DeviceCount!.Value, int.MaxValue))
            .DefaultIfEmpty(0)
            .Max();

        return Math.Max(distinct.Count, fromAggregate);
    }

    /// <summary>Re-stamp ShareOfAllEvents after the final event count is known.</summary>
    private static ApplicationImpactGroup Clone(ApplicationImpactGroup g, double share) => new()
    {
        Identity = g.Identity,
        PublisherDisplay = g.PublisherDisplay,
        ProductDisplay = g.ProductDisplay,
        Representative = g.Representative,
        EventCount = g.EventCount,
        RawEventCount = g.RawEventCount,
        DeviceCount = g.DeviceCount,
        DistinctFileCount = g.DistinctFileCount,
        BlockCount = g.BlockCount,
        AuditCount = g.AuditCount,
        FirstSeenUtc = g.FirstSeenUtc,
        LastSeenUtc = g.LastSeenUtc,
        IsSigned = g.IsSigned,
        IsMicrosoftSigned = g.IsMicrosoftSigned,
        IsKernelMode = g.IsKernelMode,
        Paths = g.Paths,
        PolicyNames = g.PolicyNames,
        ShareOfAllEvents = share,
    };
}
