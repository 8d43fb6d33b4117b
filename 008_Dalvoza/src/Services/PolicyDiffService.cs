using System.Text;
using System.Xml.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// The two "work across many machines" analyses, both built on the multi-policy store:<br />
/// <b>Diff</b> — colour common / different-per-machine / not-on-one rules across
/// 2+ policies so an admin can see exactly which rules a machine deviates from.<br />
/// <b>Merge</b> — union the checked policies into ONE unsigned policy, with
/// intelligent dedupe.<br />
/// Both are read-only over the parsed policy objects; Merge writes a new XML built
/// with XDocument.
/// </summary>
public static class PolicyDiffService
{
    // ------------------------------------------------------------------- model

    /// <summary>Diff category for one normalized entry.</summary>
    public enum DiffCategory
    {
        /// <summary>A file/publisher/path allow and/or deny rule — the machine's fingerprint.</summary>
        FileRule,
        /// <summary>A signer + its trusting cert root.</summary>
        Signer,
        /// <summary>A policy option knob — e.g. UMCI on vs. off, HVCI on vs. off.</summary>
        Option,
    }

    /// <summary>
    /// Presence outcome for one normalized rule.
    /// <list type="bullet">
    ///   <item><see cref="InAll" />          — present in EVERY selected policy (common).</item>
    ///   <item><see cref="OnlyInSome" />     — present in some, but not all.</item>
    ///   <item><see cref="Conflict" />       — the Allow and Deny variants of the same rule
    ///         both appear across the selection (the highest-value callout).</item>
    ///   <item><see cref="OnlyInOne" />      — present in exactly one selected policy
    ///         (unique to that machine/profile).</item>
    /// </list>
    /// </summary>
    public enum DiffKind
    {
        InAll,
        OnlyInSome,
        Conflict,
        OnlyInOne,
    }

    /// <summary>One normalized rule after the diff pass.</summary>
    public sealed class DiffEntry
    {
        public DiffCategory Category { get; init; }
        public DiffKind Kind { get; init; }

        /// <summary>The identity key used to group rules.</summary>
        public string Identity { get; init; } = "";

        /// <summary>Human label of the rule type ("Allow", "Deny", "Signer", …).</summary>
        public string RuleType { get; init; } = "";

        /// <summary>The policies that contain this rule (for the comparison-table tooltip).</summary>
        public string PolicySources { get; init; } = "";

        /// <summary>"In N of M".</summary>
        public string Presence => Kind switch
        {
            DiffKind.InAll      => "In all",
            DiffKind.OnlyInOne  => "Only in one",
            DiffKind.Conflict   => "Conflict",
            _                   => $"In {SourceCount} of {PolicyCount}",
        };

        public int SourceCount { get; init; }
        public int PolicyCount { get; init; }
    }

    public sealed class DiffSummary
    {
        public int PolicyCount { get; init; }

        /// <summary>Rules the machines have in common (same identity set).</summary>
        public int InAllCount { get; init; }

        /// <summary>Rules that show up in some but not all selected machines.</summary>
        public int OnlyInSomeCount { get; init; }

        /// <summary>Rules that show up in exactly one selected machine (per-machine
        /// fingerprints).</summary>
        public int OnlyInOneCount { get; init; }

        /// <summary>Rules where both an "Allow" and "Deny" variant of the same identity are
        /// present across the selection — the genuine "two machines disagree" callout.</summary>
        public int ConflictCount { get; init; }

        public int TotalEntries { get; init; }

        /// <summary>A plain-English sentence for the status strip.</summary>
        public string Headline { get; init; } = "";
    }

    public sealed class DiffResult
    {
        public List<DiffEntry> Entries { get; init; } = new();
        public DiffSummary Summary { get; init; } = new();
    }

    public sealed class MergeResult
    {
        public bool Success { get; init; }
        public string XmlPath { get; init; } = "";
        public string PolicyId { get; init; } = "";
        public int FileRuleCount { get; init; }
        public int SignerCount { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>
    /// Convert a <see cref="WdacPolicyConversionResult" /> into an
    /// <see cref="AppControlPolicySource" /> so the diff/merge analyses (which enumerate
    /// AppControlPolicySource) can run over a converted policy.
    /// </summary>
    public static AppControlPolicySource? ToAppControlPolicySource(WdacPolicyConversionResult r)
    {
        // A null return lets callers skip conversions that produced no parsed policy.
        if (r == null || r.PolicyObject == null) return null;
        return new AppControlPolicySource
        {
            FilePath = r.CipPath ?? "",
            PolicyObject = r.PolicyObject,
            PolicyId = r.PolicyId,
            FriendlyName = r.PolicyObject.DisplayName,
            RuleCount = r.FileRuleCount,
            SignerCount = r.SignerCount,
            BinarySignedFromCms = r.IsSigned,
            IsSelected = true,
        };
    }

    // ------------------------------------------------------------------- Diff

    public static DiffResult Compute(IEnumerable<AppControlPolicySource> sources)
    {
        // Sources with no PolicyObject are ignored. With fewer than two left, the result has no
        // entries, zero counts and only the prompt headline.
        var parsed = sources.Where(s => s.PolicyObject != null).ToList();
        if (parsed.Count < 2)
        {
            return new DiffResult
            {
                Summary = new DiffSummary
                {
                    PolicyCount = parsed.Count,
                    Headline = "Select two or more parsed policies to diff.",
                },
            };
        }

        // identity → aggregated entry across the selection
        var fileRuleMap  = new Dictionary<string, RuleAggregate>(StringComparer.OrdinalIgnoreCase);
        var signerMap    = new Dictionary<string, RuleAggregate>(StringComparer.OrdinalIgnoreCase);
        var optionMap    = new Dictionary<string, RuleAggregate>(StringComparer.OrdinalIgnoreCase);

        foreach (var src in parsed)
        {
            var po = src.PolicyObject!;

            // File rules ── hash, publisher, path.
            foreach (var fr in po.FileRules.OfType<FileRuleBase>())
            {
                // Only "Allow" and "Deny" affect conflict detection; the other labels are for
                // display.
                string ruleType = fr is Allow ? "Allow"
                                : fr is Deny   ? "Deny"
                                : fr is FileAttrib ? "FileAttrib"
                                : "FileRule";
                string identity = BuildFileRuleIdentity(fr);
                if (string.IsNullOrEmpty(identity)) continue; // ID-only rules (rare)
                Accumulate(fileRuleMap, identity, ruleType, src);
            }

            // Signers — CertRoot identity, with the attached FileAttrib identities baked in.
            foreach (var s in po.Signers)
            {
                string id = BuildSignerIdentity(s, po);
                if (string.IsNullOrEmpty(id)) continue;
                Accumulate(signerMap, id, "Signer", src);
            }

            // Scenario-level knobs — keyed on the OptionType enum so canonicalisation is
            // trivial regardless of how each policy names the value.
            foreach (var rt in po.Rules)
            {
                // Options are keyed on the enum name, so differing text for the same option still
                // groups together.
                string id = rt.Item.ToString();
                Accumulate(optionMap, id, "Option", src);
            }
        }

        var entries = new List<DiffEntry>();
        // Entries come out grouped as file rules, then signers, then options, each sorted by
        // identity.
        AppendCategory(entries, DiffCategory.FileRule, fileRuleMap, parsed.Count);
        AppendCategory(entries, DiffCategory.Signer,   signerMap,   parsed.Count);
        AppendCategory(entries, DiffCategory.Option,   optionMap,   parsed.Count);

        // Each entry has exactly one Kind, so these four counts add up to TotalEntries.
        int inAll     = entries.Count(e => e.Kind == DiffKind.InAll);
        int onlySome  = entries.Count(e => e.Kind == DiffKind.OnlyInSome);
        int onlyOne   = entries.Count(e => e.Kind == DiffKind.OnlyInOne);
        int conflict  = entries.Count(e => e.Kind == DiffKind.Conflict);

        return new DiffResult
        {
            Entries = entries,
            Summary = new DiffSummary
            {
                PolicyCount    = parsed.Count,
                InAllCount     = inAll,
                OnlyInSomeCount= onlySome,
                OnlyInOneCount = onlyOne,
                ConflictCount  = conflict,
                TotalEntries   = entries.Count,
                Headline       = $"{parsed.Count:N0} policies compared · {inAll:N0} in all · " +
                                 $"{onlyOne:N0} in only one · {onlySome:N0} in some · " +
                                 (conflict > 0 ? $"⚠ {conflict:N0} Allow/Deny conflict(s)" : "no conflicts"),
            },
        };
    }

    // ------------------------------------------------------------------- Merge

    /// <summary>Intelligent policy merge.
    /// <para>Produces ONE UNSIGNED <c>.xml</c> SiPolicy by unioning every checked policy
    /// into a single rule/signer/scenario set, deduping by the same identity key the diff
    /// uses.  Rules from a non-master policy that duplicate a rule already in the master
    /// policy are automatically dropped (the master wins on conflict).  No new dependencies
    /// — built via XDocument.</para></summary>
    public static MergeResult Merge(IEnumerable<AppControlPolicySource> sources, string outPath,
                                    AppControlPolicySource? master = null,
                                    string? policyName = null)
    {
        var parsed = sources.Where(s => s.PolicyObject != null).ToList();
        // The master moves to the front only when it is among the parsed sources. Otherwise it is
        // reset to null, so the option pass below takes the union of all policies instead of an
        // absent master's options.
        if (master != null && parsed.Remove(master))
            parsed.Insert(0, master); // master first so its rules win on dedupe
        else
            master = null;

        // This is checked after the master step, which only reorders the list and never changes
        // its count.
        if (parsed.Count < 2)
            return new MergeResult { Success = false, Error = "Select two or more parsed policies to merge." };

        try
        {
            XNamespace ns = "urn:schemas-microsoft-com:sipolicy";

            // Dedupe accumulators — first-policy wins on conflict.
            var fileRuleEls   = new Dictionary<string, (XElement El, string Id)>(StringComparer.OrdinalIgnoreCase);
            var signerEls     = new Dictionary<string, (XElement El, string Id)>(StringComparer.OrdinalIgnoreCase);
            // EKU definitions the kept signers refer to, by ID; the first policy's definition wins.
            var ekuEls        = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            // The HashSet keeps each option only once when several policies set it.
            var optionTypes   = new HashSet<OptionType>();
            // scenario ID → list of signers attached, plus file-rule refs to carry.
            var scenarioAllowed = new Dictionary<byte, List<XElement>>
            {
                [12]  = new List<XElement>(),
                [131] = new List<XElement>(),
            };
            // Adding another scope would mean a bucket in all three dictionaries and another
            // ScenarioElement call.
            var scenarioDenied = new Dictionary<byte, List<XElement>>
            {
                [12]  = new List<XElement>(),
                [131] = new List<XElement>(),
            };
            var scenarioRules = new Dictionary<byte, List<string>>
            {
                [12]  = new List<string>(),
                [131] = new List<string>(),
            };

            // The counters are declared outside the per-policy loop so IDs keep counting up across
            // sources.
            int nextFileRuleId = 1, nextSignerId = 1;

            foreach (var src in parsed)
            {
                var po = src.PolicyObject!;

                // ruleIdMap: source ID → merged ID
                var ruleIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // File rules — dedupe by identity (same Allow/Deny type + identity key)
                foreach (var fr in po.FileRules.OfType<FileRuleBase>())
                {
                    string identity = BuildFileRuleIdentity(fr);
                    if (string.IsNullOrEmpty(identity)) continue;
                    string tag = fr is Allow ? "Allow" : fr is Deny ? "Deny" : fr is FileAttrib ? "FileAttrib" : "Allow";
                    // Unlike the diff, the merge key includes the tag, so an Allow and a Deny with
                    // the same identity are both kept as separate elements. The "FileAttrib|"
                    // prefix must stay in step with the lookup when signer FileAttribRefs are
                    // remapped.
                    string key = tag + "|" + identity;

                    if (!fileRuleEls.TryGetValue(key, out var existing))
                    {
                        // One counter is shared by all tags and all policies, so merged IDs are
                        // unique across the file. For example, the first Allow is
                        // ID_ALLOW_MERGE_0001 and a following Deny is ID_DENY_MERGE_0002. D4 only
                        // pads, so numbers past 9999 get five digits.
                        string newId = $"ID_{tag.ToUpperInvariant()}_MERGE_{nextFileRuleId:D4}";
                        nextFileRuleId++;
                        // Any other FileRuleBase subclass was tagged "Allow" above, so it is
                        // written as an Allow element.
                        string elName = tag; // element name == Allow / Deny / FileAttrib
                        var el = new XElement(ns + elName, new XAttribute("ID", newId));
                        // Carry every populated attribute verbatim from the original rule.
                        void Attr(string name, string? value) { if (!string.IsNullOrWhiteSpace(value)) el.Add(new XAttribute(name, value)); }
                        Attr("FileName",           fr.FileName);
                        Attr("FriendlyName",       fr.FriendlyName);
                        Attr("InternalName",       fr.InternalName);
                        Attr("FileDescription",    fr.FileDescription);
                        Attr("ProductName",        fr.ProductName);
                        Attr("PackageFamilyName",  fr.PackageFamilyName);
                        Attr("MinimumFileVersion", fr.MinimumFileVersion);
                        Attr("MaximumFileVersion", fr.MaximumFileVersion);
                        Attr("FilePath",           fr.FilePath);
                        // BitConverter gives uppercase pairs such as "AB-CD"; with the dashes
                        // removed this becomes "ABCD".
                        if (fr.Hash is { Length: > 0 })
                            el.Add(new XAttribute("Hash", BitConverter.ToString(fr.Hash).Replace("-", "")));
                        existing = (el, newId);
                        fileRuleEls[key] = existing;
                    }
                    // This is recorded even when the rule duplicates one from an earlier policy.
                    // Later references in this policy then point at the element that was kept, and
                    // the duplicate's own attributes are discarded.
                    ruleIdMap[fr.ID] = existing.Id;
                }

                // Signers — dedupe by (type, value, publisher).  Each signer carries its
                // FileAttrib refs; carry those into the merged output by mapping the
                // source FileAttrib rule ID → the merged FileAttrib ID.
                var signerIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in po.Signers)
                {
                    string sid = BuildSignerIdentity(s, po);
                    if (string.IsNullOrEmpty(sid)) continue;

                    if (!signerEls.TryGetValue(sid, out var existing))
                    {
                        string newSignerId = $"ID_SIGNER_MERGE_{nextSignerId:D4}";
                        nextSignerId++;
                        var el = new XElement(ns + "Signer",
                            new XAttribute("ID",   newSignerId),
                            new XAttribute("Name", s.Name ?? ""));
                        // A missing CertRoot type defaults to "TBS" and a missing value to an
                        // empty string.
                        if (s.CertRoot != null)
                            el.Add(new XElement(ns + "CertRoot",
                                new XAttribute("Type",  s.CertRoot.Type  ?? "TBS"),
                                new XAttribute("Value", s.CertRoot.Value ?? "")));
                        if (s.CertPublisher != null && !string.IsNullOrWhiteSpace(s.CertPublisher.Value))
                            el.Add(new XElement(ns + "CertPublisher", new XAttribute("Value", s.CertPublisher.Value)));
                        // A null EKU list is treated as empty, and the same applies to
                        // FileAttribRefs below.
                        foreach (var eku in s.CertEKUs ?? new List<CertEKU>())
                        {
                            el.Add(new XElement(ns + "CertEKU", new XAttribute("ID", eku.ID)));
                            if (!ekuEls.ContainsKey(eku.ID) && po.EKUs.FirstOrDefault(d => d.ID == eku.ID) is { } def)
                                ekuEls[eku.ID] = new XElement(ns + "EKU", new XAttribute("ID", def.ID), new XAttribute("Value", def.Value),
                                    string.IsNullOrWhiteSpace(def.FriendlyName) ? null : new XAttribute("FriendlyName", def.FriendlyName));
                        }

                        // FileAttribRefs — remap the source ID to the merged ID, so the
                        // reference still points at the right rule after the
                        // file-rule merge pass.
                        foreach (var r in s.FileAttribRefs ?? new List<SignerFileAttribRef>())
                        {
                            // This works only because the file-rule pass above has already filled
                            // fileRuleEls for this policy. A FileAttrib with an empty identity was
                            // skipped there, so its reference is dropped here.
                            var hitFa = po.FileRules.OfType<FileAttrib>().FirstOrDefault(a => a.ID == r.RuleID);
                            if (hitFa == null) continue;
                            // Null here means the FileAttrib was not carried into the merge.
                            string mergedFaId = fileRuleEls.TryGetValue(
                                $"FileAttrib|{BuildFileRuleIdentity(hitFa)}", out var fa) ? fa.Id : null!;
                            if (mergedFaId == null) continue; // wasn't carried into the merge
                            el.Add(new XElement(ns + "FileAttribRef", new XAttribute("RuleID", mergedFaId)));
                        }

                        existing = (el, newSignerId);
                        signerEls[sid] = existing;
                    }
                    // This maps the source signer ID to the kept merged signer, including for
                    // duplicates of earlier policies.
                    signerIdMap[s.ID] = existing.Id;
                }

                // Signing scenarios — attach every signer, carry every file-rule ref,
                // and union the deny rules.  Dedupe per-signer by signer-ID-after-merge
                // so a signer can appear once per scenario at most.
                foreach (var sc in po.SigningScenarios)
                {
                    // Any scenario value other than 12 is folded into the 131 bucket. These are
                    // the only two buckets in the dictionaries above and the only two scenarios
                    // written.
                    byte scope = sc.Value == 12 ? (byte)12 : (byte)131;
                    var ps = sc.ProductSigners;
                    foreach (var a in ps.AllowedSigners)
                    {
                        // Signers skipped for an empty identity have no mapping, so any scenario
                        // references to them are left out of the merge.
                        if (!signerIdMap.TryGetValue(a.SignerId, out var mergedId)) continue;
                        // Only the first AllowedSigner per merged signer and scope is kept. Its
                        // ExceptDenyRules come from that first policy, and later policies' deny
                        // lists for the same signer are not added.
                        if (scenarioAllowed[scope].Any(x => (string?)x.Attribute("SignerId") == mergedId)) continue;
                        var ase = new XElement(ns + "AllowedSigner", new XAttribute("SignerId", mergedId));
                        // Deny rule IDs with no merged counterpart, such as rules skipped for an
                        // empty identity, are dropped rather than written as dangling references.
                        var denyRuleIds = a.ExceptDenyRules
                            .Select(d => ruleIdMap.GetValueOrDefault(d)).Where(d => d != null)
                            .ToList()!;
                        if (denyRuleIds.Count > 0)
                            ase.Add(new XElement(ns + "ExceptDenyRule",
                                denyRuleIds.Select(d => new XElement(ns + "DenyRuleID", new XAttribute("ID", d)))));
                        scenarioAllowed[scope].Add(ase);
                    }

                    foreach (var d in ps.DeniedSigners)
                    {
                        if (!signerIdMap.TryGetValue(d.SignerId, out var mergedId)) continue;
                        if (scenarioDenied[scope].Any(x => (string?)x.Attribute("SignerId") == mergedId)) continue;
                        scenarioDenied[scope].Add(new XElement(ns + "DeniedSigner", new XAttribute("SignerId", mergedId)));
                    }

                    foreach (var fr in ps.FileRulesRef?.FileRuleRefs ?? new List<FileRuleRef>())
                    {
                        // File-rule references are deduped per scope by merged ID, so the same
                        // rule coming from several policies is listed once.
                        if (!ruleIdMap.TryGetValue(fr.RuleID, out var newRuleId)) continue;
                        if (!scenarioRules[scope].Contains(newRuleId))
                            scenarioRules[scope].Add(newRuleId);
                    }
                }

                // Global options — only the master's when one is given, otherwise the
                // union of every policy's Rules.
                if (master == null || src == master)
                    foreach (var rt in po.Rules) optionTypes.Add(rt.Item);
            }

            // ------------------------------------------------------------------- Serialise
            string policyId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            // The default name uses local time to the minute, so two merges in the same minute get
            // the same name.
            string friendly = !string.IsNullOrWhiteSpace(policyName) ? policyName.Trim()
                            : $"Dalvoza merged policy {DateTime.Now:yyyy-MM-dd HHmm}";

            // PolicyID and BasePolicyID are the same fresh GUID, in braces and upper case, which
            // makes the output a standalone base policy.
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(ns + "SiPolicy",
                    new XAttribute("FriendlyName", friendly),
                    new XAttribute("PolicyType", "Base Policy"),
                    new XElement(ns + "VersionEx", "1.0.0.0"),
                    new XElement(ns + "PolicyTypeID", "{A244370E-44C9-4C06-B551-F6016E563076}"),
                    new XElement(ns + "PlatformID", "{2E07F7E4-194C-4D20-B7C9-6F44A6C5A234}"),
                    new XElement(ns + "PolicyID", policyId),
                    new XElement(ns + "BasePolicyID", policyId),
                    new XElement(ns + "Rules",
                        optionTypes.Select(o => new XElement(ns + "Rule",
                            new XElement(ns + "Option", GetOptionXmlValue(o))))),
                    new XElement(ns + "EKUs", ekuEls.Values),
                    new XElement(ns + "FileRules",
                        fileRuleEls.Values.Select(v => v.El)),
                    new XElement(ns + "Signers",
                        signerEls.Values.Select(v => v.El)),
                    new XElement(ns + "SigningScenarios",
                        // UMCI — scope 12
                        ScenarioElement(ns, "ID_SIGNINGSCENARIO_UMCI", "User Mode Signing Scenario", "12", scenarioAllowed[12], scenarioDenied[12], scenarioRules[12]),
                        // KMCI — scope 131
                        ScenarioElement(ns, "ID_SIGNINGSCENARIO_KMCI", "Kernel Mode Signing Scenario", "131", scenarioAllowed[131], scenarioDenied[131], scenarioRules[131])),
                    new XElement(ns + "UpdatePolicySigners"),
                    new XElement(ns + "CiSigners"),
                    new XElement(ns + "HvciOptions", "0"),
                    new XElement(ns + "Settings",
                        new XElement(ns + "Setting",
                            new XAttribute("Provider", "PolicyInfo"),
                            new XAttribute("Key", "Information"),
                            new XAttribute("ValueName", "Name"),
                            new XElement(ns + "Value",
                                new XElement(ns + "String", friendly))))));
            // Save overwrites outPath. Any exception from building or saving is caught below and
            // returned as Success = false with its message; nothing is thrown to the caller.
            doc.Save(outPath);

            return new MergeResult
            {
                Success       = true,
                XmlPath       = outPath,
                PolicyId      = policyId,
                FileRuleCount = fileRuleEls.Count,
                SignerCount   = signerEls.Count,
            };
        }
        catch (Exception ex)
        {
            return new MergeResult { Success = false, Error = ex.Message };
        }
    }

    private static XElement ScenarioElement(XNamespace ns, string id, string name, string value,
                                             List<XElement> allowed, List<XElement> denied,
                                             List<string> ruleRefs)
    {
        var ps = new XElement(ns + "ProductSigners");
        // Empty lists leave out their wrapper element, but both SigningScenario elements are
        // always written, even when empty.
        if (allowed.Count > 0) ps.Add(new XElement(ns + "AllowedSigners", allowed));
        if (denied.Count  > 0) ps.Add(new XElement(ns + "DeniedSigners",  denied));
        if (ruleRefs.Count > 0)
            ps.Add(new XElement(ns + "FileRulesRef",
                ruleRefs.Select(r => new XElement(ns + "FileRuleRef", new XAttribute("RuleID", r)))));
        return new XElement(ns + "SigningScenario",
            new XAttribute("ID", id),
            new XAttribute("FriendlyName", name),
            new XAttribute("Value", value),
            ps);
    }

    /// <summary>SiPolicy wire text for each option.</summary>
    private static string GetOptionXmlValue(OptionType opt) => opt switch
    {
        OptionType.EnabledUMCI                   => "Enabled:UMCI",
        OptionType.EnabledAuditMode              => "Enabled:Audit Mode",
        OptionType.EnabledManagedInstaller       => "Enabled:Managed Installer",
        OptionType.EnabledSecureSettingPolicy    => "Enabled:Secure Setting Policy",
        OptionType.EnabledAllowSupplementalPolicies=> "Enabled:Allow Supplemental Policies",
        OptionType.EnabledInheritDefaultPolicy   => "Enabled:Inherit Default Policy",
        OptionType.EnabledDynamicCodeSecurity    => "Enabled:Dynamic Code Security",
        OptionType.EnabledRevokedExpiredAsUnsigned=>"Enabled:Revoked Expired As Unsigned",
        OptionType.EnabledUnsignedSystemIntegrityPolicy => "Enabled:Unsigned System Integrity Policy",
        OptionType.EnabledAdvancedBootOptionsMenu=> "Enabled:Advanced Boot Options Menu",
        OptionType.EnabledUpdatePolicyNoReboot   => "Enabled:Update Policy No Reboot",
        OptionType.DisabledScriptEnforcement     => "Disabled:Script Enforcement",
        OptionType.EnabledIntelligentSecurityGraphAuthorization => "Enabled:Intelligent Security Graph Authorization",
        _ => opt.ToString(),
    };

    // ------------------------------------------------------------------- helpers

    private static void Accumulate(Dictionary<string, RuleAggregate> map, string identity,
                                   string ruleType, AppControlPolicySource src)
    {
        // RuleType is set from the first occurrence, and later types are recorded only in
        // RuleTypesSeen.
        if (!map.TryGetValue(identity, out var agg))
        {
            agg = new RuleAggregate { RuleType = ruleType };
            map[identity] = agg;
        }
        agg.RuleTypesSeen.Add(ruleType);
        agg.Policies.Add(src.FileName);
    }

    private static void AppendCategory(List<DiffEntry> sink, DiffCategory category,
                                       Dictionary<string, RuleAggregate> map, int policyCount)
    {
        foreach (var kv in map.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var agg = kv.Value;
            // Policies gets one entry per occurrence, so a policy holding two rules with the same
            // identity would count twice without Distinct. Presence is counted by FileName,
            // case-insensitively. For example, with 3 policies, a rule in 2 of them becomes
            // OnlyInSome and shows "In 2 of 3". With exactly 2 policies, OnlyInSome cannot occur.
            var distinctPolicies = agg.Policies.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            DiffKind kind;
            // Conflict is checked before the presence counts, so an identity seen as both Allow
            // and Deny is reported as Conflict even when it appears in every policy. File-rule
            // identities carry no type prefix, so an Allow and a Deny of the same file share one
            // aggregate. Signers and options only ever record a single type and never become
            // Conflict.
            if (agg.RuleTypesSeen.Contains("Allow") && agg.RuleTypesSeen.Contains("Deny"))
                kind = DiffKind.Conflict;
            else if (distinctPolicies.Count == policyCount)
                kind = DiffKind.InAll;
            else if (distinctPolicies.Count == 1)
                kind = DiffKind.OnlyInOne;
            else
                kind = DiffKind.OnlyInSome;

            sink.Add(new DiffEntry
            {
                Category     = category,
                Kind         = kind,
                Identity     = kv.Key,
                RuleType     = agg.RuleType,
                PolicySources= string.Join(", ", distinctPolicies),
                SourceCount  = distinctPolicies.Count,
                PolicyCount  = policyCount,
            });
        }
    }

    /// <summary>Identity key for a file rule — the same fields the user sees
    /// as the "meat" of each rule type (hash, publisher, path).</summary>
    private static string BuildFileRuleIdentity(FileRuleBase fr)
    {
        // A hash outranks every other field. The kind prefixes keep "file:X" and "path:X" from
        // colliding. Keys are upper-cased, and the dictionaries ignore case as well.
        if (fr.Hash is { Length: > 0 })
            return "hash:" + BitConverter.ToString(fr.Hash).Replace("-", "").ToUpperInvariant();
        // Precedence: internalName+productName wins, then fileName, then filePath,
        // then friendlyName.
        if (!string.IsNullOrWhiteSpace(fr.InternalName) && !string.IsNullOrWhiteSpace(fr.ProductName))
            return "pub:" + fr.ProductName?.ToUpperInvariant() + "|int:" + fr.InternalName?.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(fr.FileName))
            return "file:" + fr.FileName.ToUpperInvariant();
        // The trailing backslash is trimmed so that "C:\Tools\" and "C:\Tools" produce the same
        // key.
        if (!string.IsNullOrWhiteSpace(fr.FilePath))
            return "path:" + fr.FilePath.TrimEnd('\\').ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(fr.FriendlyName))
            return "name:" + fr.FriendlyName.ToUpperInvariant();
        // Empty means no usable identity, and every caller skips the rule.
        return "";
    }

    /// <summary>Identity key for a signer.
    /// <para>Built from the CertRoot and CertPublisher, with the identities of the
    /// FileAttribs attached via <see cref="Signer.FileAttribRefs" /> baked in, so two
    /// policies with near-identical signers but DIFFERENT attached FileAttribs diff as
    /// two distinct entries instead of one.</para></summary>
    private static string BuildSignerIdentity(Signer s, SiPolicy policy)
    {
        // The key has the form "signer:TYPE|VALUE|PUBLISHER". When all three parts are empty it
        // equals "signer:||" and the method returns empty.
        var sb = new StringBuilder("signer:");

        // The CertRoot is the signer's identity per se.
        sb.Append((s.CertRoot?.Type  ?? "").ToUpperInvariant()).Append('|');
        sb.Append((s.CertRoot?.Value ?? "").ToUpperInvariant()).Append('|');

        // CertPublisher (the leaf subject CN).
        sb.Append((s.CertPublisher?.Value ?? "").ToUpperInvariant());

        // Bail if we got NOTHING — signers without an identity couldn't be matched.
        if (sb.Length == "signer:||".Length) return "";

        // Fold each attached FileAttrib's identity in (sorted) so two
        // policies with the same signer but a different attached-FileAttrib fingerprint
        // produce two distinct signer entries.
        var obfs = (s.FileAttribRefs ?? new List<SignerFileAttribRef>())
            .Select(r => policy.FileRules.OfType<FileAttrib>().FirstOrDefault(a => a.ID == r.RuleID))
            .Where(a => a != null)
            .Select(a => BuildFileRuleIdentity(a!))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
        // The suffix is added only when at least one reference resolves, so a signer with no
        // attached FileAttribs keeps the bare key. The identities are sorted ordinally, so the
        // order of references does not change the key.
        if (obfs.Count > 0)
            sb.Append("|files:").Append(string.Join(",", obfs));

        return sb.ToString();
    }

    private sealed class RuleAggregate
    {
        /// <summary>"Allow" / "Deny" / "FileAttrib" / "Signer" / "Option" — for the conflict detector.</summary>
        public string RuleType { get; set; } = "";
        public List<string> Policies { get; } = new();
        public HashSet<string> RuleTypesSeen { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
