/*
 * Groups events that share one rule, action, process and target into a single checklist row. Its
 * count, first and last times, newest event and volume are all recomputed from Events on every
 * read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dalvoza.Models
{
    /// <summary>One row in the checklist: (rule, action, process, target) plus its events.</summary>
    public class AsrEventGroup
    {
        public string Key { get; set; } = "";
        public string RuleGuid { get; set; } = "";
        public string RuleName { get; set; } = "";
        public string RuleCategory { get; set; } = "";
        public string Action { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string ProcessPath { get; set; } = "";
        public string TargetPath { get; set; } = "";

        public ObservableCollection<AsrEventEntry> Events { get; } = new();
        public int Count => Events.Count;
        /// <summary>
        /// An empty group yields default here, which the display properties turn into empty text.
        /// </summary>
        public DateTime FirstSeen => Events.Count > 0 ? Events.Min(e => e.Timestamp) : default;
        public DateTime LastSeen => Events.Count > 0 ? Events.Max(e => e.Timestamp) : default;

        public string FirstSeenDisplay => FirstSeen == default ? "" : FirstSeen.ToString("g");
        public string LastSeenDisplay => LastSeen == default ? "" : LastSeen.ToString("g");
        public string ExclusionCandidatePath => string.IsNullOrWhiteSpace(TargetPath) ? ProcessPath : TargetPath;

        public string TargetFileName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TargetPath)) return "";
                try { return System.IO.Path.GetFileName(TargetPath); }
                catch { return TargetPath; }
            }
        }

        /// <summary>
        /// Takes the newest event; returns null when Events is empty.
        /// </summary>
        public AsrEventEntry Representative => Events.OrderByDescending(e => e.Timestamp).FirstOrDefault()!;

        /// <summary>
        /// 100 or more events gives High, 20 to 99 gives Medium, fewer gives Low; for example, 20
        /// is Medium and 19 is Low.
        /// </summary>
        public string Volume => Count >= 100 ? "High" : Count >= 20 ? "Medium" : "Low";
    }
}
