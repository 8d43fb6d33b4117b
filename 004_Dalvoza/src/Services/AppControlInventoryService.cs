/*
 * Groups Advanced Hunting policy evaluations into one inventory entry per application identity
 * (publisher, product and file name), rolls those entries up per publisher, and writes the result
 * as CSV or JSON. Build passes each evaluation to an Accumulator that it finds through
 * BuildIdentityKey. All accumulators share one device set, which yields the overall device count.
 * Each accumulator then becomes an entry through ToEntry, whose confidence comes from
 * ClassifyConfidence, and BuildPublisherRollups groups those entries. The three writers only read
 * a finished AppControlInventory, so Build has to run before them.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Dalvoza.Models;

namespace Dalvoza.Services;

public static class AppControlInventoryService
{
    /// <summary>
    /// Placeholder for a blank publisher, used in the identity key, in the entry's Publisher and as
    /// the rollup group key, so these three stay consistent.
    /// </summary>
    private const string UnsignedPublisher = "(unsigned)";
    /// <summary>
    /// Placeholder for a blank product name; BuildPublisherRollups drops it from a publisher's
    /// Products list.
    /// </summary>
    private const string UnknownProduct = "(no product name)";

    public static AppControlInventory Build(IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations)
    {
        if (evaluations == null) throw new ArgumentNullException(nameof(evaluations));

        // Keys are compared ignoring case, so events that differ only in the case of publisher,
        // product or file name merge into one entry.
        var accumulators = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
        // Shared by every accumulator, so a device seen under several applications counts once in
        // TotalDevices.
        var allDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalEvents = 0;
        // Becomes true once any evaluation has a disposition that came from a selected policy; if
        // every evaluation is NoPolicies or NotEvaluated, it stays false.
        bool coverageKnown = false;

        foreach (var evaluation in evaluations)
        {
            var ev = evaluation.Event;
            // Evaluations without an event add nothing, not even to TotalEvents.
            if (ev == null) continue;

            if (evaluation.Disposition is AppControlDisposition.AllowedBySelectedPolicy or AppControlDisposition.WouldStillBlock or AppControlDisposition.DeniedBySelectedPolicy)
                coverageKnown = true;

            // Aggregated rows stand for EventCount raw events, so EventCount 40 gives weight 40,
            // while null, 0 or a negative count gives 1. Non-aggregated rows always weigh 1,
            // whatever their EventCount says.
            long weight = ev.AggregatedSource ? Math.Max(1, ev.EventCount ?? 1) : 1;
            totalEvents += weight;

            string key = BuildIdentityKey(ev);
            // The first event seen for a key becomes the accumulator's source for every display
            // field.
            if (!accumulators.TryGetValue(key, out var acc))
            {
                acc = new Accumulator(ev, key);
                accumulators[key] = acc;
            }
            acc.Add(evaluation, weight, allDevices);
        }

        // Applications with any would-still-block events come first, then wider device reach, then
        // more events. Publisher and file name, compared ignoring case, settle any remaining ties.
        var apps = accumulators.Values
            .Select(a => a.ToEntry())
            .OrderByDescending(a => a.WouldStillBlockCount > 0 ? 1 : 0)
            .ThenByDescending(a => a.DeviceCount)
            .ThenByDescending(a => a.EventCount)
            .ThenBy(a => a.Publisher, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var publishers = BuildPublisherRollups(apps);

        return new AppControlInventory
        {
            Applications = apps,
            Publishers = publishers,
            TotalEvents = totalEvents,
            TotalDevices = allDevices.Count,
            CoverageKnown = coverageKnown
        };
    }

    /// <summary>
    /// Uses the already sorted entries. A blank publisher falls back to UnsignedPublisher, although
    /// ToEntry has usually filled it in already. DeviceCount takes the largest single-application
    /// reach rather than a sum, so a device running several of one publisher's apps is not counted
    /// more than once. IsSigned comes from the group's first entry only, while IsMicrosoftSigned is
    /// set when any entry has it. Confidence is the lowest enum value in the group.
    /// </summary>
    private static IReadOnlyList<AppControlPublisherRollup> BuildPublisherRollups(IReadOnlyList<AppControlApplicationEntry> applications)
    {
        return applications
            .GroupBy(a => string.IsNullOrWhiteSpace(a.Publisher) ? UnsignedPublisher : a.Publisher, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var first = g.First();
                return new AppControlPublisherRollup
                {
                    Publisher = g.Key,
                    Issuer = g.Select(a => a.Issuer).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i)) ?? "",
                    ApplicationCount = g.Count(),
                    EventCount = g.Sum(a => a.EventCount),
                    DeviceCount = g.Max(a => a.DeviceCount),
                    WouldStillBlockCount = g.Sum(a => a.WouldStillBlockCount),
                    AllowedByPolicyCount = g.Sum(a => a.AllowedByPolicyCount),
                    KernelModeApplicationCount = g.Count(a => a.IsKernelMode),
                    UserWritablePathApplicationCount = g.Count(a => a.HasUserWritablePath),
                    IsSigned = first.IsSigned,
                    IsMicrosoftSigned = g.Any(a => a.IsMicrosoftSigned),
                    Confidence = g.Min(a => a.Confidence),
                    Products = g.Select(a => a.ProductName)
                        .Where(p => !string.IsNullOrWhiteSpace(p) && p != UnknownProduct)
                        .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .OrderByDescending(x => x.Count())
                        .Select(x => x.Key)
                        .Take(25)
                        .ToList()
                };
            })
            .OrderByDescending(p => p.WouldStillBlockCount)
            .ThenByDescending(p => p.Reach)
            .ThenBy(p => p.Publisher, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Version and hash are left out of the key, so every build of one product file collapses into
    /// a single entry. OriginalFileName is preferred over FileName, so a renamed copy still joins
    /// its original. For example, a blank publisher, product "Tool" and file "tool.exe" give
    /// "(unsigned)", "Tool" and "tool.exe" joined by the U+001F unit separator, which keeps commas
    /// or spaces in names from colliding.
    /// </summary>
    public static string BuildIdentityKey(AdvancedHuntingEvent ev)
    {
        string publisher = Blank(ev.PublisherName) ? UnsignedPublisher : ev.PublisherName;
        string product = Blank(ev.ProductName) ? UnknownProduct : ev.ProductName;
        string fileName = Blank(ev.OriginalFileName) ? (ev.FileName ?? "") : ev.OriginalFileName;

        // Only when publisher, product and file name are all missing does the key fall back to
        // SHA256, then SHA1, then "(unknown)", so different anonymous files do not all merge.
        if (publisher == UnsignedPublisher && product == UnknownProduct && Blank(fileName))
            fileName = ev.SHA256 ?? ev.SHA1 ?? "(unknown)";

        return string.Join("\u001F", publisher, product, fileName);
    }

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Writes one row per application in the inventory's order, overwriting any existing file, in
    /// UTF-8 with a byte-order mark. Every value must line up with the header's column order.
    /// Numbers, booleans and enums go out through ToString without Csv escaping.
    /// </summary>
    public static void WriteApplicationInventoryCsv(string path, AppControlInventory inventory)
    {
        if (inventory == null) throw new ArgumentNullException(nameof(inventory));

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",",
            "Publisher", "Issuer", "ProductName", "FileName", "OriginalFileName", "FileDescription",
            "VersionCount", "VersionRange", "DistinctSHA256Count", "PrimaryFolderPath", "AllFolderPaths",
            "Devices", "Events", "Blocked", "Audited", "AllowedByPolicy", "WouldStillBlock",
            "SigningStatus", "KernelMode", "Script", "UserWritablePath",
            "RecommendedRuleType", "RuleConfidence", "NeedsRule", "RecommendedRuleSummary",
            "FirstSHA256"));

        foreach (var e in inventory.Applications)
        {
            sb.AppendLine(string.Join(",",
                Csv(e.Publisher), Csv(e.Issuer), Csv(e.ProductName), Csv(e.FileName), Csv(e.OriginalFileName), Csv(e.FileDescription),
                e.Versions.Count, Csv(e.VersionRange), e.Sha256Hashes.Count, Csv(e.PrimaryFolderPath),
                Csv(string.Join(" | ", e.FolderPaths.Take(10))),
                e.DeviceCount, e.EventCount, e.BlockedEventCount, e.AuditedEventCount, e.AllowedByPolicyCount, e.WouldStillBlockCount,
                Csv(e.SigningStatus), e.IsKernelMode, e.IsScript, e.HasUserWritablePath,
                e.RecommendedRuleType, e.Confidence, e.NeedsRule, Csv(e.RecommendedRuleSummary),
                Csv(e.Sha256Hashes.FirstOrDefault() ?? "")));
        }

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static void WritePublisherSummaryCsv(string path, AppControlInventory inventory)
    {
        if (inventory == null) throw new ArgumentNullException(nameof(inventory));

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", "Publisher", "Issuer", "Applications", "Devices", "Events", "WouldStillBlock", "AllowedByPolicy", "KernelModeApps", "UserWritablePathApps", "SigningStatus", "RuleConfidence", "TopProducts"));
        foreach (var p in inventory.Publishers)
        {
            // Unsigned wins over the Microsoft flag; a signed publisher is labelled
            // Microsoft-signed only when IsMicrosoftSigned is set.
            string signing = !p.IsSigned ? "Unsigned" : p.IsMicrosoftSigned ? "Microsoft-signed" : "Third-party signed";
            sb.AppendLine(string.Join(",", Csv(p.Publisher), Csv(p.Issuer), p.ApplicationCount, p.DeviceCount, p.EventCount, p.WouldStillBlockCount, p.AllowedByPolicyCount, p.KernelModeApplicationCount, p.UserWritablePathApplicationCount, Csv(signing), p.Confidence, Csv(string.Join(" | ", p.Products.Take(10)))));
        }

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static void WriteInventoryJson(string path, AppControlInventory inventory)
    {
        if (inventory == null) throw new ArgumentNullException(nameof(inventory));

        // The anonymous object fixes which inventory properties are written and their order.
        var payload = new
        {
            inventory.GeneratedUtc,
            inventory.TotalEvents,
            inventory.TotalApplications,
            inventory.TotalPublishers,
            inventory.TotalDevices,
            inventory.SignedApplications,
            inventory.UnsignedApplications,
            inventory.MicrosoftSignedApplications,
            inventory.KernelModeApplications,
            inventory.ScriptApplications,
            inventory.ApplicationsNeedingRules,
            inventory.ApplicationsAlreadyCovered,
            inventory.DurableApplications,
            inventory.BrittleApplications,
            inventory.ManualReviewApplications,
            inventory.Publishers,
            inventory.Applications
        };
        // JsonStringEnumConverter writes enums as their names rather than numbers. Unlike the CSV
        // writers, this file is written without a byte-order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } }), new UTF8Encoding(false));
    }

    /// <summary>
    /// Null or empty values become an empty field. A value starting with =, +, - or @ gets a
    /// leading apostrophe, so a spreadsheet does not read it as a formula; for example, "=SUM(A1)"
    /// becomes "'=SUM(A1)". Any comma, quote or line break then wraps the field in quotes and
    /// doubles inner quotes, so a "b", c becomes "a ""b"", c" in quotes.
    /// </summary>
    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@') value = "'" + value;
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// Holds the mutable totals for one identity key. Add is called once per evaluation, and
    /// ToEntry turns the totals into an immutable entry.
    /// </summary>
    private sealed class Accumulator
    {
        private readonly AdvancedHuntingEvent _first;
        private readonly string _key;
        private long _events;
        /// <summary>
        /// The largest DeviceCount reported by any aggregated row, kept for when the distinct IDs
        /// seen undercount the real reach.
        /// </summary>
        private long _aggregatedDeviceCount;
        /// <summary>
        /// Each weight is capped at int.MaxValue before it is added to these int counters.
        /// </summary>
        private int _blocked, _audited, _allowed, _wouldBlock, _notEvaluated;
        private bool _kernel, _script, _userWritable;
        private readonly HashSet<string> _versions = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _hashes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _paths = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _devices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as ManualReview. The first recommendation replaces it, and any later one with a
        /// lower enum value replaces it again.
        /// </summary>
        private AppControlRuleType _rule = AppControlRuleType.ManualReview;
        private string _ruleSummary = "";
        private bool _ruleSeen;

        public Accumulator(AdvancedHuntingEvent first, string key)
        {
            _first = first;
            _key = key;
        }

        public void Add(AdvancedHuntingPolicyEvaluation eval, long weight, HashSet<string> allDevices)
        {
            var ev = eval.Event;
            _events += weight;
            if (!Blank(ev.FileVersion)) _versions.Add(ev.FileVersion!);
            if (!Blank(ev.SHA256)) _hashes.Add(ev.SHA256!);
            if (!Blank(ev.FolderOnly))
            {
                // Folder counts are weighted by events, so FolderPaths is later ordered by event
                // volume rather than by row count.
                _paths.TryGetValue(ev.FolderOnly!, out var oldCount); _paths[ev.FolderOnly!] = oldCount + weight;
            }
            if (!Blank(ev.DeviceId))
            {
                _devices.Add(ev.DeviceId!);
                allDevices.Add(ev.DeviceId!);
            }
            // Devices come from both the single DeviceId and the DeviceIds list of aggregated
            // rows, and each one also goes into the shared set.
            foreach (var d in ev.DeviceIds)
            {
                if (!Blank(d))
                {
                    _devices.Add(d);
                    allDevices.Add(d);
                }
            }
            // The pattern skips both null and zero.
            if (ev.DeviceCount is > 0)
                _aggregatedDeviceCount = Math.Max(_aggregatedDeviceCount, ev.DeviceCount.Value);

            if (ev.IsBlock) _blocked += (int)Math.Min(int.MaxValue, weight);
            if (ev.IsAudit) _audited += (int)Math.Min(int.MaxValue, weight);
            if (ev.IsKernelMode) _kernel = true;
            if (ev.IsScript) _script = true;
            // The flag sticks: one event from a user-writable folder marks the whole entry.
            if (AppControlPolicyComparerService.IsUserWritablePath(ev.FolderOnly)) _userWritable = true;

            // Dispositions not listed here add to none of the three counters.
            switch (eval.Disposition)
            {
                case AppControlDisposition.AllowedBySelectedPolicy: _allowed += (int)Math.Min(int.MaxValue, weight); break;
                case AppControlDisposition.WouldStillBlock: case AppControlDisposition.DeniedBySelectedPolicy: _wouldBlock += (int)Math.Min(int.MaxValue, weight); break;
                case AppControlDisposition.NoPolicies: case AppControlDisposition.NotEvaluated: _notEvaluated += (int)Math.Min(int.MaxValue, weight); break;
            }

            if (eval.Recommendation != null)
            {
                // The comparison is strict, so on equal rule types the earliest recommendation's
                // summary is kept.
                if (!_ruleSeen || eval.Recommendation.RuleType < _rule)
                {
                    _rule = eval.Recommendation.RuleType;
                    _ruleSummary = eval.Recommendation.Summary;
                    _ruleSeen = true;
                }
            }
        }

        public AppControlApplicationEntry ToEntry()
        {
            // Confidence is worked out from the final rule, after all events have been added.
            var confidence = ClassifyConfidence(_rule, _first, _userWritable, _versions.Count);
            return new AppControlApplicationEntry
            {
                Key = _key,
                Publisher = Blank(_first.PublisherName) ? UnsignedPublisher : _first.PublisherName!,
                Issuer = _first.IssuerName ?? "",
                ProductName = Blank(_first.ProductName) ? UnknownProduct : _first.ProductName!,
                FileName = _first.FileName ?? "",
                OriginalFileName = _first.OriginalFileName ?? "",
                FileDescription = _first.FileDescription ?? "",
                Versions = _versions.OrderBy(v => v, VersionishComparer.Instance).ToList(),
                Sha256Hashes = _hashes.OrderBy(h => h, StringComparer.OrdinalIgnoreCase).ToList(),
                FolderPaths = _paths.OrderByDescending(p => p.Value).Select(p => p.Key).ToList(),
                EventCount = _events,
                DeviceCount = Math.Max(_devices.Count, _aggregatedDeviceCount),
                IsSigned = _first.IsSigned,
                IsMicrosoftSigned = _first.IsMicrosoftSigned,
                IsKernelMode = _kernel,
                IsScript = _script,
                HasUserWritablePath = _userWritable,
                BlockedEventCount = _blocked,
                AuditedEventCount = _audited,
                AllowedByPolicyCount = _allowed,
                WouldStillBlockCount = _wouldBlock,
                NotEvaluatedCount = _notEvaluated,
                RecommendedRuleType = _rule,
                RecommendedRuleSummary = _ruleSummary,
                Confidence = confidence
            };
        }

        /// <summary>
        /// Publisher and ManagedInstaller rules map to Durable and Hash to Brittle. FileAttribute
        /// is Brittle only when the first event is unsigned and some path is user-writable; an
        /// unsigned file in Program Files stays Moderate. FilePath is Brittle whenever a path is
        /// user-writable. Any other rule type maps to ManualReview.
        /// </summary>
        private static AppControlAuthorizationConfidence ClassifyConfidence(AppControlRuleType rule, AdvancedHuntingEvent first, bool userWritable, int versionCount)
        {
            return rule switch
            {
                AppControlRuleType.Publisher => AppControlAuthorizationConfidence.Durable,
                AppControlRuleType.ManagedInstaller => AppControlAuthorizationConfidence.Durable,
                AppControlRuleType.FileAttribute => !first.IsSigned && userWritable
                    ? AppControlAuthorizationConfidence.Brittle
                    : AppControlAuthorizationConfidence.Moderate,
                AppControlRuleType.FilePath => userWritable
                    ? AppControlAuthorizationConfidence.Brittle
                    : AppControlAuthorizationConfidence.Moderate,
                AppControlRuleType.Hash => AppControlAuthorizationConfidence.Brittle,
                _ => AppControlAuthorizationConfidence.ManualReview
            };
        }
    }

    /// <summary>
    /// Compares dotted versions segment by segment as integers, so "9.1" sorts before "10.0.2",
    /// unlike a plain string sort.
    /// </summary>
    private sealed class VersionishComparer : IComparer<string>
    {
        public static readonly VersionishComparer Instance = new();
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string.
            if (x == null) return -1;
            if (y == null) return 1;

            var px = x.Split('.');
            var py = y.Split('.');
            int max = Math.Max(px.Length, py.Length);
            for (int i = 0; i < max; i++)
            {
                int nx = i < px.Length && int.TryParse(px[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : -1;
                int ny = i < py.Length && int.TryParse(py[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : -1;
                // A segment that is non-numeric or missing on one side falls back to ordinal text,
                // with a missing segment treated as "". So "1.2" against "1.2.0" compares "" with
                // "0" and puts "1.2" first.
                if (nx < 0 || ny < 0)
                {
                    int s = string.CompareOrdinal(i < px.Length ? px[i] : "", i < py.Length ? py[i] : "");
                    if (s != 0) return s;
                    continue;
                }
                if (nx != ny) return nx.CompareTo(ny);
            }
            // Reached when every segment is numerically equal, as with "1.02" and "1.2". The
            // ordinal fallback keeps the order fixed and puts "1.02" first.
            return string.CompareOrdinal(x, y);
        }
    }
}
