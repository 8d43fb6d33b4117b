using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Finds settings that keep flipping (A,B,A,B,A) — the receipt of two things
/// fighting over the same setting. This works from the value sequence of each
/// <see cref="SettingsTimeline.SettingChange"/> alone.
/// </summary>
public static class SettingsConflicts
{
    private const int MinTransitions = 3;
    private const int MaxDistinctValues = 3;
    private const int MinReturns = 2;
    private const double RegularIntervalRatio = 2.5;

    public static List<Conflict> Detect(SettingsTimeline.Timeline timeline)
        => timeline is null ? [] : Detect(timeline.Changes);

    internal static List<Conflict> Detect(IReadOnlyList<SettingsTimeline.SettingChange> changes)
    {
        var found = new List<Conflict>();
        // With fewer than three changes in total, no single field can reach three.
        if (changes is null || changes.Count < MinTransitions)
            return found;

        try
        {
            // Leaves written by more than one policy authority. Used only to
            // upgrade the confidence.
            var authorities = changes
                .Where(c => c.Source is "GPO" or "Intune")
                .GroupBy(c => Leaf(c.Field), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(c => c.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Grouping ignores case on the full path. Copies of one setting seen under different
            // paths are joined later by Merge.
            foreach (var group in changes.GroupBy(c => c.Field, StringComparer.OrdinalIgnoreCase))
            {
                // The value sequence built from From and To assumes chronological order, so the
                // group must be sorted by time first.
                var ordered = group.OrderBy(c => c.WhenUtc).ToList();
                if (ordered.Count < MinTransitions)
                    continue;

                var conflict = Evaluate(ordered, authorities);
                if (conflict is not null)
                    found.Add(conflict);
            }

            found = Merge(found);
        }
        catch
        {
            // This annotates a timeline that has already been captured and
            // rendered. A bug here must not take the summary down with it.
            return found;
        }

        // Findings that weaken a setting sort first, then higher confidence, then more
        // transitions.
        return found
            .OrderByDescending(c => c.Weakens)   // weakenings first
            .ThenByDescending(c => c.Confidence)
            .ThenByDescending(c => c.Transitions)
            .ToList();
    }

    private static Conflict? Evaluate(List<SettingsTimeline.SettingChange> ordered, HashSet<string> authorities)
    {
        // The value at each moment: the first change fixes the starting value,
        // then every change lands on its To.
        var sequence = new List<string> { Normalise(ordered[0].From) };
        foreach (var c in ordered)
            sequence.Add(Normalise(c.To));

        var distinct = sequence.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // More than three values looks like ordinary drift, not two writers alternating.
        if (distinct.Count > MaxDistinctValues)
            return null;

        var returns = CountReturns(sequence);
        // A single return such as A,B,A is one revert, not a pattern.
        if (returns < MinReturns)
            return null;

        // Two values need at least three transitions, three values at least
        // five; fewer than that is ordinary change.
        if (ordered.Count < 2 * distinct.Count - 1)
            return null;

        var intervals = new List<TimeSpan>();
        for (var i = 1; i < ordered.Count; i++)
            intervals.Add(ordered[i].WhenUtc - ordered[i - 1].WhenUtc);
        var (period, regular) = Cadence(intervals);

        var first = ordered[0];
        // Source and names come from the earliest change only, even when later changes in the
        // group have other sources.
        var source = first.Source;
        var policyManaged = source is "GPO" or "Intune";

        return new Conflict
        {
            Field = first.Field,
            Name = first.Name,
            Source = source,
            Sources = [source],
            Transitions = ordered.Count,
            Returns = returns,
            Values = distinct
                .OrderByDescending(v => sequence.Count(s =>
                    string.Equals(s, v, StringComparison.OrdinalIgnoreCase)))
                .ToList(),
            FirstUtc = ordered[0].WhenUtc,
            LastUtc = ordered[^1].WhenUtc,
            Period = period,
            Regular = regular,
            Weakens = ordered.Any(c => c.Weakened),
            TwoAuthorities = policyManaged && authorities.Contains(Leaf(first.Field)),
            Confidence = Score(ordered.Count, distinct.Count, regular, source,
                policyManaged && authorities.Contains(Leaf(first.Field)))
        };
    }

    /// <summary>
    /// The same fight can reach a conflict several ways. Collapse the copies,
    /// keeping the strongest version of what each says; a policy-managed copy
    /// is preferred as the primary.
    /// </summary>
    private static List<Conflict> Merge(List<Conflict> conflicts)
    {
        if (conflicts.Count < 2)
            return conflicts;

        var kept = new List<Conflict>();
        foreach (var group in conflicts.GroupBy(Identity, StringComparer.OrdinalIgnoreCase))
        {
            var same = group.ToList();
            if (same.Count == 1)
            {
                kept.Add(same[0]);
                continue;
            }

            // A policy-managed copy wins. Otherwise the first copy in group order is primary.
            var primary = same.FirstOrDefault(m => m.PolicyManaged) ?? same[0];
            var sources = same.Select(m => m.Source)
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Here two authorities means at least two distinct policy sources among the merged
            // copies, not the per-field authority set used in Evaluate.
            var policyManaged = sources.Where(s => s is "GPO" or "Intune").Count() > 1;

            // Counts and time span take the widest value across the copies, while Values and
            // Period come from the primary alone. Confidence is recomputed from the merged figures
            // rather than taken from any single copy.
            kept.Add(new Conflict
            {
                Field = primary.Field,
                Name = FriendliestName(same, primary),
                Source = primary.Source,
                Sources = sources,
                Transitions = same.Max(m => m.Transitions),
                Returns = same.Max(m => m.Returns),
                Values = primary.Values,
                FirstUtc = same.Min(m => m.FirstUtc),
                LastUtc = same.Max(m => m.LastUtc),
                Period = primary.Period,
                Regular = same.Any(m => m.Regular),
                Weakens = same.Any(m => m.Weakens),
                TwoAuthorities = policyManaged,
                Confidence = Score(same.Max(m => m.Transitions),
                                   primary.Values.Count,
                                   same.Any(m => m.Regular),
                                   primary.Source,
                                   policyManaged)
            });
        }
        return kept;
    }

    private static string Identity(Conflict c)
    {
        // Non-summary copies match on their leaf, so the same value name under different registry
        // paths collapses together.
        if (!c.Source.Equals("Summary", StringComparison.Ordinal))
            return Leaf(c.Field);

        // For a summary field the reference's ValueName is what says it is the
        // same setting as a policy key.
        var reference = SettingReferences.For(c.Field);
        // Without a reference value name the full field is the key, so it only merges with a copy
        // of that exact field.
        return string.IsNullOrWhiteSpace(reference?.ValueName) ? c.Field : reference!.ValueName!;
    }

    private static string FriendliestName(List<Conflict> members, Conflict primary)
    {
        // The first member with a reference title wins, whether or not it is the primary.
        foreach (var m in members)
        {
            var title = SettingReferences.For(m.Field)?.Title;
            if (!string.IsNullOrWhiteSpace(title))
                return title!;
        }
        return primary.Name;
    }

    /// <summary>
    /// How many times the sequence comes back to a value it had left behind two
    /// or more changes earlier. In A,B,A,B,A that is three times; in A,B,A,C,A
    /// it is twice.
    /// </summary>
    private static int CountReturns(List<string> sequence)
    {
        var count = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 2; i < sequence.Count; i++)
        {
            // The value at i-1 is not added yet, so A,A,A is not counted as a return.
            seen.Add(sequence[i - 2]);                 // everything up to i-2 has been left behind
            if (seen.Contains(sequence[i])) count++;   // ...and we are back at one of them
        }
        return count;
    }

    /// <summary>
    /// The period is the median interval, so one long silence does not decide
    /// it.
    /// </summary>
    private static (TimeSpan Period, bool Regular) Cadence(List<TimeSpan> intervals)
    {
        if (intervals.Count == 0)
            return (TimeSpan.Zero, false);

        var ordered = intervals.OrderBy(t => t).ToList();
        // For an even count this is the upper middle. With four intervals it takes sorted index 2.
        var median = ordered[ordered.Count / 2];
        if (intervals.Count < 3)
            return (median, false);   // too few to know whether it is a rhythm

        var shortest = ordered[0];
        var longest = ordered[^1];
        // Regular means the longest interval is within the ratio of the shortest.
        var regular = shortest > TimeSpan.Zero
            && longest.TotalSeconds <= shortest.TotalSeconds * RegularIntervalRatio;
        return (median, regular);
    }

    private static int Score(int transitions, int distinct, bool regular, string source, bool twoAuthorities)
    {
        var score = 35;
        // Each transition past three adds five points, capped at twenty, so seven or more
        // transitions all score alike. Example: five transitions, two values, regular, GPO, two
        // authorities gives 35+10+10+15+10+20 = 100, capped to 95.
        score += Math.Min(20, (transitions - 3) * 5);   // five flips is a fight, three is a habit
        if (distinct == 2) score += 10;                 // A/B is the cleanest tell there is
        if (regular)       score += 15;                 // on a cadence = something is being applied on repeat
        if (source is "GPO" or "Intune") score += 10;   // policy fights are the ones that hurt
        if (twoAuthorities) score += 20;                // two policy authorities disagreeing — the headline case
        return Math.Min(95, score);
    }

    private static string Leaf(string field)
    {
        var slash = field.LastIndexOf('\\');
        // A trailing backslash, or no backslash at all, keeps the whole field. For example,
        // "A\B\Val" gives "Val".
        return slash < 0 || slash >= field.Length - 1 ? field : field[(slash + 1)..];
    }

    /// <summary>
    /// A null value becomes empty, and surrounding spaces are dropped, so " 1" and "1" count as one
    /// value.
    /// </summary>
    private static string Normalise(string value) => value?.Trim() ?? "";

    /// <summary>
    /// A setting that is ping-ponging between writers.
    /// </summary>
    public sealed class Conflict
    {
        public string Field { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Source { get; init; } = "Summary";
        public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
        public int Transitions { get; init; }
        public int Returns { get; init; }
        public IReadOnlyList<string> Values { get; init; } = Array.Empty<string>();
        public DateTime FirstUtc { get; init; }
        public DateTime LastUtc { get; init; }
        public TimeSpan Period { get; init; }
        public bool Regular { get; init; }
        public bool Weakens { get; init; }
        public bool TwoAuthorities { get; init; }
        public bool PolicyManaged => Source is "GPO" or "Intune";
        public int Confidence { get; init; }

        /// <summary>
        /// Authority disagreeing with something else, repeatedly and on a
        /// cadence: the clearest cause this detector can produce.
        /// </summary>
        public bool IsLikelyPolicyFight => PolicyManaged && (Regular || TwoAuthorities);
    }
}
