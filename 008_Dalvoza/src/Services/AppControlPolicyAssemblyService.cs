using System.Linq;
using System.Text.RegularExpressions;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Assembles an App Control policy from analyzer output, either as a new policy built from
/// a template or as new rules appended to an existing policy.
/// </summary>
/// <remarks>
/// Fragments are emitted in input order and per-type deduplication keeps the FIRST occurrence.
/// </remarks>
public static class AppControlPolicyAssemblyService
{
    /// <summary>
    /// Builds a new policy from <paramref name="template"/>. Base-policy templates use the new
    /// policy's own GUID as the base GUID; supplemental templates use <paramref name="basePolicyId"/>.
    /// </summary>
    public static PolicyAssemblyResult Assemble(
        IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations,
        AppControlPolicyTemplateInfo template,
        string? basePolicyId,
        string friendlyName,
        string headerComment)
    {
        ArgumentNullException.ThrowIfNull(evaluations);
        ArgumentNullException.ThrowIfNull(template);

        // Evaluations without a recommendation are dropped here and are not included in the
        // unusable count.
        var all = evaluations.Where(e => e.Recommendation != null).ToList();
        // Only rules that pass IsEmittable go into the XML. Skipped rules are reported, not hidden.
        var unusable = all.Count(e => !IsEmittable(e));
        var usable = all.Where(IsEmittable).ToList();
        // With nothing usable, the result carries empty XML and a rule count of 0, but still
        // reports the unusable count.
        if (usable.Count == 0)
            return new PolicyAssemblyResult(string.Empty, 0, unusable);

        var fragments = BuildFragments(usable);
        var parts = BuildSiPolicyParts(fragments);

        // The GUID is braced and upper-cased, for example "{1A2B...}".
        var policyGuid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        // For a supplemental template, basePolicyId is passed through as given, including null.
        var baseGuid = template.IsBasePolicy ? policyGuid : basePolicyId;
        var xml = AppControlPolicyTemplateService.BuildPolicy(
            template.Template,
            parts.FileRuleElements,
            parts.SignerElements,
            parts.UmciFileRuleIds,
            parts.KmciFileRuleIds,
            parts.UmciSignerIds,
            parts.KmciSignerIds,
            friendlyName,
            policyGuid,
            baseGuid,
            headerComment);

        // The rule count is the number of deduplicated fragments, not the number of elements they
        // contain.
        return new PolicyAssemblyResult(xml, fragments.Count, unusable);
    }

    /// <summary>
    /// The upper-cased file name after the first <c>FileName=</c> attribute of a
    /// <c>FileAttrib</c> element in the suggested XML, or "" when there is none.
    /// </summary>
    private static string PinnedFileName(string suggestedXml)
    {
        if (string.IsNullOrWhiteSpace(suggestedXml)) return "";
        var m = System.Text.RegularExpressions.Regex.Match(suggestedXml,
            @"<FileAttrib\b[^>]*\bFileName=""([^""]*)""");
        // For example, FileName="setup.exe" gives "SETUP.EXE". Only the first FileAttrib is read.
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
    }

    /// <summary>
    /// Deduplicate the recommendations of one rule type by a per-type key, keeping the first
    /// occurrence.
    /// </summary>
    private static void AddDeduped(
        IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations,
        AppControlRuleType ruleType,
        List<RuleFragment> sink,
        Func<AdvancedHuntingPolicyEvaluation, string> keySelector)
    {
        // A bucket is kernel-mode if ANY of its evaluations is.
        foreach (var group in evaluations
            .Where(e => e.Recommendation!.RuleType == ruleType)
            .GroupBy(keySelector))
        {
            sink.Add(new RuleFragment
            {
                Xml = group.First().Recommendation!.SuggestedXml,
                IsKernelMode = group.Any(e => e.Event.IsKernelMode)
            });
        }
    }

    /// <summary>
    /// True when a recommendation's suggested XML can be emitted as policy content: it must
    /// not be of the excluded rule type, every signer must carry a <c>CertRoot</c>, and every
    /// Allow/Deny element must carry match evidence.
    /// </summary>
    internal static bool IsEmittable(AdvancedHuntingPolicyEvaluation e)
    {
        var rec = e.Recommendation;
        // The DigestByType rule type is never emitted, whatever its XML contains.
        if (rec is null || rec.RuleType == AppControlRuleType.DigestByType
            || string.IsNullOrWhiteSpace(rec.SuggestedXml)) return false;
        // Scan the fragment with its comments stripped, so text inside comments is not
        // mistaken for elements.
        var xml = Regex.Replace(rec.SuggestedXml, @"<!--.*?-->", "", RegexOptions.Singleline);
        // A signer without a <CertRoot/> is not deployable.
        foreach (System.Text.RegularExpressions.Match sg in Regex.Matches(xml, @"<Signer\b[^>]*>(.*?)</Signer>", RegexOptions.Singleline))
            if (!Regex.IsMatch(sg.Groups[1].Value, @"<CertRoot\b")) return false;
        // Every Allow/Deny element must carry a non-empty match-evidence attribute.
        foreach (System.Text.RegularExpressions.Match m in Regex.Matches(xml, @"<(Allow|Deny)\b[^>]*>", RegexOptions.Singleline))
            if (!Regex.IsMatch(m.Value, @"\s(Hash|FilePath|FileName|ProductName|FileDescription|InternalName|PackageFamilyName)\s*=\s*""[^""]+"""))
                return false;
        return true;
    }

    private static List<RuleFragment> BuildFragments(List<AdvancedHuntingPolicyEvaluation> usable)
    {
        var ordered = new List<RuleFragment>();
        // Fragments are emitted grouped by type in this order: publisher, file name, path, then
        // hash. Within each type they follow input order.
        AddDeduped(usable, AppControlRuleType.Publisher, ordered,
            // The pinned file name joins the key, so each distinct pinned file name ships
            // its own rule even when the signer is the same.
            e => (e.Event.EffectivePublisherName ?? "").ToUpperInvariant()
                + "|" + (e.Event.EffectiveIssuerTBSHash ?? "").ToUpperInvariant()
                + "|" + PinnedFileName(e.Recommendation!.SuggestedXml));
        AddDeduped(usable, AppControlRuleType.FileAttribute, ordered,
            e => (e.Event.OriginalFileName ?? e.Event.FileDescription ?? e.Event.FileName ?? "").ToUpperInvariant());
        AddDeduped(usable, AppControlRuleType.FilePath, ordered,
            // Key on the fleet-portable form of the folder, as the comparer checks it.
            e => AppControlPolicyComparerService.BuildFleetPortableFilePath(e.Event.FolderOnly ?? "").ToUpperInvariant());
        AddDeduped(usable, AppControlRuleType.Hash, ordered,
            e => ((e.Event.SHA256 ?? e.Event.AuthenticodeHash ?? "") + "|" + e.Event.FileName).ToUpperInvariant());

        return ordered;
    }

    /// <summary>
    /// Appends the new rules to an EXISTING policy. Rules the policy already carries are
    /// skipped or mapped onto the existing ids, Allow rules for content the policy denies are
    /// counted as denied, and <c>VersionEx</c> is bumped. When nothing is new, the result has
    /// empty XML and a rule count of 0.
    /// </summary>
    public static PolicyAssemblyResult AppendTo(
        string existingPolicyXml,
        IEnumerable<AdvancedHuntingPolicyEvaluation> evaluations,
        string? headerComment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(existingPolicyXml);
        ArgumentNullException.ThrowIfNull(evaluations);

        // Same emittability gate as Assemble, and the unusable count travels too.
        var all = evaluations.Where(e => e.Recommendation != null).ToList();
        var unusable = all.Count(e => !IsEmittable(e));
        var usable = all.Where(IsEmittable).ToList();
        if (usable.Count == 0)
            return new PolicyAssemblyResult(string.Empty, 0, unusable);

        var doc = System.Xml.Linq.XDocument.Parse(existingPolicyXml);
        var root = doc.Root ?? throw new InvalidOperationException(
            "The policy file has no <SiPolicy> element.");
        if (root.Name.LocalName != "SiPolicy")
            throw new InvalidOperationException(
                "The file is not an App Control (SiPolicy) policy.");

        // Ids the policy already uses.
        var taken = new HashSet<string>(
            root.Descendants().Select(x => (string?)x.Attribute("ID")).OfType<string>(), StringComparer.OrdinalIgnoreCase);

        // Element kinds (Allow/Deny/...) per hash the existing policy carries.
        var verdictsByContent = root.Descendants()
            .Where(x => x.Attribute("Hash") != null)
            .GroupBy(x => (string?)x.Attribute("Hash"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key!,
                g => new HashSet<string>(g.Select(x => x.Name.LocalName), StringComparer.Ordinal),
                StringComparer.OrdinalIgnoreCase);

        // Canonical content of each existing file rule and signer, mapped to its id.
        var canonicalOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When two existing elements share the same canonical content, TryAdd keeps the first
        // element's id.
        foreach (var x in root.Descendants().Where(x =>
            x.Parent?.Name.LocalName is "FileRules" or "Signers"))
            canonicalOwner.TryAdd(Canon(x.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)),
                (string?)x.Attribute("ID") ?? "");

        var remap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var existingContent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingContentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fragments = BuildFragments(usable);
        var parts = BuildSiPolicyParts(fragments);

        var newIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var alreadyPresentCount = 0;
        var deniedByPolicyCount = 0;
        var addFileRules = new List<string>();

        foreach (var fragment in parts.FileRuleElements)
        {
            // When a fragment lacks an ID or Hash attribute, the match yields an empty string.
            var ruleId = Regex.Match(fragment, @"ID=""([^""]+)""").Groups[1].Value;
            var hash = Regex.Match(fragment, @"Hash=""([^""]+)""").Groups[1].Value;
            var elementName = Regex.Match(fragment, @"^<(\w+)").Groups[1].Value;

            // An Allow for content the existing policy only denies is reported as denied.
            if (hash.Length > 0 && elementName == "Allow"
                && verdictsByContent.TryGetValue(hash, out var restatedVerdicts)
                && restatedVerdicts.Contains("Deny") && !restatedVerdicts.Contains("Allow"))
            {
                deniedByPolicyCount++;
            }
            else if (taken.Contains(ruleId))
            {
                alreadyPresentCount++;
            }
            else
            {
                if (hash.Length > 0)
                {
                    // The policy already carries the same kind of element for this hash.
                    if (verdictsByContent.TryGetValue(hash, out var verdicts) && verdicts.Contains(elementName))
                    { alreadyPresentCount++; continue; }
                    // A second fragment with the same element kind and hash in this batch is
                    // dropped silently. It is neither added nor counted.
                    if (!existingContentKeys.Add(elementName + "|" + hash)) continue;
                }

                var content = Canon(fragment);
                if (canonicalOwner.TryGetValue(content, out var existingId))
                {
                    // The remap is read later when signer RuleID references are rewritten, so a
                    // signer pointing at this fragment's id ends up pointing at the rule the
                    // policy already has.
                    remap[ruleId] = existingId;                 // same rule, already there → map, don't add
                    // FileAttrib elements that match are remapped but not counted as already
                    // present. Content first added earlier in this same call is not counted
                    // either, so each existing rule is counted once.
                    if (!existingContent.Contains(content) && !fragment.StartsWith("<FileAttrib", StringComparison.Ordinal))
                        alreadyPresentCount++;
                }
                else
                {
                    canonicalOwner[content] = ruleId;              // later fragments dedupe against it
                    existingContent.Add(content);
                    addFileRules.Add(fragment);
                    newIds.Add(ruleId);
                }
            }
        }

        var addSigners = new List<string>();
        foreach (var signer in parts.SignerElements)
        {
            var signerId = Regex.Match(signer, @"ID=""([^""]+)""").Groups[1].Value;
            // References to remapped file rules point at the existing ids.
            var signer2 = Regex.Replace(signer, @"RuleID=""([^""]+)""",
                m => remap.TryGetValue(m.Groups[1].Value, out var dest) ? $"RuleID=\"{dest}\"" : m.Value);
            var signerContent = Canon(signer2);
            // Signers are matched by id first and then by canonical content, which includes the
            // rewritten RuleID references.
            if (taken.Contains(signerId))
            {
                alreadyPresentCount++;
            }
            else if (canonicalOwner.ContainsKey(signerContent))
            {
                // A signer that matches one first added in this same call is skipped without being
                // counted.
                if (!existingContent.Contains(signerContent)) alreadyPresentCount++;
            }
            else
            {
                canonicalOwner[signerContent] = signerId;
                existingContent.Add(signerContent);
                addSigners.Add(signer2);
                newIds.Add(signerId);
            }
        }

        // The counts are still returned, so callers can tell "all already present" apart from
        // "nothing usable".
        if (newIds.Count == 0)
            return new PolicyAssemblyResult(string.Empty, 0, unusable)
            { AlreadyPresent = alreadyPresentCount, DeniedByPolicy = deniedByPolicyCount };

        var ns = root.Name.Namespace;

        // Comments before the root element move inside it.
        var leadingComments = doc.Nodes().TakeWhile(x => x != root).OfType<System.Xml.Linq.XComment>().ToList();
        // The comments are recreated as new nodes at the start of the root in their original
        // order, so the output has nothing before SiPolicy.
        foreach (var c in leadingComments) c.Remove();
        root.AddFirst(leadingComments.Select(c => new System.Xml.Linq.XComment(c.Value)));

        // The header comment goes after the root's leading comments.
        if (!string.IsNullOrWhiteSpace(headerComment))
        {
            // XML comments may not contain "--", so each such pair is reduced to "-" before the
            // text is wrapped.
            var header = new System.Xml.Linq.XComment(" " + headerComment.Replace("--", "-").Trim() + " ");
            // Only the run of comments and whitespace text at the very start of the root counts as
            // leading. The header goes after the last of them.
            var lastLeading = root.Nodes()
                .TakeWhile(x => x is System.Xml.Linq.XComment || x is System.Xml.Linq.XText)
                .OfType<System.Xml.Linq.XComment>()
                .LastOrDefault();
            if (lastLeading != null) lastLeading.AddAfterSelf(header);
            else root.AddFirst(header);
        }

        // Bump <VersionEx> so the amended policy supersedes the deployed one.
        var versionNodes = root.Element(ns + "VersionEx");
        var versionBumped = false;
        // When VersionEx is missing or does not parse, the policy keeps its version and the result
        // reports VersionNotBumped.
        if (versionNodes != null && Version.TryParse(versionNodes.Value, out var v))
        { versionNodes.Value = new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0) + 1).ToString(); versionBumped = true; }

        return new PolicyAssemblyResult(
            AppControlPolicyTemplateService.BuildPolicyFromXml(doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting), addFileRules, addSigners,
                parts.UmciFileRuleIds.Where(newIds.Contains), parts.KmciFileRuleIds.Where(newIds.Contains),
                parts.UmciSignerIds.Where(newIds.Contains), parts.KmciSignerIds.Where(newIds.Contains)),
            newIds.Count, unusable)
        { AlreadyPresent = alreadyPresentCount, DeniedByPolicy = deniedByPolicyCount, VersionNotBumped = !versionBumped };
    }

    /// <summary>Whitespace- and comment-insensitive signature of one XML rule element;
    /// the xmlns, ID and FriendlyName attributes are not part of it.</summary>
    private static string Canon(string xml) =>
        Regex.Replace(Regex.Replace(Regex.Replace(xml, @"\s(xmlns|ID|FriendlyName)=""[^""]*""", ""),
            @"<!--.*?-->", "", RegexOptions.Singleline), @"\s+", "");

    private sealed class RuleFragment
    {
        public string Xml { get; init; } = "";
        public bool IsKernelMode { get; init; }
    }

    private sealed class SiPolicyParts
    {
        public List<string> FileRuleElements { get; } = new();
        public List<string> SignerElements { get; } = new();
        public List<string> UmciFileRuleIds { get; } = new();
        public List<string> KmciFileRuleIds { get; } = new();
        public List<string> UmciSignerIds { get; } = new();
        public List<string> KmciSignerIds { get; } = new();
    }

    /// <summary>
    /// Splits rule XML into file-rule elements, signer elements and the per-mode
    /// authorization ids. Kernel-mode fragments go to the KMCI lists.
    /// </summary>
    private static SiPolicyParts BuildSiPolicyParts(IEnumerable<RuleFragment> fragments)
    {
        bool StartsWithElement(string line, string element) =>
            line.StartsWith("<" + element + " ", StringComparison.Ordinal) ||
            line.StartsWith("<" + element + "\t", StringComparison.Ordinal);

        var result = new SiPolicyParts();

        foreach (var fragment in fragments)
        {
            if (string.IsNullOrWhiteSpace(fragment.Xml)) continue;

            // Strip comments before scanning, so quotes inside comments cannot confuse
            // the regexes below.
            var content = Regex.Replace(fragment.Xml, @"<!--.*?-->", "", RegexOptions.Singleline);

            // Whole-line scan: the element name must open the line.
            foreach (var line in content.Split('\n'))
            {
                var trimmed = line.TrimEnd('\r').Trim();
                if (trimmed.Length == 0) continue;
                // Only ids of the form ID_ followed by upper-case letters, digits or underscores
                // are picked up. A line without such an id is skipped even if it is an Allow, Deny
                // or FileAttrib.
                var idMatch = Regex.Match(trimmed, @"ID=""(ID_[A-Z0-9_]+)""");
                if (!idMatch.Success) continue;
                var ruleId = idMatch.Groups[1].Value;

                // Requiring a space or tab after the name keeps elements such as AllowedSigner
                // from matching Allow.
                if (!StartsWithElement(trimmed, "Allow") && !StartsWithElement(trimmed, "Deny")
                    && !StartsWithElement(trimmed, "FileAttrib")) continue;

                result.FileRuleElements.Add(trimmed);
                // FileAttrib is still emitted as a file rule so that signers can reference it, but
                // it never gets a UMCI or KMCI authorization id.
                if (StartsWithElement(trimmed, "FileAttrib")) continue; // not an authorization
                if (fragment.IsKernelMode) result.KmciFileRuleIds.Add(ruleId);
                else result.UmciFileRuleIds.Add(ruleId);
            }

            // Signers follow the fragment's mode too.
            foreach (Match signer in Regex.Matches(content, @"<Signer\b[^>]*>.*?</Signer>", RegexOptions.Singleline))
            {
                var xml = signer.Value.Trim();
                result.SignerElements.Add(xml);
                // A signer whose id does not match the pattern is still emitted but gets no
                // signing-scenario id.
                var idMatch = Regex.Match(xml, @"ID=""(ID_[A-Z0-9_]+)""");
                if (!idMatch.Success) continue;
                if (fragment.IsKernelMode) result.KmciSignerIds.Add(idMatch.Groups[1].Value);
                else result.UmciSignerIds.Add(idMatch.Groups[1].Value);
            }
        }

        void Dedup(List<string> list)
        {
            // Removes duplicate ids, keeping each id's last occurrence.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = list.Count - 1; i >= 0; i--)
                if (!seen.Add(list[i])) list.RemoveAt(i);
            list.Reverse();
        }
        Dedup(result.UmciFileRuleIds);
        Dedup(result.KmciFileRuleIds);
        Dedup(result.UmciSignerIds);
        Dedup(result.KmciSignerIds);

        return result;
    }
}
