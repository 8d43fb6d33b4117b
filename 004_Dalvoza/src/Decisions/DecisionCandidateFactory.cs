/*
 * Turns application inventory entries and their hunting events into decision candidates. Build
 * groups the events by identity key and resolves each entry's application (name, major version,
 * publisher) through ResolveMemberships. That step attributes non-executables to a related host
 * product, then merges related application nodes with a union-find. Build then computes one file
 * or hash identity per entry, or one per distinct SHA-256 under hash scope, links it to an
 * application identity, and folds candidates whose identity keys collide. BuildApplications takes
 * Build's output and rolls it up by ApplicationKey; the only state shared between calls is the
 * injected identity service.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dalvoza.Services;

namespace Dalvoza.Decisions;

/// <summary>
/// Builds scoped decision candidates from the current Defender observations: one candidate per
/// identity (file or hash), each linked to the application it belongs to, plus an application-level
/// roll-up of those candidates.
/// </summary>
public sealed class DecisionCandidateFactory
{
    /// <summary>
    /// Sentinel values that Clean turns into "", so an entry whose publisher is exactly
    /// "(unsigned)" is handled the same as one with no publisher.
    /// </summary>
    private const string UnsignedPublisher = "(unsigned)";
    private const string UnknownProduct = "(no product name)";

    private readonly DecisionIdentityService _identity;

    public DecisionCandidateFactory(DecisionIdentityService identity)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }

    /// <summary>
    /// Each entry yields one candidate per SHA it is split into, and entries whose identity keys
    /// coincide are merged with Fold. The result therefore holds one candidate per distinct
    /// identity key.
    /// </summary>
    public IReadOnlyList<DecisionCandidate> Build(
        IEnumerable<AppControlApplicationEntry> applications,
        IEnumerable<Models.AdvancedHuntingEvent> events,
        DecisionQueryContext context)
    {
        if (applications == null) throw new ArgumentNullException(nameof(applications));
        if (context == null) throw new ArgumentNullException(nameof(context));
        DecisionIdentityService.NormalizeTenant(context.TenantId);

        // A null event sequence is treated as empty. Grouping ignores case, so the later lookup by
        // each entry's Key matches whatever the casing of the event fields.
        var byKey = (events ?? Enumerable.Empty<Models.AdvancedHuntingEvent>())
            .GroupBy(AppControlInventoryService.BuildIdentityKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Keyed by identity key with ordinal comparison; a second candidate with the same key is
        // merged rather than added.
        var decisions = new Dictionary<string, DecisionCandidate>(StringComparer.Ordinal);
        var appList = applications.ToList();
        // Resolved once so every file of an application reads the same name, version and publisher.
        var membership = ResolveMemberships(appList, byKey);
        // Publisher of each executable application by name|version, lent to host-attributed members.
        var sibling = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var m in membership.Values)
        {
            // TryAdd keeps the first executable application seen for a name|version, so later
            // executables with the same name and version do not replace its publisher.
            if (m.Executable) sibling.TryAdd(DecisionIdentityService.Norm(m.Name) + "|" + m.Version, m.Publisher);
        }
        foreach (var app in appList)
        {
            byKey.TryGetValue(app.Key, out var evs);
            // An entry without events gets an empty list: the Single calls below then return "",
            // and latest is null.
            evs ??= new List<Models.AdvancedHuntingEvent>();
            var publisher = Clean(app.Publisher, UnsignedPublisher);
            var product = Clean(app.ProductName, UnknownProduct);
            var originalName = app.OriginalFileName ?? "";
            // Single yields a value only when every non-blank value agrees, ignoring case. For
            // example, two events with different issuer hashes give "".
            var issuerTbs = Single(evs.Select(e => e.IssuerTBSHash));
            var publisherTbs = Single(evs.Select(e => e.PublisherTBSHash));
            var internalName = Single(evs.Select(e => e.InternalName));
            // The newest timestamped event is preferred; if none carries a timestamp, the first
            // event is used instead.
            var latest = evs.Where(e => e.Timestamp.HasValue).OrderByDescending(e => e.Timestamp).FirstOrDefault() ?? evs.FirstOrDefault();

            DecisionScope recScope = DecisionIdentityService.ScopeFor(app.RecommendedRuleType, !string.IsNullOrWhiteSpace(originalName));
            // Under hash scope with at least one hash, each distinct hash (ignoring case) gets its
            // own candidate. Otherwise a single candidate is built, carrying the entry's hash only
            // if it has exactly one. For example, three hashes under a non-hash scope give one
            // candidate with SHA "".
            var shas = recScope == DecisionScope.Hash && app.Sha256Hashes.Count > 0 ? app.Sha256Hashes.Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new List<string> { app.Sha256Hashes.Count == 1 ? app.Sha256Hashes[0] : "" };
            foreach (var sha in shas)
            {
                var identity = _identity.Compute(new DecisionIdentityInput
                {
                    TenantId = context.TenantId,
                    Scope = recScope,
                    PublisherName = publisher,
                    IssuerName = app.Issuer,
                    PublisherTBSHash = publisherTbs,
                    IssuerTBSHash = issuerTbs,
                    OriginalFileName = originalName,
                    FileName = app.FileName,
                    InternalName = internalName,
                    FileDescription = app.FileDescription,
                    ProductName = product,
                    FolderPath = app.PrimaryFolderPath,
                    SHA256 = sha,
                });

                // When a candidate stands for one hash, only that hash's events feed its first and
                // last seen and its split event count; otherwise all of the entry's events count.
                var exact = recScope == DecisionScope.Hash && sha.Length > 0
                    ? evs.Where(e => string.Equals(e.SHA256, sha, StringComparison.OrdinalIgnoreCase)).ToList()
                    : evs;
                // ResolveMemberships filled a value for every entry in appList, so this indexer
                // finds each key; Folds marks a host-attributed member.
                var (appName, appVer, appPub, _, folds) = membership[app.Key];
                // A host-attributed member takes the publisher of the executable application it belongs to.
                string applicationPublisher = appPub;
                // Only host-attributed members borrow a publisher, looked up with the same
                // Norm(name)|version key used to fill sibling.
                if (folds && sibling.TryGetValue(DecisionIdentityService.Norm(appName) + "|" + appVer, out var named))
                    applicationPublisher = named;

                // The application identity uses only publisher, name and version, so every file
                // resolved to the same application gets the same ApplicationKey.
                var linked = _identity.Compute(new DecisionIdentityInput
                {
                    TenantId = context.TenantId,
                    Scope = DecisionScope.Application,
                    PublisherName = applicationPublisher,
                    ApplicationName = appName,
                    ApplicationVersion = appVer,
                });
                var applicationKey = linked.Key;

                var candidate = new DecisionCandidate
                {
                    Identity = identity,
                    TenantId = DecisionIdentityService.NormalizeTenant(context.TenantId),
                    CloudEnvironment = context.CloudEnvironment,
                    Title = DecisionTitle.Build("Undecided", originalName, app.FileName, recScope.ToString(), sha),
                    PublisherName = publisher,
                    IssuerName = app.Issuer ?? "",
                    PublisherTBSHash = publisherTbs,
                    IssuerTBSHash = issuerTbs,
                    ProductName = product,
                    FileName = app.FileName ?? "",
                    OriginalFileName = originalName,
                    InternalName = internalName,
                    FileDescription = app.FileDescription ?? "",
                    SHA256 = sha,
                    RecommendedRuleType = app.RecommendedRuleType.ToString(),
                    PolicyId = latest?.PolicyId ?? "",
                    PolicyName = latest?.PolicyName ?? "",
                    FirstSeen = Utc(exact.Min(e => e.Timestamp)),
                    LastSeen = Utc(exact.Max(e => e.Timestamp)),
                    DeviceCount = app.DeviceCount,
                    EventCount = shas.Count > 1 ? exact.Sum(e => e.AggregatedSource ? Math.Max(1, e.EventCount ?? 1) : 1) : app.EventCount,
                    Versions = app.Versions.ToList(),
                    LastObservedActionType = latest?.ActionType ?? "",
                    LastObservedDisposition = Disposition(app),
                    LegacyLedgerKey = app.Key,
                    ApplicationKey = applicationKey,
                    ApplicationName = appName,
                    ApplicationVersion = appVer,
                    ApplicationPublisher = applicationPublisher,
                };

                // A collision means another entry resolved to the same identity, so the earlier
                // candidate keeps its descriptive fields and the counts and times are combined.
                if (decisions.TryGetValue(identity.Key, out var existing)) decisions[identity.Key] = Fold(existing, candidate);
                else decisions[identity.Key] = candidate;
            }
        }

        return decisions.Values.ToList();
    }

    /// <summary>
    /// Resolves the application (name, major version, publisher) every entry belongs to, then
    /// consolidates entries of one application into a single shared resolution.
    /// </summary>
    internal static Dictionary<string, (string Name, string Version, string Publisher, bool Executable, bool Folds)> ResolveMemberships(
        IReadOnlyList<AppControlApplicationEntry> appList, IReadOnlyDictionary<string, List<Models.AdvancedHuntingEvent>> eventsByKey)
    {
        // Keys are compared ignoring case, matching the event grouping in Build.
        var membership = new Dictionary<string, (string Name, string Version, string Publisher, bool Executable, bool Folds)>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in appList)
        {
            eventsByKey.TryGetValue(a.Key, out var evs);
            membership[a.Key] = ResolveApplication(a, evs);
        }
        // Consolidate rewrites these values in place, so the returned resolution is the merged one
        // and not each entry's own.
        Consolidate(appList, membership);
        return membership;
    }

    /// <summary>
    /// Resolves one entry's application. A non-executable file loaded by a related, non-generic host
    /// is attributed to the host's product (the most frequent one); otherwise the entry names itself
    /// by product name, file description or file name.
    /// </summary>
    internal static (string Name, string Version, string Publisher, bool Executable, bool Folds) ResolveApplication(
        AppControlApplicationEntry app, IReadOnlyList<Models.AdvancedHuntingEvent>? evs)
    {
        // The product name is preferred as the application name, then the file description, then
        // the file name. A product of exactly "(no product name)" counts as missing.
        var publisher = Clean(app.Publisher, UnsignedPublisher);
        var product = Clean(app.ProductName, UnknownProduct);
        // The original file name takes precedence over the on-disk name when deciding whether the
        // file is an executable.
        var fileName = string.IsNullOrWhiteSpace(app.OriginalFileName) ? app.FileName ?? "" : app.OriginalFileName;
        var executable = fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        var name = product.Length > 0 ? product : !string.IsNullOrWhiteSpace(app.FileDescription) ? app.FileDescription! : fileName;
        var version = MajorVersion(app.Versions);
        if (!executable && evs != null)
        {
            // A candidate host event must have a host product that is not a generic host process,
            // not a Windows operating-system product, and from a company related to the file's
            // publisher. The host products are grouped after trimming, and the most frequent one
            // wins. Because OrderByDescending is stable, a tie goes to the product seen first in
            // event order.
            var host = evs
                .Where(e => !string.IsNullOrWhiteSpace(e.HostProductName)
                    && !GenericHosts.Contains(e.HostFileName ?? "")
                    && !IsOsProduct(e.HostProductName!)
                    && Related(publisher, e.HostCompanyName))
                .GroupBy(e => e.HostProductName!.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (host != null)
            {
                var hostVersion = MajorVersion(host.Select(e => e.HostProductVersion ?? ""));
                // The host's major version is used when it yields one, otherwise the file's own.
                // The member is flagged as non-executable and host-attributed.
                return (host.Key, hostVersion.Length > 0 ? hostVersion : version, publisher, false, true);
            }
        }
        return (name, version, publisher, executable, false);
    }

    /// <summary>
    /// Both substrings must appear, ignoring case, so a product naming only one of them is not
    /// excluded.
    /// </summary>
    private static bool IsOsProduct(string p) =>
        p.Contains("Operating System", StringComparison.OrdinalIgnoreCase) && p.Contains("Windows", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty publisher (unsigned) is related to any host, even one without a company name.
    /// Otherwise the leading alphanumeric run of each name must match, upper-cased. For example,
    /// "Acme Ltd." and "ACME Corp" both give "ACME". A publisher that starts with punctuation gives
    /// an empty word and is never related.
    /// </summary>
    private static bool Related(string publisher, string? hostCompany)
    {
        static string First(string s) => new string(s.Trim().TakeWhile(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (publisher.Length == 0) return true;
        if (string.IsNullOrWhiteSpace(hostCompany)) return false;
        var word = First(publisher);
        return word.Length > 0 && word == First(hostCompany);
    }

    /// <summary>
    /// Merges application nodes (name|version|publisher) that belong together: first nodes with the
    /// same name and version, then nodes under the same install root whose names are similar or
    /// whose publisher is unknown. Nodes whose publishers' vendor words differ are never merged.
    /// Each merged group adopts the node carrying the most executables (then the smallest key).
    /// </summary>
    private static void Consolidate(
        IReadOnlyList<AppControlApplicationEntry> apps,
        Dictionary<string, (string Name, string Version, string Publisher, bool Executable, bool Folds)> membership)
    {
        // Union-find over application nodes. parent links each node toward its set's root, vendor
        // holds the root's vendor word, and nodeFiles weighs each node by the entries resolved to
        // it.
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        var vendor = new Dictionary<string, string>(StringComparer.Ordinal);
        var nodes = new Dictionary<string, (string Name, string Version, string Publisher)>(StringComparer.Ordinal);
        var nodeFiles = new Dictionary<string, int>(StringComparer.Ordinal);
        static string NodeKey((string Name, string Version, string Publisher, bool Executable, bool Folds) m) =>
            DecisionIdentityService.Norm(m.Name) + "|" + m.Version + "|" + DecisionIdentityService.Norm(m.Publisher);
        // Path halving: every step re-points a node at its grandparent, shortening later lookups.
        string owner(string x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        bool union(string a, string b)
        {
            var ra = owner(a); var rb = owner(b); if (ra == rb) return true;
            var va = vendor[ra]; var vb = vendor[rb];
            // Merging is refused when both sets carry a vendor word and the words differ. A set
            // without a vendor word takes the other's, so it cannot then join a third vendor.
            if (va.Length > 0 && vb.Length > 0 && va != vb) return false;
            parent[rb] = ra; vendor[ra] = va.Length > 0 ? va : vb;
            return true;
        }

        foreach (var app in apps)
        {
            var m = membership[app.Key];
            var key = NodeKey(m);
            if (!parent.ContainsKey(key))
            {
                parent[key] = key;
                vendor[key] = VendorWord(m.Publisher);
                nodes[key] = (m.Name, m.Version, m.Publisher);
                nodeFiles[key] = 0;
            }
            // Weighting an executable at 1000 and any other file at 1 lets one executable outweigh
            // up to 999 other files. For example, one exe and two DLLs give 1002.
            nodeFiles[key] = nodeFiles[key] + (m.Executable ? 1000 : 1);
        }

        // Nodes here share name and version and differ only by publisher. Each node joins the
        // first earlier node that union accepts; if a vendor conflict refuses one, it tries the
        // next.
        foreach (var sameName in nodes.GroupBy(kv => DecisionIdentityService.Norm(kv.Value.Name) + "|" + kv.Value.Version, StringComparer.Ordinal))
        {
            var list = sameName.ToList();
            for (int n = 1; n < list.Count; n++)
            {
                for (int o = 0; o < n; o++)
                {
                    if (union(list[o].Key, list[n].Key)) break;
                }
            }
        }

        // Entries, not nodes, are grouped by install root, and entries without a root take no
        // part. Two of them are joined when either publisher lacks a vendor word or their names
        // are similar, still subject to the vendor check inside union.
        foreach (var sameRoot in apps
            .Select(a => (Root: InstallRoot(a.PrimaryFolderPath), Node: NodeKey(membership[a.Key]), membership[a.Key].Publisher, membership[a.Key].Name))
            .Where(x => x.Root.Length > 0)
            .GroupBy(x => x.Root, StringComparer.OrdinalIgnoreCase))
        {
            var list = sameRoot.ToList();
            for (int v = 1; v < list.Count; v++)
            {
                for (int w = 0; w < v; w++)
                {
                    if ((VendorWord(list[v].Publisher).Length == 0 || VendorWord(list[w].Publisher).Length == 0 || SimilarName(list[v].Name, list[w].Name))
                        && union(list[w].Node, list[v].Node)) break;
                }
            }
        }

        // Each set's representative is its heaviest node, with ties going to the ordinally
        // smallest key.
        var representative = parent.Keys
            .GroupBy(owner)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(n => nodeFiles[n]).ThenBy(n => n, StringComparer.Ordinal).First(),
                StringComparer.Ordinal);

        foreach (var app in apps)
        {
            var m = membership[app.Key];
            var chosen = nodes[representative[owner(NodeKey(m))]];
            // Only name, version and publisher are replaced; each entry keeps its own Executable
            // and Folds flags.
            membership[app.Key] = (chosen.Name, chosen.Version, chosen.Publisher, m.Executable, m.Folds);
        }
    }

    /// <summary>
    /// Empty normalized names are never similar. Equal names, or one contained in the other (for
    /// example "TOOL" within "TOOLBOX"), are similar. Otherwise the first words of at least three
    /// characters that are not in the stop list must be equal.
    /// </summary>
    internal static bool SimilarName(string a, string b)
    {
        static string[] Words(string s) => s.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !(w == "MICROSOFT" || w == "WINDOWS" || w == "THE"))
            .ToArray();
        var left = DecisionIdentityService.Norm(a);
        var right = DecisionIdentityService.Norm(b);
        if (left.Length == 0 || right.Length == 0) return false;
        if (left == right || left.Contains(right, StringComparison.Ordinal) || right.Contains(left, StringComparison.Ordinal)) return true;
        var leftWords = Words(left);
        var rightWords = Words(right);
        return leftWords.Length != 0 && rightWords.Length != 0 && leftWords[0] == rightWords[0];
    }

    /// <summary>
    /// The leading letters and digits after trimming, upper-cased: "Acme, Inc." gives "ACME", and
    /// null or a leading symbol gives "".
    /// </summary>
    private static string VendorWord(string? s) => new string((s ?? "").Trim().TakeWhile(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static bool SameVendor(string? a, string? b)
    {
        static string First(string? s) => new string((s ?? "").Trim().TakeWhile(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var left = First(a);
        var right = First(b);
        return left.Length == 0 || right.Length == 0 || left == right;
    }

    /// <summary>
    /// Upper-cased install root of a folder: System32/SysWOW64 subfolders, the vendor folder under
    /// Program Files/ProgramData (one level deeper under shared umbrella folders), else the second
    /// level. User profiles and folders too shallow to name an install yield "".
    /// </summary>
    internal static string InstallRoot(string? folder)
    {
        // Slashes are unified and empty segments dropped, so parts[0] is the drive. For example,
        // "C:\Program Files\Acme\bin" gives "C:\PROGRAM FILES\ACME".
        if (string.IsNullOrWhiteSpace(folder)) return "";
        var parts = folder.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        string Take(int n) => string.Join('\\', parts.Take(n)).ToUpperInvariant();
        if (parts.Length < 3) return "";
        var top = parts[1];
        if (top.Equals("Windows", StringComparison.OrdinalIgnoreCase))
        {
            // Under Windows, only System32 or SysWOW64 subfolders count:
            // "C:\Windows\System32\drivers" gives "C:\WINDOWS\SYSTEM32\DRIVERS", while
            // "C:\Windows\System32" alone is too shallow and gives "".
            if (parts.Length < 4 || !parts[2].Equals("System32", StringComparison.OrdinalIgnoreCase) && !parts[2].Equals("SysWOW64", StringComparison.OrdinalIgnoreCase))
                return "";
            return Take(4);
        }
        if (top.Equals("Users", StringComparison.OrdinalIgnoreCase)) return "";
        // StartsWith also covers "Program Files (x86)".
        if (top.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) || top.Equals("ProgramData", StringComparison.OrdinalIgnoreCase))
        {
            // Under an umbrella folder the root goes one level deeper, so "C:\Program Files\Common
            // Files\Acme\x" gives "C:\PROGRAM FILES\COMMON FILES\ACME", and stopping at the
            // umbrella folder gives "".
            if (!UmbrellaFolders.Contains(parts[2])) return Take(3);
            if (parts.Length < 4) return "";
            return Take(4);
        }
        // Any other top folder is rooted at its second level; "C:\Tools\x" gives "C:\TOOLS\X".
        return Take(3);
    }

    /// <summary>
    /// Highest major version among the versions that parse; otherwise the leading digits of the
    /// first version that starts with a number; otherwise "".
    /// </summary>
    internal static string MajorVersion(IEnumerable<string>? versions)
    {
        Version? best = null;
        var fallback = "";
        foreach (var raw in versions ?? Enumerable.Empty<string>())
        {
            var value = (raw ?? "").Trim();
            // Only the first space-separated token is parsed. Version.TryParse needs at least
            // major.minor, so a bare "5" falls through to the digit fallback.
            if (Version.TryParse(value.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", out var parsed))
            {
                // Any parsed version outranks the fallback. For example, ["10.0.1", "9.2"] gives
                // "10", while ["v2", "3 beta"] gives "3" from the fallback.
                if (best == null || parsed > best) best = parsed;
            }
            else if (fallback.Length == 0)
            {
                var match = Regex.Match(value, "^[0-9]+");
                if (match.Success) fallback = match.Value;
            }
        }
        return best?.Major.ToString(CultureInfo.InvariantCulture) ?? fallback;
    }

    /// <summary>
    /// Rolls file candidates up into one candidate per linked application.
    /// </summary>
    public IReadOnlyList<DecisionCandidate> BuildApplications(IEnumerable<DecisionCandidate> files, DecisionQueryContext context)
    {
        // Only files that carry an ApplicationKey take part, so this expects candidates produced
        // by Build.
        var tenant = DecisionIdentityService.NormalizeTenant(context.TenantId);
        var apps = new List<DecisionCandidate>();
        foreach (var group in files.Where(f => f.ApplicationKey.Length > 0)
            .GroupBy(f => f.ApplicationKey, StringComparer.Ordinal))
        {
            var folded = group.ToList();
            // The first file of each group supplies the application fields, which Build set the
            // same for every file sharing that key.
            var representative = folded[0];
            var identity = _identity.Compute(new DecisionIdentityInput
            {
                TenantId = tenant,
                Scope = DecisionScope.Application,
                PublisherName = representative.ApplicationPublisher,
                ApplicationName = representative.ApplicationName,
                ApplicationVersion = representative.ApplicationVersion,
            });
            // Rule types are counted, with a blank one counted as ManualReview, and ordered by
            // frequency, ties broken ordinally. The first becomes the recommended rule and all of
            // them feed a summary such as "3 Hash, 1 Publisher".
            var rules = folded.GroupBy(f => string.IsNullOrWhiteSpace(f.RecommendedRuleType) ? "ManualReview" : f.RecommendedRuleType)
                .OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            // The file seen most recently supplies the action type; a missing LastSeen ranks as
            // earliest, and a tie keeps the earlier file in the group.
            var strongest = folded.OrderByDescending(f => f.LastSeen ?? DateTime.MinValue).First();
            apps.Add(new DecisionCandidate
            {
                Identity = identity,
                TenantId = tenant,
                CloudEnvironment = representative.CloudEnvironment,
                PublisherName = representative.ApplicationPublisher,
                IssuerName = representative.IssuerName,
                ProductName = representative.ProductName,
                RecommendedRuleType = rules[0].Key,
                FirstSeen = folded.Select(f => f.FirstSeen).Aggregate(default(DateTime?), Min),
                LastSeen = folded.Select(f => f.LastSeen).Aggregate(default(DateTime?), Max),
                DeviceCount = folded.Max(f => f.DeviceCount),
                EventCount = folded.Sum(f => f.EventCount),
                Versions = folded.SelectMany(f => f.Versions).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                LastObservedActionType = strongest.LastObservedActionType,
                LastObservedDisposition = folded.Any(f => f.LastObservedDisposition == "WouldStillBlock") ? "WouldStillBlock" : strongest.LastObservedDisposition,
                ApplicationKey = identity.Key, ApplicationName = representative.ApplicationName,
                ApplicationVersion = representative.ApplicationVersion,
                FileCount = folded.Count,
                RuleSummary = string.Join(", ", rules.Select(r => $"{r.Count()} {r.Key}")),
            });
        }
        return apps;
    }

    /// <summary>
    /// The first candidate keeps every identifying and descriptive field. Times widen, events add
    /// up, devices take the maximum, and versions are united ignoring case. The second candidate's
    /// action type wins only if its LastSeen is strictly later. A WouldStillBlock from either side
    /// survives; otherwise the second candidate's disposition is kept.
    /// </summary>
    private static DecisionCandidate Fold(DecisionCandidate a, DecisionCandidate b)
    {
        var folded = new DecisionCandidate
        {
            Identity = a.Identity, TenantId = a.TenantId, CloudEnvironment = a.CloudEnvironment,
            Title = a.Title, PublisherName = a.PublisherName, IssuerName = a.IssuerName,
            PublisherTBSHash = a.PublisherTBSHash, IssuerTBSHash = a.IssuerTBSHash,
            ProductName = a.ProductName, FileName = a.FileName, OriginalFileName = a.OriginalFileName,
            InternalName = a.InternalName, FileDescription = a.FileDescription, SHA256 = a.SHA256,
            RecommendedRuleType = a.RecommendedRuleType,
            PolicyId = a.PolicyId, PolicyName = a.PolicyName,
            FirstSeen = Min(a.FirstSeen, b.FirstSeen), LastSeen = Max(a.LastSeen, b.LastSeen),
            DeviceCount = Math.Max(a.DeviceCount, b.DeviceCount),
            EventCount = a.EventCount + b.EventCount,
            Versions = a.Versions.Concat(b.Versions).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            LastObservedActionType = (b.LastSeen ?? DateTime.MinValue) > (a.LastSeen ?? DateTime.MinValue) ? b.LastObservedActionType : a.LastObservedActionType,
            LastObservedDisposition = a.LastObservedDisposition == "WouldStillBlock" ? a.LastObservedDisposition : b.LastObservedDisposition,
            LegacyLedgerKey = a.LegacyLedgerKey, ApplicationKey = a.ApplicationKey,
            ApplicationName = a.ApplicationName, ApplicationVersion = a.ApplicationVersion, ApplicationPublisher = a.ApplicationPublisher,
        };
        return folded;
    }

    private static string Disposition(AppControlApplicationEntry app)
    {
        // The checks run in precedence order, so a single WouldStillBlock outranks any count of
        // the other outcomes.
        if (app.WouldStillBlockCount > 0) return "WouldStillBlock";
        if (app.NotEvaluatedCount > 0) return "NotEvaluated";
        return app.AllowedByPolicyCount > 0 ? "AllowedByPolicy" : "Unknown";
    }

    private static string BuildTitle(string publisher, string file, DecisionScope scope, string sha)
    {
        var left = publisher.Length > 0 ? publisher : UnsignedPublisher;
        var appName = string.IsNullOrWhiteSpace(file) ? (sha.Length >= 12 ? sha[..12] : "(no file)") : file;
        return DecisionFieldCatalog.Truncate(string.Create(CultureInfo.InvariantCulture, $"{left} / {appName} [{scope}]"), 255);
    }

    /// <summary>
    /// Blank values and exact (case-sensitive) sentinel matches become ""; other values are
    /// returned untrimmed.
    /// </summary>
    private static string Clean(string? value, string sentinel) => string.IsNullOrWhiteSpace(value) || string.Equals(value, sentinel, StringComparison.Ordinal) ? "" : value!;

    private static string Single(IEnumerable<string?> values)
    {
        // Take(2) stops scanning once a second distinct value shows that no single one exists.
        var cleaned = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToList();
        return cleaned.Count == 1 ? cleaned[0] : "";
    }

    /// <summary>
    /// Local times are converted to UTC; Utc and Unspecified times are only relabelled as Utc,
    /// without any shift in value.
    /// </summary>
    private static DateTime? Utc(DateTime? d) => d.HasValue ? DateTime.SpecifyKind(d.Value.Kind == DateTimeKind.Local ? d.Value.ToUniversalTime() : d.Value, DateTimeKind.Utc) : null;
    /// <summary>
    /// A null is treated as missing, not as the smallest or largest value, so only two nulls give
    /// null.
    /// </summary>
    internal static DateTime? Min(DateTime? a, DateTime? b) => a == null ? b : b == null ? a : a < b ? a : b;
    internal static DateTime? Max(DateTime? a, DateTime? b) => a == null ? b : b == null ? a : a > b ? a : b;

    /// <summary>
    /// Host file names that never count as an application's host during attribution, compared
    /// ignoring case.
    /// </summary>
    private static readonly HashSet<string> GenericHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "rundll32.exe", "regsvr32.exe", "dllhost.exe", "explorer.exe", "powershell.exe", "pwsh.exe",
        "powershell_ise.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "msiexec.exe", "conhost.exe",
        "taskhostw.exe", "services.exe", "wmiprvse.exe", "runtimebroker.exe", "sihost.exe", "consent.exe",
        "werfault.exe", "searchindexer.exe", "smartscreen.exe",
    };

    /// <summary>
    /// Shared folders under Program Files or ProgramData where InstallRoot looks one level deeper
    /// for the vendor folder.
    /// </summary>
    private static readonly HashSet<string> UmbrellaFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Common Files", "WindowsApps", "Windows Kits", "Microsoft Office", "dotnet", "Windows NT",
        "Reference Assemblies", "Microsoft SDKs", "Microsoft Visual Studio",
    };
}
