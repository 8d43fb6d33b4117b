/*
 * Folds detection sightings from different bundle sources into one list on the result, so a threat
 * seen in several logs becomes one record. A candidate first looks for a record within one second
 * that has the same normalized threat, category and path. Failing that, it looks for one with the
 * same threat, category and path where either side lacks a time. Otherwise it is appended as a new
 * record. On a match, the action history grows, and the stronger action replaces the current one
 * by RankAction order. A quarantine action always wins and stays.
 */
using System;
using System.Linq;

namespace Dalvoza.Services
{
    public sealed partial class MpSupportBundleService
    {
        // Ranks action strings by strength for merging.
        private static int RankAction(string? act)
        {
            // Null ranks lowest, so any later non-null action outranks it when merging.
            if (act is null) return 0;
            var a = act.ToLowerInvariant();
            // Quarantine is tested first, so a text such as "quarantine blocked" ranks 5, not 4;
            // matches are substrings, so "Remediated" hits "remediat".
            if (a.Contains("quarantine")) return 5;
            if (a.Contains("remediat") || a.Contains("remove") || a.Contains("block")) return 4;
            if (a.Contains("detect")) return 3;
            if (a.Contains("web")) return 2;
            // Any non-null text that matches nothing above still ranks 1, one above null.
            return 1;
        }

        // Merges a candidate detection into an existing unified record using looser matching + 1s tolerance.
        private MpSupportDetectionRecord EnsureUnifiedDetection(MpSupportAnalysisResult result,
            DateTime? timeUtc,
            string? threatName,
            string? category,
            string? pathOrProcess,
            string? action,
            string sourceFile)
        {
            // Converts to UTC so the one-second comparison uses the same clock as stored records;
            // a value of unspecified kind is treated as local time.
            var ts = timeUtc?.ToUniversalTime();
            var canonicalThreat = NormalizeThreatName(threatName, category);
            // A blank category becomes null, and the matches below compare null as "", so a blank
            // category matches a stored null or empty one.
            var canonicalCategory = string.IsNullOrWhiteSpace(category) ? null : category!.Trim();
            var normPath = NormalizePathForKey(pathOrProcess);

            // Find close match (within 1s of time and same threat + path + category)
            var existing = result.Detections.FirstOrDefault(d =>
                d.TimeUtc.HasValue && ts.HasValue &&
                Math.Abs((d.TimeUtc.Value - ts.Value).TotalSeconds) <= 1 &&
                string.Equals(NormalizeThreatName(d.ThreatName, d.Category), canonicalThreat, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Category ?? "", canonicalCategory ?? "", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.NormalizedPath ?? "", normPath, StringComparison.OrdinalIgnoreCase));

            // The second pass needs at least one side to lack a time, so two timed sightings more
            // than 1s apart (10:00:00 and 10:00:02) never merge and give two records.
            if (existing is null)
            {
                // Loosen: match by path+threat+category even without time (e.g., log lacking timestamp)
                existing = result.Detections.FirstOrDefault(d =>
                    (!d.TimeUtc.HasValue || !ts.HasValue) &&
                    string.Equals(NormalizeThreatName(d.ThreatName, d.Category), canonicalThreat, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(d.Category ?? "", canonicalCategory ?? "", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(d.NormalizedPath ?? "", normPath, StringComparison.OrdinalIgnoreCase));
            }

            if (existing is null)
            {
                // InitialAction keeps the first sighting's action, while Action may be upgraded
                // later; Raw is built once here and is not rebuilt on merge.
                existing = new MpSupportDetectionRecord
                {
                    TimeUtc = ts,
                    ThreatName = canonicalThreat,
                    Category = canonicalCategory,
                    Action = action,
                    InitialAction = action,
                    ActionHistory = action ?? "",
                    NormalizedPath = normPath,
                    SourceFile = sourceFile,
                    Raw = $"{canonicalThreat}|{canonicalCategory}|{normPath}|{action}|{sourceFile}",
                    IsQuarantined = !string.IsNullOrWhiteSpace(action) && action.IndexOf("quarantine", StringComparison.OrdinalIgnoreCase) >= 0
                };
                result.Detections.Add(existing);
                return existing;
            }

            // Merge
            if (!string.IsNullOrWhiteSpace(action))
            {
                // Case-insensitive dedupe of the pipe list: history "Detected" plus "Quarantined"
                // becomes "Detected|Quarantined", and a repeated "detected" adds nothing.
                if (!existing.ActionHistory.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(a => a.Equals(action, StringComparison.OrdinalIgnoreCase)))
                    existing.ActionHistory = existing.ActionHistory.Length == 0 ? action : existing.ActionHistory + "|" + action;
                if (action.IndexOf("quarantine", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Any quarantine text replaces the action, even when the record was already
                    // quarantined.
                    existing.Action = action; // upgrade action
                    existing.IsQuarantined = true;
                }
                else if (!existing.IsQuarantined)
                {
                    // Ranking runs only while not quarantined, so a later "Blocked" (rank 4) can
                    // never displace a quarantine action.
                    var rankExisting = RankAction(existing.Action);
                    var rankNew = RankAction(action);
                    if (rankNew > rankExisting)
                        existing.Action = action;
                }
            }
            // Normalize threat name again (ensures consistent final name)
            existing.ThreatName = canonicalThreat;
            // Fill in the time when it is missing
            if (!existing.TimeUtc.HasValue && ts.HasValue)
                existing.TimeUtc = ts;

            return existing;
        }
    }
}
