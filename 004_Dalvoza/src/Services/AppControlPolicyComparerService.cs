using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Compares App Control events (Advanced Hunting rows or scanned files) with the rules of loaded
/// policies, and recommends the rule that would authorise a file at the preferred rule levels.
/// </summary>
public sealed class AppControlPolicyComparerService
{
    private const byte UserModeScenario = 12;
    private const byte KernelModeScenario = 131;

    private static readonly XmlSerializer PolicySerializer = new(typeof(SiPolicy));

    // ── Loading policies ──

    /// <summary>Policy files (.cip, .p7b, .xml) in a folder, as unloaded sources in name order.</summary>
    public IEnumerable<AppControlPolicySource> EnumeratePolicyFiles(string folder, bool recursive)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<AppControlPolicySource>();

        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.EnumerateFiles(folder, "*.*", option)
            .Where(IsPolicyFile)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => new AppControlPolicySource { FilePath = p })
            .ToList();
    }

    /// <summary>
    /// The policy files Windows enforces on this device: the single-policy SiPolicy.p7b and every
    /// .cip under CIPolicies\Active. Empty where there is no Windows folder (or it cannot be read).
    /// </summary>
    public static IReadOnlyList<string> EnumerateLocalActivePolicyFiles()
    {
        var found = new List<string>();
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windows)) return found;
            var codeIntegrity = Path.Combine(windows, "System32", "CodeIntegrity");
            var single = Path.Combine(codeIntegrity, "SiPolicy.p7b");
            if (File.Exists(single)) found.Add(single);
            var active = Path.Combine(codeIntegrity, "CIPolicies", "Active");
            if (Directory.Exists(active))
                found.AddRange(Directory.EnumerateFiles(active, "*.cip").OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable CodeIntegrity folder simply yields what was found so far.
        }
        return found;
    }

    /// <summary>
    /// Parses every source off the calling thread, then fills in its policy, counts and status on
    /// the caller's context. A file that cannot be read keeps no policy and says why in Status.
    /// </summary>
    public async Task LoadPolicySourcesAsync(IEnumerable<AppControlPolicySource> sources)
    {
        var list = sources.ToList();
        var parsed = await Task.Run(() => list.Select(s => Parse(s.FilePath)).ToList());
        for (var i = 0; i < list.Count; i++)
        {
            var (policy, signed, status) = parsed[i];
            var source = list[i];
            source.BinarySignedFromCms = signed;
            source.PolicyObject = policy;
            source.PolicyId = policy?.PolicyID ?? "";
            source.FriendlyName = policy?.DisplayName ?? "";
            source.RuleCount = policy?.FileRules.Count ?? 0;
            source.SignerCount = policy?.Signers.Count ?? 0;
            source.Status = status;
        }
    }

    private static (SiPolicy? Policy, bool? Signed, string Status) Parse(string path)
    {
        try
        {
            if (!File.Exists(path)) return (null, null, "File missing");
            if (Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var doc = System.Xml.Linq.XDocument.Load(path);
                var policy = (SiPolicy?)PolicySerializer.Deserialize(doc.CreateReader());
                if (policy is null) return (null, null, "Error: the file holds no policy");
                // Policy files written by Windows carry the identity as elements, the model reads attributes.
                string Element(string name) => doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
                if (policy.PolicyID.Length == 0) policy.PolicyID = Element("PolicyID");
                if (policy.BasePolicyID.Length == 0) policy.BasePolicyID = Element("BasePolicyID");
                if (policy.VersionEx.Length == 0) policy.VersionEx = Element("VersionEx");
                return (policy, null, "Loaded");
            }

            // Binary policies go through the conversion service, which reports its own errors.
            var result = new WdacPolicyConversionService().Convert(path, captureRaw: false);
            return (result.PolicyObject, result.IsSigned, result.PolicyObject is null ? result.Status : "Loaded");
        }
        catch (Exception ex) when (ex is InvalidOperationException or XmlException or IOException or UnauthorizedAccessException)
        {
            return (null, null, "Error: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    private static bool IsPolicyFile(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".cip", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".p7b", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".xml", StringComparison.OrdinalIgnoreCase);
    }

    // ── Evaluation ──

    /// <summary>
    /// One evaluation per event, in input order. Only selected sources with a parsed policy take
    /// part. An explicit deny in any of them wins; otherwise an allow in any of them allows the
    /// file; otherwise it would still be blocked. Every evaluation carries a recommendation at the
    /// given rule levels.
    /// </summary>
    public List<AdvancedHuntingPolicyEvaluation> Evaluate(
        IEnumerable<AdvancedHuntingEvent> events,
        IEnumerable<AppControlPolicySource> policies,
        IEnumerable<AppControlFileRuleLevel>? ruleLevelOrder = null,
        CancellationToken ct = default)
    {
        var levels = (ruleLevelOrder ?? AppControlRuleLevelPreference.Default.OrderedLevels).ToList();
        var loaded = policies.Where(p => p.IsSelected && p.PolicyObject is not null).ToList();
        var results = new List<AdvancedHuntingPolicyEvaluation>();

        foreach (var ev in events)
        {
            ct.ThrowIfCancellationRequested();
            var evaluation = new AdvancedHuntingPolicyEvaluation
            {
                Event = ev,
                Recommendation = RecommendRule(ev, levels),
            };

            if (loaded.Count == 0)
            {
                evaluation.Disposition = AppControlDisposition.NoPolicies;
                results.Add(evaluation);
                continue;
            }

            foreach (var source in loaded)
            {
                var (disposition, summary) = Match(source.PolicyObject!, ev);
                if (disposition is null) continue;
                evaluation.MatchedBy.Add(new AppControlPolicyMatch
                {
                    PolicyFile = source.FilePath,
                    PolicyName = NameOf(source),
                    PolicyId = source.PolicyObject!.PolicyID,
                    Disposition = disposition.Value,
                    RuleSummary = summary,
                });
            }

            var deciding = evaluation.MatchedBy.FirstOrDefault(m => m.Disposition == AppControlDisposition.DeniedBySelectedPolicy)
                           ?? evaluation.MatchedBy.FirstOrDefault();
            evaluation.Disposition = deciding?.Disposition ?? AppControlDisposition.WouldStillBlock;
            if (deciding is not null)
            {
                evaluation.MatchedPolicy = deciding.PolicyName;
                evaluation.MatchedPolicyId = deciding.PolicyId;
                evaluation.MatchedPolicyFile = deciding.PolicyFile;
                evaluation.MatchedRuleSummary = deciding.RuleSummary;
            }
            results.Add(evaluation);
        }

        return results;
    }

    private static string NameOf(AppControlPolicySource source)
    {
        var name = source.PolicyObject?.DisplayName;
        return string.IsNullOrWhiteSpace(name) ? source.FileName : name;
    }

    /// <summary>The decision one policy makes about the event: deny, allow or none (null).</summary>
    private static (AppControlDisposition? Disposition, string Summary) Match(SiPolicy policy, AdvancedHuntingEvent ev)
    {
        var scenarioValue = ev.IsKernelMode ? KernelModeScenario : UserModeScenario;
        var scenario = policy.SigningScenarios.FirstOrDefault(s => s.Value == scenarioValue);
        if (scenario is null) return (null, "");

        var rules = policy.FileRules.OfType<FileRuleBase>().ToDictionary(r => r.ID, StringComparer.OrdinalIgnoreCase);
        var referenced = (scenario.ProductSigners.FileRulesRef?.FileRuleRefs ?? new List<FileRuleRef>())
            .Select(r => rules.TryGetValue(r.RuleID, out var rule) ? rule : null)
            .Where(r => r is not null)
            .Cast<FileRuleBase>()
            .ToList();
        var signers = policy.Signers.ToDictionary(s => s.ID, StringComparer.OrdinalIgnoreCase);

        foreach (var deny in referenced.OfType<Deny>())
            if (FileRuleMatches(deny, ev)) return (AppControlDisposition.DeniedBySelectedPolicy, "Deny rule " + Describe(deny));

        foreach (var denied in scenario.ProductSigners.DeniedSigners)
            if (signers.TryGetValue(denied.SignerId, out var signer) && SignerMatches(signer, rules, ev))
                return (AppControlDisposition.DeniedBySelectedPolicy, "Denied signer " + Describe(signer));

        foreach (var allow in referenced.OfType<Allow>())
            if (FileRuleMatches(allow, ev)) return (AppControlDisposition.AllowedBySelectedPolicy, "Allow rule " + Describe(allow));

        foreach (var allowed in scenario.ProductSigners.AllowedSigners)
        {
            if (!signers.TryGetValue(allowed.SignerId, out var signer) || !SignerMatches(signer, rules, ev)) continue;
            // A signer's exceptions carve deny rules out of its allow.
            if (allowed.ExceptDenyRules.Any(id => rules.TryGetValue(id, out var except) && FileRuleMatches(except, ev)))
                return (AppControlDisposition.DeniedBySelectedPolicy, "Exception to signer " + Describe(signer));
            return (AppControlDisposition.AllowedBySelectedPolicy, "Allowed signer " + Describe(signer));
        }

        return (null, "");
    }

    private static bool SignerMatches(Signer signer, IReadOnlyDictionary<string, FileRuleBase> rules, AdvancedHuntingEvent ev)
    {
        if (!string.Equals(signer.CertRoot.Type, "TBS", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(signer.CertRoot.Value))
            return false;

        // The root may be the issuing CA (the usual case) or the leaf certificate itself.
        var root = signer.CertRoot.Value;
        var issuerMatch = IssuerHashes(ev).Any(h => HexEquals(h, root));
        var leafMatch = HexEquals(ev.EffectivePublisherTBSHash, root);
        if (!issuerMatch && !leafMatch) return false;

        var publisher = signer.CertPublisher?.Value;
        if (issuerMatch && !string.IsNullOrWhiteSpace(publisher)
            && !string.Equals(publisher.Trim(), ev.EffectivePublisherName?.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        // With FileAttribRefs the signer only covers files matching one of the attributes.
        return signer.FileAttribRefs.Count == 0
               || signer.FileAttribRefs.Any(r => rules.TryGetValue(r.RuleID, out var attrib) && FileRuleMatches(attrib, ev));
    }

    private static IEnumerable<string?> IssuerHashes(AdvancedHuntingEvent ev)
    {
        yield return ev.EffectiveIssuerTBSHash;
        yield return ev.IssuerTBSHash;
        foreach (var s in ev.Signers) yield return s.IssuerTBSHash;
    }

    private static bool FileRuleMatches(FileRuleBase rule, AdvancedHuntingEvent ev)
    {
        if (rule.Hash is { Length: > 0 })
        {
            var hex = Convert.ToHexString(rule.Hash);
            return HexEquals(ev.SHA256, hex) || HexEquals(ev.AuthenticodeHash, hex) || HexEquals(ev.SHA1, hex);
        }

        if (!string.IsNullOrWhiteSpace(rule.FilePath))
        {
            var full = NormalizeDevicePath(ev.FullPath);
            return full.Length > 0 && PathMatches(rule.FilePath, full);
        }

        var attributes = new (string Rule, string? Event)[]
        {
            (rule.FileName, string.IsNullOrWhiteSpace(ev.OriginalFileName) ? ev.FileName : ev.OriginalFileName),
            (rule.InternalName, ev.InternalName),
            (rule.FileDescription, ev.FileDescription),
            (rule.ProductName, ev.ProductName),
        };
        var named = attributes.Where(a => !string.IsNullOrWhiteSpace(a.Rule)).ToList();
        var versioned = !string.IsNullOrWhiteSpace(rule.MinimumFileVersion) || !string.IsNullOrWhiteSpace(rule.MaximumFileVersion);
        // A rule with nothing to compare (a package rule, for instance) never matches an event.
        if (named.Count == 0 && !versioned) return false;
        if (named.Any(a => !string.Equals(a.Rule.Trim(), a.Event?.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        // On a deny the minimum version acts as an upper limit: that version and every earlier one match.
        return rule is Deny
            ? VersionInRange(ev.FileVersion, "", rule.MinimumFileVersion)
            : VersionInRange(ev.FileVersion, rule.MinimumFileVersion, rule.MaximumFileVersion);
    }

    private static bool VersionInRange(string? fileVersion, string minimum, string maximum)
    {
        if (string.IsNullOrWhiteSpace(minimum) && string.IsNullOrWhiteSpace(maximum)) return true;
        if (!TryVersion(fileVersion, out var version)) return false;
        if (TryVersion(minimum, out var min) && version < min) return false;
        if (TryVersion(maximum, out var max) && version > max) return false;
        return true;
    }

    private static bool TryVersion(string? text, out System.Version version)
    {
        version = new System.Version(0, 0);
        // File versions often carry a suffix ("10.0.1 (WinBuild...)"); only the leading number is compared.
        var m = Regex.Match(text ?? "", @"^\s*(\d+(\.\d+){1,3})");
        return m.Success && System.Version.TryParse(m.Groups[1].Value, out version!);
    }

    /// <summary>Path matching with * and ? wildcards after expanding the policy path macros.</summary>
    private static bool PathMatches(string rulePath, string path)
    {
        var rule = NormalizeDevicePath(rulePath);
        var pattern = "^" + Regex.Escape(rule).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool HexEquals(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Describe(FileRuleBase rule) =>
        $"{rule.ID} ({(rule.Hash is { Length: > 0 } ? "hash" : !string.IsNullOrWhiteSpace(rule.FilePath) ? "path " + rule.FilePath : rule.DisplayName)})";

    private static string Describe(Signer signer) =>
        $"{signer.ID} ({(string.IsNullOrWhiteSpace(signer.CertPublisher?.Value) ? signer.Name : signer.CertPublisher!.Value)})";

    // ── Paths ──

    /// <summary>
    /// A drive-letter form of a path as telemetry reports it: device volumes
    /// (\Device\HarddiskVolumeN) and the policy macros %OSDRIVE%, %WINDIR% and %SYSTEM32% are taken
    /// to be on the system drive C:, '/' becomes '\' and a trailing '\' is dropped.
    /// </summary>
    public static string NormalizeDevicePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var p = path.Trim().Replace('/', '\\');
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        p = Regex.Replace(p, @"^\\Device\\HarddiskVolume\d+(?=\\|$)", "C:", RegexOptions.IgnoreCase);
        p = Regex.Replace(p, "^%SYSTEM32%", @"C:\Windows\System32", RegexOptions.IgnoreCase);
        p = Regex.Replace(p, "^%(WINDIR|SYSTEMROOT)%", @"C:\Windows", RegexOptions.IgnoreCase);
        p = Regex.Replace(p, "^%OSDRIVE%", "C:", RegexOptions.IgnoreCase);
        if (p.Length > 3 && p.EndsWith('\\')) p = p.TrimEnd('\\');
        return p;
    }

    private static readonly string[] UserWritableSegments =
    {
        @"\users\", @"\programdata\", @"\temp\", @"\tmp\", @"\windows\tasks\", @"\windows\tracing\", @"\$recycle.bin\",
    };

    /// <summary>
    /// True for folders a standard user can write to (user profiles, ProgramData, temp folders),
    /// where a path rule would authorise anything a user drops there.
    /// </summary>
    public static bool IsUserWritablePath(string? path)
    {
        var p = NormalizeDevicePath(path);
        if (p.Length == 0) return false;
        var probe = p.ToLowerInvariant() + "\\";
        return UserWritableSegments.Any(s => probe.Contains(s, StringComparison.Ordinal));
    }

    /// <summary>True for folders only administrators can write to: Program Files and Windows, outside their user-writable corners.</summary>
    public static bool IsAdminOnlyPath(string? path)
    {
        var p = NormalizeDevicePath(path);
        if (p.Length < 3 || p[1] != ':' || IsUserWritablePath(p)) return false;
        var rest = p[2..].ToLowerInvariant() + "\\";
        return rest.StartsWith(@"\program files\", StringComparison.Ordinal)
               || rest.StartsWith(@"\program files (x86)\", StringComparison.Ordinal)
               || rest.StartsWith(@"\windows\", StringComparison.Ordinal);
    }

    /// <summary>
    /// A folder in the form a path rule can use on every device: the system drive becomes the
    /// %OSDRIVE% / %WINDIR% / %SYSTEM32% macro and the user-name segment under \Users\ becomes '*'.
    /// </summary>
    public static string BuildFleetPortableFilePath(string? folder)
    {
        var p = NormalizeDevicePath(folder);
        if (p.Length == 0) return "";
        p = Regex.Replace(p, @"^([A-Za-z]:\\Users\\)[^\\]+", "$1*", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(p, @"^C:\\Windows\\System32(\\|$)", RegexOptions.IgnoreCase)) return "%SYSTEM32%" + p[19..];
        if (Regex.IsMatch(p, @"^C:\\Windows(\\|$)", RegexOptions.IgnoreCase)) return "%WINDIR%" + p[10..];
        if (Regex.IsMatch(p, @"^C:(\\|$)", RegexOptions.IgnoreCase)) return "%OSDRIVE%" + p[2..];
        return p;
    }

    // ── Recommendation ──

    /// <summary>
    /// The rule at the first level in the given order that the event's data supports (signer hash,
    /// names, version, folder or hash), with its XML fragment. When no level fits, ManualReview with
    /// no XML.
    /// </summary>
    public static AppControlRuleRecommendation RecommendRule(AdvancedHuntingEvent ev, IEnumerable<AppControlFileRuleLevel>? levels)
    {
        ArgumentNullException.ThrowIfNull(ev);
        var order = (levels ?? AppControlRuleLevelPreference.Default.OrderedLevels).Distinct().ToList();
        if (order.Count == 0) order = AppControlRuleLevelPreference.Default.OrderedLevels.Distinct().ToList();

        var built = order.Select(l => (Level: l, Rule: Build(ev, l))).Where(x => x.Rule is not null).ToList();
        if (built.Count == 0)
        {
            return new AppControlRuleRecommendation
            {
                RuleType = AppControlRuleType.ManualReview,
                Summary = "Manual review: no rule level in the configured order fits this file.",
                Rationale = "The event carries no signer hash, file name, folder or hash usable for the levels "
                            + string.Join(", ", order) + ".",
            };
        }

        var (level, rule) = built[0];
        return new AppControlRuleRecommendation
        {
            RuleType = rule!.Value.Type,
            Summary = rule.Value.Summary,
            Rationale = $"{level} is the first level in the configured order that this file's data supports.",
            SuggestedXml = rule.Value.Xml,
            Alternatives = built.Skip(1).Select(b => $"{b.Level}: {b.Rule!.Value.Summary}").ToList(),
        };
    }

    private static (AppControlRuleType Type, string Summary, string Xml)? Build(AdvancedHuntingEvent ev, AppControlFileRuleLevel level)
    {
        var issuerTbs = ev.EffectiveIssuerTBSHash;
        var publisher = ev.EffectivePublisherName;
        var name = FirstOf(ev.OriginalFileName, ev.FileName);
        var hasIssuer = !string.IsNullOrWhiteSpace(issuerTbs);
        var hasPublisher = !string.IsNullOrWhiteSpace(publisher);

        switch (level)
        {
            case AppControlFileRuleLevel.FilePublisher:
            case AppControlFileRuleLevel.WHQLFilePublisher:
                if (!hasIssuer || !hasPublisher || name is null) return null;
                return (AppControlRuleType.Publisher, $"File publisher: {name} signed by {publisher}, version {Version(ev)} or later.",
                    SignerXml(ev, issuerTbs!, publisher, FileAttribXml(name, Version(ev))));
            case AppControlFileRuleLevel.SignedVersion:
                if (!hasIssuer || !hasPublisher || string.IsNullOrWhiteSpace(ev.FileVersion)) return null;
                return (AppControlRuleType.Publisher, $"Signed version: anything signed by {publisher} at version {Version(ev)} or later.",
                    SignerXml(ev, issuerTbs!, publisher, FileAttribXml(null, Version(ev))));
            case AppControlFileRuleLevel.Publisher:
            case AppControlFileRuleLevel.WHQLPublisher:
                if (!hasIssuer || !hasPublisher) return null;
                return (AppControlRuleType.Publisher, $"Publisher: anything signed by {publisher}.", SignerXml(ev, issuerTbs!, publisher, null));
            case AppControlFileRuleLevel.LeafCertificate:
                if (string.IsNullOrWhiteSpace(ev.EffectivePublisherTBSHash)) return null;
                return (AppControlRuleType.Publisher, $"Leaf certificate of {FirstOf(publisher, "the signer")}.",
                    SignerXml(ev, ev.EffectivePublisherTBSHash!, null, null));
            case AppControlFileRuleLevel.PcaCertificate:
            case AppControlFileRuleLevel.RootCertificate:
            case AppControlFileRuleLevel.WHQL:
                if (!hasIssuer) return null;
                return (AppControlRuleType.Publisher, $"Issuing certificate {FirstOf(ev.EffectiveIssuerName, "of the signer")}: anything it signed.",
                    SignerXml(ev, issuerTbs!, null, null));
            case AppControlFileRuleLevel.FileAttribute:
            {
                var attribute = new[] { ("FileName", ev.OriginalFileName), ("InternalName", ev.InternalName), ("FileDescription", ev.FileDescription), ("ProductName", ev.ProductName) }
                    .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Item2));
                if (attribute.Item2 is null) return null;
                return (AppControlRuleType.FileAttribute, $"File attribute: {attribute.Item1} '{attribute.Item2}'.",
                    $"<Allow ID=\"ID_ALLOW_A_{ShortId()}\" FriendlyName=\"{Escape(FirstOf(ev.FileName, attribute.Item2))} (attribute)\" {attribute.Item1}=\"{Escape(attribute.Item2)}\" MinimumFileVersion=\"{Version(ev)}\" />");
            }
            case AppControlFileRuleLevel.FileName:
                if (name is null) return null;
                return (AppControlRuleType.FileAttribute, $"File name: {name}.",
                    $"<Allow ID=\"ID_ALLOW_N_{ShortId()}\" FriendlyName=\"{Escape(name)} (file name)\" FileName=\"{Escape(name)}\" MinimumFileVersion=\"{Version(ev)}\" />");
            case AppControlFileRuleLevel.FilePath:
            {
                var folder = BuildFleetPortableFilePath(ev.FolderOnly);
                if (folder.Length == 0) return null;
                return (AppControlRuleType.FilePath, $"File path: everything under {folder}.",
                    $"<Allow ID=\"ID_ALLOW_P_{ShortId()}\" FriendlyName=\"{Escape(FirstOf(ev.FileName, "file"))} (path)\" FilePath=\"{Escape(folder)}\\*\" />");
            }
            case AppControlFileRuleLevel.Hash:
            {
                var hash = FirstOf(ev.AuthenticodeHash, ev.SHA256);
                if (hash is null) return null;
                return (AppControlRuleType.Hash, $"Hash: exactly this build of {FirstOf(ev.FileName, "the file")}.",
                    $"<Allow ID=\"ID_ALLOW_H_{ShortId()}\" FriendlyName=\"{Escape(FirstOf(ev.FileName, "file"))} (hash)\" Hash=\"{hash.ToUpperInvariant()}\" />");
            }
            default:
                // PFN needs a package family name, which events do not carry.
                return null;
        }
    }

    private static string SignerXml(AdvancedHuntingEvent ev, string rootTbs, string? publisher, string? fileAttrib)
    {
        var sb = new StringBuilder();
        string? attribId = null;
        if (fileAttrib is not null)
        {
            attribId = "ID_FILEATTRIB_A_" + ShortId();
            sb.AppendLine(fileAttrib.Replace("{ID}", attribId, StringComparison.Ordinal));
        }
        sb.AppendLine($"<Signer ID=\"ID_SIGNER_A_{ShortId()}\" Name=\"{Escape(FirstOf(ev.EffectiveIssuerName, ev.IssuerName, "Unknown issuer"))}\">");
        sb.AppendLine($"  <CertRoot Type=\"TBS\" Value=\"{rootTbs.Trim().ToUpperInvariant()}\" />");
        if (publisher is not null) sb.AppendLine($"  <CertPublisher Value=\"{Escape(publisher)}\" />");
        if (attribId is not null) sb.AppendLine($"  <FileAttribRef RuleID=\"{attribId}\" />");
        sb.Append("</Signer>");
        return sb.ToString();
    }

    private static string FileAttribXml(string? fileName, string minimumVersion) =>
        fileName is null
            ? $"<FileAttrib ID=\"{{ID}}\" FriendlyName=\"Version {minimumVersion} or later\" MinimumFileVersion=\"{minimumVersion}\" />"
            : $"<FileAttrib ID=\"{{ID}}\" FriendlyName=\"{Escape(fileName)}\" FileName=\"{Escape(fileName)}\" MinimumFileVersion=\"{minimumVersion}\" />";

    private static string Version(AdvancedHuntingEvent ev) =>
        TryVersion(ev.FileVersion, out var v) ? v.ToString() : "0.0.0.0";

    private static string? FirstOf(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private static string ShortId() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    private static string Escape(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
