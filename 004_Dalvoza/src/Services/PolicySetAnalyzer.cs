/*
 * Reads a set of App Control policy XML documents and builds a PolicySetReport of findings about
 * how the policies behave together and, optionally, why hand-entered audit or block events
 * happened. Analyze parses every input with Parse and reports the unreadable ones. It splits the
 * readable ones into bases and supplementals, then runs CheckIdentity, CheckStructure, CheckRules,
 * DescribeOptions and CheckEvent in that order, all appending to one shared findings list.
 * CheckEvent works through a ladder of cases, from an unknown policy through deny, allow and wrong
 * scenario to no rule at all, using FindHits, PathMatches and NearMisses to compare rules with the
 * event. At the end the findings are deduplicated and sorted by severity.
 */
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Reviews App Control policies together - the unit people actually deploy. A device enforces several policies at once and none of them can see
/// what the others allow, so evidence about one file has to be weighed against all of them. Everything here is read-only.
/// </summary>
public static class PolicySetAnalyzer
{
    /// <summary>
    /// Appended to most SecurityWarning texts, sometimes after a sentence specific to that finding,
    /// so the same audit-first advice recurs across findings.
    /// </summary>
    private const string AuditAdvice = "Test every change in audit mode first (Enabled:Audit Mode), confirm the audit events stop, and only then enforce.";

    /// <summary>
    /// Inputs are enumerated once, through Parse, and a null events argument skips the event checks
    /// entirely. Deduplication keeps the first finding of each group, and the sort by severity is
    /// stable. So the order in which the checks below run also decides which copy survives, and how
    /// findings that share a severity are ordered.
    /// </summary>
    public static PolicySetReport Analyze(IEnumerable<PolicySetInput> inputs, IEnumerable<PolicySetEvent>? events = null)
    {
        // Parse stores failures in ParseError instead of throwing, so each input normally yields
        // one ParsedPolicy and the report can list unreadable files alongside the rest.
        var parsed = inputs.Select(Parse).ToList();
        var findings = new List<PolicySetFinding>();
        // Only readable policies take part in the checks that follow; unreadable ones appear in
        // the report's policy list and in their own finding.
        var good = parsed.Where(p => p.ParseError is null).ToList();

        // One Problem finding per unreadable file, carrying the exception message as its summary.
        foreach (var bad in parsed.Where(p => p.ParseError is not null))
        {
            findings.Add(new PolicySetFinding
            {
                Id = "unreadable",
                Severity = PolicyFindingSeverity.Problem,
                Title = bad.Source + " could not be read",
                Summary = bad.ParseError!,
                WhyItMatters = "An unreadable file is left out of every check below, so the review of the set is incomplete.",
                HowToValidate = "Open the file in an XML editor, or run ConvertFrom-CIPolicy on it.",
                HowToFix = "Re-export the policy from the tool that created it. Binary .cip files must be converted back to XML first.",
                Policies = bad.Source,
            });
        }

        // The split follows IsSupplemental as decided in Parse, so a policy whose BasePolicyID
        // differs from its PolicyID lands in supps even without a Supplemental PolicyType
        // attribute.
        var bases = good.Where(p => !p.IsSupplemental).ToList();
        var supps = good.Where(p => p.IsSupplemental).ToList();

        // Set-wide checks run before per-policy ones; each method only appends to findings and
        // none of them reads what the others added.
        CheckIdentity(good, findings);
        CheckStructure(good, bases, supps, findings);
        foreach (var p in good) CheckRules(p, findings);
        foreach (var p in good) DescribeOptions(p, findings);
        // Each event is checked on its own against the whole readable set; one event can add a
        // version finding plus one verdict finding.
        if (events is not null)
            foreach (var e in events) CheckEvent(e, good, bases, supps, findings);

        // Policies keeps every parsed input, including unreadable ones, so the report can show
        // their errors. Severity is sorted descending by the enum's numeric order.
        return new PolicySetReport
        {
            Policies = parsed,
            Findings = findings
                .GroupBy(f => f.Id + "|" + f.Title + "|" + f.Policies)          // one event produces the same note per matching rule; say it once
                .Select(g => g.First())
                .OrderByDescending(f => f.Severity)
                .ToList(),
        };
    }

    // --- {GUID} normalization, compared uppercase. ---
    public static string NormalizeId(string? id) => (id ?? "").Trim().Trim('{', '}').ToUpperInvariant() is { Length: > 0 } ? "{" + (id ?? "").Trim().Trim('{', '}').ToUpperInvariant() + "}" : "";

    // --- Parsing ---

    public static ParsedPolicy Parse(PolicySetInput input)
    {
        // Source is set before the try so that a policy that fails to parse still carries the
        // input's name in the report.
        var p = new ParsedPolicy { Source = input.Name };
        // Any exception raised while reading ends parsing, whether it comes from malformed XML or
        // from one of the FormatExceptions below, and its message becomes ParseError. Fields
        // already filled stay on p.
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(input.Xml);
            var root = doc.Root ?? throw new FormatException("empty document");
            // The root is matched by local name, ignoring namespace and case, so a SiPolicy
            // document in any namespace is accepted and any other root is rejected.
            if (!root.Name.LocalName.Equals("SiPolicy", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("not an App Control (SiPolicy) policy");

            // Returns the first direct child of the root with that local name, or null; Children
            // and the null-conditional on FileRules turn a missing section into an empty loop.
            System.Xml.Linq.XElement? Section(string n) =>
                root.Elements().FirstOrDefault(c => c.Name.LocalName == n);

            // PolicyID wins and PolicyTypeID is the fallback. NormalizeId trims, strips braces and
            // uppercases, so " {ab-12} " and "AB-12" both become "{AB-12}", and a missing value
            // becomes "".
            p.PolicyId = NormalizeId(ChildValue(root, "PolicyID") ?? ChildValue(root, "PolicyTypeID"));
            p.BasePolicyId = NormalizeId(ChildValue(root, "BasePolicyID"));
            // A missing BasePolicyID is taken as the policy's own ID, which makes the policy look
            // like a base unless its PolicyType attribute says otherwise.
            if (p.BasePolicyId.Length == 0) p.BasePolicyId = p.PolicyId;
            // The version stays as raw text; CheckEvent compares it with the event's version as a
            // case-insensitive string, not as a number.
            p.Version = ChildValue(root, "VersionEx") ?? "";

            var type = (string?)root.Attribute("PolicyType") ?? "";
            // Either signal marks a supplemental. Example: PolicyID {A} with BasePolicyID {B} is
            // supplemental even with no PolicyType attribute. When PolicyID is empty, only the
            // attribute can decide.
            p.IsSupplemental = type.Contains("Supplemental", StringComparison.OrdinalIgnoreCase)
                || (p.PolicyId.Length > 0 && p.BasePolicyId != p.PolicyId);

            // Options are kept verbatim, for example "Enabled:UMCI", and a Rule without an Option
            // child contributes its whole trimmed text. ParsedPolicy.HasOption later matches these
            // by substring.
            foreach (var r in Children(Section("Rules"), "Rule"))
                p.Options.Add(ChildValue(r, "Option") ?? r.Value.Trim());

            // Only Settings whose ValueName is "Name" are read, taking the first String
            // descendant; if several match, the last one wins. The value becomes Label and is used
            // to match events by PolicyName.
            foreach (var s in Children(Section("Settings"), "Setting"))
                if ((string?)s.Attribute("ValueName") == "Name")
                    p.FriendlyName = s.Descendants().FirstOrDefault(d => d.Name.LocalName == "String")?.Value ?? "";

            // Only Allow, Deny and FileAttrib elements become rules; other FileRules children are
            // skipped.
            foreach (var r in Section("FileRules")?.Elements() ?? Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                var kind = r.Name.LocalName;
                if (kind is not ("Allow" or "Deny" or "FileAttrib")) continue;
                // Blank or whitespace-only attributes come back as null, so later IsNullOrEmpty
                // tests treat them as absent rather than as an empty path, hash or name.
                string? Attr(string n) =>
                    string.IsNullOrWhiteSpace((string?)r.Attribute(n)) ? null : (string?)r.Attribute(n);
                p.Rules.Add(new PolicyFileRule
                {
                    Id = Attr("ID") ?? "",
                    Kind = kind,
                    FriendlyName = Attr("FriendlyName") ?? "",
                    FileName = Attr("FileName"),
                    FilePath = Attr("FilePath"),
                    Hash = Attr("Hash"),
                    MinVersion = Attr("MinimumFileVersion"),
                    MaxVersion = Attr("MaximumFileVersion"),
                });
            }

            // Each signer keeps its first CertPublisher value, which is later matched by substring
            // against an event's publisher. It also keeps the RuleIDs of its FileAttribRef
            // children, which tie it to FileAttrib rules.
            foreach (var s in Children(Section("Signers"), "Signer"))
                p.Signers.Add(new PolicySigner
                {
                    Id = (string?)s.Attribute("ID") ?? "",
                    Name = (string?)s.Attribute("Name") ?? "",
                    CertPublisher = Children(s, "CertPublisher").Select(c => (string?)c.Attribute("Value")).FirstOrDefault(),
                    FileAttribRefs = Children(s, "FileAttribRef").Select(f => (string?)f.Attribute("RuleID") ?? "").ToList(),
                });

            // A missing or non-numeric Value gives 0. Such a scenario is named "scenario 0" and
            // never matches the UMCI or KMCI names used for events.
            foreach (var sc in Children(Section("SigningScenarios"), "SigningScenario"))
            {
                var scn = new PolicyScenario { Value = int.TryParse((string?)sc.Attribute("Value"), out var v) ? v : 0 };
                // Descendants searches at any depth, so references nested anywhere inside the
                // scenario are pooled into its three ID sets.
                foreach (var d in sc.Descendants())
                {
                    // The RuleID attribute is read first and SignerId second. Elements carrying
                    // neither are skipped; for the rest, the element name below decides which set
                    // the ID joins, and other element names are ignored.
                    if (((string?)d.Attribute("RuleID") ?? (string?)d.Attribute("SignerId")) is not { } id) continue;
                    switch (d.Name.LocalName)
                    {
                        case "FileRuleRef":
                            scn.RuleIds.Add(id);
                            break;
                        case "AllowedSigner":
                            scn.AllowedSignerIds.Add(id);
                            break;
                        case "DeniedSigner":
                            scn.DeniedSignerIds.Add(id);
                            break;
                    }
                }
                // A scenario is added even when it references nothing, so its Value still counts
                // for the user-mode check in CheckRules.
                p.Scenarios.Add(scn);
            }
        }
        catch (Exception ex) { p.ParseError = ex.Message; }
        // Returned on both success and failure; callers tell the two apart by ParseError.
        return p;
    }

    /// <summary>
    /// Gives the trimmed text of the first direct child with that local name, ignoring namespace,
    /// or null when there is none.
    /// </summary>
    internal static string? ChildValue(System.Xml.Linq.XElement e, string n) =>
        e.Elements().FirstOrDefault(c => c.Name.LocalName == n)?.Value.Trim();
    /// <summary>
    /// Gives the direct children with that local name. A null parent gives an empty sequence, so
    /// callers can pass a missing section straight in.
    /// </summary>
    internal static IEnumerable<System.Xml.Linq.XElement> Children(System.Xml.Linq.XElement? e, string n) =>
        e?.Elements().Where(c => c.Name.LocalName == n) ?? Enumerable.Empty<System.Xml.Linq.XElement>();

    // --- Whole-set checks ---

    private static void CheckIdentity(List<ParsedPolicy> all, List<PolicySetFinding> findings)
    {
        // Empty IDs are excluded, so policies with no PolicyID are never grouped together.
        // Example: a.xml v1.0 and b.xml v2.0 that both use {A} give one finding summarised as
        // "a.xml (v1.0), b.xml (v2.0) all use {A}."
        foreach (var g in all.Where(p => p.PolicyId.Length > 0).GroupBy(p => p.PolicyId).Where(g => g.Count() > 1))
            findings.Add(new PolicySetFinding
            {
                Id = "dup-id",
                Severity = PolicyFindingSeverity.Caution,
                Title = "Two files share one PolicyID",
                Summary = string.Join(", ", g.Select(p => p.Source + " (v" + p.Version + ")")) + " all use " + g.Key + ".",
                WhyItMatters = "A device holds one policy per PolicyID. Deploying both means the one with the higher version replaces the other, so events can point at a policy that no longer matches the file you are editing.",
                HowToValidate = "Compare VersionEx in each file, then check which version the device reports (CiTool --list-policies).",
                HowToFix = "Keep one file per PolicyID. For a different policy, generate a new PolicyID. Raise VersionEx whenever you redeploy an edited file.",
                SecurityWarning = AuditAdvice,
                Policies = string.Join(", ", g.Select(p => p.Source)),
            });
    }

    /// <summary>
    /// Compares bases and supplementals with each other. It reports more than one base,
    /// supplementals whose base is missing or refuses them, and supplementals that help only one of
    /// several bases. It also reports bases that accept supplementals but get none, and Managed
    /// Installer bases that also carry an allow-list.
    /// </summary>
    private static void CheckStructure(List<ParsedPolicy> all, List<ParsedPolicy> bases, List<ParsedPolicy> supps, List<PolicySetFinding> f)
    {
        // The evidence line for each base counts file rules without the FileAttrib entries, which
        // only qualify signers.
        if (bases.Count > 1)
            f.Add(new PolicySetFinding
            {
                Id = "multi-base",
                Severity = PolicyFindingSeverity.Caution,
                Title = $"{bases.Count} base policies are loaded",
                Summary = "Base policies do not merge. A file must be allowed by every enforced base policy on the device.",
                Evidence = bases.Select(b => $"{b.Label}: {(b.IsAudit ? "audit" : "enforced")}, {(b.HasManagedInstaller ? "Managed Installer on, " : "")}{b.Rules.Count(r => r.Kind != "FileAttrib")} file rules, {b.Signers.Count} signers").ToList(),
                WhyItMatters = "A rule added to one base, or to a supplemental of that base, does nothing for the others. Each base keeps producing its own audit or block events for the same file.",
                HowToValidate = "On a device run CiTool --list-policies and compare the PolicyIDs with the ones loaded here. Check which base each event names.",
                HowToFix = "Prefer one base policy plus supplementals. If you need several bases, give each the allowances it needs.",
                SecurityWarning = "Combining or loosening bases changes what is trusted on every device. " + AuditAdvice,
                Policies = string.Join(", ", bases.Select(b => b.Source)),
            });

        foreach (var s in supps)
        {
            // Bases are found by PolicyID. If two bases share an ID, the first in input order is
            // taken, and the clash is reported only by CheckIdentity.
            var target = bases.FirstOrDefault(b => b.PolicyId == s.BasePolicyId);
            // A supplemental with no loaded base gets only this finding, because the checks in the
            // else branch need a target.
            if (target is null)
                f.Add(new PolicySetFinding
                {
                    Id = "supp-missing-base",
                    Severity = PolicyFindingSeverity.Problem,
                    Title = s.Label + " extends a base policy that is not loaded",
                    Summary = "Its BasePolicyID is " + s.BasePolicyId + ", and no policy in this set has that PolicyID.",
                    WhyItMatters = "A supplemental only works when its base is on the device. Otherwise the rules do nothing.",
                    HowToValidate = "Check BasePolicyID against the PolicyID of every base. Also check that the base was not re-created with a new PolicyID.",
                    HowToFix = "Import the missing base, or point the supplemental at the right base with Set-CIPolicyIdInfo -SupplementsBasePolicyID.",
                    SecurityWarning = AuditAdvice,
                    Policies = s.Source,
                });
            else
            {
                // Raised once per supplemental, so a base that refuses two supplementals gets two
                // findings with different Summary and Policies values.
                if (!target.AllowsSupplementals)
                    f.Add(new PolicySetFinding
                    {
                        Id = "base-no-supp",
                        Severity = PolicyFindingSeverity.Problem,
                        Title = target.Label + " does not allow supplemental policies",
                        Summary = s.Label + " extends it, but 'Enabled:Allow Supplemental Policies' is not set on the base.",
                        WhyItMatters = "The supplemental is ignored, so everything it allows is still audited or blocked.",
                        HowToValidate = "Check the base's Rules section for the Allow Supplemental Policies option.",
                        HowToFix = "Add the option to the base and redeploy it with a higher VersionEx, or merge the rules into the base.",
                        SecurityWarning = "Allowing supplementals lets anyone who can sign or deploy one widen the policy. " + AuditAdvice,
                        Policies = target.Source + ", " + s.Source,
                    });

                // Compared by reference, so every other base object counts, even one that shares
                // the target's PolicyID.
                var others = bases.Where(b => b != target).ToList();
                if (others.Count > 0)
                    f.Add(new PolicySetFinding
                    {
                        Id = "supp-one-base",
                        Severity = PolicyFindingSeverity.Info,
                        Title = s.Label + " helps only " + target.Label,
                        Summary = "It does not extend " + string.Join(", ", others.Select(o => o.Label)) + ".",
                        WhyItMatters = "Anything it allows is still judged on its own by those other bases.",
                        HowToValidate = "If a file this supplemental allows still shows audit events, check which base the event names.",
                        HowToFix = "Add an equivalent supplemental (a new PolicyID) for the other base, or put the rule in that base.",
                        SecurityWarning = AuditAdvice,
                        Policies = s.Source,
                    });
            }
        }

        // A base counts as extended when any supplemental's BasePolicyID equals its PolicyID,
        // whether or not that supplemental was flagged above.
        foreach (var b in bases.Where(b => b.AllowsSupplementals && !supps.Any(s => s.BasePolicyId == b.PolicyId)))
            f.Add(new PolicySetFinding
            {
                Id = "no-supp",
                Severity = PolicyFindingSeverity.Info,
                Title = b.Label + " allows supplementals, but none is loaded",
                Summary = "No supplemental in this set extends it.",
                WhyItMatters = "If you expect extra allowances for this base, they are not part of what you imported, or they point at a different base.",
                HowToValidate = "Check whether the supplemental's BasePolicyID matches this base's PolicyID.",
                HowToFix = "Import the supplemental, or ignore this if you do not use any.",
                SecurityWarning = "",
                Policies = b.Source,
            });

        foreach (var m in bases.Where(b => b.HasManagedInstaller))
        {
            // All four conditions are needed: the base enforces, has no Allow rule whose path or
            // name is "*", has at least one Allow rule or signer, and is not the only base.
            // Example: with two bases, an enforced one with 3 Allow rules and 0 signers is
            // flagged. Adding an Allow rule with FileName "*" makes HasAllowAll true and
            // suppresses it.
            if (!m.IsAudit && !m.HasAllowAll && m.Rules.Count(r => r.Kind == "Allow") + m.Signers.Count > 0 && bases.Count > 1)
                f.Add(new PolicySetFinding
                {
                    Id = "mi-restrictive",
                    Severity = PolicyFindingSeverity.Caution,
                    Title = m.Label + " turns on Managed Installer but also carries its own allow-list",
                    Summary = "If this policy exists only to deliver Managed Installer, its own rules still decide what is allowed.",
                    WhyItMatters = "Managed Installer adds trust to software installed by your deployment tool. It does not replace the policy's rules, and the other base cannot make up for what this one blocks.",
                    HowToValidate = "Confirm with the policy owner whether this base was meant to enforce anything.",
                    HowToFix = "Either make the allow-list complete for what you run, or reduce this policy to the Managed Installer option plus a deliberately broad allow rule.",
                    SecurityWarning = "A broad allow rule weakens enforcement for every device that receives this policy. " + AuditAdvice,
                    Policies = m.Source,
                });
        }
    }

    // --- One policy ---

    private static void CheckRules(ParsedPolicy p, List<PolicySetFinding> findings)
    {
        // The lookup sets ignore case, so rule IDs that differ only in case are treated as the
        // same reference.
        var referenced = new HashSet<string>(p.Scenarios.SelectMany(s => s.RuleIds), StringComparer.OrdinalIgnoreCase);
        // FileAttrib rules are reached through signers rather than through scenarios, so their
        // references are gathered separately.
        var attribRefs = new HashSet<string>(p.Signers.SelectMany(s => s.FileAttribRefs), StringComparer.OrdinalIgnoreCase);
        // Signers count as used whether a scenario allows them or denies them.
        var signerRefs = new HashSet<string>(p.Scenarios.SelectMany(s => s.AllowedSignerIds.Concat(s.DeniedSignerIds)), StringComparer.OrdinalIgnoreCase);

        var orphan = p.Rules.Where(r => r.Kind != "FileAttrib" && !referenced.Contains(r.Id)).ToList();
        var orphanSigners = p.Signers.Where(s => !signerRefs.Contains(s.Id)).ToList();
        // A FileAttrib rule counts as an orphan only when neither a signer nor a scenario refers
        // to it.
        var orphanAttrib = p.Rules.Where(r => r.Kind == "FileAttrib" && !attribRefs.Contains(r.Id) && !referenced.Contains(r.Id)).ToList();
        // All three kinds share one finding per policy. Its evidence lists Allow and Deny rules
        // first, then signers, then FileAttrib rules, capped at 25 entries.
        if (orphan.Count + orphanSigners.Count + orphanAttrib.Count > 0)
            findings.Add(new PolicySetFinding
            {
                Id = "orphan",
                Severity = PolicyFindingSeverity.Problem,
                Title = p.Label + " has rules no signing scenario uses",
                Summary = "These are in the XML but nothing refers to them, so they never allow or deny anything.",
                Evidence = orphan.Select(r => r.Describe()).Concat(orphanSigners.Select(s => $"Signer {s.Name} ({s.Id})")).Concat(orphanAttrib.Select(a => $"FileAttrib {a.FriendlyName} ({a.Id})")).Take(25).ToList(),
                WhyItMatters = "An admin who sees the rule in the file assumes it is working. Files it was meant to cover keep being audited or blocked.",
                HowToValidate = "Look for the rule's ID under SigningScenarios (FileRuleRef or AllowedSigner). If it is missing, the rule is not in force.",
                HowToFix = "Add the reference under the right signing scenario (12 for user mode, 131 for kernel), or delete the rule.",
                SecurityWarning = AuditAdvice,
                Policies = p.Source,
            });

        // Supplementals are exempt. HasOption ignores options starting with "Disabled:", so a
        // policy whose only UMCI entry is a Disabled one is still reported.
        if (p.Scenarios.Any(s => s.Value == 12) && !p.HasOption("UMCI") && !p.IsSupplemental)
            findings.Add(new PolicySetFinding
            {
                Id = "umci-off",
                Severity = PolicyFindingSeverity.Caution,
                Title = p.Label + " has user-mode rules but UMCI is not enabled",
                Summary = "The user-mode signing scenario is defined, but 'Enabled:UMCI' is missing from Rules.",
                WhyItMatters = "Without UMCI the policy governs only kernel-mode code. Rules under the user-mode scenario have no effect.",
                HowToValidate = "Check the Rules section for Enabled:UMCI.",
                HowToFix = "Add Enabled:UMCI, test in audit mode, and redeploy with a higher VersionEx.",
                SecurityWarning = "Turning UMCI on starts governing every user-mode app and script. " + AuditAdvice,
                Policies = p.Source,
            });

        // Allow rules that are referenced only under the kernel-mode scenario (131) do not help user-mode programs.
        var kernelOnly = p.Rules.Where(r => r.Kind != "FileAttrib" && p.Scenarios.Any(s => s.RuleIds.Contains(r.Id)) && p.Scenarios.Where(s => s.RuleIds.Contains(r.Id)).All(s => s.Value == 131)).ToList();
        // kernelOnly holds rules referenced by at least one scenario, where every referencing
        // scenario is 131; unreferenced rules are left to the orphan check. The finding is raised
        // only when UMCI is on, and its evidence is capped at 15 entries.
        if (kernelOnly.Count > 0 && p.HasOption("UMCI"))
            findings.Add(new PolicySetFinding
            {
                Id = "kernel-only",
                Severity = PolicyFindingSeverity.Caution,
                Title = p.Label + " has allow rules referenced only in the kernel-mode scenario",
                Summary = "Rules under the kernel scenario (131) do not apply to user-mode programs.",
                Evidence = kernelOnly.Select(r => r.Describe()).Take(15).ToList(),
                WhyItMatters = "If you meant these for normal programs, they will still be audited or blocked.",
                HowToValidate = "Compare the event's scenario with where the rule is referenced.",
                HowToFix = "Reference the rule under the user-mode scenario (12) as well, if that is the intent.",
                SecurityWarning = AuditAdvice,
                Policies = p.Source,
            });

        // Key lowercases file name, path, hash and version bounds, so two rules of the same Kind
        // that differ only in case, ID or FriendlyName count as duplicates. Example: Allow rules
        // for path C:\Tools\* and c:\tools\* form one group of 2.
        foreach (var g in p.Rules.Where(r => r.Kind != "FileAttrib").GroupBy(r => r.Kind + "|" + r.Key).Where(g => g.Count() > 1))
            findings.Add(new PolicySetFinding
            {
                Id = "dup-rule",
                Severity = PolicyFindingSeverity.Info,
                Title = p.Label + " repeats a rule",
                Summary = $"{g.First().Describe()} appears {g.Count()} times.",
                WhyItMatters = "Duplicates make the policy harder to review and one copy may be left unreferenced after edits.",
                HowToValidate = "Search the XML for the path or hash.",
                HowToFix = "Keep one copy and its reference.",
                Policies = p.Source,
            });

        // Allow and Deny rules are grouped by Key alone, and a group that holds both kinds is a
        // contradiction. The Summary strips the "Allow " or "Deny " prefix that Describe adds, so
        // only the target remains.
        foreach (var g in p.Rules.Where(r => r.Kind is "Allow" or "Deny").GroupBy(r => r.Key).Where(g => g.Select(r => r.Kind).Distinct().Count() > 1))
            findings.Add(new PolicySetFinding
            {
                Id = "contradiction",
                Severity = PolicyFindingSeverity.Problem,
                Title = p.Label + " both allows and denies the same target",
                Summary = g.First().Describe().Replace("Allow ", "").Replace("Deny ", "") + " has an Allow and a Deny rule.",
                WhyItMatters = "Deny rules win over allow rules, so the allow is ineffective.",
                HowToValidate = "Find both rules and check which scenarios reference them.",
                HowToFix = "Remove the one you did not mean.",
                SecurityWarning = "Removing a deny restores access to that target. " + AuditAdvice,
                Policies = p.Source,
            });
    }

    // --- Per-policy options ---

    private static void DescribeOptions(ParsedPolicy p, List<PolicySetFinding> findings)
    {
        // Adds exactly one "options" finding per readable policy, with a note for each recognised
        // option; the report narrative leaves these findings out.
        var notes = new List<string>();
        // The mode note is written for every policy; the notes below depend on options being
        // present.
        notes.Add(p.IsAudit
            ? "Audit mode is on: nothing is blocked. Files that would be blocked are logged (event 3076). Turning it off enforces them."
            : "Enforced: files not allowed are blocked (event 3077).");
        // The UMCI note is written for bases only.
        if (!p.IsSupplemental) notes.Add(p.HasOption("UMCI") ? "UMCI is on: user-mode programs are governed." : "UMCI is off: only kernel-mode code is governed.");
        if (p.HasManagedInstaller) notes.Add("Managed Installer is on: software installed by your deployment tool is trusted automatically.");
        if (p.HasOption("Intelligent Security Graph")) notes.Add("Intelligent Security Graph is on: Microsoft-reputable apps are trusted. Not every vendor app is covered.");
        if (p.HasOption("Dynamic Code Security")) notes.Add("Dynamic Code Security is on: .NET code loaded at runtime is also checked.");
        // Only an option that begins with "Disabled:" and mentions Script Enforcement produces
        // this note; an absent option produces nothing.
        if (p.OptionDisabled("Script Enforcement")) notes.Add("Script enforcement is off: PowerShell and other scripts are not checked.");
        findings.Add(new PolicySetFinding
        {
            Id = "options",
            Severity = PolicyFindingSeverity.Info,
            Title = "What " + p.Label + " will do",
            Summary = "The options set in this policy and what they mean.",
            Evidence = notes,
            WhyItMatters = "Options change behavior without any rule being added or removed.",
            HowToValidate = "Compare with the options shown for the policy on the device.",
            Policies = p.Source,
        });
    }

    // --- Event check ---

    private static string ScenarioOf(PolicySetEvent e, out bool inferred)
    {
        // Maps the event's scenario text, or failing that its file type, to the names that
        // PolicyScenario.Name gives 12 and 131, so hits can be compared by name. inferred tells
        // the caller whether the file type was used.
        inferred = false;
        var s = e.Scenario?.Trim();
        // Any non-empty text that mentions kernel or KMCI, or is exactly "131", means kernel mode.
        // All other text, including "12" or an unrecognised value, becomes UMCI.
        if (!string.IsNullOrEmpty(s))
            return s.Contains("kernel", StringComparison.OrdinalIgnoreCase) || s.Contains("KMCI", StringComparison.OrdinalIgnoreCase) || s == "131" ? "KMCI" : "UMCI";

        // With no scenario given, a path ending in .sys counts as kernel mode, and everything
        // else, including an empty path, counts as user mode.
        inferred = true;
        return (e.FilePath ?? "").EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? "KMCI" : "UMCI";
    }

    /// <summary>
    /// Finds the policy the event names and may note a version mismatch. It then adds one verdict
    /// from the first case that applies: unknown policy, matching deny, matching allow in the
    /// event's scenario, matching allow in another or no scenario, matching allow in a policy
    /// outside the effective set, or nothing at all. Each case returns, so later cases can assume
    /// the earlier ones found nothing.
    /// </summary>
    private static void CheckEvent(PolicySetEvent e, List<ParsedPolicy> all, List<ParsedPolicy> bases, List<ParsedPolicy> supps, List<PolicySetFinding> findings)
    {
        // Finding Ids include this text, so events for different files keep separate findings
        // through deduplication, while repeated events for one file collapse.
        var target = string.IsNullOrEmpty(e.FilePath) ? "the file in the event" : e.FilePath;
        var scen = ScenarioOf(e, out var inferred);
        // Normalised the same way as PolicyId, so braces and case in the event do not matter.
        var evId = NormalizeId(e.PolicyId);

        // PolicyID is tried first, and the friendly name only when no ID matches; the matched
        // policy may be a supplemental.
        var named = all.FirstOrDefault(p => evId.Length > 0 && p.PolicyId == evId)
                 ?? all.FirstOrDefault(p => !string.IsNullOrEmpty(e.PolicyName) && p.FriendlyName.Equals(e.PolicyName, StringComparison.OrdinalIgnoreCase));

        if (named is null)
        {
            // The Id carries the event's PolicyID and name, so events naming different unknown
            // policies stay separate. Policies is left unset because no loaded file is involved.
            findings.Add(new PolicySetFinding
            {
                Id = "event-unknown-policy:" + evId + e.PolicyName,
                Severity = PolicyFindingSeverity.Problem,
                Title = "The event names a policy that is not in this set",
                Summary = $"The event for {target} was decided by {(evId.Length > 0 ? evId : e.PolicyName ?? "an unknown policy")}, and nothing loaded has that PolicyID or name.",
                WhyItMatters = "Edits to the files you imported cannot change this event. The device is running a different policy than the one you are reviewing.",
                HowToValidate = "On the device run CiTool --list-policies. Compare PolicyID and version with your files. Check you imported the right folder.",
                HowToFix = "Import the policy that carries that PolicyID, or retire it from the device if it is a leftover.",
                SecurityWarning = "Removing a policy changes what is enforced. " + AuditAdvice,
            });
            return;
        }

        if (!string.IsNullOrEmpty(e.PolicyVersion) && !string.IsNullOrEmpty(named.Version) && !named.Version.Equals(e.PolicyVersion, StringComparison.OrdinalIgnoreCase))
            findings.Add(new PolicySetFinding
            {
                Id = "event-version:" + named.PolicyId,
                Severity = PolicyFindingSeverity.Caution,
                Title = $"The event came from version {e.PolicyVersion} of {named.Label}; your file is {named.Version}",
                Summary = "The device was still running a different version of the policy when the event happened.",
                WhyItMatters = "Your latest edit may not have been deployed or may not have been applied yet, so the event does not reflect it.",
                HowToValidate = "Check the deployed version (CiTool --list-policies) and the time of the event against the time of the deployment.",
                HowToFix = "Raise VersionEx, redeploy, restart if needed, and recheck for new events.",
                SecurityWarning = AuditAdvice,
                Policies = named.Source,
            });

        // A supplemental is judged through its base; the effective set is that base plus the supplementals it accepts.
        var baseOf = named.IsSupplemental
            ? all.FirstOrDefault(p => !p.IsSupplemental && p.PolicyId == named.BasePolicyId) ?? named
            : named;
        // The effective set is the base plus the supplementals that target it, but only when the
        // base allows supplementals; otherwise the base stands alone. If a named supplemental's
        // base is not loaded, baseOf is the supplemental itself.
        var effective = new List<ParsedPolicy> { baseOf };
        effective.AddRange(supps.Where(s => s.BasePolicyId == baseOf.PolicyId && baseOf.AllowsSupplementals));

        // owner is the base, not necessarily the policy the event named, and every verdict below
        // is reported against it.
        var owner = baseOf;
        var where = $"{target} (event for {owner.Label}, {scen} scenario{(inferred ? ", inferred from the file type" : "")})";
        // Hits from every policy in the effective set are pooled, and each carries the scenarios
        // that reference its rule or signer.
        var hits = effective.SelectMany(p => FindHits(p, e)).ToList();

        // Scenarios are compared by name, so hits referenced only under a scenario other than 12
        // or 131 never count as in-scenario.
        var denies = hits.Where(h => h.Kind == "Deny" && h.Scenarios.Any(s => s.Name == scen)).ToList();
        var allowsInScen = hits.Where(h => h.Kind == "Allow" && h.Scenarios.Any(s => s.Name == scen)).ToList();

        // Deny is checked before any allow, since deny wins. A deny referenced only in another
        // scenario does not stop the allow cases below.
        if (denies.Count > 0)
        {
            findings.Add(new PolicySetFinding
            {
                Id = "event-deny:" + target,
                Severity = PolicyFindingSeverity.Problem,
                Title = "A deny rule matches this file",
                Summary = where + " is denied by " + string.Join("; ", denies.Select(h => h.What)) + ".",
                WhyItMatters = "Deny rules override allow rules, so adding an allow will not fix this.",
                HowToValidate = "Check the deny rule and the scenario that references it.",
                HowToFix = "Remove or narrow the deny rule only if the file is trusted.",
                SecurityWarning = "Removing a deny rule re-allows that target. " + AuditAdvice,
                Policies = owner.Source,
            });
            return;
        }

        // Reaching here means no in-scenario deny matched.
        if (allowsInScen.Count > 0)
        {
            findings.Add(new PolicySetFinding
            {
                Id = "event-allowed-but-logged:" + target,
                Severity = PolicyFindingSeverity.Caution,
                Title = "An allow rule matches this file, yet it was still reported",
                Summary = where + " matches " + string.Join("; ", allowsInScen.Select(h => h.What + " in " + h.Policy.Label)) + ".",
                WhyItMatters = "The rule looks right on paper, so the cause is probably the deployment, not the rule.",
                HowToValidate = "Check the event time against the policy deployment, the version on the device, and that the event's PolicyID and scenario are the ones above. For path rules, check the file's real location.",
                HowToFix = "Redeploy with a higher VersionEx and recheck after a restart. If it persists, compare the event's hash, publisher and file name with the rule.",
                SecurityWarning = AuditAdvice,
                Policies = owner.Source,
            });
            return;
        }

        // Any allow hits left are referenced only in other scenarios or in none, because
        // in-scenario allows returned above.
        var allowsOtherScen = hits.Where(h => h.Kind == "Allow").ToList();
        if (allowsOtherScen.Count > 0)
        {
            // If any matching allow is unreferenced, the title and summary speak of the missing
            // reference; otherwise they list the other scenarios.
            var unreferenced = allowsOtherScen.Where(h => h.Scenarios.Count == 0).ToList();
            findings.Add(new PolicySetFinding
            {
                Id = "event-scenario:" + target,
                Severity = PolicyFindingSeverity.Problem,
                Title = unreferenced.Count > 0
                    ? "A matching allow rule is not referenced by any signing scenario"
                    : "A matching allow rule is in the wrong scenario (event is " + scen + ")",
                Summary = where + " matches " + string.Join("; ", allowsOtherScen.Select(h => h.What)) + ", but "
                    + (unreferenced.Count > 0
                        ? "no scenario refers to it."
                        : "it is only referenced under " + string.Join(", ", allowsOtherScen.SelectMany(h => h.Scenarios).Select(s => s.Name).Distinct()) + "."),
                WhyItMatters = "A rule only applies in the scenarios that reference it. User-mode and kernel-mode are judged separately.",
                HowToValidate = "Check the event's scenario and where the rule is referenced in SigningScenarios.",
                HowToFix = "Reference the rule under the scenario the event was evaluated in.",
                SecurityWarning = "A kernel-mode allow trusts drivers; add one only for software that needs it. " + AuditAdvice,
                Policies = owner.Source,
            });
            return;
        }

        // Searches the policies outside the effective set, such as other bases, their
        // supplementals, or supplementals the owner's base does not accept. It keeps only allow
        // hits, whatever their scenario.
        var allowsElsewhere = all.Where(p => !effective.Contains(p)).SelectMany(p => FindHits(p, e)).Where(h => h.Kind == "Allow").ToList();
        if (allowsElsewhere.Count > 0)
        {
            // A supplemental's hit is preferred, because it shows a supplemental extending a
            // different base; otherwise the first hit is used.
            var hit = allowsElsewhere.FirstOrDefault(h => h.Policy.IsSupplemental) ?? allowsElsewhere.First();
            var rp = hit.Policy;
            // The supplemental's base may not be loaded. rbase is then null, and the labels below
            // fall back to the raw BasePolicyID.
            var rbase = rp.IsSupplemental ? all.FirstOrDefault(p => !p.IsSupplemental && p.PolicyId == rp.BasePolicyId) : rp;
            // An unreferenced hit is shown as "no scenario" in evidence point 7.
            var hitScen = hit.Scenarios.Count == 0 ? "no scenario" : string.Join(", ", hit.Scenarios.Select(s => s.Name).Distinct());
            // The evidence is a numbered chain from the rule's existence to the options for fixing
            // it. Option (b) warns when the owner does not yet accept supplementals, and option
            // (d) appears only when the owner has Managed Installer on.
            findings.Add(new PolicySetFinding
            {
                Id = "event-elsewhere:" + target,
                Severity = PolicyFindingSeverity.Problem,
                Title = "The allow rule exists, but not in the policy that made this decision",
                Summary = $"{where}: {hit.What} is allowed in {rp.Label}, which {(rp.IsSupplemental ? "extends " + (rbase?.Label ?? rp.BasePolicyId) + ", not" : "is a different policy from")} {owner.Label}.",
                Evidence = new List<string>
                {
                    $"1. The allow rule exists: {hit.What}.",
                    $"2. It belongs to the " + (rp.IsSupplemental ? $"supplemental {rp.Label}, which extends {rbase?.Label ?? rp.BasePolicyId}." : $"base policy {rp.Label}."),
                    $"3. " + (rp.IsSupplemental ? $"That supplemental does not extend {owner.Label}." : $"{rp.Label} is a separate base policy from {owner.Label}; they do not share rules."),
                    $"4. {owner.Label} has no equivalent allowance for this file" + (effective.Count > 1 ? " (including its supplementals)." : "."),
                    $"5. The event names {owner.Label}, so that policy is the likely source of the {(owner.IsAudit ? "audit" : "block")} decision.",
                    $"6. Adding the rule only to " + (rp.IsSupplemental ? "that supplemental" : rp.Label) + $" will not remove audit findings that {owner.Label} produces on its own.",
                    $"7. Before changing anything, validate the loaded policies and PolicyIDs, their versions, the signing scenario (event: {scen}, rule: {hitScen}) and the PolicyID, version and path fields of the event.",
                    $"8. Options: (a) consolidate into one base with supplementals; (b) create a supplemental for {owner.Label} with a new PolicyID" + (owner.AllowsSupplementals ? "" : " (it needs 'Enabled:Allow Supplemental Policies' first)") + $"; (c) add an equivalent rule to {owner.Label}" + (owner.HasManagedInstaller ? $"; (d) if {owner.Label} exists only for Managed Installer, make it intentionally permissive so the other policy does the restricting." : "."),
                    "9. Each option widens what is trusted. Test in audit mode before enforcing.",
                },
                WhyItMatters = "Policies are not merged. Each base is judged on its own, so one base allowing the file does not stop another from auditing or blocking it.",
                HowToValidate = "CiTool --list-policies on the device (PolicyIDs and versions); compare with the event's PolicyID, version, scenario and path.",
                HowToFix = $"Pick one of the options in point 8. Prefer consolidating, or a narrowly scoped supplemental for {owner.Label}.",
                SecurityWarning = "Each option widens trust, and making a Managed Installer policy permissive removes its enforcement. " + AuditAdvice,
                Policies = owner.Source + ", " + rp.Source,
            });
            return;
        }

        // Nothing anywhere allows it.
        findings.Add(new PolicySetFinding
        {
            Id = "event-nothing:" + target,
            Severity = PolicyFindingSeverity.Caution,
            Title = "Nothing in the loaded set allows this file",
            Summary = where + " matches no allow rule in " + owner.Label + ", its supplementals or any other loaded policy.",
            Evidence = NearMisses(effective, e),
            WhyItMatters = "The event is correct for the policies you loaded. If you expected this file to be allowed, the rule was never written or does not match the file.",
            HowToValidate = "Check the event's path, publisher, hash and file name against the rules in the policy that decided.",
            HowToFix = "Add the narrowest rule that fits (publisher or signer rule before a path rule, a path rule before a wildcard) in a supplemental of the policy named in the event.",
            SecurityWarning = "Every allow rule widens what runs on the device. Prefer a signer rule over a path rule when the file is signed. " + AuditAdvice,
            Policies = owner.Source,
        });
    }

    /// <summary>Rules that look related to the event but did not match, along with why.</summary>
    private static List<string> NearMisses(List<ParsedPolicy> set, PolicySetEvent e)
    {
        // Collects hints for the no-match verdict from the effective set only. It lists path rules
        // that share a folder name with the event, name rules that match the file, and signers
        // whose publisher differs.
        var out_ = new List<string>();
        var path = e.FilePath ?? "";
        // The file name is the text after the last backslash, so "C:\Apps\tool.exe" gives
        // "tool.exe"; a path with no backslash is used whole.
        var file = path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;

        // Every rule is visited, FileAttrib rules included, for the path test.
        foreach (var (p, r) in set.SelectMany(p => p.Rules.Select(r => (p, r))))
        {
            if (!string.IsNullOrEmpty(r.FilePath))
            {
                // Takes the last folder segment of the rule path after trimming trailing * and
                // backslashes. Example: C:\Apps\Vendor\* gives "Vendor", and an event path
                // containing "vendor" in any case yields a hint.
                var dir = r.FilePath.TrimEnd('*', '\\').Split('\\').LastOrDefault();
                if (!string.IsNullOrEmpty(dir) && path.Contains(dir, StringComparison.OrdinalIgnoreCase))
                    out_.Add($"Near miss: {r.Describe()} in {p.Source} mentions the same folder but does not match the path.");
            }
            else if (!string.IsNullOrEmpty(r.FileName) && file.Length > 0 && r.FileName.Equals(file, StringComparison.OrdinalIgnoreCase) && r.Kind != "FileAttrib")
                out_.Add($"Near miss: {r.Describe()} in {p.Source} matches the name but not the scenario.");
        }

        // Only signers that have a publisher are checked, only against events that have a
        // publisher, and only when the event's publisher does not contain the signer's.
        foreach (var (p, s) in set.SelectMany(p => p.Signers.Select(s => (p, s))))
            if (!string.IsNullOrEmpty(s.CertPublisher) && !string.IsNullOrEmpty(e.Publisher) && !e.Publisher.Contains(s.CertPublisher, StringComparison.OrdinalIgnoreCase))
                out_.Add($"Signer {s.CertPublisher} in {p.Source} does not match the event's publisher {e.Publisher}.");

        // Capped at 10 hints, with rule hints first and signer hints after.
        return out_.Take(10).ToList();
    }

    /// <summary>Path matching with * and ? wildcards.</summary>
    private static bool PathMatches(string rule, string path)
    {
        // %OSDRIVE% is usually C:, which is what a decoded event shows.
        rule = rule.Replace("%OSDRIVE%", "C:", StringComparison.OrdinalIgnoreCase);
        // Regex.Escape turns * and ? into \* and \?, which are then widened to .* and ., and the
        // anchors require the whole path to match. Example: C:\Tools\* becomes ^C:\\Tools\\.*$,
        // which matches c:\tools\sub\a.exe because .* also crosses backslashes.
        var pattern = "^" + Regex.Escape(rule).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Matching ignores case and culture, so drive letters and folder names match in any case.
        return Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// What is the text shown in findings, and Kind is "Allow" or "Deny". An empty Scenarios list
    /// means nothing references the rule or signer.
    /// </summary>
    private sealed record Hit(ParsedPolicy Policy, string What, string Kind, List<PolicyScenario> Scenarios);

    /// <summary>
    /// Matches one policy's rules and signers against the event. A rule matches by path or hash, or
    /// by name when it has neither.
    /// </summary>
    private static List<Hit> FindHits(ParsedPolicy p, PolicySetEvent e)
    {
        var hits = new List<Hit>();
        var path = e.FilePath ?? "";
        // Uses the same file-name split as NearMisses.
        var file = path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;

        // FileAttrib rules are not matched directly; they only narrow the signers below.
        foreach (var r in p.Rules.Where(a => a.Kind != "FileAttrib"))
        {
            // Path rules are matched only when the event has a path.
            var pathMatched = !string.IsNullOrEmpty(r.FilePath) && path.Length > 0 && PathMatches(r.FilePath!, path);
            // The hash is compared as text with the event's SHA-256 value, ignoring case.
            var hashMatched = !string.IsNullOrEmpty(r.Hash) && !string.IsNullOrEmpty(e.Sha256) && r.Hash!.Equals(e.Sha256, StringComparison.OrdinalIgnoreCase);
            // Name matching applies only to rules with no path and no hash, so a path or hash rule
            // that fails cannot match by name instead. "*" matches any file; otherwise either the
            // on-disk name or the OriginalFileName may match.
            var nameMatched = string.IsNullOrEmpty(r.FilePath) && string.IsNullOrEmpty(r.Hash) && !string.IsNullOrEmpty(r.FileName)
                            && (r.FileName == "*" || r.FileName.Equals(file, StringComparison.OrdinalIgnoreCase) || r.FileName.Equals(e.OriginalFileName, StringComparison.OrdinalIgnoreCase));
            if (!pathMatched && !hashMatched && !nameMatched) continue;
            // Scenarios are found by the rule's ID, and RuleIds ignores case.
            hits.Add(new Hit(p, r.Describe(), r.Kind, p.Scenarios.Where(s => s.RuleIds.Contains(r.Id)).ToList()));
        }

        // A signer matches when the event's publisher text contains its CertPublisher, ignoring
        // case; signers or events without a publisher never match.
        foreach (var s in p.Signers.Where(s =>
                     !string.IsNullOrEmpty(s.CertPublisher) && !string.IsNullOrEmpty(e.Publisher) &&
                     e.Publisher.Contains(s.CertPublisher!, StringComparison.OrdinalIgnoreCase)))
        {
            var attribs = p.Rules.Where(r => r.Kind == "FileAttrib" && s.FileAttribRefs.Contains(r.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            // A signer with FileAttrib references matches only if at least one of them accepts the
            // file, and an attribute with no file name, or "*", accepts any file. A signer with no
            // references accepts any file from the publisher.
            if (attribs.Count > 0 && !attribs.Any(a => string.IsNullOrEmpty(a.FileName) || a.FileName == "*" || a.FileName.Equals(file, StringComparison.OrdinalIgnoreCase) || a.FileName.Equals(e.OriginalFileName, StringComparison.OrdinalIgnoreCase)))
                continue;

            // A signer can be allowed in some scenarios and denied in others, so both lists are
            // built.
            var allowed = p.Scenarios.Where(sc => sc.AllowedSignerIds.Contains(s.Id)).ToList();
            var denied = p.Scenarios.Where(sc => sc.DeniedSignerIds.Contains(s.Id)).ToList();
            // An Allow hit is added for every matching signer, with an empty scenario list when no
            // scenario allows it, so CheckEvent sees such a signer as an unreferenced allow.
            hits.Add(new Hit(p, "Allow signer " + s.Name, "Allow", allowed));
            // A Deny hit is added only when some scenario denies the signer.
            if (denied.Count > 0) hits.Add(new Hit(p, "Deny signer " + s.Name, "Deny", denied));
        }
        return hits;
    }
}
