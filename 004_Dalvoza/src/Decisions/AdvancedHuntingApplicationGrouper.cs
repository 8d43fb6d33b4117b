/*
 * Folds Advanced Hunting policy evaluations into per-application summaries. Evaluations are keyed
 * by event identity and turned into inventory applications, and each application is resolved to a
 * membership tuple. Applications whose tuples produce the same key become one group. Each group's
 * devices, publisher, folder, counts and file rows are aggregated from its files and from the
 * events and evaluations stored under their keys. Groups are then sorted so the most still-blocked
 * come first.
 */
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Decisions;

/// <summary>
/// Builds <see cref="AdvancedHuntingApplicationGroup"/> views from Advanced Hunting
/// results: correlated evaluations are folded into application groups by their resolved
/// name, version and publisher. Pure logic, no UI state.
/// </summary>
public static class AdvancedHuntingApplicationGrouper
{
    public static IReadOnlyList<AdvancedHuntingApplicationGroup> Build(IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations)
    {
        ArgumentNullException.ThrowIfNull(evaluations);
        // Materialized once because both the inventory build and the grouping below read the
        // evaluations; an empty input returns a shared empty array before any service is called.
        var all = evaluations.ToList();
        if (all.Count == 0)
        {
            return Array.Empty<AdvancedHuntingApplicationGroup>();
        }

        var inventoryApps = AppControlInventoryService.Build(all).Applications;
        // Evaluations whose identity keys match case-insensitively land in one list; events are
        // then projected per key, both for membership resolution and for the per-group event
        // lookups.
        var evalsByKey = all
            .GroupBy(e => AppControlInventoryService.BuildIdentityKey(e.Event), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var eventsByKey = evalsByKey
            .ToDictionary(kv => kv.Key, kv => kv.Value.Select(e => e.Event).ToList(), StringComparer.OrdinalIgnoreCase);
        var membership = DecisionCandidateFactory.ResolveMemberships(inventoryApps.ToList(), eventsByKey);

        var groups = new List<AdvancedHuntingApplicationGroup>();
        // Only the first and third tuple parts pass through Norm, while the second is joined raw,
        // so two applications whose versions differ in any character stay in separate groups.
        foreach (var memberGroup in inventoryApps.GroupBy(app =>
        {
            var member = membership[app.Key];
            return DecisionIdentityService.Norm(member.Item1) + "|" + member.Item2 + "|" + DecisionIdentityService.Norm(member.Item3);
        }, StringComparer.Ordinal))
        {
            var files = memberGroup.ToList();
            // The displayed name and version come from the group's first file, so other members
            // may differ in their raw form.
            var identity = membership[files[0].Key];
            var events = files
                .SelectMany(f => eventsByKey.TryGetValue(f.Key, out var list) ? list : new List<AdvancedHuntingEvent>())
                .ToList();
            // Counts files per rule type, most frequent first and ties by name: three Hash files
            // and one file of another type give "3 Hash, 1 <type>".
            var ruleParts = files
                .GroupBy(f => f.RecommendedRuleType.ToString())
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"{g.Count()} {g.Key}");
            var versionCount = files
                .SelectMany(f => f.Versions)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            var hashCount = files
                .SelectMany(f => f.Sha256Hashes)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // Prefers DeviceName and falls back to DeviceId; blanks are dropped and labels
            // differing only in case collapse, so DeviceCount counts distinct labels.
            var devices = events
                .Select(e => e.DeviceName ?? e.DeviceId ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var deviceCount = devices.Count;
            // Picks the most frequent trimmed publisher name across the events; OrderByDescending
            // is stable, so a tie goes to the name seen first, and no names yield an empty string.
            var publisher = events
                .Select(e => e.EffectivePublisherName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => n.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";
            var evalsForFile = files
                .SelectMany(f => evalsByKey.TryGetValue(f.Key, out var list) ? list : new List<AdvancedHuntingPolicyEvaluation>())
                .ToList();
            // Votes on each file's first folder path case-insensitively; the winning path is
            // normalized, and ties go to the path encountered first.
            var primaryFolder = files
                .SelectMany(f => f.FolderPaths.Take(1))
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => AppControlPolicyComparerService.NormalizeDevicePath(g.Key))
                .FirstOrDefault() ?? "";
            var installRoot = DecisionCandidateFactory.InstallRoot(primaryFolder);
            // Keeps primaryFolder's own characters up to the install root's length; when there is
            // no root, or the root is longer than the folder, the whole folder is used.
            var installFolder = installRoot.Length > 0 && primaryFolder.Length >= installRoot.Length
                ? primaryFolder.Substring(0, installRoot.Length)
                : primaryFolder;

            // LastSeen is null when no event has a timestamp, and Representative is null when the
            // group has no events. File rows list the most still-blocked files first; AdminFolder
            // is blank when a file has no primary path, and Reason is set only for Hash
            // recommendations.
            groups.Add(new AdvancedHuntingApplicationGroup
            {
                ApplicationName = identity.Item1,
                Version = identity.Item2,
                Publisher = publisher,
                Devices = devices,
                InstallFolder = installFolder,
                SignedFileCount = files.Count(f => f.IsSigned),
                Evaluations = evalsForFile,
                FileCount = files.Count,
                EventCount = (int)files.Sum(f => f.EventCount),
                DeviceCount = deviceCount,
                WouldStillBlockCount = files.Sum(f => f.WouldStillBlockCount),
                AllowedCount = files.Sum(f => f.AllowedByPolicyCount),
                VersionCount = versionCount,
                HashCount = hashCount,
                IsSigned = files.Any(f => f.IsSigned),
                IsMicrosoftSigned = files.Any(f => f.IsMicrosoftSigned),
                LastSeen = events.Where(e => e.Timestamp.HasValue).Select(e => e.Timestamp).Max(),
                RuleSummary = string.Join(", ", ruleParts),
                Representative = events.FirstOrDefault(),
                Files = files
                    .OrderByDescending(f => f.WouldStillBlockCount).ThenByDescending(f => f.EventCount)
                    .Select(f => new AdvancedHuntingApplicationFile
                    {
                        FileName = f.FileName,
                        RuleType = f.RecommendedRuleType.ToString(),
                        EventCount = f.EventCount,
                        WouldStillBlockCount = f.WouldStillBlockCount,
                        Version = f.Versions.FirstOrDefault() ?? "",
                        Folder = AppControlPolicyComparerService.NormalizeDevicePath(f.PrimaryFolderPath),
                        AllowedCount = f.AllowedByPolicyCount,
                        AdminFolder = f.PrimaryFolderPath.Length == 0 ? ""
                            : AppControlPolicyComparerService.IsAdminOnlyPath(AppControlPolicyComparerService.NormalizeDevicePath(f.PrimaryFolderPath)) ? "Yes" : "No",
                        Reason = f.RecommendedRuleType == AppControlRuleType.Hash
                            ? (f.IsSigned
                                ? "signer details not in the query"
                                : "unsigned, folder is not admin-only")
                            : ""
                    }).ToList()
            });
        }

        // Orders by still-blocked count, then event count, then name case-insensitively, so groups
        // with equal counts still sort deterministically.
        return groups
            .OrderByDescending(x => x.WouldStillBlockCount).ThenByDescending(x => x.EventCount)
            .ThenBy(x => x.ApplicationName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
