using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Turns settings changes into things a person should hear about - and insists on hearing about them
/// only once.
///
/// It does not fire on events. It evaluates the changes that <see cref="SettingsTimeline"/> has
/// established between collector snapshots, and says something only when a setting was weakened or
/// stopped being set by policy. This is only as fresh as the last collection, and on a device with
/// fewer than two snapshots there IS no signal, which it says rather than imply quiet.
///
/// THE SPAM CONTROLS live here rather than in the caller, because a rule like "one finding never
/// interrupts twice" is only honoured if everything uses the same ledger.
/// </summary>
public static class SecurityWatch
{
    /// <summary>Severity of an observation.</summary>
    public enum Severity { Low, Medium, High }

    /// <summary>The most we will ever tell somebody about, whatever the window contains.</summary>
    public const int MaxPerCycle = 3;

    public static WatchReport Observe(SettingsTimeline.Timeline timeline, WatchState state, DateTime nowUtc)
    {
        if (timeline is null || state is null)
        {
            // A null input is reported as silence rather than thrown, so a periodic caller never
            // fails a cycle.
            return new WatchReport { Silence = "nothing to read" };
        }

        // A window needs two ENDS. Nothing is concluded from a device that has only one snapshot.
        if (!timeline.HasWindow)
        {
            return new WatchReport
            {
                HasWindow = false,
                SnapshotsRead = timeline.SnapshotsRead,
                Silence = timeline.SnapshotsRead == 0
                    ? "The background collector has not written any snapshots yet, so there is nothing to compare. This is not an all-clear."
                    : "Only one snapshot has been written so far. A change is visible by comparison, so at least two are needed before anything can be concluded.",
            };
        }

        // Material changes since the watch started that have not been announced yet, most severe
        // and most recent first.
        var candidates = timeline.Changes
            .Where(Material)
            .Where(c => c.WhenUtc > state.SinceUtc)
            .Where(c => !state.Announced.Contains(KeyFor(c)))
            .OrderByDescending(c => RankOf(c))
            .ThenByDescending(c => c.WhenUtc)
            .ToList();

        // The window has two ends but nothing new to say. The silence text reports the span, so
        // quiet is stated as covering a known period.
        if (candidates.Count == 0)
        {
            return new WatchReport
            {
                HasWindow = true,
                SnapshotsRead = timeline.SnapshotsRead,
                Silence = $"Nothing material changed across {timeline.SnapshotsRead} snapshots " +
                          $"covering {timeline.SpanDays} day(s).",
            };
        }

        // Only the kept observations carry keys for the caller to add to Announced. Withheld ones
        // stay unannounced and can surface in a later cycle, as long as they are still in the
        // timeline.
        var kept = candidates.Take(MaxPerCycle).Select(Describe).ToList();

        return new WatchReport
        {
            HasWindow = true,
            SnapshotsRead = timeline.SnapshotsRead,
            Observations = kept,
            Suppressed = Math.Max(0, candidates.Count - kept.Count),
        };
    }

    // A change is material when it weakened a setting or removed it from policy.
    private static bool Material(SettingsTimeline.SettingChange c)
        => c is not null && (c.Weakened || c.Removed);

    /// <summary>
    /// A change that is both weakened and removed ranks High, because Weakened is tested first; Low
    /// is unreachable for material changes.
    /// </summary>
    private static Severity RankOf(SettingsTimeline.SettingChange c)
    {
        if (c.Weakened) return Severity.High;
        if (c.Removed) return Severity.Medium;
        return Severity.Low;
    }

    /// <summary>
    /// A stable identity for one change, so an observation that has been announced is never announced
    /// again. Keyed on field + when + to-value, because the same setting can legitimately change twice
    /// and deserve two notices.
    /// </summary>
    public static string KeyFor(SettingsTimeline.SettingChange c)
        => string.Join('|', new[] { c.Field, c.WhenUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), c.To });

    /// <summary>
    /// The headline turns on Removed alone, so a change that is both weakened and removed is
    /// reported as removed, while ranking High.
    /// </summary>
    private static Observation Describe(SettingsTimeline.SettingChange c)
    {
        // Shown in the operator's local time.
        var when = c.WhenUtc.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.CurrentCulture);
        // The raw field name is used when the change has no friendly name.
        var subject = string.IsNullOrWhiteSpace(c.Name) ? c.Field : c.Name;

        var headline = c.Removed
            ? $"{Capitalise(subject)} is no longer being set by policy"
            : $"{Capitalise(subject)} was weakened";

        // Quote shows an empty From or To as "(not set)". The source clause is left out for the
        // "Summary" source and for an empty source.
        var detail = c.Removed
            ? $"On {when} this stopped being delivered by {Where(c.Source)} and fell back to a " +
              "local value or the Windows default. The value may still be correct - nothing is holding it there."
            : $"On {when} this changed from {Quote(c.From)} to {Quote(c.To)}" +
              (c.Source is "Summary" or "" ? "" : $", set by {Where(c.Source)}") + ".";

        return new Observation
        {
            Key = KeyFor(c),
            Headline = headline,
            Detail = detail,
            Rank = RankOf(c),
            WhenUtc = c.WhenUtc,
            // The agent is told THE QUESTION TO ANSWER, not asked to go and discover what happened.
            Question = $"How do I fix this - {Decapitalise(headline)}?",
        };
    }

    /// <summary>
    /// Unknown sources are shown as given, so a new source name still appears in the text, just
    /// without a friendly label.
    /// </summary>
    private static string Where(string source) => source switch
    {
        "GPO" => "Group Policy",
        "Intune" => "Intune",
        "Defender" => "Defender itself",
        "MDE" => "Defender for Endpoint",
        "Local" => "a local change",
        _ => source,
    };

    private static string Quote(string? v) => string.IsNullOrWhiteSpace(v) ? "(not set)" : $"\"{v}\"";

    /// <summary>
    /// The current culture is used because the text is shown to the operator. For example,
    /// "firewall" becomes "Firewall".
    /// </summary>
    internal static string Capitalise(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];

    // Lower-cases the opening letter, unless a later word starts with a capital - that marks a name
    // ("Defender itself", "GPO / Intune") which must keep its capitals.
    internal static string Decapitalise(string s)
    {
        // Lines 560 to 569 lower-case only the first letter. "Tamper protection was weakened"
        // becomes "tamper protection was weakened", while "Firewall set by Group Policy" is left
        // unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        var words = s.Split(' ');
        foreach (var w in words.Skip(1))
        {
            if (w.Length > 0 && char.IsUpper(w[0])) return s;
        }
        var first = words[0];
        // A one-letter opening word keeps its case, so a lone capital is never lowered.
        return first.Length > 1 && char.IsUpper(first[0])
            ? char.ToLower(first[0], CultureInfo.CurrentCulture) + first.Substring(1)
            : s;
    }

    /// <summary>
    /// The committed answer to "has anything changed since I last looked".
    ///
    /// This is a RECORD, not a cache: once an observation is in <see cref="Announced"/> it is never
    /// said again.
    /// </summary>
    public sealed class WatchState
    {
        /// <summary>
        /// The earliest moment an observation may be reported from. Changes at or before it are
        /// not reported.
        /// </summary>
        public DateTime SinceUtc { get; set; }

        /// <summary>Keys already reported, so the same change is never announced twice.</summary>
        public HashSet<string> Announced { get; init; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// An observation: a change that actually happened and that nobody has been shown before.
    /// </summary>
    public sealed class Observation
    {
        /// <summary>Stable identity, used to stop re-announcing it.</summary>
        public string Key { get; init; } = string.Empty;

        /// <summary>One line, safe to use as a headline.</summary>
        public string Headline { get; init; } = string.Empty;

        /// <summary>Plain language: what changed, from what, and who made the change - no URLs.</summary>
        public string Detail { get; init; } = string.Empty;

        /// <summary>Severity.</summary>
        public Severity Rank { get; init; }

        /// <summary>
        /// The time of the change, in UTC, taken from the timeline rather than from when it was
        /// observed.
        /// </summary>
        public DateTime WhenUtc { get; init; }

        /// <summary>
        /// The question to hand the assistant so "how do I fix this" gets an answer.
        /// </summary>
        public string Question { get; init; } = string.Empty;
    }

    /// <summary>
    /// The result of one comparison cycle.
    /// </summary>
    public sealed class WatchReport
    {
        /// <summary>At most <see cref="MaxPerCycle"/> entries, most severe first - never a flood.</summary>
        public IReadOnlyList<Observation> Observations { get; init; } = Array.Empty<Observation>();

        /// <summary>How many material changes were seen but withheld because there were too many to say.</summary>
        public int Suppressed { get; init; }

        /// <summary>False when there are fewer than two snapshots, so nothing could be concluded.</summary>
        public bool HasWindow { get; init; }

        /// <summary>How many snapshots were read.</summary>
        public int SnapshotsRead { get; init; }

        /// <summary>Shown in place of observations when there is nothing to say.</summary>
        public string Silence { get; init; } = string.Empty;

        /// <summary>True when there is something worth raising THIS cycle.</summary>
        public bool HasSomethingToSay => Observations.Count > 0;
    }
}
