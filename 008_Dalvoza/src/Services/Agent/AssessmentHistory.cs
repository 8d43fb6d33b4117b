using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace Dalvoza.Services.Agent;

/// <summary>
/// What changed since the last assessment of a machine.
///
/// An assessment is a snapshot, and a snapshot is only really useful when you can
/// diff it against the previous one. Today the report answers "what is wrong right
/// now". It cannot answer the question that actually decides whether that was worth
/// mending: "did it get better".
///
/// This store is deliberately small. It keeps fingerprints, not full snapshots: when
/// a finding appeared, when it cleared, and a few key values. That is enough to say
/// "two findings cleared since last time" and "one is new", which is the difference
/// between a report a technician reads once and one they keep.
///
/// Nothing here phones home. The data lives under %ProgramData%\Dalvoza, on the box.
/// </summary>
public static class AssessmentHistory
{
    /// <summary>
    /// Bumped when the store format changes in a way that needs a migration.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    private const int MaxRecordsPerMachine = 60;
    private const int MaxMachines = 200;

    /// <summary>Keep this many recorded settings changes per machine, plenty enough to cover months.</summary>
    private const int MaxConfigChangesPerMachine = 400;

    /// <summary>Settings changes older than this are dropped, record keeping is not unlimited.</summary>
    private const int MaxConfigChangeAgeDays = 365;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvoza");

    private static string FilePath => Path.Combine(DirectoryPath, "assessment-history.json");

    /// <summary>
    /// Record this assessment and say what changed against the previous one.
    ///
    /// A previous snapshot is only usable for diffing if it was taken with the same
    /// visibility: an elevated assessment sees things a standard user cannot, and a
    /// non-elevated one sees things an elevated one was denied. Comparing the two
    /// would invent a USB critical appearing the moment the user clicked Allow on
    /// the UAC prompt, which is the exact opposite of the point. So this remembers
    /// the elevation of the previous assessment, and looks back past snapshots taken
    /// under a different one when it has to.
    /// </summary>
    public static Delta RecordAndCompare(string? machine, IReadOnlyList<CrossSourceInsights.Insight> insights,
        DateTime? nowUtc = null, bool? elevated = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var key = Normalise(machine);
        // A null elevation is read from this process. Tests pass it explicitly, so the result does
        // not depend on how the test runner was started.
        var amElevated = elevated ?? IsElevated();
        try
        {
            var store = Load();
            var existing = store.Machines.FirstOrDefault(m => string.Equals(m.Machine, key, StringComparison.OrdinalIgnoreCase));
            var history = (existing?.Records ?? []).OrderByDescending(r => r.WhenUtc).ToList();

            // Prefer a snapshot taken with the same visibility, so the diff is apples to apples.
            var previous = history.FirstOrDefault(r => !r.Elevated.HasValue || r.Elevated.Value == amElevated);
            // Set only when no record matches this elevation. It then holds the newest record of
            // the other kind, which is reported as not comparable instead of being diffed.
            var skipped = previous is null ? history.FirstOrDefault() : null;

            Delta delta;
            if (skipped is null)
            {
                delta = Compare(previous, insights, now);
            }
            else
            {
                delta = new Delta
                {
                    HasPrevious = false,
                    NotComparable = true,
                    PreviousUtc = skipped.WhenUtc,
                    PreviousWasElevated = skipped.Elevated ?? false,
                };
            }

            if (existing is null)
            {
                existing = new MachineHistory { Machine = key };
                store.Machines.Add(existing);
            }
            // The new record is stored even when the delta was not comparable, so the next
            // assessment at this elevation has a baseline of its own.
            existing.Records.Add(new AssessmentRecord
            {
                WhenUtc = now,
                Elevated = amElevated,
                Findings = insights.Select(i => new RecordedFinding
                {
                    Key = KeyOf(i),
                    Title = i.Title,
                    Theme = i.Theme,
                    Weight = i.Weight,
                    FirstSeenUtc = FirstSeen(previous, i, now),
                }).ToList(),
            });

            Trim(store);
            Save(store);

            return delta;
        }
        catch
        {
            // Any failure to read, diff or save is reported as "no previous", so the assessment
            // itself never fails because of the history.
            return new Delta { HasPrevious = false };
        }
    }

    /// <summary>
    /// Compare one assessment against another.
    ///
    /// Pure, so it is testable without disk. A finding is "the same" if its key matches, with
    /// one concession: if a finding's title changed but what it measures did not, it counts as
    /// the same finding with new wording, not as one resolved and a new one appearing. The key
    /// (theme + theme label) is meant to be the machine-checkable identity of a finding, and
    /// the engine does not always tag every theme.
    /// </summary>
    internal static Delta Compare(AssessmentRecord? previous, IReadOnlyList<CrossSourceInsights.Insight> insights, DateTime now)
    {
        if (previous is null)
        {
            // No baseline to compare against, so everything is "now". That is still useful:
            // the timeline's "diff vs last assessment" can present it as a first snapshot.
            return new Delta { HasPrevious = false };
        }

        // Grouping first keeps the first of any findings that share a key. ToDictionary would
        // throw on a duplicate key, and this dictionary must use the same case-insensitive
        // comparison as nowKeys.
        var before = previous.Findings
            .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var nowKeys = new HashSet<string>(insights.Select(KeyOf), StringComparer.OrdinalIgnoreCase);

        // New: in now, not in before.
        var newFindings = insights.Where(i => !before.ContainsKey(KeyOf(i))).ToList();

        // Resolved: in before, not in now.
        var resolved = previous.Findings.Where(f => !nowKeys.Contains(f.Key)).ToList();

        // A finding keyed by title collides when the title text changes: the "same" finding
        // gets a new key. Catch the common rename cases (same theme key path, same machine)
        // by offering matched pairs: resolved <-> new with a near-identical title.
        var mapped = new Dictionary<string, RecordedFinding>(StringComparer.OrdinalIgnoreCase);
        // The loop walks a copy because resolved is modified inside it. Each resolved finding
        // pairs with at most one new finding, and a paired new finding is removed so it cannot
        // pair twice.
        foreach (var f in resolved.ToList())
        {
            var alt = newFindings.FirstOrDefault(i => string.Equals(Title(i.Title), Title(f.Title), StringComparison.OrdinalIgnoreCase)
                                                   && Title(f.Title).Length > 0);
            if (alt is not null)
            {
                resolved.Remove(f);
                newFindings.Remove(alt);
                // The map is keyed by the new finding's key, so the Standing query below can find
                // the old FirstSeenUtc for a renamed finding.
                mapped[KeyOf(alt)] = f;
            }
        }

        // Standing: carried over from before, still present now. A standing finding has been
        // around since FirstSeenUtc, which is what makes the report able to say "third time this
        // quarter" instead of just "present". A renamed standing finding keeps its original
        // FirstSeen through the map above.
        var standing = insights
            .Where(i => before.ContainsKey(KeyOf(i)) || mapped.ContainsKey(KeyOf(i)))
            .Select(i => (i, mapped.TryGetValue(KeyOf(i), out var old)
                ? (old.FirstSeenUtc == default ? previous.WhenUtc : old.FirstSeenUtc)
                : FirstSeen(previous, i, now)))
            .ToList();

        return new Delta
        {
            HasPrevious = true,
            PreviousUtc = previous.WhenUtc,
            New = newFindings,
            Resolved = resolved,
            Standing = standing,
        };
    }

    /// <summary>
    /// Asterisks are stripped, so "**Disk full**" and "Disk full" count as the same title when
    /// pairing renames.
    /// </summary>
    private static string Title(string? s) =>
        (s ?? string.Empty).Replace("**", string.Empty).Replace("*", string.Empty).Trim();

    private static DateTime FirstSeen(AssessmentRecord? previous, CrossSourceInsights.Insight insight, DateTime now)
    {
        if (previous is null)
        {
            return now;
        }
        var old = previous.Findings.FirstOrDefault(f => string.Equals(f.Key, KeyOf(insight), StringComparison.OrdinalIgnoreCase));
        if (old is null)
        {
            return now;
        }
        // Same fallback as for renamed findings: with no stored first-seen, the finding dates from
        // the previous snapshot.
        return old.FirstSeenUtc == default ? previous.WhenUtc : old.FirstSeenUtc;
    }

    /// <summary>
    /// A finding's identity, stable across assessments. When an analyzer provides a Key, that's
    /// it. When it doesn't, fall back to theme + title without the volatile numeric bits (the
    /// same finding often carries fresh numbers between assessments).
    /// </summary>
    internal static string KeyOf(CrossSourceInsights.Insight insight)
    {
        // A tagged finding's key is used exactly as given, so the title can change freely without
        // breaking its identity.
        if (!string.IsNullOrWhiteSpace(insight.Key)) return insight.Key!;
        // Digits are dropped so that changing counts keep the key stable. For example, "3 updates
        // pending" and "12 updates pending" both become "untagged:<theme>:updates pending".
        // Spacing around the removed digits is kept, apart from the trimmed ends.
        var title = new string((insight.Title ?? string.Empty).Where(c => !char.IsDigit(c)).ToArray()).Trim();
        return $"untagged:{insight.Theme}:{title}";
    }

    private static string Normalise(string? machine)
    {
        if (!string.IsNullOrWhiteSpace(machine))
        {
            return machine.Trim();
        }
        // A blank or null name falls back to this machine. Names are compared case-insensitively,
        // so "PC1" and "pc1" share one history.
        return Environment.MachineName;
    }

    public static Store Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new Store { SchemaVersion = CurrentSchemaVersion };
            }
            var json = File.ReadAllText(FilePath);
            // A file that holds the JSON literal null deserializes to null and is replaced by an
            // empty store. Unreadable or malformed files are handled the same way by the catch.
            var loaded = JsonSerializer.Deserialize<Store>(json, JsonOpts) ?? new Store { SchemaVersion = CurrentSchemaVersion };
            return loaded;
        }
        catch
        {
            // An unreadable store becomes an empty one. The next Save then overwrites the old
            // file, so whatever it held is lost.
            return new Store { SchemaVersion = CurrentSchemaVersion };
        }
    }

    private static void Save(Store store)
    {
        // Always stamp the current version, so a store this build wrote is never read back as
        // an older one and treated as needing migration.
        store.SchemaVersion = CurrentSchemaVersion;
        Directory.CreateDirectory(DirectoryPath);
        // This is a single in-place write. Two processes saving at once will overwrite each
        // other's changes.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(store, JsonOpts));
    }

    /// <summary>
    /// Record settings changes observed since the last assessment, and return the full history for
    /// the machine.
    ///
    /// This is additive and idempotent: the same change observed twice (or across two assessments
    /// that both overlap its lookback window) is stored once, keyed by setting name, when it
    /// happened, and what it changed from and to.
    ///
    /// Capped at <see cref="MaxConfigChangesPerMachine"/> records and
    /// <see cref="MaxConfigChangeAgeDays"/> days per machine, so the store does not grow without
    /// limit.
    /// </summary>
    public static IReadOnlyList<ConfigChangeRecord> RecordConfigChanges(string? machine, IReadOnlyList<ConfigChangeRecord> observed, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var key = Normalise(machine);
        try
        {
            var store = Load();
            var entry = store.Machines.FirstOrDefault(m => string.Equals(m.Machine, key, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                entry = new MachineHistory { Machine = key };
                store.Machines.Add(entry);
            }

            var byDedupeKey = new Dictionary<string, ConfigChangeRecord>(StringComparer.OrdinalIgnoreCase);
            // Existing records come first, so an observed record with the same dedupe key replaces
            // the stored one. Its Direction, which is not part of the key, is taken from the newer
            // copy.
            foreach (var change in entry.ConfigChanges.Concat(observed))
            {
                if (change is null || string.IsNullOrWhiteSpace(change.Setting))
                {
                    continue;
                }
                // A record with a default WhenUtc has no known time. It is never aged out here,
                // and it sorts last, so it is the first to fall off under the cap.
                if (change.WhenUtc != default && (now - change.WhenUtc).TotalDays > MaxConfigChangeAgeDays)
                {
                    continue;
                }
                byDedupeKey[DedupeKey(change)] = change;
            }

            // Age is checked first and the cap after that, so the newest 400 of the records still
            // within the year are kept.
            entry.ConfigChanges = byDedupeKey.Values
                .OrderByDescending(c => c.WhenUtc)
                .Take(MaxConfigChangesPerMachine)
                .ToList();

            Trim(store);
            Save(store);
            return entry.ConfigChanges;
        }
        catch
        {
            // On failure only the observed changes are returned. The stored history is left out
            // rather than lost, because nothing was saved.
            return observed.OrderByDescending(c => c.WhenUtc).ToList();
        }
    }

    /// <summary>
    /// Identifies one observed change so the same value seen twice (or persisted in the machine's
    /// history and then seen again on a fresh read) is not recorded or counted twice.
    /// </summary>
    private static string DedupeKey(ConfigChangeRecord c) =>
        $"{c.Setting}|{c.WhenUtc:yyyyMMddHHmmss}|{c.OldValue}|{c.NewValue}|{c.OldSource}|{c.NewSource}";

    /// <summary>
    /// The accumulated settings-change history for a machine, newest first.
    /// </summary>
    public static IReadOnlyList<ConfigChangeRecord> ConfigChangeHistory(string? machine)
    {
        try
        {
            var key = Normalise(machine);
            var store = Load();
            var entry = store.Machines.FirstOrDefault(m => string.Equals(m.Machine, key, StringComparison.OrdinalIgnoreCase));
            return entry?.ConfigChanges.OrderByDescending(c => c.WhenUtc).ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// True when this process is running elevated. The per-assessment fingerprint is taken from a
    /// snapshot that was gathered under one of these, so a later assessment that is not elevated
    /// is not comparable against it (it would see different things).
    /// </summary>
    internal static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to read the identity counts as not elevated.
            return false;
        }
    }

    private static void Trim(Store store)
    {
        foreach (var machine in store.Machines)
        {
            // A machine can have been assessed elevated and standard across a year, so the
            // newest record of each kind is always kept before the rest fill the budget.
            if (machine.Records.Count > MaxRecordsPerMachine)
            {
                // This holds one newest record for each Elevated value (true, false and null).
                // Those records sort first, so the cap cannot push out the only baseline of one
                // kind.
                var keep = machine.Records
                    .GroupBy(r => r.Elevated)
                    .Select(g => g.OrderByDescending(r => r.WhenUtc).First())
                    .ToHashSet();
                machine.Records = machine.Records.OrderByDescending(r => keep.Contains(r))
                    .ThenByDescending(r => r.WhenUtc).Take(MaxRecordsPerMachine).OrderBy(r => r.WhenUtc).ToList();
            }
        }
        if (store.Machines.Count > MaxMachines)
        {
            // Machines are ranked by their newest record. A machine with only config changes ranks
            // as oldest and is dropped first, taking its config history with it.
            store.Machines = store.Machines
                .OrderByDescending(m => m.Records.Count == 0 ? DateTime.MinValue : m.Records.Max(r => r.WhenUtc))
                .Take(MaxMachines)
                .ToList();
        }
    }

    /// <summary>Wipe the store.</summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
            // best effort
        }
    }

    public sealed class Store
    {
        public int SchemaVersion { get; set; }

        public List<MachineHistory> Machines { get; set; } = [];
    }

    public sealed class MachineHistory
    {
        public string Machine { get; set; } = string.Empty;

        public List<AssessmentRecord> Records { get; set; } = [];

        /// <summary>
        /// Settings changes observed for this machine. Never removed except by the per-machine
        /// cap/age trim.
        /// </summary>
        public List<ConfigChangeRecord> ConfigChanges { get; set; } = [];
    }

    /// <summary>
    /// One observed change to an existing setting's value. Deduped by setting name, when it
    /// happened, and its old and new values and sources, so the same change cannot be recorded
    /// twice as it keeps being carried forward.
    /// </summary>
    public sealed class ConfigChangeRecord
    {
        public string Setting { get; set; } = string.Empty;
        public DateTime WhenUtc { get; set; }
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public string? OldSource { get; set; }
        public string? NewSource { get; set; }
        public string Direction { get; set; } = string.Empty;
    }

    public sealed class AssessmentRecord
    {
        public DateTime WhenUtc { get; set; }

        /// <summary>
        /// Whether this assessment was gathered under an elevated process. A later
        /// assessment at a different elevation saw a different set of things, so it is
        /// not compared against this one - this one is kept as the most recent of its
        /// kind, so the real prior state is not forgotten.
        /// </summary>
        public bool? Elevated { get; set; }

        public List<RecordedFinding> Findings { get; set; } = [];
    }

    public sealed class RecordedFinding
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Theme { get; set; } = string.Empty;
        public int Weight { get; set; }

        /// <summary>
        /// When this finding was first seen, so it can be aged and trended.
        /// </summary>
        public DateTime FirstSeenUtc { get; set; }
    }

    public sealed class Delta
    {
        public bool HasPrevious { get; init; }

        /// <summary>
        /// Findings that are new since last time.
        /// </summary>
        public List<CrossSourceInsights.Insight> New { get; init; } = [];

        /// <summary>
        /// Findings that were present last time and are now gone.
        /// </summary>
        public List<RecordedFinding> Resolved { get; init; } = [];

        /// <summary>
        /// Findings that were present last time and still are, with when each one was
        /// first recorded - so the report can say how long a problem has been standing.
        /// </summary>
        public List<(CrossSourceInsights.Insight Insight, DateTime FirstSeenUtc)> Standing { get; init; } = [];

        /// <summary>
        /// The previous snapshot was taken under a different elevation than this
        /// assessment, so by design there is no comparable baseline.
        /// </summary>
        public bool NotComparable { get; init; }

        public bool PreviousWasElevated { get; init; }

        public DateTime PreviousUtc { get; init; }

        /// <summary>
        /// HasAnything stays false for a delta that is not comparable or has no previous snapshot,
        /// because those deltas carry no lists.
        /// </summary>
        public bool HasAnything => New.Count > 0 || Resolved.Count > 0 || Standing.Count > 0;
    }
}
