/*
 * Holds fixed Defender reference data (components, ASR rules, troubleshooting scenarios, articles,
 * KQL queries, App Control concepts, policy rule options and event IDs) and answers free-text
 * searches over all of it. The constructor fills each typed list once from a static builder, and
 * the lists are never reassigned. BuildSearchIndex flattens every list into KnowledgeBaseArticle
 * entries, each with a NavigateTo key for its tab, and caches the result so Search and AllEntries
 * share one list. Search splits the query into lowercased terms, scores each indexed entry with
 * ScoreMatch and MatchesTerm, and returns the best 50 by score and then title. JoinSearchText
 * merges a record's string arrays into the Content block, which scores at the lowest weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalvoza.Services;

/// <summary>
/// Curated Microsoft Defender reference content used by the KNOWLEDGE BASE tab.
///
/// Content here is intentionally framework-independent - the tab itself is WPF, but
/// everything that could be unit-tested without a UI dispatcher was kept out of the
/// page class. The page wires this service into its filter box and detail pane.
/// </summary>
public sealed class MdeKnowledgeBase
{
    /// <summary>
    /// Take runs after the sort, so the cap drops the lowest-ranked matches rather than arbitrary
    /// ones. A common short word such as "by" can match many titles, and only the top 50 by score
    /// and then title come back. AllEntries returns the same index without this cap.
    /// </summary>
    private const int MaxSearchResults = 50;

    /// <summary>
    /// Stays null until the first BuildSearchIndex call and then holds the flattened index for the
    /// life of the instance. The source lists are get-only and assigned once in the constructor, so
    /// nothing ever needs to clear or rebuild this cache.
    /// </summary>
    private IReadOnlyList<KnowledgeBaseArticle>? _searchIndex;

    // ── Structured reference data ────────────────────────────────────────────
    // These back the dedicated list tabs (Components / ASR Rules / Troubleshooting).
    // Keeping them as typed lists - rather than a single denormalised list - lets each
    // tab bind a proper columnar DataGrid instead of a two-pane reader.
    public IReadOnlyList<MdeComponentInfo> Components { get; }
    /// <summary>
    /// Each rule's GUID is put into both Tags and Content when the index is built. Pasting the GUID
    /// from a block or audit event therefore finds the rule. Lowercasing the query does no harm
    /// here: a 36-character term is matched as a case-insensitive substring against the uppercase
    /// GUID.
    /// </summary>
    public IReadOnlyList<AsrRuleInfo> AsrRules { get; }
    /// <summary>
    /// In the index a scenario's Symptoms become its Summary, worth 3 points per term. Causes,
    /// diagnostic steps and solutions are merged into Content, worth 1 point. Scenarios carry no
    /// Url and are tagged only "troubleshooting" and "scenario".
    /// </summary>
    public IReadOnlyList<TroubleshootingScenario> Scenarios { get; }

    /// <summary>
    /// Editorial find-this-when-you-need-it articles rather than reference rows.
    /// Surfaced through the same search box as everything else, but kept in their
    /// own list so the reference tabs stay purely structured.
    /// </summary>
    public IReadOnlyList<KnowledgeBaseArticle> Articles { get; }

    /// <summary>
    /// The curated hunting query set. This is also what the Defender KQL tab loads, so
    /// the tab and the Knowledge Base can never drift apart - there is one source of truth.
    /// </summary>
    public IReadOnlyList<KqlQuery> KqlQueries { get; }

    /// <summary>
    /// Conceptual explanations of WDAC policy design, carried into Knowledge Base search.
    /// These are the non-obvious parts important for real-world configuration: base versus
    /// supplemental policies, Allow versus Deny rules, audit versus enforce mode, and signing.
    /// </summary>
    public IReadOnlyList<AppControlConcept> AppControlConcepts { get; }

    /// <summary>
    /// WDAC policy rule options with recommendations, which are vital for safe
    /// policy rollout and preventing driver lockouts or WDAC bypasses.
    /// </summary>
    public IReadOnlyList<WdacPolicyOption> PolicyOptions { get; }

    /// <summary>
    /// Windows Event Viewer Event IDs most relevant to Defender for Endpoint,
    /// Defender Antivirus, App Control (WDAC), and Windows Firewall. These let a
    /// troubleshooter jump from an event code to the relevant guidance.
    /// </summary>
    public IReadOnlyList<MdeEventIdInfo> EventIds { get; }

    /// <summary>
    /// Each builder is static and returns a new list, so every instance gets its own copies of the
    /// data. The search index is not built here. It is built on the first Search or AllEntries
    /// call, and by then every list below has been assigned.
    /// </summary>
    public MdeKnowledgeBase()
    {
        // No builder reads another builder's output, so these eight assignments can run in any
        // order. The order that affects results is the fixed flattening order in BuildSearchIndex.
        // Its entries go into the stable sort in that order, so when two entries have the same
        // score and the same title, the one flattened earlier comes first.
        Components = InitializeComponents();
        AsrRules = InitializeAsrRules();
        Scenarios = InitializeScenarios();
        Articles = InitializeArticles();
        KqlQueries = InitializeKqlQueries();
        AppControlConcepts = InitializeAppControlConcepts();
        PolicyOptions = InitializePolicyOptions();
        // EventIds can hold the same number under two logs: 2003 appears once for the antivirus
        // log and once for the firewall log. BuildSearchIndex therefore puts Source into both
        // Category and Tags, so the two entries differ by more than their title text.
        EventIds = InitializeEventIds();
    }

    /// <summary>
    /// Returns an empty array for blank input or when no usable term is left. Otherwise it scores
    /// every indexed entry against the terms, keeps only positive scores and sorts by score
    /// descending, then by title with an ordinal case-insensitive comparison. The first 50 are
    /// copied into a new list. Example: "tamper protection" ranks the Tamper Protection component
    /// at 22. Each term gives 10 from the title and 1 from content, and neither term appears in its
    /// summary.
    /// </summary>
    public IReadOnlyList<KnowledgeBaseArticle> Search(string query)
    {
        // Null, empty and whitespace-only queries return here, before the index is built. A first
        // call with a blank query therefore does not populate the cache.
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<KnowledgeBaseArticle>();

        // Only the space character separates terms, so a tab or a punctuation mark stays inside a
        // term: "wdac?" is searched with its question mark. RemoveEmptyEntries absorbs runs of
        // spaces. Single-character terms are dropped, so "option 3" searches for "option" alone.
        // Repeated terms are kept, so "asr asr" counts every match twice.
        var terms = query.ToLowerInvariant()
                         .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                         .Where(t => t.Length >= 2)
                         .ToArray();

        // Reached when every term was one character long, for example "a b". Returning here avoids
        // scoring the whole index with an empty term list, which would give every entry 0 and
        // return nothing anyway.
        if (terms.Length == 0)
            return Array.Empty<KnowledgeBaseArticle>();

        // Each entry's score is computed once and carried in the tuple, so sorting does not call
        // ScoreMatch again. OrderByDescending and ThenBy are stable, so entries tied on both score
        // and case-insensitive title keep their index order. ToList runs the whole pipeline before
        // returning.
        return BuildSearchIndex()
            .Select(a => (Article: a, Score: ScoreMatch(a, terms)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Article.Title, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Article)
            .Take(MaxSearchResults)
            .ToList();
    }

    /// <summary>
    /// Adds up weights for every term: title 10, any tag 5, summary 3, content 1. The content
    /// weight applies only to terms of three or more characters. Each field counts at most once per
    /// term, so one term can add at most 19. Category, Url and NavigateTo are never scored.
    /// Example: "ransomware" hits the title, the "Ransomware" category tag, the summary and an
    /// attack-scenario line of the ransomware ASR rule, for 19.
    /// </summary>
    private static int ScoreMatch(KnowledgeBaseArticle a, string[] terms)
    {
        int s = 0;
        // Terms are scored independently and the weights are summed, so term order does not change
        // the result. A duplicated term adds its weights twice.
        foreach (var t in terms)
        {
            // Titles carry the highest weight. Example: "wmi" adds 10 to both the WMI-persistence
            // rule and the PsExec/WMI rule. Each also gets 3 from its summary and 1 from content,
            // and at 14 apiece they fall back to title order: "Block persistence..." sorts before
            // "Block process...".
            if (MatchesTerm(a.Title, t)) s += 10;
            // Any stops at the first matching tag, so a term that matches several tags still adds
            // only 5. The tags "tamper protection" and "tamperprotection" both contain "tamper",
            // yet that term adds 5 once. Null entries inside Tags, such as a missing ASR category
            // or KQL table, reach MatchesTerm, which returns false for them.
            if (a.Tags.Any(tag => MatchesTerm(tag, t))) s += 5;
            // Summary holds the record's description, a scenario's symptoms or an event's
            // description, depending on the source list. Example: "rtp" does not appear in the
            // title "Real-time protection keeps turning off", but the symptoms "RTP toggles off"
            // add 3.
            if (MatchesTerm(a.Summary, t)) s += 3;
            // Two-letter terms never reach Content. "e5" scores 18 on the licensing article
            // through its title, the "e5" tag and the summary, but nothing from its long body.
            // Likewise "dc" finds nothing in a scenario whose content mentions "DC schema".
            if (t.Length >= 3 && MatchesTerm(a.Content, t)) s++;
        }
        // A result of 0 means no field matched any term. Search filters those entries out, so a
        // result never includes an entry with no match.
        return s;
    }

    /// <summary>
    /// Short terms are matched as whole words so that "av" and "mp" do not match
    /// through "avenue" and "tamper". Longer terms keep substring semantics so
    /// "tamper" still finds "Tamper Protection".
    /// The 3-character content rule above makes this low impact; it is here for titles
    /// and tags where the ranking weight is 10 and 5.
    /// </summary>
    private static bool MatchesTerm(string? haystack, string term)
    {
        // A null or empty haystack returns false, which lets callers pass optional fields straight
        // through. Examples are a record's missing category or table inside a Tags array, or a
        // null Summary.
        if (string.IsNullOrEmpty(haystack))
            return false;

        // Terms of four or more characters match as case-insensitive substrings. "script"
        // therefore also hits "JavaScript" and "VBScript", "signed" hits "Unsigned", and "sense"
        // hits "sensor". Both script ASR rules score 19 for "script", and "Block execution..."
        // sorts ahead of "Block JavaScript...".
        if (term.Length >= 4)
            return haystack.Contains(term, StringComparison.OrdinalIgnoreCase);

        // Two- and three-character terms must stand alone between word boundaries. "api" matches
        // the title "Win32 API calls" but not "Win32 APIs", because the trailing "s" is a word
        // character. "10" finds "Event 10" and "Option 10" but not "Event 1001" or "Event 2010".
        // Regex.Escape makes characters such as "." in a term match literally. The IgnoreCase
        // option keeps the lowercased term matching uppercase text such as "ASR".
        return Regex.IsMatch(haystack, @"\b" + Regex.Escape(term) + @"\b",
                             RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Every searchable entry in one flat list.
    ///
    /// This is the same flattening <see cref="Search"/> runs against, exposed read-only so
    /// the AI assistant can be grounded in the full knowledge base rather than a hand-picked
    /// subset. The index is built once and cached: AI context is assembled on every message.
    /// </summary>
    public IReadOnlyList<KnowledgeBaseArticle> AllEntries => BuildSearchIndex();

    /// <summary>
    /// Converts each typed record into a KnowledgeBaseArticle with a fixed mapping. Name or Title
    /// goes to Title, and the description to Summary. JoinSearchText merges the remaining string
    /// arrays into Content, and a hand-picked list becomes Tags. NavigateTo holds the key of the
    /// tab that shows the record. Articles are added first, then components, ASR rules, scenarios,
    /// KQL queries, concepts, policy options and events. That order decides how exact ties come
    /// out.
    /// </summary>
    private IReadOnlyList<KnowledgeBaseArticle> BuildSearchIndex()
    {
        // Every call after the first returns the cached list, so Search and AllEntries do not
        // rebuild the index each time.
        if (_searchIndex != null) return _searchIndex;

        // Built locally and assigned to the cache only after every source list has been added, so
        // the cache never holds a partial index.
        var all = new List<KnowledgeBaseArticle>();
        // Articles go in unchanged because they are already KnowledgeBaseArticle records with
        // hand-written tags. Tags are the only way spelling variants meet: no stemming is done, so
        // "licence" and "license" both have to be listed for either query to hit the tag.
        all.AddRange(Articles);

        // A blank component category falls back to "Component", and a blank Url becomes null.
        // JoinSearchText drops null or blank strings and joins the rest with two spaces. For
        // example, parts {"a", "", null} and {"b"} give "a  b". The only tag is "component", so a
        // component ranks mostly through its title. "asr" scores 11 on the ASR component (title
        // 10, content 1) but only 5 on each ASR rule, where it matches just the "asr" tag.
        all.AddRange(Components.Select(c => new KnowledgeBaseArticle
        {
            Title = c.Name,
            Summary = c.Description,
            Category = string.IsNullOrWhiteSpace(c.Category) ? "Component" : c.Category,
            Content = JoinSearchText(c.Benefits, c.Requirements, c.ConfigurationMethods),
            Tags = new[] { "component" },
            Url = string.IsNullOrWhiteSpace(c.LearnMoreUrl) ? null : c.LearnMoreUrl,
            NavigateTo = "Components"
        }));

        // The category is prefixed, for example "ASR Rule - Driver", and repeated as a tag so a
        // category word scores 5. The GUID goes into Content through a one-element array and also
        // into Tags. A query with the full GUID therefore scores 5 from the tag plus 1 from
        // content.
        all.AddRange(AsrRules.Select(r => new KnowledgeBaseArticle
        {
            Title = r.Name,
            Summary = r.Description,
            Category = string.IsNullOrWhiteSpace(r.Category) ? "ASR Rule" : $"ASR Rule - {r.Category}",
            Content = JoinSearchText(r.AttackScenarios, r.PotentialImpact, new[] { r.RuleGuid }),
            Tags = new[] { "asr", r.RuleGuid, r.Category },
            Url = string.IsNullOrWhiteSpace(r.LearnMoreUrl) ? null : r.LearnMoreUrl,
            NavigateTo = "ASR Rules"
        }));

        // Every scenario gets the same Category and the same two tags, so its ranking comes from
        // its title (10), symptoms (3) and the merged causes, steps and solutions (1). The
        // "Troubleshooting" key is also used by the threat-response article.
        all.AddRange(Scenarios.Select(s => new KnowledgeBaseArticle
        {
            Title = s.Title,
            Summary = s.Symptoms,
            Category = "Troubleshooting",
            Content = JoinSearchText(s.PossibleCauses, s.DiagnosticSteps, s.Solutions),
            Tags = new[] { "troubleshooting", "scenario" },
            NavigateTo = "Troubleshooting"
        }));

        // The full query text is the Content, so a KQL operator or column name of three or more
        // characters, such as "arg_max", adds 1. The table name is a tag. Queries carry no Url.
        all.AddRange(KqlQueries.Select(q => new KnowledgeBaseArticle
        {
            Title = q.Name,
            Summary = q.Description,
            Category = string.IsNullOrWhiteSpace(q.Category) ? "KQL Query" : $"KQL - {q.Category}",
            Content = q.Query,
            // The Table is searchable too, so "AlertEvidence query" finds the alert-correlation
            // queries - that is how an admin user actually thinks about the hunting library.
            Tags = new[] { "kql", "hunting", "query", q.Table, q.Category },
            NavigateTo = "Defender KQL"
        }));

        // A blank concept category falls back to "Application Control". LearnMoreUrl is passed
        // through without the blank-to-null check the component and rule mappings use. The
        // "Application Control/Concepts" key has the same Page/Section form as the article keys.
        all.AddRange(AppControlConcepts.Select(c => new KnowledgeBaseArticle
        {
            Title = c.Name,
            Summary = c.Summary,
            Category = string.IsNullOrWhiteSpace(c.Category) ? "Application Control" : c.Category,
            Content = JoinSearchText(c.Details, c.BestPractices),
            Tags = new[] { "app control", "wdac", "concept" },
            Url = c.LearnMoreUrl,
            // Points at the concepts reference, not the builder.
            NavigateTo = "Application Control/Concepts"
        }));

        // The title is composed as "Option 17: Enabled:Allow Supplemental Policies", so "17" adds
        // 10 from the title and 5 from the number tag. Single-digit option numbers also become
        // tags, but a one-character query term is dropped before scoring, so "3" alone never
        // reaches them. All four text fields are passed to JoinSearchText as one array.
        all.AddRange(PolicyOptions.Select(o => new KnowledgeBaseArticle
        {
            Title = $"Option {o.OptionNumber}: {o.Name}",
            Summary = o.Description,
            Category = "WDAC Policy Rule Option",
            Content = JoinSearchText(new[] { o.Recommendation, o.Example, o.PowerShellSet, o.PowerShellRemove }),
            Tags = new[] { "wdac", "policy option", o.OptionNumber.ToString(), o.RecommendationLevel },
            // Policy Rule Options are rows inside the App Control page's accordion, not a page
            // of their own.
            NavigateTo = "Application Control/Policy Rule Options"
        }));

        // The title reads like "Event 1121 - ASR rule BLOCKED an event". Source and Severity
        // appear in both Tags and Content, so "critical" adds 5 and 1 to each critical event.
        // "event id" splits into "event" and "id"; "id" matches the "event id" tag as a whole
        // word, so every event entry gains 5 for it.
        all.AddRange(EventIds.Select(e => new KnowledgeBaseArticle
        {
            Title = $"Event {e.EventId} - {e.Title}",
            Summary = e.Description,
            Category = string.IsNullOrWhiteSpace(e.Source) ? "Event ID" : $"Event ID - {e.Source}",
            Content = JoinSearchText(new[] { e.RecommendedAction, e.LogName, e.Source, e.Severity }),
            Tags = new[] { e.EventId.ToString(), "event id", e.Source, e.Severity },
            Url = string.IsNullOrWhiteSpace(e.LearnMoreUrl) ? null : e.LearnMoreUrl,
            NavigateTo = "Event IDs"
        }));

        // Assigned only after every AddRange has finished, so a later call never sees a half-built
        // list.
        _searchIndex = all;
        // Returns the cached field rather than the local list, so this first caller gets the same
        // list object that later callers receive.
        return _searchIndex;
    }

    // ── Component catalogue ─────────────────────────────────────────────────
    private static List<MdeComponentInfo> InitializeComponents()
    {
        // Each component becomes one search entry tagged "component". Benefits, Requirements and
        // ConfigurationMethods are merged into its content, so cmdlet names and Group Policy paths
        // in those arrays score only 1 point. IconGlyph is not indexed.
        var components = new List<MdeComponentInfo>();

        // "real-time" scores 11 here: 10 from the title and 1 from the Group Policy path in
        // ConfigurationMethods. The description never uses that word. "rtp" does not find this
        // entry at all, because no field contains it as a whole word.
        components.Add(new MdeComponentInfo
        {
            Name = "Real-Time Protection",
            Description = "Continuously monitors files, processes, and registry for threats. Scans files as they are accessed, modified, or executed.",
            Category = "Core Protection",
            Benefits = new[]
            {
                "Immediate threat detection and blocking",
                "Protection against zero-day attacks",
                "Low performance impact with cloud assistance",
                "Automatic remediation of detected threats"
            },
            Requirements = new[]
            {
                "Windows Defender Antivirus enabled",
                "Windows Security service running",
                "Sufficient disk space for definitions"
            },
            ConfigurationMethods = new[]
            {
                "Windows Security app",
                "GP: Computer Configuration > Admin Templates > Windows Components > Microsoft Defender Antivirus > Real-time Protection",
                "PowerShell: Set-MpPreference -DisableRealtimeMonitoring $false",
                "Microsoft Intune"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/configure-real-time-protection-microsoft-defender-antivirus",
            IconGlyph = "ShieldCheckmark24"
        });

        // "maps" is four characters, so it is matched as a substring. The "(MAPS)" title gives 10
        // and the content adds 1, even though three content lines contain it. The summary does not
        // mention it, so the total is 11. The "Core Protection" category adds nothing because
        // Category is not scored.
        components.Add(new MdeComponentInfo
        {
            Name = "Cloud-Delivered Protection (MAPS)",
            Description = "Uses Microsoft cloud intelligence to provide rapid identification of new and emerging threats. Enables Block at First Sight for unknown files.",
            Category = "Core Protection",
            Benefits = new[]
            {
                "Access to Microsoft's global threat intelligence",
                "Block at First Sight stops new malware instantly",
                "Reduced false positives through cloud analysis",
                "Protection against polymorphic malware"
            },
            Requirements = new[]
            {
                "Internet connectivity to Microsoft cloud",
                "MAPS reporting enabled",
                "Sample submission configured"
            },
            ConfigurationMethods = new[]
            {
                "PowerShell: Set-MpPreference -MAPSReporting Advanced",
                "PowerShell: Set-MpPreference -SubmitSamplesConsent SendAllSamples",
                "Group Policy: Configure the 'Join Microsoft MAPS' setting",
                "Microsoft Intune"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/cloud-protection-microsoft-defender-antivirus",
            IconGlyph = "Cloud24"
        });

        // "tamper protection" scores 22. "tamper" takes 10 from the title and 1 from the Windows
        // Security path in ConfigurationMethods. "protection" takes 10 from the title and 1 from
        // the first Benefits line. The summary contains neither term.
        components.Add(new MdeComponentInfo
        {
            Name = "Tamper Protection",
            Description = "Prevents unauthorized changes to important security settings. Locks down Microsoft Defender Antivirus settings so they can't be disabled by malware or bad actors.",
            Category = "Core Protection",
            Benefits = new[]
            {
                "Prevents malware from disabling protection",
                "Protects security settings from unauthorized changes",
                "Works even against admin-level attacks",
                "Centrally managed through Microsoft 365 Defender"
            },
            Requirements = new[]
            {
                "Windows 10 version 1903 or later",
                "Microsoft Defender Antivirus as primary AV",
                "For enterprise: Microsoft Defender for Endpoint license"
            },
            ConfigurationMethods = new[]
            {
                "Windows Security app > Virus & threat protection > Tamper Protection",
                "Microsoft Intune (recommended for enterprise)",
                "Microsoft 365 Defender portal"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/prevent-changes-to-security-settings-with-tamper-protection",
            IconGlyph = "LockClosed24"
        });

        // "smartscreen" adds only 3 here, through the summary. The SmartScreen component scores 11
        // (title 10, content 1 from its Requirements line), so it ranks first.
        components.Add(new MdeComponentInfo
        {
            Name = "Network Protection",
            Description = "Blocks connections to malicious domains and IP addresses. Extends SmartScreen protection to all network traffic from any application.",
            Category = "Network Security",
            Benefits = new[]
            {
                "Blocks phishing and malicious websites",
                "Protects against command-and-control traffic",
                "Works with all browsers and applications",
                "Integrates with Microsoft threat intelligence"
            },
            Requirements = new[]
            {
                "Windows 10 version 1709 or later",
                "Microsoft Defender Antivirus enabled",
                "Real-time protection enabled"
            },
            ConfigurationMethods = new[]
            {
                "PowerShell: Set-MpPreference -EnableNetworkProtection Enabled",
                "Group Policy: Network Protection",
                "Microsoft Intune"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/network-protection",
            IconGlyph = "Globe24"
        });

        // "ai" is two letters and is matched as a whole word: 10 from the title and 3 from "local
        // AI agents" in the description. Content is skipped for two-letter terms, giving 13. The
        // "AI Security" category plays no part.
        components.Add(new MdeComponentInfo
        {
            Name = "AI Agent Runtime Protection (Preview)",
            Description = "Detects prompt injection in local AI agents (coding assistants, CLI tools, desktop AI apps) and can audit or block the agent action before it runs. Two methods: agent-native event inspection (Claude Code, Codex CLI, GitHub Copilot CLI) and network inspection for agents without an event interface (not for certificate pinning or HTTP/3). Detections raise a Suspicious AI prompt injection alert; audit mode raises it as Informational.",
            Category = "AI Security",
            Benefits = new[]
            {
                "Stops hidden instructions in files, web pages and tool output from hijacking an agent",
                "Audit mode shows what would be blocked before enforcing",
                "Protected by tamper protection",
                "Alerts correlate into incidents"
            },
            Requirements = new[]
            {
                "Defender for Endpoint Plan 2, Microsoft 365 E5, Agent 365 or E7 license",
                "Antivirus in active mode with real-time protection",
                "Recent platform, engine and security intelligence (4.18.26090 or later platform; Beta Channel during the preview)",
                "A supported local AI agent installed"
            },
            ConfigurationMethods = new[]
            {
                "PowerShell: Set-MpPreference -AiAgentProtection Audit (or Block)",
                "PowerShell: Set-MpPreference -AiAgentNetworkInspection Audit (or Block)",
                "Intune or Defender portal: Microsoft Defender AI agent runtime protection profile (agent events only)",
                "Intune PowerShell platform script (network inspection)"
            },
            LearnMoreUrl = "https://learn.microsoft.com/en-us/defender-endpoint/configure-ai-agent-runtime-protection",
            IconGlyph = "Bot24"
        });

        // "asr" matches "(ASR)" in the title because parentheses are not word characters, and the
        // "Group Policy: ASR Rules" line adds 1. This entry scores 11, above each ASR rule entry,
        // which matches "asr" only through its tag.
        components.Add(new MdeComponentInfo
        {
            Name = "Attack Surface Reduction (ASR)",
            Description = "A set of rules that target specific behaviors commonly used in attacks. Each rule can be set to Block, Audit, or Disabled mode.",
            Category = "Attack Surface Reduction",
            Benefits = new[]
            {
                "Blocks common attack techniques",
                "Reduces entry points for malware",
                "Granular per-rule control",
                "Audit mode for safe testing"
            },
            Requirements = new[]
            {
                "Windows 10 version 1709 or later",
                "Microsoft Defender Antivirus as primary AV",
                "Real-time protection enabled"
            },
            ConfigurationMethods = new[]
            {
                "PowerShell: Set-MpPreference -AttackSurfaceReductionRules_Ids <GUID> -AttackSurfaceReductionRules_Actions Enabled",
                "Microsoft Intune > Endpoint security > Attack surface reduction",
                "Group Policy: ASR Rules"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/overview-attack-surface-reduction",
            IconGlyph = "Shield24"
        });

        // "usb" scores only 1 here, from the Benefits line about USB exfiltration. The USB ASR
        // rule scores 14 through its title, summary and content, so it ranks above this component.
        components.Add(new MdeComponentInfo
        {
            Name = "Device Control",
            Description = "Controls access to removable storage, peripherals, printers, and portable devices via policy rules and device groups.",
            Category = "Device Security",
            Benefits = new[]
            {
                "Prevent data exfiltration via USB",
                "Control peripheral access granularly",
                "Audit removable media usage",
                "Policy-based printer control"
            },
            Requirements = new[]
            {
                "Windows 10/11 with Microsoft Defender",
                "Intune or Group Policy for policy delivery",
                "Device Control enabled in Defender settings"
            },
            ConfigurationMethods = new[]
            {
                "Microsoft Intune Device Control profiles",
                "Group Policy: Device Installation Restrictions",
                "Defender CSP: DeviceControl policies (XML)"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/device-control-overview",
            IconGlyph = "UsbStick24"
        });

        // "wdac" hits the title (10) and the "WDAC Wizard" configuration line (1), for 11. The
        // concepts list also carries a "wdac" tag, so concept entries with WDAC in the title score
        // higher.
        components.Add(new MdeComponentInfo
        {
            Name = "Application Control (WDAC)",
            Description = "Software-based security layer that enforces an explicit list of software allowed to run. Only trusted code can execute on the device.",
            Category = "Application Control",
            Benefits = new[]
            {
                "Prevents execution of unauthorized applications",
                "Kernel-level enforcement that cannot be bypassed",
                "Protects against fileless malware and script attacks",
                "Supports supplemental policies for flexibility"
            },
            Requirements = new[]
            {
                "Windows 10 Enterprise/Education or Windows 11",
                "Windows Server 2016 or later",
                "UEFI with Secure Boot (for highest protection)"
            },
            ConfigurationMethods = new[]
            {
                "PowerShell: New-CIPolicy, Set-RuleOption, ConvertFrom-CIPolicy",
                "WDAC Wizard (GUI tool from Microsoft)",
                "Microsoft Intune ApplicationControl CSP",
                "Group Policy deployment"
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/wdac",
            IconGlyph = "ShieldLock24"
        });

        // In "detection & response" the "&" is a one-character term and is dropped, so only the
        // two words are scored. "edr" scores 10 here from the title alone.
        components.Add(new MdeComponentInfo
        {
            Name = "Endpoint Detection & Response (EDR)",
            Description = "Advanced threat detection that monitors endpoint behavior for sophisticated attacks and provides investigation and response capabilities.",
            Category = "Advanced Protection",
            Benefits = new[]
            {
                "Detects advanced persistent threats",
                "Provides timeline-based investigation",
                "Automated investigation and remediation",
                "Threat hunting capabilities"
            },
            Requirements = new[]
            {
                "Microsoft Defender for Endpoint Plan 2 license",
                "Windows 10/11 Enterprise or Windows Server",
                "Sense service running and onboarded"
            },
            ConfigurationMethods = new[]
            {
                "Microsoft 365 Defender portal onboarding",
                "Microsoft Intune",
                "Group Policy",
                "Local script"
            },
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/overview-endpoint-detection-response",
            IconGlyph = "Search24"
        });

        // Shares IconGlyph "Globe24" with Network Protection. That has no effect on search because
        // icons are not indexed.
        components.Add(new MdeComponentInfo
        {
            Name = "Microsoft Defender SmartScreen",
            Description = "Protects against phishing, malware sites, and malicious downloads. Provides reputation-based protection for web content.",
            Category = "Web Protection",
            Benefits = new[]
            {
                "Blocks known malicious websites",
                "Warns about suspicious downloads",
                "Protects against phishing attacks",
                "Application reputation checking"
            },
            Requirements = new[]
            {
                "Microsoft Edge or Windows applications",
                "Internet connectivity",
                "SmartScreen enabled in settings"
            },
            ConfigurationMethods = new[]
            {
                "Windows Security > App & browser control",
                "Microsoft Edge settings",
                "Group Policy",
                "Microsoft Intune"
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/threat-protection/microsoft-defender-smartscreen/microsoft-defender-smartscreen-overview",
            IconGlyph = "Globe24"
        });

        // The component list is stored as the Components property and is read again only when the
        // index is built.
        return components;
    }

    // ── ASR rule catalogue ───────────────────────────────────────────────────
    private static List<AsrRuleInfo> InitializeAsrRules()
    {
        // Each rule's Name is its title, and the GUID and Category become tags. AttackScenarios
        // and PotentialImpact go to content. RecommendedForEnterprise is not indexed, so searching
        // "recommended" does not separate recommended rules from the rest.
        var rules = new List<AsrRuleInfo>();

        // "driver" scores 19: title "drivers" 10, the "Driver" category tag 5, summary 3 and
        // content 1. "byovd" appears only in an attack-scenario line, so it adds 1 here and 1 to
        // policy option 2, whose recommendation also uses it.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "56A863A9-875E-4185-98A7-B882C64B5CE5",
            Name = "Block abuse of exploited vulnerable signed drivers",
            Description = "Prevents an application from writing a vulnerable signed driver to disk. Vulnerable signed drivers can be exploited to gain kernel-level access.",
            Category = "Driver",
            AttackScenarios = new[]
            {
                "Kernel-level exploitation via vulnerable drivers",
                "Privilege escalation attacks",
                "BYOVD (Bring Your Own Vulnerable Driver) attacks"
            },
            PotentialImpact = new[]
            {
                "May block some legitimate but vulnerable drivers",
                "Could affect certain hardware installations"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-abuse-of-exploited-vulnerable-signed-drivers"
        });

        // "pdf" is matched as a whole word. It is absent from the title, but the "PDF" category
        // tag gives 5, the summary 3, and "PDF-based malware" 1, because the hyphen is a word
        // boundary. Total 9.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "7674BA52-37EB-4A4F-A9A1-F0F9A1619A2C",
            Name = "Block Adobe Reader from creating child processes",
            Description = "Prevents Adobe Reader from creating child processes, blocking malware that exploits PDF vulnerabilities.",
            Category = "PDF",
            AttackScenarios = new[]
            {
                "PDF-based malware",
                "Adobe Reader exploitation",
                "Document-based payload delivery"
            },
            PotentialImpact = new[]
            {
                "May affect some PDF workflows",
                "Could impact PDF printing in some scenarios"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-adobe-reader-from-creating-child-processes"
        });

        // Five rules share the "Office" category. For "office", three of them (this one, the
        // executable-content rule and the code-injection rule) score 19. The Win32 macro rule
        // scores 18, and the communication-app rule scores 15 because its summary and content
        // never say Office. The three tied rules fall back to title order.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "D4F940AB-401B-4EFC-AADC-AD5F3C50688A",
            Name = "Block all Office applications from creating child processes",
            Description = "Prevents Office apps from creating child processes, blocking malware that uses Office as a launch pad.",
            Category = "Office",
            AttackScenarios = new[]
            {
                "Macro-based malware",
                "Office exploitation chains",
                "Document-based attack delivery"
            },
            PotentialImpact = new[]
            {
                "May affect some Office add-ins",
                "Could impact certain automation workflows"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-all-office-applications-from-creating-child-processes"
        });

        // "lsass" scores 13: 10 from the title and 3 from "(lsass.exe)" in the description.
        // "credential" scores 19, because it also hits the "Credential" category tag and the
        // "stolen credentials" scenario line.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2",
            Name = "Block credential stealing from LSASS",
            Description = "Blocks attempts to steal credentials from the Local Security Authority Subsystem Service (lsass.exe).",
            Category = "Credential",
            AttackScenarios = new[]
            {
                "Credential dumping (Mimikatz-style)",
                "Pass-the-hash attacks",
                "Lateral movement via stolen credentials"
            },
            PotentialImpact = new[]
            {
                "Minimal impact for most environments",
                "May affect some security scanning tools"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-credential-stealing-from-the-windows-local-security-authority-subsystem"
        });

        // "email" hits every scored field once, for 19. The title counts once even though both
        // "email" and "webmail" contain the term.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "BE9BA2D9-53EA-4CDC-84E5-9B1EEEE46550",
            Name = "Block executable content from email client and webmail",
            Description = "Blocks executable files from being launched from email clients like Outlook.",
            Category = "Email",
            AttackScenarios = new[]
            {
                "Malicious email attachments",
                "Phishing with executable payloads"
            },
            PotentialImpact = new[]
            {
                "Users cannot run executables directly from email",
                "Minimal impact with proper user training"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-executable-content-from-email-client-and-webmail"
        });

        // Marked RecommendedForEnterprise = false, which search does not see. "prevalence" reaches
        // this rule only through its description, for 3.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "01443614-CD74-433A-B99E-2ECDC07BFC25",
            Name = "Block executable files from running unless they meet criteria",
            Description = "Blocks executable files from running unless they meet prevalence, age, or trusted list criteria.",
            Category = "Execution",
            AttackScenarios = new[]
            {
                "Unknown malware execution",
                "First-seen executable threats",
                "Newly compiled attack tools"
            },
            PotentialImpact = new[]
            {
                "May block new or uncommon legitimate software",
                "Requires cloud connectivity for reputation checks"
            },
            RecommendedForEnterprise = false,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-executable-files-from-running-unless-they-meet-a-prevalence-age-or-trusted-list-criterion"
        });

        // "script" scores 19 here and on the JavaScript/VBScript rule. Both share the "Script"
        // tag, and substring matching catches "scripts" in this title and "VBScript" in the other.
        // The tie is broken by title: "Block execution..." sorts before "Block JavaScript...".
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "5BEB7EFE-FD9A-4556-801D-275E5FFC04CC",
            Name = "Block execution of potentially obfuscated scripts",
            Description = "Detects and blocks scripts that appear to be obfuscated, a common malware technique.",
            Category = "Script",
            AttackScenarios = new[]
            {
                "Obfuscated PowerShell attacks",
                "Encoded JavaScript malware",
                "Script-based downloaders"
            },
            PotentialImpact = new[]
            {
                "May block some legitimate obfuscated scripts",
                "Could affect some software installers"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-execution-of-potentially-obfuscated-scripts"
        });

        // "vba" is matched as a whole word, so this rule's "VBScript" never counts for it. The
        // same term scores 1 on the executable-content rule ("VBA payload generation") and 3 on
        // the Win32 macro rule ("Office VBA macros" in its summary).
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "D3E037E1-3EB8-44C8-A917-57927947596D",
            Name = "Block JavaScript or VBScript from launching downloaded executable content",
            Description = "Prevents scripts from launching executables they've downloaded.",
            Category = "Script",
            AttackScenarios = new[]
            {
                "Drive-by downloads",
                "Script-based malware delivery",
                "Browser exploitation"
            },
            PotentialImpact = new[]
            {
                "May affect some legitimate web applications",
                "Could impact software update mechanisms"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-javascript-or-vbscript-from-launching-downloaded-executable-content"
        });

        // One of the five "Office"-tagged rules. Its summary and the "Office-based malware
        // creation" line give it the full 19 for "office", along with the child-process and
        // injection rules.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "3B576869-A4EC-4529-8536-B80A7769E899",
            Name = "Block Office applications from creating executable content",
            Description = "Prevents Office applications from creating executable content on disk.",
            Category = "Office",
            AttackScenarios = new[]
            {
                "Macro droppers",
                "Office-based malware creation",
                "VBA payload generation"
            },
            PotentialImpact = new[]
            {
                "May affect some Office macros that create files",
                "Could impact certain document workflows"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-office-applications-from-creating-executable-content"
        });

        // Substring matching makes the word stem decide the result. "inject" hits "injecting" in
        // the title and summary and "injection" in content, for 14. "injection" appears only in
        // content, for 1.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "75668C1F-73B5-4CF0-BB93-3ECF5CB7CC84",
            Name = "Block Office applications from injecting code into other processes",
            Description = "Prevents Office applications from injecting code into other processes.",
            Category = "Office",
            AttackScenarios = new[]
            {
                "Process injection attacks",
                "Code injection from malicious macros",
                "Memory-based attacks"
            },
            PotentialImpact = new[]
            {
                "May affect some Office add-ins",
                "Could impact certain automation tools"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-office-applications-from-injecting-code-into-other-processes"
        });

        // This rule and two other ASR rules use "creating child processes" in both title and
        // summary, so "child" scores 13 on each. Among themselves they sort by case-insensitive
        // title. "office" reaches this rule only through its title and tag, for 15.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "26190899-1602-49E8-8B27-EB1D0A1CE869",
            Name = "Block Office communication application from creating child processes",
            Description = "Prevents Outlook from creating child processes, while still allowing legitimate communication functions.",
            Category = "Office",
            AttackScenarios = new[]
            {
                "Outlook-based malware delivery",
                "Email exploitation attacks",
                "Macro-based attacks via Outlook"
            },
            PotentialImpact = new[]
            {
                "May affect some Outlook plugins",
                "Could impact third-party email integrations"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-office-communication-application-from-creating-child-processes"
        });

        // "wmi" scores 14 here: title 10, summary 3, and "WMI-based backdoors" 1, with the hyphen
        // acting as a boundary. The PsExec/WMI rule ties at 14, and "persistence" sorts before
        // "process".
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "E6DB77E5-3DF2-4CF1-B95A-636979351E5B",
            Name = "Block persistence through WMI event subscription",
            Description = "Prevents malware from using WMI to attain persistence on a device.",
            Category = "Persistence",
            AttackScenarios = new[]
            {
                "Fileless malware persistence",
                "WMI-based backdoors",
                "Advanced persistent threats"
            },
            PotentialImpact = new[]
            {
                "May affect legitimate WMI subscriptions",
                "Could impact some monitoring tools"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-persistence-through-wmi-event-subscription"
        });

        // RecommendedForEnterprise is false here as well. "psexec" is a six-character
        // case-insensitive substring, so it matches both "PSExec" in the title and "PsExec" in the
        // summary and content, for 14.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "D1E49AAC-8F56-4280-B9BA-993A6D77406C",
            Name = "Block process creations originating from PSExec and WMI commands",
            Description = "Blocks processes created through PsExec and WMI.",
            Category = "Lateral Movement",
            AttackScenarios = new[]
            {
                "PsExec-based lateral movement",
                "WMI-based remote execution",
                "Admin tool abuse"
            },
            PotentialImpact = new[]
            {
                "May affect legitimate remote administration",
                "Could impact SCCM and other management tools"
            },
            RecommendedForEnterprise = false,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-process-creations-originating-from-psexec-and-wmi-commands"
        });

        // The "Removable Media" category becomes a tag. "removable" therefore scores 6 (tag 5,
        // content 1), even though the title and summary say "USB" instead.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "B2B3F03D-6A65-4F7B-A9C7-1C7EF74A9BA4",
            Name = "Block untrusted and unsigned processes that run from USB",
            Description = "Blocks execution of unsigned and untrusted executable files from USB drives.",
            Category = "Removable Media",
            AttackScenarios = new[]
            {
                "USB-based malware spread",
                "Autorun attacks",
                "Removable media exploitation"
            },
            PotentialImpact = new[]
            {
                "May block legitimate portable applications from USB",
                "Could affect USB-based tools"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-untrusted-and-unsigned-processes-that-run-from-usb"
        });

        // "win32" matches the title as a substring. The three-letter "api" matches "API" in the
        // title and "API abuse" in content but not "APIs" in the summary, for 11.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "92E97FA1-2EDF-4476-BDD6-9DD0B4DDDC7B",
            Name = "Block Win32 API calls from Office macros",
            Description = "Blocks Office VBA macros from calling Win32 APIs.",
            Category = "Office",
            AttackScenarios = new[]
            {
                "Macro-based system manipulation",
                "API abuse from malicious documents",
                "Fileless malware via macros"
            },
            PotentialImpact = new[]
            {
                "May affect complex legitimate macros",
                "Could impact certain automation workflows"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-win32-api-calls-from-office-macros"
        });

        // "ransomware" matches the title, the category tag, the summary and "Ransomware file
        // encryption", for the per-term maximum of 19.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "C1DB55AB-C21A-4637-BB3F-A12568109D35",
            Name = "Use advanced protection against ransomware",
            Description = "Provides an extra layer of protection against ransomware using client and cloud heuristics.",
            Category = "Ransomware",
            AttackScenarios = new[]
            {
                "Ransomware file encryption",
                "Crypto-ransomware",
                "File system manipulation attacks"
            },
            PotentialImpact = new[]
            {
                "Minimal impact for most environments",
                "May occasionally flag legitimate file operations"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#use-advanced-protection-against-ransomware"
        });

        // "webshell" scores 10 from the title only, because the summary and content write "web
        // shell". "web shell" scores 18: "web" adds 4 from the summary and content (not the title,
        // where no boundary follows "Web"), and "shell" adds 14 by substring.
        rules.Add(new AsrRuleInfo
        {
            RuleGuid = "A8F5898E-1DC8-49A9-9878-85004B8A61E6",
            Name = "Block Webshell creation for Servers",
            Description = "Blocks creation of web shell scripts on servers.",
            Category = "Server",
            AttackScenarios = new[]
            {
                "Web shell deployment attacks",
                "Post-exploitation persistence",
                "Remote access via web shells"
            },
            PotentialImpact = new[]
            {
                "May affect legitimate web development",
                "Could impact some CMS workflows"
            },
            RecommendedForEnterprise = true,
            LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference#block-webshell-creation-for-servers"
        });

        // The rule list is stored as AsrRules. The DataGrid and the index both read this one list.
        return rules;
    }

    // ── Troubleshooting scenarios ───────────────────────────────────────────
    private static List<TroubleshootingScenario> InitializeScenarios()
    {
        // Each scenario's Symptoms become its search summary. Causes, diagnostic steps and
        // solutions are merged into one content block, so a term in any of them adds 1 point at
        // most.
        var scenarios = new List<TroubleshootingScenario>();

        // "sfc" scores 1 here through the solutions line. Event 5008's recommended action also
        // mentions it and scores the same, so the tie is settled by title: "Event 5008 ..." sorts
        // before "Microsoft Defender Antivirus ...".
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "Microsoft Defender Antivirus won't start",
            Symptoms = "Real-time protection shows as unavailable, Windows Security shows errors",
            PossibleCauses = new[]
            {
                "Third-party antivirus installed",
                "Windows Defender services disabled",
                "Group Policy blocking Defender",
                "Corrupted Windows installation"
            },
            DiagnosticSteps = new[]
            {
                "Check if third-party AV is installed",
                "Run 'Get-MpComputerStatus' in PowerShell",
                "Check Windows Defender services in services.msc",
                "Review Group Policy settings"
            },
            Solutions = new[]
            {
                "Uninstall third-party antivirus",
                "Enable Windows Defender services",
                "Clear conflicting Group Policy settings",
                "Run 'sfc /scannow' to repair Windows"
            }
        });

        // "wsus" appears in a cause, a step and a solution but adds only 1, because Content is one
        // field. The escaped backslashes in the cache path become single backslashes in the stored
        // text.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "Signature updates failing",
            Symptoms = "Definitions are outdated, update attempts fail with errors",
            PossibleCauses = new[]
            {
                "No internet connectivity",
                "Proxy blocking update servers",
                "WSUS misconfiguration",
                "Corrupted update cache"
            },
            DiagnosticSteps = new[]
            {
                "Test connectivity to update URLs",
                "Check proxy configuration",
                "Review WSUS settings",
                "Check Windows Update logs"
            },
            Solutions = new[]
            {
                "Verify internet connectivity",
                "Configure proxy exceptions for Microsoft update URLs",
                "Fix WSUS configuration",
                "Clear update cache: Stop WinDefend, delete files in ProgramData\\Microsoft\\Windows Defender\\Definition Updates, restart service"
            }
        });

        // "rtp" scores 4: 3 from the symptoms and 1 from "disabling RTP" among the causes. The
        // fleet hunting article scores 5 through its "rtp" tag, so it ranks above this scenario.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "Real-time protection keeps turning off",
            Symptoms = "RTP toggles off after enabling, or is grayed out",
            PossibleCauses = new[]
            {
                "Third-party AV installed and registered as primary",
                "Group Policy or Intune policy disabling RTP",
                "Tamper Protection disabled, allowing external changes"
            },
            DiagnosticSteps = new[]
            {
                "Check Policies → MDE Policies for DisableRealtimeMonitoring",
                "Verify no third-party AV via Get-MpComputerStatus",
                "Check Tamper Protection status"
            },
            Solutions = new[]
            {
                "Enable Tamper Protection in Microsoft 365 Defender portal",
                "Check PolicyManager → AllPolicies for DisableRealtimeMonitoring",
                "Remove conflicting third-party antivirus products"
            }
        });

        // "dc" cannot find this scenario. The title has no "DC" word, and content, where "DC
        // schema" sits, is skipped for two-letter terms. In the next scenario "DCv1" has no word
        // boundary after "DC" either.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "Device Control policies not applying",
            Symptoms = "USB devices not being blocked despite policy, no events generated",
            PossibleCauses = new[]
            {
                "Device Control not enabled (DeviceControlState=Disabled)",
                "Policy XML syntax errors or invalid group IDs",
                "Intune policy not synced or conflicting GPO"
            },
            DiagnosticSteps = new[]
            {
                "Check Device Control → Overview for state and rule count",
                "Verify policy XML in Policies → MDE Policies",
                "Check AllPolicies for WinningProvider = MDM vs GPO"
            },
            Solutions = new[]
            {
                "Enable Device Control via Set-MpPreference",
                "Validate XML against the DC schema",
                "Force Intune sync and check for policy conflicts"
            }
        });

        // "false positives" scores 20 from the title alone (10 per term). "1121" adds 1 through
        // the "Review Event ID 1121/1122" step, far below the event entry for 1121.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "ASR rules triggering false positives",
            Symptoms = "Legitimate applications being blocked by ASR rules",
            PossibleCauses = new[]
            {
                "Legitimate application blocked by over-broad ASR rule",
                "ASR exclusions not configured for known line-of-business apps"
            },
            DiagnosticSteps = new[]
            {
                "Check Antivirus → ASR Rules for current state",
                "Review Event ID 1121/1122 in Event Logs",
                "Identify which rule is triggering"
            },
            Solutions = new[]
            {
                "Set rule to Audit mode first, review events",
                "Add per-rule exclusions via Intune or GPO",
                "Use Event ID 1121/1122 to identify blocked processes"
            }
        });

        // "3077" scores 4 here: 3 from the symptoms and 1 from the "3076/3077" step. Event 3077
        // scores 15 through its title and number tag and ranks above.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "WDAC policies blocking legitimate applications",
            Symptoms = "Applications fail to launch, Code Integrity event 3077 logged",
            PossibleCauses = new[]
            {
                "Application not covered by signer or hash rule",
                "Unsigned or self-signed application not in policy"
            },
            DiagnosticSteps = new[]
            {
                "Check App Control → Event Logs for 3076/3077 events",
                "Review WDAC Policies for file rule and signer counts",
                "Inspect the blocked file's signing information"
            },
            Solutions = new[]
            {
                "Deploy in Audit mode first - check for 3076 events",
                "Use the WDAC Wizard to scan the app and create a supplemental policy",
                "Add file hash or signer rules for the legitimate application"
            }
        });

        // "msmpeng" scores 4 here (summary 3, content 1). The MsMpEng article scores 16 (title 10,
        // tag 5, content 1), so the article comes first.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "High performance impact from Defender",
            Symptoms = "System slowdowns, high CPU usage from MsMpEng.exe",
            PossibleCauses = new[]
            {
                "Exclusions not configured for heavy I/O paths",
                "Real-time scanning of build/development directories",
                "Cloud protection timeouts"
            },
            DiagnosticSteps = new[]
            {
                "Check CPU usage of MsMpEng.exe",
                "Review configured exclusions",
                "Check if cloud protection is causing delays"
            },
            Solutions = new[]
            {
                "Add path/process exclusions for development directories",
                "Configure scheduled scans outside peak hours",
                "Ensure cloud connectivity for fast lookups"
            }
        });

        // "tattooing" scores 11 (title 10, content 1). "dcv2" is four characters and is matched as
        // a substring, scoring 11 from the title and content as well.
        scenarios.Add(new TroubleshootingScenario
        {
            Title = "Device Control policy tattooing (DCv1 vs DCv2)",
            Symptoms = "Device Control policies persist on devices after removal from Intune, USB restrictions remain enforced even after policy is unassigned or deleted",
            PossibleCauses = new[]
            {
                "DCv1 (Device Control via Intune > Devices > Configuration > Templates or Custom OMA-URI profiles) writes settings directly into the registry and does NOT remove them when the policy is unassigned - this is known as 'tattooing'",
                "Co-Management is enabled but Intune does not have full authority over the Endpoint Protection workload - MECM may be re-applying stale settings",
                "Multiple conflicting policies (DCv1 and DCv2) are targeting the same device, causing unpredictable enforcement",
                "Device was configured with DCv1 and later migrated to DCv2 without cleaning up the old registry keys"
            },
            DiagnosticSteps = new[]
            {
                "Check 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Policy Manager' PolicyRules and Groups for tattooed registry keys",
                "In Intune, verify whether the policy uses Devices > Configuration (DCv1 - Templates/Custom OMA-URI) or Endpoint Security > Attack Surface Reduction > Device Control (DCv2)",
                "Check Co-Management settings: ensure Endpoint Protection workload slider is set to Intune (not Pilot or ConfigMgr)",
                "Review device compliance and configuration status in Intune to confirm the policy was received and applied",
                "Use 'mdmdiagnosticstool -area DeviceEnrollment;DeviceProvisioning;Autopilot -cab c:\\temp\\diag.cab' to gather MDM diagnostics"
            },
            Solutions = new[]
            {
                "Migrate to DCv2 (Endpoint Security > Attack Surface Reduction > Device Control) - DCv2 properly removes settings when the policy is unassigned",
                "For tattooed DCv1 devices, manually delete the registry keys under HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Policy Manager or deploy a remediation script",
                "If using Co-Management, ensure Intune has FULL authority over the Endpoint Protection workload - partial authority or 'Pilot Intune' can cause settings to persist or conflict",
                "Do NOT mix DCv1 (Configuration Profiles / Custom OMA-URI) and DCv2 (Endpoint Security) policies on the same device - choose one approach and remove the other completely",
                "DCv2 summary: policies are managed through Endpoint Security, support granular XML rules and groups, and are cleanly removed on unassignment - always prefer DCv2 for new deployments"
            }
        });

        return scenarios;
    }

    // ── Editorial knowledge base articles ───────────────────────────────────
    //
    // Content that does not belong as a row in any of the structured tabs. Where an article
    // names a tab or page, NavigateTo carries the key that opens it.
    private static List<KnowledgeBaseArticle> InitializeArticles()
    {
        // Articles enter the index as written, ahead of every converted record. Some set Url, some
        // set NavigateTo with a Page/Section key, and some set neither. Their Tags are hand-picked
        // synonyms, because matching never stems or expands words.
        var articles = new List<KnowledgeBaseArticle>();

        // ── Antivirus, licensing and platforms ──────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "MsMpEng.exe high CPU: how to actually diagnose it",
            Summary = "Performance analyzer names the files and processes costing scan time. A second real-time scanner is the most common cause and the hardest to see.",
            Category = "Antivirus",
            Tags = new[] { "msmpeng", "cpu", "performance", "slow", "memory", "high usage", "antimalware service executable", "tuning", "exclusions", "scan" },
            Content = "MsMpEng.exe is the Microsoft Defender Antivirus service. Sustained high CPU from it is almost always one of four things, and they are worth checking in this order because the cheap checks rule out the expensive ones.  FIRST, A SECOND REAL-TIME SCANNER. Two products with real-time protection on will scan each other's file activity, and each one's scanning generates the file events the other then scans. This is the most common cause of sustained rather than bursty CPU, and it is the hardest to spot from Task Manager because the cost shows up in the Microsoft process while the cause is the third-party one. Defender should be in passive mode when another antivirus is registered and active; if it is in Normal mode alongside another live scanner, that is the answer.  SECOND, A SCAN IN PROGRESS. A full scan is meant to be expensive. Check whether one is running or recently started before treating the load as a fault. ScanAvgCPULoadFactor caps the average load a scheduled scan may use - the default is 50 percent - and ScanOnlyIfIdleEnabled keeps scheduled scans off a machine somebody is using.  THIRD, A WORKLOAD THAT NEEDS EXCLUSIONS. Compilers, package managers, database engines, log writers and virtual machine disk files generate enormous volumes of file events. Before adding anything, note that an exclusion is a permanent hole: it stops Defender inspecting that path for everything, not just for the performance problem. Check what is already excluded first - advice to add exclusions is wrong on a machine that already has hundreds of them, and that is a common state.  FOURTH, MEASURE INSTEAD OF GUESSING. The performance analyzer is the tool for this and almost nobody uses it. It needs platform 4.18.2108.7 or later. Run `New-MpPerformanceRecording -RecordTo <recording.etl>`, reproduce the slowness, press ENTER to stop, then analyse with `Get-MpPerformanceReport -Path <recording.etl> -TopFiles 10 -TopScansPerFile 10`. It reports the top paths, files, processes and file extensions by scan time, so an exclusion can be argued for with evidence rather than added hopefully. From platform 4.18.2206.x the report includes a SkipReason column - Not Skipped, Optimization, or User skipped - which tells you whether an exclusion you already added is actually taking effect. If recording fails with \"Windows Performance Recorder is already recording\", clear it with `wpr -cancel -instancename MSFT_MpPerformanceRecording`.  The analyzer is supported on Windows 10, Windows 11, Server 2016 and later, and Server 2012 R2 when onboarded with the modern unified solution - though 2012 R2 additionally needs the Windows ADK for the Windows Performance Toolkit.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/tune-performance-defender-antivirus"
        });

        // "e5" scores 18: title 10 ("what E5 really buys"), the "e5" tag 5 and the summary 3. The
        // long body is not checked for two-letter terms. The "p1" and "p2" tags are likewise
        // matched as whole words.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Which licence you need for Attack Surface Reduction (ASR) rules, and what E5 really buys",
            Summary = "ASR rules do not require E5. They are a Defender Antivirus feature on every Windows edition; the licence buys central reporting, not enforcement.",
            Category = "Licensing",
            Tags = new[] { "licence", "license", "licensing", "licensed", "sku", "subscription", "e5", "e3", "p1", "p2", "plan 1", "plan 2", "entitlement", "cost", "asr", "attack surface reduction", "requirements", "prerequisites" },
            Content = "The most common licensing misconception in Defender is that attack surface reduction rules need Microsoft 365 E5. They do not.  WHAT IS FREE. ASR rules are a Microsoft Defender Antivirus feature, and they are available on any edition of Windows that includes Defender Antivirus - including Windows 11 Home. You can configure them locally on individual devices with PowerShell at no licensing cost, and on Pro and Enterprise editions you can also use Group Policy. The rules enforce identically regardless of licence: a blocked action is blocked whether or not anybody paid for E5.  WHAT THE LICENCE BUYS. Centralised management, reporting and alerting for ASR rules in Defender for Endpoint require Pro or Enterprise editions of Windows 10 or later, Windows Server 2012 R2 or later, or Azure Local 23H2 or later. Microsoft recommends E5 or an equivalent subscription for the monitoring, analytics and workflow capabilities in Defender for Endpoint and the reporting and configuration surface in the Defender portal. Those advanced management capabilities are not available with Windows Professional or Microsoft 365 E3 alone.  THE PRACTICAL CONSEQUENCE. If you have E3, you can still deploy and enforce ASR rules across an estate using Group Policy or PowerShell, and you can still collect the evidence - the rules write events 1121, 1122, 1125 and 1126 to the Windows Defender operational log on each device. What you lose is the central pane of glass, so you would need Windows Event Forwarding or your own collection to build reporting on top of those events. That is a real cost in effort, but it is not a licensing block on the protection itself.  WHAT ASR DOES REQUIRE, REGARDLESS OF LICENCE. Defender Antivirus must be the primary antivirus and in Active mode - not passive, not EDR-in-block-mode passive, not limited periodic scanning, and not off. Real-time protection must be on. Cloud-delivered protection is required for several rules to work fully and for EDR alerts and user notifications, so the machine must be able to reach the Defender Antivirus cloud service. Platform and engine versions must be no more than two versions behind current. These are the requirements that actually stop ASR working, and they are far more often the problem than the licence is.  SERVERS ARE LICENSED SEPARATELY. Defender for Endpoint Plan 1 and Plan 2 do not include server licences. Servers need Defender for Servers Plan 1 or 2, Defender for Endpoint Server, or the Defender for Business server licence.  NOT ON OTHER PLATFORMS AT ALL. ASR rules are a Windows feature. They do not exist on Linux or macOS devices, even when those devices are fully onboarded to Defender for Endpoint - so no licence enables them there.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/attack-surface-reduction-rules-overview"
        });

        // "devicetvmsecureconfigurationassessment" scores 6 here (tag 5, content 1). Both KQL
        // queries on that table also score 6, through their Table tag and query text, and the tie
        // is settled by title.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Hunting queries for Defender configuration state across the fleet",
            Summary = "How to find every device with tamper protection off, real-time protection disabled or a misconfigured control - the queries Dalvoza cannot answer by reading one machine.",
            Category = "Licensing",
            Tags = new[] { "kql", "kusto", "query", "advanced hunting", "hunting", "fleet", "tenant", "tamper protection", "real-time protection", "rtp", "devicetvmsecureconfigurationassessment", "compliance", "estate", "across devices" },
            Content = "Dalvoza reads one endpoint. Questions of the form 'which machines in my tenant have X switched off' are answered in Advanced Hunting in the Defender portal, and this is the table that answers them.  THE TABLE. DeviceTvmSecureConfigurationAssessment holds one row per device per security configuration assessed by Defender Vulnerability Management. The columns that matter are DeviceId, DeviceName, OSPlatform, ConfigurationId, ConfigurationCategory (Application, OS, Network, Accounts, or Security controls), ConfigurationSubcategory, IsCompliant, IsApplicable and Timestamp. Join it to DeviceTvmSecureConfigurationAssessmentKB on ConfigurationId to get ConfigurationName and ConfigurationDescription in readable form, which is how you find the ConfigurationId for a control without memorising GUIDs.  FIND THE CONFIGURATION ID FIRST. Rather than guessing, search the KB table: DeviceTvmSecureConfigurationAssessmentKB | where ConfigurationName has 'tamper' or ConfigurationDescription has 'tamper' | project ConfigurationId, ConfigurationName, ConfigurationCategory. The same pattern works for 'real-time', 'cloud-delivered' or any other control.  THEN LIST THE NON-COMPLIANT DEVICES. Take the ConfigurationId from the previous step and run: DeviceTvmSecureConfigurationAssessment | where ConfigurationId == '<id from the KB table>' | where IsApplicable == 1 and IsCompliant == 0 | summarize arg_max(Timestamp, IsCompliant, OSPlatform) by DeviceId, DeviceName | project DeviceName, OSPlatform, Timestamp | sort by DeviceName asc. The arg_max is not optional - the table accumulates assessments over time, and without it a device that was fixed last week still appears as non-compliant because its old row is still there.  TWO CAVEATS THAT CHANGE THE ANSWER. First, IsApplicable filters out devices where the control does not apply, which is what stops a Linux fleet appearing in a tamper protection report. Second, and more important, this table can only report devices that are reporting. A device that has stopped sending telemetry simply has no recent row, so it is absent from the non-compliant list rather than counted in it - which means the true number is always at least what the query returns, never less. Cross-check against DeviceInfo for devices whose last seen time is stale.  WHERE THIS DOES NOT WORK. This table is not ingested into Microsoft Sentinel. Sentinel exposes the schema for autocomplete and query validation only, so a query referencing it there is accepted and returns nothing at all - which looks exactly like a clean estate. Run it in Defender XDR Advanced Hunting, where the data actually lives.",
            Url = "https://learn.microsoft.com/en-us/defender-xdr/advanced-hunting-devicetvmsecureconfigurationassessment-table"
        });

        // Multi-word tags such as "2012 r2" are matched piece by piece, because the query is split
        // on spaces. "2012 r2" scores 17 here: "2012" gets tag 5, summary 3 and content 1, and
        // "r2" gets tag 5 and summary 3. The tag matches "r2" as a whole word.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Windows Server support: which version needs which agent",
            Summary = "Server 2012 R2 and 2016 need the modern unified solution; 2019 and later have everything built in.",
            Category = "Platforms",
            Tags = new[] { "server", "windows server", "unified solution", "unified agent", "2012 r2", "2016", "2019", "2022", "2025", "mma", "downlevel", "platform" },
            Content = "Defender for Endpoint supports Windows Server 2012 R2 and later, including Server Core, plus Server Semi-Annual Channel 1803 and later and Azure Local nodes running Azure Stack HCI OS 23H2 or later. Server 2012 (non-R2) and Server 2008 (non-R2) are absent from Microsoft's supported list, which is how Microsoft says no - there is no sentence declaring them unsupported, they simply never appear.  WHAT SHIPS WITH WHAT. On Server 2012 R2 the unified solution package installs both Microsoft Defender Antivirus and the EDR sensor. On Server 2016 the antivirus is already in the box but must be enabled as a feature and fully updated first, while the EDR sensor still comes from the package. From Server 2019 onward both are built in and you need only the onboarding package.  THE UNIFIED SOLUTION. Before April 2022, onboarding Server 2012 R2 and 2016 required the Microsoft Monitoring Agent. The modern unified solution replaced that, removing the MMA dependency and substantially widening the feature set. MMA itself was retired on 31 August 2024. No Windows Server version depends on MMA today - Windows 8.1 is the only platform that still does. Azure Monitor Agent is not a substitute for Defender for Endpoint.  PREREQUISITES on 2016 and 2012 R2: the servicing stack update from 14 September 2021 or later, the cumulative update from 20 September 2018 or later, and on Server 2016 Defender Antivirus installed as a feature and fully updated. The installation package is refreshed monthly, so download it fresh rather than reusing a stored copy.  TWO THINGS THAT CATCH PEOPLE OUT. First, in-place OS upgrades are not supported with Defender for Endpoint installed on Server 2016 and earlier - you must offboard, uninstall, upgrade, then reinstall. On Server 2019 and later the upgrade is supported. Second, server licensing is separate: Defender for Endpoint Plan 1 and Plan 2 do not include server licences, so servers need Defender for Servers Plan 1 or 2, Defender for Endpoint Server, or the Defender for Business server licence.  ONBOARDING METHODS for servers: local script, Microsoft Defender for Servers, Configuration Manager, Group Policy, VDI scripts, and onboarding through Defender for Cloud. Defender for Cloud onboards the extension automatically to Azure VMs and Azure Arc-enabled machines, but note that Linux servers onboarded this way start with the antivirus in passive mode.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/onboard-server"
        });

        // "macos" scores 19 (title, tag, summary and content). The three-letter "mac" must stand
        // alone, so it misses "macOS" and scores 6, from the "mac" tag and "an untouched Mac" in
        // the body.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Defender for Endpoint on macOS",
            Summary = "Supported on the three most recent major macOS releases. Device control and tamper protection both behave differently from Windows.",
            Category = "Platforms",
            Tags = new[] { "macos", "mac", "osx", "apple", "jamf", "platform", "cross-platform" },
            Content = "Microsoft supports the three most recent major releases of macOS, on both Intel and Apple silicon. That is a rolling policy rather than a fixed list, so treat any specific version numbers you find - including in this article - as illustrative and check the current page. Beta releases are not supported; new major releases are supported from day one.  WHAT YOU GET: next-generation antivirus with real-time and cloud-delivered protection, network protection, web content filtering, device control, tamper protection, EDR with advanced hunting and live response, and Defender Vulnerability Management.  WHAT YOU DO NOT GET: ASR rules, controlled folder access, exploit protection, EDR in block mode, automated investigation, and App Control. Controlled folder access is explicitly documented as a Windows feature that is unavailable on macOS even when the device is onboarded. There is no application-control equivalent on macOS - custom file indicators are a hash blocklist, not policy-based allowlisting.  TWO DIFFERENCES WORTH KNOWING. Device control on macOS is a different implementation, not a port: macOS has no central device manager, so access is granted to applications that interact with devices rather than to the devices themselves, and encryption conditions key off APFS rather than BitLocker. Tamper protection on macOS has three modes - disabled, audit and block - and audit is the default after installation, which means an untouched Mac is recording tampering rather than preventing it.  DEPLOYMENT is by Intune, Jamf Pro, another MDM, or manual install; there is no Group Policy or Configuration Manager path. Intune deployment needs a set of configuration profiles covering system extensions, network filter, full disk access, background services, notifications and accessibility. Only one network filter profile may exist on a Mac - adding more causes connectivity problems. Repackaging the installer is not supported. Authenticated proxies are not supported.  Updates arrive through Microsoft AutoUpdate. Licensing covers up to five concurrent devices per licensed user.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/microsoft-defender-endpoint-mac"
        });

        // "rhel" appears in neither the title nor the summary, so it scores 6 here (tag 5, content
        // 1). "linux" scores 16 here but only 6 on the platform-comparison article, which lists
        // "linux" as a tag.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Defender for Endpoint on Linux",
            Summary = "Broad distribution support, but antivirus is passive by default and several protections are preview or absent.",
            Category = "Platforms",
            Tags = new[] { "linux", "ubuntu", "rhel", "red hat", "centos", "debian", "suse", "fedora", "oracle linux", "amazon linux", "platform", "cross-platform" },
            Content = "Supported distributions include RHEL, CentOS and CentOS Stream, Ubuntu LTS and Pro, Debian, SUSE Linux Enterprise Server, openSUSE Leap, Oracle Linux, Amazon Linux, Fedora, Rocky, Alma and Mariner, on x64 and increasingly ARM64. Distributions not explicitly listed are unsupported. The minimum kernel is 3.10.0-327; beyond that the sensor is kernel-version agnostic because it is eBPF-based and loads no kernel modules. systemd is required, and device isolation needs iptables or nftables.  THE MOST IMPORTANT DEFAULT: Microsoft Defender Antivirus on Linux is set to passive by default. It is installed and it is reporting, and it is not protecting anything, until the enforcement level is changed to real_time. Verify with 'mdatp health --field antivirus_enforcement_level'. Servers onboarded through Defender for Cloud are also placed in passive mode initially. Behaviour monitoring is likewise disabled by default and only functions when enforcement is real_time.  WHAT IS SUPPORTED: real-time antivirus once enabled, EDR, live response, behaviour monitoring, and custom file indicators.  WHAT IS PREVIEW: network protection is insiders-slow or insiders-fast only, never the production channel, AMD64 only, and requires the tenant to be opted in by emailing Microsoft. The end-user block experience does not exist yet. Tamper protection is audit-only preview - it records tampering, including by root, and blocks nothing.  WHAT IS ABSENT: ASR rules, controlled folder access, exploit protection, device control, EDR in block mode, automated investigation, and App Control. There is no Linux device control article and no application-control equivalent.  OPERATIONAL NOTES: running alongside another fanotify-blocking security product is unsupported, with a narrow exception for FAPolicyD in active mode on RHEL and Fedora. PAC, WPAD and authenticated proxies are all unsupported - use a static or transparent proxy. Each release expires after nine months, so staying within the latest three versions matters more here than on Windows.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/microsoft-defender-endpoint-linux"
        });

        // The "macos", "linux" and "server" tags let platform names reach this comparison article.
        // Each scores 5 from the tag plus at most 1 from content, so a dedicated platform article
        // with the name in its title ranks above it.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Which Defender features run on which platform",
            Summary = "The cross-platform picture, and a warning that Microsoft retired its own consolidated table.",
            Category = "Platforms",
            Tags = new[] { "platform", "platforms", "cross-platform", "support matrix", "feature parity", "supported capabilities", "comparison", "chart", "macos", "linux", "server" },
            Content = "Microsoft used to publish a consolidated 'Supported Defender for Endpoint capabilities by platform' page. It has been retired: the URL now redirects to prose that contains no table. If you remember that page and cannot find it, that is why. The only official cross-platform comparison table Microsoft still publishes is on the attack surface reduction overview, and it covers eight ASR-family features across Windows, macOS and Linux.  THE SHAPE OF THE ANSWER. The protections that exist only on Windows are the hardening ones: ASR rules, controlled folder access, exploit protection, EDR in block mode, App Control, and automated investigation. The protections that are genuinely cross-platform are the detection and response ones: antivirus, EDR, live response, behaviour monitoring, network protection and web content filtering. Device control is the odd one out - it exists on Windows clients and on macOS, in two different implementations, and on no server and no Linux host.  THE TRAP. Device control is not supported on any version of Windows Server, including 2025. Every other control in the Windows column works on servers, so people reasonably assume this one does too.  WHERE MICROSOFT IS SILENT. Web content filtering and exploit protection are documented for Windows Server 2019 and later, and for 'Windows Server version 1803' respectively. Neither page addresses Server 2012 R2 or 2016. That is an absence of documentation, not a statement of non-support, and it should be treated as a question to ask rather than an answer to rely on.  Ask for the breakdown chart to get the full matrix, including the Windows Server version splits.",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/attack-surface-reduction-overview"
        });

        // ── App Control workflow ────────────────────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "How to build a whitelist policy - the 8-step workflow",
            Summary = "End-to-end: from signing in to a deployable App Control policy, in order.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "whitelist", "workflow", "how to", "advanced hunting", "steps", "getting started" },
            Content = "This is the full path through App Control > Advanced Hunting. Do it in this order; each step depends on the one before.  STEP 1 - Sign in. Pick your cloud (Commercial, GCC, GCC-High, DoD) in the toolbar, then click Sign In. You need the Advanced Hunting read permission in the tenant.  STEP 2 - Load your policies FIRST. Open the Policies drawer and click 'Local active' for the policies already on this machine, or 'Browse folder' for a test policy you are drafting. Loading policies before you query is what makes the results come back already compared, instead of every row reading 'Not Evaluated'.  STEP 3 - Choose your scope. 'Last N days' sets the lookback (Advanced Hunting keeps 30 days). 'Max' caps the rows returned. For a whole-tenant picture switch the view to Fleet Impact.  STEP 4 - Pick a Group by level (Fleet Impact only). This decides how far rows are collapsed and should match the rule type you plan to write. See 'Choosing a Group by level'.  STEP 5 - Run Query. Results are compared against your loaded policies automatically. Read the Disposition column: 'Would Still Block' is your work queue, 'Allowed' is already covered.  STEP 6 - Work the list in the Decisions workbench. Click Decisions in the toolbar. Record Allow / Block / Defer / Need info per application, with an owner, ticket reference and rationale. Decisions are saved to disk and reapplied automatically on future queries.  STEP 7 - Export the policy. Open the Export drawer, pick a policy template, and use 'Export rules' or 'Export policy'. Use the rollout enablement exports for the application inventory, the publisher shortlist and a scored readiness report.  STEP 8 - Deploy in audit mode first, let it run for at least one full patch cycle, then re-run this workflow. Only enforce when the readiness assessment shows the estate is covered.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // "group by" scores 31 here. "group" gives title 10, tag 5 and content 1, and "by" gives
        // title 10 and tag 5. No stop-word list exists, so "by" alone also adds 10 to any title
        // with "by" as a word, such as "Exposure score by device".
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Choosing a Group by level",
            Summary = "How far to collapse Advanced Hunting rows, and why it matters most on large tenants.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "group by", "aggregation", "fleet impact", "large tenant", "scale", "advanced hunting" },
            Content = "Group by decides what one row represents. Match it to the rule type you intend to author.  1) Publisher (signer) - one row per signer. Smallest result. Use when you will trust vendors wholesale with Publisher rules.  2) Publisher + product - one row per product per vendor. The usual starting point: small enough to read end to end, specific enough to decide on.  3) File identity (signer + file name) - one row per distinct file, ignoring version and location. Matches FilePublisher / FileName rules and collapses per-user install paths automatically.  4) File + location - one row per file per folder, with user profile paths normalised to \\Users\\*\\. Use when authoring FilePath rules and you need to see where things run.  5) Hash - one row per unique binary, every version. Largest result. Only for Hash rules.  Why this matters at scale: the finest level keys on SHA256 and FolderPath. Per-user installs such as Teams, Chrome, Zoom and VS Code live under C:\\Users\\<name>\\AppData, so on a large estate one application can produce one row per user - hundreds of thousands of rows describing a single app. Grouping at the level you will actually write rules at removes that before the result-size cap is ever reached.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // A tag such as "would still block" cannot match as a phrase, because the query is split
        // on spaces. Each word scores separately, and "block" also substring-matches many other
        // titles.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Reading the Disposition column",
            Summary = "What Allowed, Would Still Block, Denied and Not Evaluated actually mean.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "disposition", "would still block", "not evaluated", "allowed", "block", "denied", "compare", "advanced hunting" },
            Content = "Disposition is the result of comparing each event against the policies you loaded.  1) Allowed - an allow rule in one of your selected policies already authorises this. Nothing to do.  2) Would Still Block - nothing in the selected policies authorises it. This is your work queue: every one of these needs a rule, an exception, or a decision to leave it blocked.  3) Denied (explicit) - a deny rule matches. Deliberate; only revisit if the deny was a mistake.  4) Not Evaluated - Compare has not been run. It does NOT mean 'allowed'. If you see this everywhere, load your policies and run Compare.  The Recommend column suggests the rule type that would authorise the file, based on what metadata the event carries - a signer if one exists, otherwise file attributes, a path, or a hash as a last resort.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // Tags carry terms the text never uses, such as "ledger" and "multi admin". Those terms
        // score 5 through the tags alone.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Using the Decisions workbench",
            Summary = "Recording, sharing and auditing whitelist decisions across sessions and admins.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "decisions", "whitelist", "ledger", "audit", "owner", "multi admin", "share" },
            Content = "The Decisions button turns a list of blocked applications into a tracked piece of work.  1) Run a query first - the workbench lists every distinct application in the results.  2) Select a row and record a verdict: Allow, Block, Defer (waiting on a vendor or an upgrade) or Need info (waiting on an application owner).  3) Fill in Owner, Ticket and Why before pressing the verdict button. These are typed by you - Advanced Hunting does not supply them - and they are what make the ledger an audit trail rather than a list of verdicts.  4) Use 'Save notes' to update the annotation on an already-decided row without changing the verdict.  5) Decisions persist to disk keyed by publisher + product + original file name, so they survive re-running the query, restarting the app, and the vendor shipping a new version.  6) Ledger > Sync with shared ledger points at a file on a share: it reads it, merges your decisions in, writes it back and adopts the result, so several admins can work one master list. Newest decision wins per application, and genuine disagreements are reported rather than applied silently.  7) Ledger > Export audit trail (CSV) produces the who-approved-what-and-why record for your change board.  The Review column grades how hard to look before allowing, and Rule durability tells you whether the rule will survive the next vendor update.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // "600k" appears in neither the title, the summary nor the body, so its 5 points come from
        // the tag alone. "30" must match as a whole word: it hits the "30 days" tag, and content
        // is skipped for two-letter terms.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Advanced Hunting on very large tenants",
            Summary = "What happens on a 100k+ device estate, and the settings that matter.",
            Category = "Application Control",
            Tags = new[] { "app control", "advanced hunting", "large tenant", "scale", "600k", "throttling", "truncated", "sharding", "30 days" },
            Content = "Advanced Hunting has a 30-day retention, a per-query complexity limit, a response-size cap and a request rate limit. On a large estate all four bite.  1) Use Fleet Impact, not Events. Fleet Impact aggregates server-side so one row is one binary rather than one event.  2) Pick the coarsest Group by level that still lets you write your rules. This is the single biggest lever on result size.  3) The 30-day window is collected as per-day shards automatically. A shard that overflows is split in half repeatedly, down to a 30-minute floor, and transient rate limits are retried per shard rather than restarting the scan.  4) Watch the status bar. 'TRUNCATED' means more distinct binaries were found than your row limit kept - raise the row limit, because the dropped rows are the low-reach long tail that is exactly what is still missing from your policy.  5) An 'incomplete window' warning means a 30-minute slice still exceeded the service limits. Narrow the scope with a vendor or product filter and re-run.  6) Expect a full 30-day scan on a very large tenant to take a while: requests are paced deliberately to stay under the rate limit rather than triggering throttling.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // "parse_json" scores 6 here (tag 5, content 1). The Restrict App Execution KQL query
        // scores 1 for it, through its query text.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Collecting App Control data with Advanced Hunting",
            Summary = "The tables, the KQL, and what the results are telling you.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "kql", "advanced hunting", "deviceevents", "query", "additionalfields", "parse_json", "actiontype", "collect", "audit mode" },
            Content = "Every Code Integrity decision an onboarded device makes is reported to Advanced Hunting, which is what lets you answer 'what would App Control block here' without touching an endpoint.  WHERE THE DATA LIVES: the DeviceEvents table. The relevant rows are identified by ActionType - AppControlCodeIntegrityPolicyAudited (would have been blocked, policy is in audit mode - the one you want during a rollout), AppControlCodeIntegrityPolicyBlocked (actually blocked by an enforced policy), AppControlCIScriptAudited and AppControlCIScriptBlocked (script engine decisions), AppControlCodeIntegritySigningInformation (signer detail), AppControlCodeIntegrityDriverRevoked (blocked by the vulnerable driver blocklist). Retention is 30 days.  IMPORTANT: the signer, product and version fields are not columns - they are JSON inside AdditionalFields and must be extracted with parse_json before you can group on them. For example: extend PublisherName = tostring(parse_json(AdditionalFields).PublisherName).  WHAT TO LOOK FOR: a publisher on many devices means one rule authorises the lot - do those first. One file with many hashes means the app updates often, so a hash rule will break on every release. Paths under \\Users\\ mean a per-user install, which is spoofable by a path rule and appears once per profile. An empty PublisherName means unsigned. Microsoft-signed entries usually mean your base policy template is wrong rather than that the file is a problem.  GETTING TO A POLICY: 1) deploy a base template in audit mode - Default Windows or Allow Microsoft, never an empty policy. 2) Let it run a full patch cycle. 3) Collect the audit events grouped at the level you will write rules. 4) Decide per publisher, working down by device reach - signer rules first, file attributes second, hashes last. 5) Build a supplemental policy and deploy alongside the base, still in audit. 6) Re-run and repeat until only deliberate exclusions remain. 7) Enforce on a pilot ring, then widen.",
            NavigateTo = "Application Control/Advanced Hunting"
        });

        // A leading hyphen stays part of the term, so "-level" scores 16: title 10 ("(-Level"),
        // the "-level" tag 5 and content 1.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Choosing rule levels (-Level / -Fallback precedence)",
            Summary = "What the Rule precedence control on the Advanced Hunting toolbar does, and which order to use.",
            Category = "Application Control",
            Tags = new[] { "app control", "wdac", "rule level", "levels", "precedence", "fallback", "-level", "new-cipolicy", "filepublisher", "publisher", "hash", "filepath", "signedversion", "fileattribute", "filename", "recommended rule" },
            Content = "Every row in the results grid gets a Recommended Rule. Which rule you are offered is decided entirely by the Rule precedence order, on the right-hand side of the Advanced Hunting toolbar. It is the same idea as New-CIPolicy -Level <first> -Fallback <rest>: the first level an event actually satisfies wins.  WHY IT MATTERS MORE THAN IT LOOKS: this one setting rewrites the recommendation on every row at once. Two admins looking at identical data with different precedence will build completely different policies. If the button shows a 'custom' badge, someone has changed it away from the recommended order.  THE LEVELS, MOST DURABLE FIRST. FilePublisher - signer plus the file's original name plus a minimum version. Survives updates, still specific to one product from that vendor. This is the default first choice and the right answer most of the time. Publisher - signer plus the certificate issuer. One rule can authorise an entire vendor's catalogue, so it is the most efficient level but the broadest. SignedVersion - signer plus a minimum version across everything they sign. FileAttribute - matches on PE header fields such as InternalName or ProductName, useful for signed files whose names change. FileName - matches the file name only. Trivially defeated by renaming a file, so treat it as a stopgap. Hash - an exact SHA256. Unbreakable, and it breaks on the very next patch, so every update means re-authoring. FilePath - allows anything in a location. Only ever safe if standard users cannot write there; a path under \\Users\\ is user-writable and effectively means 'allow anything'.  THE TRAP: hashes look like the safe choice because they are the most precise. In practice a hash-led policy is the one that gets abandoned, because it needs re-authoring on every Patch Tuesday. Put signer-based levels first and let hashes catch only what is unsigned.  RECOMMENDED ORDER: FilePublisher, Publisher, SignedVersion, FileAttribute, FileName, Hash, FilePath. That is what Reset to defaults restores.  IF NOTHING MATCHES: an event with no signer at all cannot produce a signer rule. Those come back with no recommendation until Hash or FileAttribute is present somewhere in the list as a fallback. That is what the lower entries are for.  AFTER YOU CHANGE IT: existing results were evaluated under the old order and are stale until you re-run Compare. The 'Apply and re-compare' button in the precedence panel does that without leaving the page. The order is saved to advanced-hunting-prefs.json and persists between sessions.",
            NavigateTo = "Dalvoza Guide/Application Control"
        });

        // ── General reference ───────────────────────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Introduction to WDAC",
            Summary = "Windows Defender Application Control (WDAC) restricts which applications users can run.",
            Category = "Application Control",
            Tags = new[] { "wdac", "application control", "code integrity", "security" },
            Content = "WDAC is a software-based security layer that enforces an explicit list of software allowed to run. It protects against malware and untrusted applications by only allowing approved code to execute. WDAC policies can be created using PowerShell, Microsoft Intune, or the WDAC Wizard tool.",
            NavigateTo = "Application Control"
        });

        // "3076" scores 6 here (tag 5, content 1). The event 3076 entry and the "WDAC audit events
        // (3076)" KQL query each get 10 from their titles and rank above.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "WDAC Audit Mode",
            Summary = "Test WDAC policies without blocking applications using audit mode.",
            Category = "Application Control",
            Tags = new[] { "wdac", "audit", "testing", "3076" },
            Content = "Audit mode logs what would be blocked without actually blocking it. Review Code Integrity events (Event ID 3076) in Event Viewer to see audit blocks. Always start with audit mode before enforcing.",
            NavigateTo = "Application Control"
        });

        // "citool" scores only 1 here, through content. The CiTool.exe concept scores 14 (title,
        // summary and content) and ranks first.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Deploying WDAC Policies",
            Summary = "Methods for deploying WDAC policies to Windows devices.",
            Category = "Application Control",
            Tags = new[] { "wdac", "deployment", "intune", "group policy" },
            Content = "WDAC policies can be deployed via: 1) Microsoft Intune using ApplicationControl CSP, 2) Group Policy, 3) Microsoft Endpoint Configuration Manager, 4) Manual copy to CodeIntegrity folder. Use CiTool.exe --refresh to apply without reboot.",
            NavigateTo = "Application Control"
        });

        // Shares the "ASR Rules" NavigateTo key with the indexed ASR rules, so opening it lands on
        // the same tab. "asr" scores 16 here (title 10, tag 5, content 1).
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Understanding ASR Rules",
            Summary = "Attack Surface Reduction rules and how to configure them.",
            Category = "Configuration",
            Tags = new[] { "asr", "attack surface reduction", "rules" },
            Content = "ASR rules target specific behaviors commonly used in attacks. Each rule can be set to Block, Audit, or Disabled mode. Start with Audit mode to assess impact before enabling Block mode.",
            NavigateTo = "ASR Rules"
        });

        // "sense" scores 6 here (tag 5, content 1). Substring matching lets it hit "sensor" too.
        // Event 1 therefore scores 19: title 10, the "Sense (EDR)" tag 5, 3 from "sensor" in its
        // description, and 1 from content.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Onboarding devices to MDE",
            Summary = "How to onboard Windows devices to Microsoft Defender for Endpoint.",
            Category = "Deployment",
            Tags = new[] { "onboarding", "deployment", "sense" },
            Content = "Devices can be onboarded using local scripts, Group Policy, Microsoft Intune, or Configuration Manager. The onboarding package configures the Sense service to report to your tenant.",
            NavigateTo = "Components"
        });

        // Neither Url nor NavigateTo is set, so the entry has no link or tab key. "exclusions"
        // hits all four scored fields, for 19.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Best practices for exclusions",
            Summary = "Guidelines for configuring antivirus exclusions without compromising security.",
            Category = "Configuration",
            Tags = new[] { "exclusions", "performance", "best practices" },
            Content = "Only exclude paths that cause performance issues or false positives. Never exclude user-writable locations. Document all exclusions and review regularly."
        });

        // Content mentions "Option 17", but "17" is two characters and never reaches content, so
        // it scores 0 here. Policy option 17 scores 15 for it, through its composed title and
        // number tag.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "WDAC Supplemental Policies",
            Summary = "Using supplemental policies to add exceptions to a base WDAC policy.",
            Category = "Application Control",
            Tags = new[] { "wdac", "supplemental", "policy", "exception" },
            Content = "Supplemental policies extend base policies without modifying them. Enable Option 17 (Allow Supplemental Policies) in your base policy. Create supplemental policies using New-CIPolicy -Supplemental.",
            NavigateTo = "Application Control"
        });

        // "applocker" appears in the title, tag, summary and body, for the per-term maximum of 19.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "AppLocker vs WDAC",
            Summary = "Understanding the differences between AppLocker and WDAC.",
            Category = "Application Control",
            Tags = new[] { "wdac", "applocker", "comparison" },
            Content = "WDAC operates at kernel level and cannot be bypassed even by admin users. AppLocker runs as a user-mode service. Use WDAC for security, AppLocker for user management. Consider using both together.",
            NavigateTo = "Application Control"
        });

        // Uses the same "Troubleshooting" NavigateTo key as the scenarios. It is reached mostly
        // through its three tags and its title words.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Responding to active threats",
            Summary = "Steps to take when an active threat is detected.",
            Category = "Incident Response",
            Tags = new[] { "threats", "incident response", "remediation" },
            Content = "1. Isolate the device from the network. 2. Run a full scan. 3. Review threat details in Windows Security. 4. Check Microsoft 365 Defender for related alerts. 5. Remediate and restore.",
            NavigateTo = "Troubleshooting"
        });

        // Like the exclusions article, this sets no NavigateTo. "usb" scores 8 (tag 5, summary 3);
        // the body never uses the word.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Configuring Device Control",
            Summary = "How to set up USB and removable media access policies.",
            Category = "Device Security",
            Tags = new[] { "device control", "usb", "removable storage", "policy" },
            Content = "Device Control policies use XML-based rules and groups. Rules define access permissions (Allow/Deny/AuditAllow/AuditDenied) and reference device groups by ID. Groups define matching criteria using VID, PID, serial number, etc."
        });

        // ── ASR exclusions ──────────────────────────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "ASR exclusions in the Dalvoza",
            Summary = "Create audited per-rule or global ASR exclusions from an event, with a preview of the exact command before anything is written.",
            Category = "Dalvoza",
            Tags = new[] { "asr", "exclusion", "exclusions", "ledger", "audit", "toolkit", "add-mppreference", "per-rule" },
            Content = "From ASR Rules > Events, Admin Mode users can exclude a path from an ASR rule. The dialog requires a justification and shows the exact Add-MpPreference command plus the command that will reverse it before applying. Per-rule scope (AttackSurfaceReductionRules_RuleSpecificExclusions) is the default and is preferred over the all-rules form (AttackSurfaceReductionOnlyExclusions), which exempts the path from every ASR rule. Every entry is recorded in %ProgramData%\\Dalvoza\\asr-exclusions.json with the author, reason, commands and expiry, because Defender itself stores none of that. You cannot create two entries for the same rule and path: Defender keys exclusions as a set with no reference count, so reverting one would silently revoke the other. Full details in KB > Dalvoza Guide > ASR Exclusions.",
            NavigateTo = "Dalvoza Guide/ASR Exclusions"
        });

        // Word forms need their own tags. "expire" scores 6, from the "expire" tag and "still
        // expire" in the body. The title word "expiry" does not contain "expire".
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Temporary ASR exclusions and expiry",
            Summary = "How time-limited ASR exclusions are tracked and automatically reverted, including when the toolkit is closed.",
            Category = "Dalvoza",
            Tags = new[] { "asr", "exclusion", "temporary", "expiry", "expire", "scheduled task", "sweep", "superseded", "toolkit" },
            Content = "Defender has no native expiry for exclusions, so the toolkit manages it. Durations are 4 hours, 24 hours, 7 days or 30 days. Expiry is enforced by an in-app sweep (every 5 minutes while open, and on page load) and by a scheduled task, \\Dalvoza\\ASR Exclusion Sweep, which runs as SYSTEM every 15 minutes so exclusions still expire with the app closed. The task is registered on first use of a temporary exclusion, not at install, and is removed on uninstall along with still-active temporary exclusions. If an expiring entry finds another active entry covering the same rule and path it is marked Superseded and Defender is left untouched.",
            NavigateTo = "Dalvoza Guide/ASR Exclusions"
        });

        // Both "tamper protection" and "tamperprotection" are tags, because a joined query term
        // cannot match text that has a space in it. "tamperprotection" scores 5 from the tag only.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Why an ASR exclusion change did not take effect",
            Summary = "Tamper Protection and policy-managed devices can make a local exclusion change a silent no-op.",
            Category = "Dalvoza",
            Tags = new[] { "asr", "exclusion", "tamper protection", "tamperprotection", "reconcile", "failed", "policy managed", "intune", "get-mppreference", "toolkit" },
            Content = "A zero exit code from Add-MpPreference or Remove-MpPreference does not prove the change stuck. With Tamper Protection enabled, or on a device where Intune or Group Policy owns ASR, Defender can ignore a local exclusion change without reporting an error. The toolkit re-checks every write against Get-MpPreference and marks the ledger entry Failed with an explanation rather than reporting a false success. Use Reconcile with Defender on the Exclusions tab to compare the whole ledger against live state and find drift in either direction: entries marked active that Defender no longer has, and entries marked reverted that are still in force. On a policy-managed device the durable fix is to change the exclusion in Intune or Group Policy.",
            NavigateTo = "Dalvoza Guide/ASR Exclusions"
        });

        // ── Visibility & access ─────────────────────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Dalvoza page visibility (registry)",
            Summary = "Hide toolkit pages, or restrict them to Admin Mode or standard users, from a single registry key.",
            Category = "Dalvoza",
            Tags = new[] { "visibility", "registry", "page", "hide", "admin mode", "user mode", "policy", "lockdown", "toolkit", "asr" },
            Content = "Every sidebar page can be gated with a DWORD named Visibility{PageKey}Page under HKLM\\SOFTWARE\\Policies\\Dalvoza. Values: 0 = hidden for everyone, 1 = Admin Mode only, 2 = standard users only, 3 = both (the default when the value is missing, except for admin-related pages). Admin-related pages default to 1: Policies (App Control), App Control Events and Device Status, AppLocker Migration, Antivirus Events and Threat History, Device Control Events, Firewall Policies, Quick Actions, Live Events and the update bar (VisibilityAppUpdatesPage). Example: reg add \"HKLM\\SOFTWARE\\Policies\\Dalvoza\" /v VisibilityAsrEventsPage /t REG_DWORD /d 3 /f. The ASR pages use VisibilityAsrDashboardPage and VisibilityAsrEventsPage, both defaulting to 1 (Admin). Note that opening ASR Events to standard users still withholds the exclusion actions, which are gated on elevation separately. See KB > Dalvoza Guide > Registry Settings for the full key list.",
            NavigateTo = "Dalvoza Guide/Registry Settings"
        });

        // "asrrules" scores 6 (tag 5, and 1 from the registry path in the body). The backslashes
        // in those paths are single characters in the stored text.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Where the toolkit reads ASR configuration from",
            Summary = "The three registry and Defender sources behind the ASR Rules overview, and why a rule can be 'Local'.",
            Category = "Dalvoza",
            Tags = new[] { "asr", "registry", "policy manager", "asrrules", "exploit guard", "get-mppreference", "source", "local", "toolkit" },
            Content = "ASR rule state is merged from three places: HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Policy Manager\\ASRRules (Intune/MDM or GPO), HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Windows Defender Exploit Guard\\ASR\\Rules (classic Group Policy), and Get-MpPreference for the live enforced state. A rule present in Get-MpPreference but in neither registry key was set locally and is shown with Source = Local. Rule actions are 0 = Disabled, 1 = Block, 2 = Audit, 5 = Not configured, 6 = Warn. Per-rule exclusions live in ASROnlyPerRuleExclusions; note the registry joins paths with > while Get-MpPreference returns them joined with |.",
            NavigateTo = "Dalvoza Guide/Registry Settings"
        });

        // "enabledemomode" scores 6, from the tag and the value name in the body. The title and
        // summary describe the feature without the value name.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Demo mode (registry)",
            Summary = "A hidden switch that replaces every screen with a synthetic dataset, for demonstrations on a machine with no tenant.",
            Category = "Dalvoza",
            Tags = new[] { "demo", "demo mode", "demo data", "synthetic", "registry", "enabledemomode", "policy", "presentation", "hidden", "toolkit" },
            Content = "Demo mode lets the toolkit be shown end to end on a machine that has no Defender tenant, no interesting event log and no policy deployed. Enable it with a DWORD named EnableDemoMode under HKLM\\SOFTWARE\\Policies\\Dalvoza: reg add \"HKLM\\SOFTWARE\\Policies\\Dalvoza\" /v EnableDemoMode /t REG_DWORD /d 1 /f. It is off when the value is missing or zero, and because HKLM requires elevation to write, turning it on is a deliberate administrative act - there is no in-app way to enable it. When enabled, a demo bar appears across the top of the window with a 'Show demo data' toggle, and the Application Control screens gain a 'Load demo data' button. Switching it on replaces the ASR rule states and events, firewall events and rules, WFP filter counts, Device Control events and Defender policy settings with synthetic data; the real collectors do not run at all, so a demo cannot display the host machine's actual configuration. Demo mode never writes: no synthetic result is recorded to readiness history or uploaded to the policy repository. The toggle is session-only and is not persisted, so restarting the app always returns to live data. All synthetic devices are prefixed DEMO- and all addresses come from the RFC 5737 documentation ranges, so demo output cannot be mistaken for a real environment. Remove the value, or set it to 0, to hide the feature again.",
            NavigateTo = "Dalvoza Guide/Registry Settings"
        });

        // ── Dalvoza Guide page articles ────────────────────────────────────

        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Dalvoza - feature guide",
            Summary = "Page-by-page tour of what each area of the toolkit does and where its data comes from.",
            Category = "Dalvoza",
            Tags = new[] { "guide", "help", "feature", "pages", "overview", "admin mode", "user mode", "toolkit" },
            Content = "The Guide sub-tab walks every page in the toolkit: Overview, Endpoint Posture Score, MDE Policies, ASR Rules (Overview and Events), Compliance, App Control, Device Control, Firewall, Health Snapshot, Live Events, Advanced Hunting, AI Analysis, Quick Actions, Support Bundle and Export/Reporting. It also covers Admin Mode versus User Mode and the local scoring model used by the Endpoint Posture Score.",
            NavigateTo = "Dalvoza Guide/Guide"
        });

        // "ai" scores 18 here: title 10, tag 5, and 3 from "AI-powered" in the summary, where the
        // hyphen is a boundary. The AI agent component scores 13 for the same term.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "AI Analysis setup and configuration",
            Summary = "Optional AI-powered triage: endpoints, authentication modes, and how credentials are stored.",
            Category = "Dalvoza",
            Tags = new[] { "ai", "ai analysis", "openai", "microsoft foundry", "foundry", "azure openai", "key vault", "dpapi", "entra", "credentials", "toolkit" },
            Content = "AI Analysis sends the currently-loaded state to a configured Microsoft Foundry or OpenAI endpoint for triage suggestions. It is disabled by default and must be enabled with VisibilityAiAnalysisPage. Registry values under HKLM\\SOFTWARE\\Policies\\Dalvoza control it: AiEndpoint, AiDeployment, AiKeyStorageMode (DpapiUser, DpapiMachine, AzureKeyVault, EntraSignIn), AiKeyVaultUrl, AiKeyVaultSecretName, AiKeyVaultSecretVersion, AiTenantId, AiManagedIdentityClientId and AiAuthMode. Credentials are stored according to the selected key storage mode so admins do not need to touch AI Settings on each endpoint.",
            NavigateTo = "Dalvoza Guide/AI Analysis"
        });

        // "collector" scores 9 here: tag 5, summary 3, content 1. The title says "collection",
        // which does not contain "collector".
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Enterprise setup - collection removed",
            Summary = "The headless collector and Azure upload were removed. Use Dalvoza Fleet.",
            Category = "Dalvoza",
            Tags = new[] { "enterprise", "collector", "scheduled task", "removed", "fleet", "azure", "toolkit" },
            Content = "The headless collector (--collect, --upload), the Dalvoza Collect and Dalvoza Upload scheduled tasks, and the Function App and Blob upload policy values were removed. The installer unregisters the old tasks and deletes the old values on upgrade. To collect endpoint data across devices, use Dalvoza Fleet. From 3.9.0 the DalvozaFleetAgent service installs by default and saves a settings snapshot every 8 hours (policies SettingsSnapshotsEnabled and SettingsSnapshotIntervalMinutes, 60 to 1440), even when the app is closed. Snapshots stay on the device in the cache folder and feed Settings History. TenantId, AzureEnvironment and AuthorityHostOverride are still read by the Fleet agent; CacheFolder, tagging and the UI flags still apply.",
            NavigateTo = "Dalvoza Guide/Enterprise Setup"
        });

        // "preview" scores 9 here through the tag, summary and body. The AI agent component scores
        // 10 from "(Preview)" in its title and ranks above.
        articles.Add(new KnowledgeBaseArticle
        {
            Title = "Machine Investigator",
            Summary = "Advanced Hunting powered triage across a list of devices. Preview feature, off by default.",
            Category = "Dalvoza",
            Tags = new[] { "machine investigator", "advanced hunting", "triage", "preview", "showpreviewfeatures", "devices", "toolkit" },
            Content = "Machine Investigator runs Advanced Hunting queries against a set of devices on behalf of an admin and summarises findings per machine. It is a Preview feature hidden unless ShowPreviewFeatures is set to 1 under HKLM\\SOFTWARE\\Policies\\Dalvoza, and can be hidden once GA with VisibilityMachineInvestigatorPage. It shares the Advanced Hunting sign-in session so the admin authenticates once per run.",
            NavigateTo = "Dalvoza Guide/Machine Investigator"
        });

        // The article list is stored as Articles and is also the first block of the search index.
        return articles;
    }

    // ── KQL hunting library ─────────────────────────────────────────────────
    //
    // The curated hunting queries shared by the Defender KQL tab and Knowledge Base search.
    // Aggregation queries defeat result-size truncation: a summarize collapses them from
    // one row per event to one row per group.
    private static List<KqlQuery> InitializeKqlQueries()
    {
        // Each query becomes one search entry. Its Name is the title and its Description the
        // summary, and the query text is the whole Content. Table and Category become tags next to
        // "kql", "hunting" and "query".
        return new List<KqlQuery>
        {
            new KqlQuery
            {
                // Query strings are C# verbatim literals, so each doubled quote becomes a single
                // quote character in the KQL. Because the query text is searchable content, an
                // operator or column of three or more characters adds 1. For example, "arg_max"
                // scores 1 here on "Exposure score by device", and 1 on the fleet hunting article,
                // through content only.
                Name = "AV detections last 7 days",
                Description = "All antivirus threat detections in the past week with severity and remediation status.",
                Category = "Antivirus",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""AntivirusDetection""
| extend ThreatName = tostring(AdditionalFields.ThreatName),
         Severity = tostring(AdditionalFields.Severity)
| project Timestamp, DeviceName, ThreatName, Severity, FileName, FolderPath, ActionType
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "AV scan activity summary",
                Description = "Summary of antivirus scan completions by scan type across all devices.",
                Category = "Antivirus",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(30d)
| where ActionType == ""AntivirusScanCompleted""
| extend ScanType = tostring(AdditionalFields.ScanType)
| summarize ScanCount = count() by DeviceName, ScanType
| sort by ScanCount desc"
            },
            new KqlQuery
            {
                Name = "Devices with outdated AV signatures",
                Description = "Find devices where antivirus signatures are older than 48 hours.",
                Category = "Antivirus",
                Table = "DeviceTvmSecureConfigurationAssessment",
                Query = @"DeviceTvmSecureConfigurationAssessment
| where ConfigurationId == ""scid-2010""
| where IsCompliant == 0
| project DeviceName, OSPlatform, ConfigurationId, IsCompliant
| sort by DeviceName asc"
            },
            new KqlQuery
            {
                Name = "Real-time protection disabled events",
                Description = "Identify devices where real-time protection was disabled.",
                Category = "Antivirus",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""AntivirusEmergencyUpdatesInstalled""
    or ActionType contains ""RealTimeProtection""
| project Timestamp, DeviceName, ActionType, AdditionalFields
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "Top 10 detected threats",
                Description = "Most frequently detected threat names across all devices in the last 30 days.",
                Category = "Antivirus",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(30d)
| where ActionType == ""AntivirusDetection""
| extend ThreatName = tostring(AdditionalFields.ThreatName)
| summarize DetectionCount = count(), DevicesAffected = dcount(DeviceName) by ThreatName
| sort by DetectionCount desc
| take 10"
            },

            // ── ASR ─────────────────────────────────────────────────────────
            new KqlQuery
            {
                Name = "ASR rule blocks last 7 days",
                Description = "All Attack Surface Reduction rule blocks with rule name and blocked process details.",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType startswith ""Asr""
| project Timestamp, DeviceName, ActionType, FileName, FolderPath,
          InitiatingProcessFileName, InitiatingProcessFolderPath
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "ASR blocks by rule (top offenders)",
                Description = "Which ASR rules are triggering the most blocks across your environment.",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(30d)
| where ActionType startswith ""Asr""
| summarize BlockCount = count(), DevicesAffected = dcount(DeviceName) by ActionType
| sort by BlockCount desc"
            },
            new KqlQuery
            {
                Name = "ASR audit mode events",
                Description = "Events that would have been blocked if ASR rules were in block mode.",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType startswith ""Asr"" and ActionType endswith ""Audited""
| project Timestamp, DeviceName, ActionType, FileName, FolderPath,
          InitiatingProcessFileName
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "ASR rule: Office child process blocks",
                Description = "Blocked child processes spawned by Office applications (common attack vector).",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""AsrOfficeChildProcessBlocked""
    or ActionType == ""AsrOfficeChildProcessAudited""
| project Timestamp, DeviceName, FileName, FolderPath,
          InitiatingProcessFileName, ActionType
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "ASR warn-mode prompts and bypasses",
                Description = "Warn-mode rules that prompted the user. These are the rules users can defeat - review them before promoting a rule to block.",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType startswith ""Asr""
| where ActionType has ""Warn""
| project Timestamp, DeviceName, ActionType, FileName, FolderPath,
          InitiatingProcessFileName, AccountName
| sort by Timestamp desc"
            },

            // ── Exclusion tuning ────────────────────────────────────────────
            new KqlQuery
            {
                Name = "ASR exclusion tuning candidates",
                Description = "Groups ASR hits by rule + process + path and shows how many devices each affects. Use this to tell fleet-wide tuning problems from single-device noise before creating an exclusion.",
                Category = "ASR Rules",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(30d)
| where ActionType startswith ""Asr""
| summarize Hits = count(),
            Devices = dcount(DeviceName),
            FirstSeen = min(Timestamp),
            LastSeen = max(Timestamp)
        by ActionType, InitiatingProcessFileName, FolderPath
| where Hits > 5
| sort by Hits desc
| take 25"
            },

            // ── Device Control ──────────────────────────────────────────────
            new KqlQuery
            {
                Name = "USB device connections",
                Description = "Removable storage devices connected to endpoints in the last 7 days.",
                Category = "Device Control",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""PnpDeviceConnected""
| extend DeviceClass = tostring(AdditionalFields.ClassName),
         DeviceDescription = tostring(AdditionalFields.DeviceDescription),
         VendorIds = tostring(AdditionalFields.VendorIds)
| where DeviceClass == ""USB""
| project Timestamp, DeviceName, DeviceDescription, VendorIds
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "Removable storage access denied",
                Description = "Device Control policy blocks on removable storage access.",
                Category = "Device Control",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""RemovableStoragePolicyTriggered""
| extend Access = tostring(AdditionalFields.Access),
         PolicyAction = tostring(AdditionalFields.Action)
| where PolicyAction == ""Deny""
| project Timestamp, DeviceName, Access, PolicyAction, FileName, FolderPath
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "Removable storage write activity",
                Description = "Files written to removable storage devices - useful for detecting data exfiltration.",
                Category = "Device Control",
                Table = "DeviceFileEvents",
                Query = @"DeviceFileEvents
| where Timestamp > ago(7d)
| where ActionType == ""FileCreated"" or ActionType == ""FileModified""
| where FolderPath matches regex @""^[D-Z]:\\""
| where not(FolderPath startswith ""C:\\"")
| project Timestamp, DeviceName, ActionType, FileName, FolderPath,
          InitiatingProcessFileName, FileSize
| sort by Timestamp desc
| take 500"
            },

            // ── Application Control (WDAC) ──────────────────────────────────
            new KqlQuery
            {
                Name = "WDAC block events (3077)",
                Description = "Files blocked by WDAC policy enforcement - Event ID 3077 equivalent.",
                Category = "Application Control",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""AppControlCodeIntegrityPolicyBlocked""
| project Timestamp, DeviceName, FileName, FolderPath, SHA256 = tostring(AdditionalFields.SHA256),
          PolicyName = tostring(AdditionalFields.PolicyName),
          InitiatingProcessFileName
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "WDAC audit events (3076)",
                Description = "Files that would be blocked in enforce mode - Event ID 3076 equivalent.",
                Category = "Application Control",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""AppControlCodeIntegrityPolicyAudited""
| project Timestamp, DeviceName, FileName, FolderPath, SHA256 = tostring(AdditionalFields.SHA256),
          PolicyName = tostring(AdditionalFields.PolicyName)
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "Top blocked executables by WDAC",
                Description = "Most frequently blocked files by WDAC across all devices.",
                Category = "Application Control",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(30d)
| where ActionType == ""AppControlCodeIntegrityPolicyBlocked""
| summarize BlockCount = count(), Devices = dcount(DeviceName) by FileName, FolderPath
| sort by BlockCount desc
| take 20"
            },
            new KqlQuery
            {
                Name = "Unsigned executables running",
                Description = "Executables running without digital signatures - potential policy gaps.",
                Category = "Application Control",
                Table = "DeviceProcessEvents",
                Query = @"DeviceProcessEvents
| where Timestamp > ago(1d)
| where FileName endswith "".exe""
| where isempty(ProcessVersionInfoCompanyName) and isempty(ProcessVersionInfoProductName)
| project Timestamp, DeviceName, FileName, FolderPath, ProcessCommandLine
| summarize RunCount = count() by FileName, FolderPath
| sort by RunCount desc
| take 50"
            },
            // Compares the latest apply and remove loads of the Restrict App Execution policy
            // per device and reports whether the restriction is active or removed.
            new KqlQuery
            {
                Name = "Restrict App Execution policy status",
                Description = "Shows devices that received the MDE 'Restrict App Execution' policy, when it was last applied, and whether it has been removed.",
                Category = "Application Control",
                Table = "DeviceEvents",
                Query = @"let PolicyApplied = DeviceEvents
| where ActionType == ""AppControlCodeIntegrityPolicyLoaded""
| extend AF = parse_json(AdditionalFields)
| where AF.PolicyGuid == ""4e61c68c-97f6-430b-9cd7-9b1004706770"" and AF.Options == ""0x90840004""
| summarize LastApplied = max(Timestamp) by DeviceId, DeviceName;
let PolicyRemoved = DeviceEvents
| where ActionType == ""AppControlCodeIntegrityPolicyLoaded""
| extend AF = parse_json(AdditionalFields)
| where AF.PolicyGuid == ""4e61c68c-97f6-430b-9cd7-9b1004706770"" and AF.Options == ""0x90890004""
| summarize LastRemoved = max(Timestamp) by DeviceId, DeviceName;
PolicyApplied
| join kind=leftouter PolicyRemoved on DeviceId
| extend Status = iff(isnull(LastRemoved), ""App restriction Active"", ""App restriction Removed"")
| project Status, DeviceId, DeviceName, LastApplied, LastRemoved"
            },

            // ── Firewall ────────────────────────────────────────────────────
            new KqlQuery
            {
                Name = "Firewall connection blocks",
                Description = "Network connections blocked by Windows Firewall in the last 24 hours.",
                Category = "Firewall",
                Table = "DeviceNetworkEvents",
                Query = @"DeviceNetworkEvents
| where Timestamp > ago(1d)
| where ActionType == ""ConnectionFailed""
| project Timestamp, DeviceName, RemoteIP, RemotePort, RemoteUrl,
          InitiatingProcessFileName, InitiatingProcessFolderPath
| sort by Timestamp desc
| take 500"
            },
            new KqlQuery
            {
                Name = "Outbound connections to rare destinations",
                Description = "Unusual outbound connections that may indicate C2 or data exfiltration.",
                Category = "Firewall",
                Table = "DeviceNetworkEvents",
                Query = @"DeviceNetworkEvents
| where Timestamp > ago(7d)
| where ActionType == ""ConnectionSuccess""
| where RemoteIPType == ""Public""
| summarize ConnectionCount = count(), Devices = dcount(DeviceName) by RemoteIP, RemotePort
| where Devices == 1 and ConnectionCount < 5
| sort by ConnectionCount asc
| take 50"
            },
            new KqlQuery
            {
                Name = "Top talkers by volume",
                Description = "Devices with the most outbound network connections - find noisy endpoints.",
                Category = "Firewall",
                Table = "DeviceNetworkEvents",
                Query = @"DeviceNetworkEvents
| where Timestamp > ago(1d)
| where ActionType == ""ConnectionSuccess""
| summarize Connections = count(), UniqueDestinations = dcount(RemoteIP) by DeviceName
| sort by Connections desc
| take 20"
            },

            // ── EDR & Threats ───────────────────────────────────────────────
            new KqlQuery
            {
                Name = "Active alerts by severity",
                Description = "Open alerts grouped by severity from Microsoft Defender for Endpoint.",
                Category = "EDR & Threats",
                Table = "AlertInfo",
                Query = @"AlertInfo
| where Timestamp > ago(30d)
| summarize AlertCount = count() by Severity, Category
| sort by Severity asc, AlertCount desc"
            },
            new KqlQuery
            {
                Name = "Alerts with device timeline",
                Description = "Recent alerts correlated with the device timeline for investigation.",
                Category = "EDR & Threats",
                Table = "AlertEvidence",
                Query = @"AlertEvidence
| where Timestamp > ago(7d)
| join kind=inner AlertInfo on AlertId
| project Timestamp, AlertId, Title, Severity, DeviceName, EntityType, FileName, RemoteIP
| sort by Timestamp desc
| take 100"
            },
            new KqlQuery
            {
                Name = "Suspicious process executions",
                Description = "Processes launched from unusual locations (temp, downloads, appdata).",
                Category = "EDR & Threats",
                Table = "DeviceProcessEvents",
                Query = @"DeviceProcessEvents
| where Timestamp > ago(1d)
| where FolderPath matches regex @""(?i)(\\temp\\|\\downloads\\|\\appdata\\local\\temp)""
| where FileName endswith "".exe"" or FileName endswith "".scr"" or FileName endswith "".bat""
| project Timestamp, DeviceName, FileName, FolderPath, ProcessCommandLine,
          InitiatingProcessFileName, AccountName
| sort by Timestamp desc
| take 200"
            },
            new KqlQuery
            {
                Name = "Lateral movement indicators",
                Description = "Remote logon events and PsExec-style activity that may indicate lateral movement.",
                Category = "EDR & Threats",
                Table = "DeviceLogonEvents",
                Query = @"DeviceLogonEvents
| where Timestamp > ago(7d)
| where LogonType in (""RemoteInteractive"", ""Network"")
| where IsLocalAdmin == true
| project Timestamp, DeviceName, AccountName, AccountDomain, LogonType,
          RemoteDeviceName, RemoteIP
| sort by Timestamp desc
| take 200"
            },

            // ── Network Protection ──────────────────────────────────────────
            new KqlQuery
            {
                Name = "Network protection blocks",
                Description = "Connections blocked by Network Protection (SmartScreen for network).",
                Category = "Network Protection",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""NetworkProtectionStopped""
    or ActionType == ""ExploitGuardNetworkProtectionBlocked""
| project Timestamp, DeviceName, RemoteUrl,
          InitiatingProcessFileName, ActionType
| sort by Timestamp desc"
            },
            new KqlQuery
            {
                Name = "SmartScreen URL blocks",
                Description = "URLs blocked by SmartScreen across all browsers and applications.",
                Category = "Network Protection",
                Table = "DeviceEvents",
                Query = @"DeviceEvents
| where Timestamp > ago(7d)
| where ActionType == ""SmartScreenUrlWarning"" or ActionType == ""SmartScreenAppWarning""
| extend Url = tostring(AdditionalFields.Url),
         Experience = tostring(AdditionalFields.Experience)
| project Timestamp, DeviceName, Url, Experience, InitiatingProcessFileName
| sort by Timestamp desc"
            },

            // ── Compliance & Posture ────────────────────────────────────────
            new KqlQuery
            {
                Name = "Device security configuration gaps",
                Description = "Devices with non-compliant security configurations from TVM.",
                Category = "Compliance",
                Table = "DeviceTvmSecureConfigurationAssessment",
                Query = @"DeviceTvmSecureConfigurationAssessment
| where IsCompliant == 0
| summarize NonCompliantCount = count() by ConfigurationId, ConfigurationCategory
| sort by NonCompliantCount desc
| take 20"
            },
            new KqlQuery
            {
                Name = "Software vulnerabilities per device",
                Description = "Devices with the most known software vulnerabilities.",
                Category = "Compliance",
                Table = "DeviceTvmSoftwareVulnerabilities",
                Query = @"DeviceTvmSoftwareVulnerabilities
| summarize VulnCount = count(), CriticalCount = countif(VulnerabilitySeverityLevel == ""Critical"") by DeviceName
| sort by CriticalCount desc, VulnCount desc
| take 20"
            },
            new KqlQuery
            {
                Name = "Exposure score by device",
                Description = "Devices ranked by their exposure score - higher means more risk.",
                Category = "Compliance",
                Table = "DeviceInfo",
                Query = @"DeviceInfo
| where Timestamp > ago(1d)
| summarize arg_max(Timestamp, *) by DeviceName
| project DeviceName, OSPlatform, ExposureLevel, MachineGroup
| sort by ExposureLevel desc"
            },
        };
    }

    // ── App Control / WDAC concepts ─────────────────────────────────────────
    //
    // The non-obvious parts of WDAC configuration: base versus supplemental policies,
    // audit versus enforce mode, rule types, trust mechanisms, deployment and signing.
    private static List<AppControlConcept> InitializeAppControlConcepts()
    {
        // Each concept's Details and BestPractices are merged into search content. Its Summary
        // scores 3 per term, and every concept shares the tags "app control", "wdac" and
        // "concept".
        var concepts = new List<AppControlConcept>();

        // Punctuation stays attached to a query term. "what is wdac?" keeps "wdac?", which matches
        // this title but not the "wdac" tag. A plain "wdac" scores 16 here (title 10, tag 5,
        // content 1).
        concepts.Add(new AppControlConcept
        {
            Name = "What is WDAC?",
            Summary = "Windows Defender Application Control restricts which applications, drivers, and scripts are allowed to run on a device.",
            Category = "Overview",
            Details = new[]
            {
                "WDAC is a kernel-level enforcement mechanism - even local admins cannot bypass it.",
                "Policies define explicit allow rules; anything not allowed is blocked by default.",
                "WDAC replaces and supersedes the older Device Guard Code Integrity policies.",
                "Policies are stored as binary .cip files in C:\\Windows\\System32\\CodeIntegrity\\CiPolicies\\Active.",
                "WDAC can protect both kernel-mode (drivers) and user-mode (applications) code.",
                "Policies can be signed to prevent tampering - a signed policy requires a signed update to modify."
            },
            BestPractices = new[]
            {
                "Always start with Audit Mode before enforcing - review Event ID 3076 to see what would be blocked.",
                "Use the WDAC Wizard or PowerShell to create policies from a reference (golden) machine.",
                "Deploy base + supplemental policy architecture for flexibility.",
                "Keep policies as restrictive as possible while allowing required business applications."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/wdac"
        });

        // "vs" is matched as a whole word, so it adds 10 to each title that uses it as a word:
        // this one, the audit/enforce and signed/unsigned concepts, the AppLocker comparison
        // article and the DCv1/DCv2 scenario. "versus" matches none of them.
        concepts.Add(new AppControlConcept
        {
            Name = "Base vs Supplemental Policies",
            Summary = "WDAC supports a multi-policy architecture where a base policy defines the core rules and supplemental policies extend it.",
            Category = "Architecture",
            Details = new[]
            {
                "A Base Policy contains the core trust rules and all policy rule options.",
                "A Supplemental Policy references a base policy by its PolicyID and can only ADD allow rules - it cannot remove rules from the base.",
                "Multiple supplemental policies can be active simultaneously, each targeting the same base.",
                "Supplemental policies are ideal for allowing specific LOB apps without modifying the base.",
                "The base policy must have Option 17 (Allow Supplemental Policies) enabled.",
                "Each policy has a unique PolicyID (GUID) and a BasePolicyID that links supplementals to their base."
            },
            BestPractices = new[]
            {
                "Keep base policies tight - only OS and platform trust. Use supplementals for app-specific rules.",
                "Use one base policy per device type (workstation, kiosk, server) and supplementals per application team.",
                "Version your supplemental policies so rollback is possible.",
                "Test supplemental policies in audit mode on the base before enforcing."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/deploy-multiple-wdac-policies"
        });

        // "option 3" loses its one-character "3", so only "option" is scored, and "Option 3" in
        // the details is never reached through the number.
        concepts.Add(new AppControlConcept
        {
            Name = "Audit Mode vs Enforce Mode",
            Summary = "Audit mode logs what would be blocked without actually blocking it. Enforce mode blocks unauthorized code.",
            Category = "Deployment",
            Details = new[]
            {
                "Audit Mode (Option 3 enabled): Policy logs Event ID 3076 for files that would be blocked, but allows them to run.",
                "Enforce Mode (Option 3 removed): Policy blocks unauthorized files and logs Event ID 3077.",
                "You can switch between audit and enforce by toggling Rule Option 3 and refreshing the policy.",
                "In audit mode, Event ID 3076 shows the file name, publisher, hash, and which policy would have blocked it.",
                "In enforce mode, Event ID 3077 fires when a file is actually blocked from running."
            },
            BestPractices = new[]
            {
                "ALWAYS deploy in audit mode first. Run for 2-4 weeks to capture all normal application usage.",
                "Review 3076 events to identify missing allow rules before switching to enforce.",
                "Use CiTool.exe --refresh after updating a policy to apply changes without reboot.",
                "Keep an audit-mode copy of every enforced policy for safe rollback."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/deployment/audit-wdac-policies"
        });

        // "filepath" scores 1 here, through the "FilePath Rules" detail line. The summary's "file
        // path" has a space, so it does not contain the joined term.
        concepts.Add(new AppControlConcept
        {
            Name = "File Rules (Allow Rules)",
            Summary = "File rules define what is allowed to run by matching files based on publisher, hash, file name, file path, or other attributes.",
            Category = "Policy Structure",
            Details = new[]
            {
                "Publisher Rules: Trust files signed by a specific publisher (most flexible, survives updates).",
                "Hash Rules: Trust a specific file by its SHA-256 hash (most precise but breaks on any file change).",
                "FileName Rules: Trust based on original file name, product name, or internal name from the PE header.",
                "FilePath Rules: Trust files in a specific directory (requires Option 18 to NOT be set for protection).",
                "File rules can combine multiple attributes - e.g., publisher + minimum version.",
                "Rules are evaluated as: if ANY allow rule matches AND no deny rule matches, the file runs."
            },
            BestPractices = new[]
            {
                "Prefer publisher rules for vendor-signed applications - they survive updates automatically.",
                "Use hash rules only for unsigned executables or as a fallback.",
                "Avoid broad filepath rules (e.g., C:\\*) - they can be abused by placing files in trusted paths.",
                "Combine publisher + minimum version to allow only current and future versions of an app."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/select-types-of-rules-to-create"
        });

        // "tbs" must stand alone and matches "(TBS hash)" in the details, adding 1. It is absent
        // from the title and summary.
        concepts.Add(new AppControlConcept
        {
            Name = "Signers",
            Summary = "Signers represent trusted code-signing certificates in a WDAC policy. They validate that a file's digital signature chains to a trusted root.",
            Category = "Policy Structure",
            Details = new[]
            {
                "Each Signer entry contains a certificate root type (TBS hash), issuer, and optionally a publisher name.",
                "Allowed Signers: Signers that are permitted to run code.",
                "Denied Signers: Signers explicitly blocked (deny rules always win over allow rules).",
                "Kernel Signers vs User Signers: Policies can have different trust for kernel-mode (drivers) and user-mode (apps).",
                "Microsoft signers for OS components, Store apps, and WHQL drivers are typically included by default.",
                "Custom signers can be extracted from signed LOB applications using New-CIPolicy -ScanPath."
            },
            BestPractices = new[]
            {
                "Review all signers in your policy - remove any that are overly broad or unnecessary.",
                "Use the FilePublisher level (publisher + product + version) for tighter control than publisher alone.",
                "For internal apps, invest in code-signing - it's the most maintainable trust model.",
                "Audit signer changes when updating policies to ensure no trusted root was accidentally removed."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/wdac-wizard-create-base-policy"
        });

        // "mi" scores 0 here. It is not a word in the title or summary, and the "MI trust"
        // practice line is content, which two-letter terms skip.
        concepts.Add(new AppControlConcept
        {
            Name = "Managed Installer",
            Summary = "The Managed Installer option allows WDAC to automatically trust applications deployed by a designated software distribution tool (e.g., SCCM/Intune).",
            Category = "Trust Mechanisms",
            Details = new[]
            {
                "When enabled (Option 13), applications installed by a designated managed installer process are automatically allowed.",
                "The managed installer must be configured via AppLocker policy - WDAC reads the AppLocker config to identify the installer process.",
                "Files installed by the managed installer are tagged with an extended attribute (EA) on the file system.",
                "This EA persists across the file's lifetime - even after the installer finishes.",
                "Managed Installer only tags NEW files written by the installer process. Pre-existing files are not tagged.",
                "If the EA is removed or the file is copied to a non-NTFS volume, the trust is lost."
            },
            BestPractices = new[]
            {
                "Use Managed Installer to reduce policy maintenance for apps deployed via SCCM or Intune.",
                "Always combine with explicit publisher/hash rules for critical applications.",
                "Be aware that Managed Installer requires AppLocker to be configured - this is a separate policy.",
                "Test thoroughly: some installers spawn child processes that may not inherit the MI trust."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/configure-authorized-apps-deployed-with-a-managed-installer"
        });

        // "isg" scores 14 here (title, summary, content). Policy option 14 scores 4 for it,
        // because its title spells the name out without the short form.
        concepts.Add(new AppControlConcept
        {
            Name = "Intelligent Security Graph (ISG)",
            Summary = "ISG allows WDAC to trust files that Microsoft's cloud reputation service considers safe, based on telemetry and analysis.",
            Category = "Trust Mechanisms",
            Details = new[]
            {
                "When enabled (Option 14), files with good reputation according to Microsoft's Intelligent Security Graph are allowed.",
                "ISG reputation is cloud-based - the device must have internet connectivity for initial reputation lookups.",
                "Once a file is allowed by ISG, an extended attribute is cached locally for future runs.",
                "ISG is best suited for broadly-used commercial software that Microsoft has high confidence about.",
                "ISG does NOT cover all software - internal/LOB apps, niche tools, and newly published software may not have a reputation.",
                "ISG reputation can change - a previously-allowed file could be reclassified if Microsoft detects it is malicious."
            },
            BestPractices = new[]
            {
                "Use ISG as a supplement to explicit rules, not as your primary trust mechanism.",
                "Always have explicit allow rules for critical business applications - don't rely on ISG alone.",
                "ISG works best for environments with diverse commercial software that would be hard to enumerate.",
                "Monitor 3076 events even with ISG enabled to catch applications that ISG doesn't cover."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/use-wdac-with-intelligent-security-graph"
        });

        // Shares the "Deployment" category with the audit/enforce concept. Category is not scored,
        // so the shared category has no effect on ranking.
        concepts.Add(new AppControlConcept
        {
            Name = "Policy Deployment Methods",
            Summary = "WDAC policies can be deployed via Intune, Group Policy, SCCM, scripting, or manual file copy.",
            Category = "Deployment",
            Details = new[]
            {
                "Microsoft Intune: Use the ApplicationControl CSP to deploy .cip files to managed devices.",
                "Group Policy: Copy .cip files to a network share and use a startup script or GPO preference to deploy.",
                "SCCM/ConfigMgr: Use the built-in WDAC policy deployment feature or package the .cip as an application.",
                "Manual: Copy .cip files to C:\\Windows\\System32\\CodeIntegrity\\CiPolicies\\Active\\ and run CiTool.exe --refresh.",
                "PowerShell: Use ConvertFrom-CIPolicy to create .cip, then deploy via your chosen method.",
                "For signed policies: Only a signed policy update can modify/remove an enforced signed policy."
            },
            BestPractices = new[]
            {
                "Use Intune for cloud-managed devices - it provides the most integrated experience.",
                "Always version your policies and maintain a rollback strategy.",
                "For Group Policy deployments, use a phased rollout targeting test groups first.",
                "Keep a signed audit-mode policy ready for emergency rollback if enforced policy causes issues."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/deployment/wdac-deployment-guide"
        });

        // "3089" scores 1 here, through the details. The event 3089 entry scores 15, through its
        // title and number tag.
        concepts.Add(new AppControlConcept
        {
            Name = "Event IDs & Troubleshooting",
            Summary = "WDAC logs events to CodeIntegrity and AppLocker event channels with specific Event IDs for audit and block actions.",
            Category = "Operations",
            Details = new[]
            {
                "Event ID 3076: Audit block - file would have been blocked in enforce mode (appears in audit mode).",
                "Event ID 3077: Enforcement block - file was actually blocked from running.",
                "Event ID 3089: Signing information for the file referenced in a 3076 or 3077 event (paired by ActivityId).",
                "Event ID 3099: Policy loaded - indicates a WDAC policy was successfully applied.",
                "Event ID 3004: Policy not applied - indicates a failure to load a WDAC policy.",
                "Events appear in: Microsoft-Windows-CodeIntegrity/Operational and Microsoft-Windows-AppLocker/MSI and Script."
            },
            BestPractices = new[]
            {
                "Always pair 3076/3077 with 3089 events (match ActivityId) to get the full signing context.",
                "Set up alerts for 3077 events in production - they indicate blocked applications.",
                "Use 3076 events during audit phase to build supplemental policies for missing applications.",
                "Monitor 3004 events - a failed policy load means the device may be unprotected."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
        });

        // Four-character terms match as substrings, so "signed" hits this title once and also
        // "Unsigned" in other titles. Examples are the USB ASR rule, the unsigned-executables
        // query and policy option 6.
        concepts.Add(new AppControlConcept
        {
            Name = "Signed vs Unsigned Policies",
            Summary = "WDAC policies can be signed or unsigned. Signed policies prevent unauthorized modification or removal.",
            Category = "Security",
            Details = new[]
            {
                "Unsigned Policy: Can be modified or removed by any administrator. Easier to manage but less tamper-resistant.",
                "Signed Policy: Requires a signed replacement policy to modify or remove. Provides tamper protection against admin-level attacks.",
                "To sign a policy, you need a code-signing certificate (EV cert or internal CA) and use SignTool.exe.",
                "If a signed enforced policy is corrupted or the signing cert is lost, the device may need recovery via WinRE.",
                "Signed policies include the signer's certificate in the policy so only updates signed by the same cert are accepted.",
                "Option 6 (Unsigned System Integrity Policy) must be removed before a policy can be signed."
            },
            BestPractices = new[]
            {
                "Start with unsigned policies during testing and pilot phases.",
                "Sign policies for production deployment in high-security environments.",
                "Keep your signing certificate secure - loss of the cert means you cannot update the signed policy.",
                "Always maintain a signed audit-mode policy as an emergency rollback option."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/deployment/use-signed-policies-to-protect-wdac-against-tampering"
        });

        // "clm" is matched as a whole word and adds 1 here through the "(CLM)" detail line. It is
        // absent from the title and summary.
        concepts.Add(new AppControlConcept
        {
            Name = "Script Enforcement",
            Summary = "WDAC can enforce trust rules on scripts (PowerShell, VBScript, JScript, MSHTA, MSI) in addition to executables.",
            Category = "Enforcement",
            Details = new[]
            {
                "By default, WDAC enforces script rules through the Antimalware Scan Interface (AMSI) and script host integration.",
                "PowerShell runs in Constrained Language Mode (CLM) when WDAC is enforced - this blocks Add-Type, COM objects, and .NET calls.",
                "Option 11 (Disabled:Script Enforcement) turns off script enforcement and leaves PowerShell in Full Language Mode.",
                "MSI installers and script-based installers are subject to WDAC enforcement unless explicitly allowed.",
                "MSHTA (HTML Applications) and WSH scripts (VBS/JS) are also enforced by WDAC.",
                "Script enforcement is critical for preventing living-off-the-land (LOTL) attacks."
            },
            BestPractices = new[]
            {
                "Keep script enforcement enabled unless there is a compelling operational reason to disable it.",
                "Test PowerShell scripts in CLM to ensure they work - many admin scripts use blocked features.",
                "Allow specific script hosts/paths via supplemental policy if needed rather than disabling script enforcement entirely.",
                "If disabling script enforcement (Option 11), implement alternative script controls like AppLocker script rules."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/design/script-enforcement"
        });

        // Leading hyphens stay in the term, so "--refresh" is matched as a substring and adds 1
        // here through the details.
        concepts.Add(new AppControlConcept
        {
            Name = "CiTool.exe",
            Summary = "CiTool.exe is the command-line utility for managing WDAC policies, available on Windows 11 22H2+ and Server 2025+.",
            Category = "Operations",
            Details = new[]
            {
                "--list-policies: Lists all deployed policies showing PolicyID, enforcement status, and base/supplemental relationships.",
                "--refresh: Forces the Code Integrity engine to re-read all active policies (avoids reboot).",
                "--update-policy <path>: Adds or updates a policy from a .cip file.",
                "--remove-policy <GUID>: Removes a specific policy by its PolicyID (unsigned policies only).",
                "--device-id: Shows the Code Integrity Device ID used for device-specific attestation.",
                "--list-tokens: Lists CI security tokens (trusted signer certificates).",
                "Requires Administrator privileges for most commands."
            },
            BestPractices = new[]
            {
                "Use --refresh after deploying or updating policies to apply changes without reboot.",
                "Use --list-policies to verify which policies are active and their enforcement state.",
                "Use --list-policies --verbose for full metadata including option flags.",
                "Script CiTool commands for automated policy deployment pipelines."
            },
            LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/citool-commands"
        });

        // The concept list is stored as AppControlConcepts and indexed under the "Application
        // Control/Concepts" key.
        return concepts;
    }

    // ── WDAC Policy Rule Options ────────────────────────────────────────────
    //
    // Carries the per-option recommendation wording, example and PowerShell commands into
    // Knowledge Base search.
    private static List<WdacPolicyOption> InitializePolicyOptions()
    {
        // Each option's Recommendation, Example and both PowerShell lines are merged into one
        // content block. "set-ruleoption" therefore adds 1 to every option. RecommendationLevel is
        // a tag, so "recommended" substring-matches both "Recommended" and "NotRecommended".
        return new List<WdacPolicyOption>
        {
            // Option 0: UMCI (User Mode Code Integrity)
            new WdacPolicyOption
            {
                // Becomes the title "Option 0: Enabled:UMCI". "umci" scores 11 (title 10, and 1
                // from the Example line). The "0" tag cannot be reached, because one-character
                // terms are dropped.
                OptionNumber = 0,
                Name = "Enabled:UMCI",
                Description = "Enables User Mode Code Integrity. When set, the policy enforces rules on user-mode executables, DLLs, and scripts - not just kernel drivers.",
                Recommendation = "Required for application control. Without this option, the policy only enforces kernel-mode (driver) integrity.",
                RecommendationLevel = "Required",
                Example = "With UMCI enabled: A user tries to run an unsigned tool like ProcessHacker.exe → BLOCKED (3077). Without UMCI: Only unsigned DRIVERS are blocked; any application can run freely.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 0",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 0 -Delete"
            },

            // Option 2: WHQL (Required WHQL)
            new WdacPolicyOption
            {
                OptionNumber = 2,
                Name = "Required:WHQL",
                Description = "Requires all kernel drivers to be Windows Hardware Quality Labs (WHQL) signed by Microsoft. Blocks drivers that are only signed by third-party certificates.",
                Recommendation = "Recommended for high-security environments. Ensures only Microsoft-certified drivers load, preventing BYOVD attacks.",
                RecommendationLevel = "Recommended",
                Example = "With WHQL required: A driver signed by 'ACME Corp' but not WHQL-signed → BLOCKED. The driver must go through Microsoft's driver certification program first.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 2",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 2 -Delete"
            },

            // Option 3: Enabled:Audit Mode
            new WdacPolicyOption
            {
                OptionNumber = 3,
                Name = "Enabled:Audit Mode",
                Description = "The policy logs what would be blocked (Event ID 3076) but does NOT actually block anything. This is the safe testing mode.",
                Recommendation = "ALWAYS start with this enabled. Remove it only after thorough audit testing confirms no legitimate applications are being flagged.",
                RecommendationLevel = "Required",
                Example = "With Audit Mode: User runs custom LOB app → App runs normally, but Event 3076 is logged saying it would have been blocked. Without Audit Mode (Enforce): Same app → BLOCKED with Event 3077, user cannot work.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 3",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 3 -Delete"
            },

            // Option 4: Disabled:Flight Signing
            new WdacPolicyOption
            {
                OptionNumber = 4,
                Name = "Disabled:Flight Signing",
                Description = "Disables trust for Windows Insider/flighted builds. Flighted binaries are signed with Microsoft's flight-signing certificate.",
                Recommendation = "Enable this option (disable flight signing) on production devices. Only remove this if the device is enrolled in the Windows Insider Program.",
                RecommendationLevel = "Recommended",
                Example = "With Flight Signing disabled: A Windows Insider preview DLL → BLOCKED because the flight-signing cert is not trusted. On Insider ring devices with this removed: Insider preview binaries run normally.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 4",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 4 -Delete"
            },

            // Option 5: Enabled:Inherit Default Policy
            new WdacPolicyOption
            {
                OptionNumber = 5,
                Name = "Enabled:Inherit Default Policy",
                Description = "Allows the policy to inherit rules from the default Windows policy. This ensures core OS components are trusted.",
                Recommendation = "Generally recommended for non-S-mode policies to ensure Windows components continue to work.",
                RecommendationLevel = "Recommended",
                Example = "With Inherit Default: Windows system files (ntdll.dll, kernel32.dll) are automatically trusted even if not explicitly listed. Without it: Every OS binary must be explicitly included or the system may fail to boot.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 5",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 5 -Delete"
            },

            // Option 6: Enabled:Unsigned System Integrity Policy
            new WdacPolicyOption
            {
                OptionNumber = 6,
                Name = "Enabled:Unsigned System Integrity Policy",
                Description = "Allows the policy itself to be unsigned. When enabled, any administrator can replace or remove the policy file.",
                Recommendation = "Use during development and testing. Remove this option and sign the policy for production high-security deployments.",
                RecommendationLevel = "Conditional",
                Example = "With Unsigned Policy enabled: An admin (or malware running as admin) can delete the .cip file and reboot to remove all WDAC protection. With a signed policy (Option 6 removed): Deleting the file causes boot failure; only a signed replacement is accepted.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 6",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 6 -Delete"
            },

            // Option 9: Enabled:Advanced Boot Options Menu
            new WdacPolicyOption
            {
                OptionNumber = 9,
                Name = "Enabled:Advanced Boot Options Menu",
                Description = "Allows the F8 advanced boot menu which includes options to disable driver signature enforcement. This provides a recovery path.",
                Recommendation = "Consider enabling during initial deployment for recovery. Disable on hardened production systems.",
                RecommendationLevel = "Conditional",
                Example = "With Advanced Boot enabled: User presses F8 at boot → can select 'Disable Driver Signature Enforcement' to bypass driver-level WDAC. With it disabled: No F8 bypass available - tamper-resistant but harder to recover from bad driver policies.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 9",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 9 -Delete"
            },

            // Option 10: Enabled:Boot Audit on Failure
            new WdacPolicyOption
            {
                OptionNumber = 10,
                Name = "Enabled:Boot Audit on Failure",
                Description = "If a driver is blocked during boot, the system boots in audit mode instead of failing. Provides a safety net for driver-level policies.",
                Recommendation = "Recommended during initial enforcement rollout to prevent unbootable systems from driver blocks.",
                RecommendationLevel = "Recommended",
                Example = "With Boot Audit on Failure: A critical storage driver is blocked → System boots anyway in audit mode and logs the issue. Without it: Blocked boot driver → Blue screen / boot failure requiring WinRE recovery.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 10",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 10 -Delete"
            },

            // Option 11: Disabled:Script Enforcement
            new WdacPolicyOption
            {
                OptionNumber = 11,
                Name = "Disabled:Script Enforcement",
                Description = "Turns OFF script enforcement. PowerShell runs in Full Language Mode instead of Constrained Language Mode. Scripts, MSI, and MSHTA are no longer controlled by WDAC.",
                Recommendation = "NOT recommended for most environments. Disabling script enforcement removes a critical defense against living-off-the-land attacks.",
                RecommendationLevel = "NotRecommended",
                Example = "With Script Enforcement ON (Option 11 not set): PowerShell runs in Constrained Language Mode - Add-Type, .NET, and COM are blocked. With Script Enforcement OFF (Option 11 set): PowerShell runs in Full Language Mode - an attacker can use PowerShell for full code execution.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 11",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 11 -Delete"
            },

            // Option 12: Required:Enforce Store Applications
            new WdacPolicyOption
            {
                OptionNumber = 12,
                Name = "Required:Enforce Store Applications",
                Description = "Extends WDAC enforcement to Universal Windows Platform (UWP) / Microsoft Store applications. Without it, Store apps bypass WDAC.",
                Recommendation = "Enable if you need to control which Store apps can run. Not needed if Store apps are already managed via Intune or MDM.",
                RecommendationLevel = "Conditional",
                Example = "With Store Enforcement: A sideloaded UWP app not in the policy → BLOCKED. Without it: Any Store/UWP app runs regardless of policy rules.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 12",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 12 -Delete"
            },

            // Option 13: Enabled:Managed Installer
            new WdacPolicyOption
            {
                OptionNumber = 13,
                Name = "Enabled:Managed Installer",
                Description = "Automatically trusts applications installed by a designated software distribution system (e.g., SCCM, Intune agent). Requires AppLocker to define the managed installer process.",
                Recommendation = "Recommended for environments using SCCM or a software distribution tool. Significantly reduces policy maintenance.",
                RecommendationLevel = "Recommended",
                Example = "With Managed Installer: SCCM pushes a new app → the installed files are automatically tagged as trusted → they run without explicit policy rules. Without it: Every app pushed by SCCM must have explicit publisher/hash rules in the WDAC policy.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 13",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 13 -Delete"
            },

            // Option 14: Enabled:Intelligent Security Graph Authorization
            new WdacPolicyOption
            {
                OptionNumber = 14,
                Name = "Enabled:Intelligent Security Graph Authorization",
                Description = "Allows files with good reputation in Microsoft's cloud-based Intelligent Security Graph (ISG) to run, even without explicit policy rules.",
                Recommendation = "Useful for diverse environments but should NOT replace explicit rules. ISG reputation can change and requires internet connectivity.",
                RecommendationLevel = "Conditional",
                Example = "With ISG: User downloads Google Chrome installer (well-known, good reputation) → ISG allows it to run. User downloads a niche developer tool with no ISG reputation → BLOCKED. Without ISG: Both would need explicit allow rules.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 14",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 14 -Delete"
            },

            // Option 15: Enabled:Invalidate EAs on Reboot
            new WdacPolicyOption
            {
                OptionNumber = 15,
                Name = "Enabled:Invalidate EAs on Reboot",
                Description = "Clears the extended attribute (EA) cache on every reboot. EAs are used by Managed Installer and ISG to remember trusted files.",
                Recommendation = "Provides stronger security but increases boot time and re-evaluation overhead. Use in high-security environments.",
                RecommendationLevel = "Conditional",
                Example = "With Invalidate EAs: After every reboot, all Managed Installer and ISG trust tags are cleared → files must be re-verified via their installer or ISG reputation. Without it: The EA persists across reboots, so previously-trusted files run immediately.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 15",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 15 -Delete"
            },

            // Option 16: Enabled:Update Policy No Reboot
            new WdacPolicyOption
            {
                OptionNumber = 16,
                Name = "Enabled:Update Policy No Reboot",
                Description = "Allows WDAC policy updates to take effect without a reboot. The CI engine re-reads policies when CiTool.exe --refresh is called.",
                Recommendation = "Strongly recommended. Enables rapid policy iteration and reduces downtime during deployment.",
                RecommendationLevel = "Recommended",
                Example = "With No Reboot: Deploy updated .cip file → run CiTool --refresh → new rules are active in seconds. Without it: Deploy updated .cip file → rules only take effect after a full system reboot.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 16",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 16 -Delete"
            },

            // Option 17: Enabled:Allow Supplemental Policies
            new WdacPolicyOption
            {
                OptionNumber = 17,
                Name = "Enabled:Allow Supplemental Policies",
                Description = "Allows supplemental policies to extend this base policy. Required in the base policy for the multi-policy architecture to work.",
                Recommendation = "Required if you plan to use supplemental policies. This is the modern recommended architecture.",
                RecommendationLevel = "Required",
                Example = "With Supplemental Policies allowed: Team A deploys a supplemental for their LOB app, Team B deploys another for theirs - both extend the same base. Without it: All rules must be in a single monolithic policy, requiring coordination across all teams.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 17",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 17 -Delete"
            },

            // Option 18: Disabled:Runtime FilePath Rule Protection
            new WdacPolicyOption
            {
                OptionNumber = 18,
                Name = "Disabled:Runtime FilePath Rule Protection",
                Description = "Disables the runtime check that verifies filepath rules are only applied to admin-writable locations. Without this protection, filepath rules could be abused.",
                Recommendation = "NOT recommended. Keep runtime filepath protection enabled (do NOT set this option) to prevent standard users from placing files in trusted paths.",
                RecommendationLevel = "NotRecommended",
                Example = "With Protection ON (Option 18 NOT set): A filepath rule trusting C:\\Program Files\\MyApp\\ → only works if that path is admin-writable. A standard user cannot place a malicious file there. With Protection OFF (Option 18 set): The filepath rule applies regardless of folder permissions → a user could potentially abuse it.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 18",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 18 -Delete"
            },

            // Option 19: Enabled:Dynamic Code Security
            new WdacPolicyOption
            {
                OptionNumber = 19,
                Name = "Enabled:Dynamic Code Security",
                Description = "Enforces WDAC rules on dynamically-generated code (e.g., .NET assemblies loaded from memory, JIT-compiled code). This closes a significant bypass vector.",
                Recommendation = "Recommended for high-security environments. May cause compatibility issues with some applications that generate code at runtime.",
                RecommendationLevel = "Conditional",
                Example = "With Dynamic Code Security: A .NET application that uses Assembly.Load() to load an unsigned assembly from memory → BLOCKED. Without it: The dynamically-loaded assembly bypasses WDAC because it never touches disk.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 19",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 19 -Delete"
            },

            // Option 20: Enabled:Revoked Expired As Unsigned
            new WdacPolicyOption
            {
                OptionNumber = 20,
                Name = "Enabled:Revoked Expired As Unsigned",
                Description = "Treats files signed with revoked or expired certificates as unsigned. They must then match an explicit allow rule (e.g., hash) to run.",
                Recommendation = "Recommended. Ensures that compromised or expired certificates cannot be used to run previously-trusted code.",
                RecommendationLevel = "Recommended",
                Example = "With this option: A file signed by a certificate that was revoked last month → treated as unsigned → BLOCKED unless a hash rule exists. Without it: The revoked signature is still treated as valid → the file runs.",
                PowerShellSet = "Set-RuleOption -FilePath policy.xml -Option 20",
                PowerShellRemove = "Set-RuleOption -FilePath policy.xml -Option 20 -Delete"
            },
        };
    }

    // ── Windows Event ID catalogue ──────────────────────────────────────────
    //
    // Built-in, no-network reference for the Defender / App Control / Firewall event IDs a
    // troubleshooting administrator will see in Event Viewer. Each entry maps
    // one event to a recommended action so the AI Assistant and the Knowledge Base tab can hand
    // the user something other than a vague "see Event Viewer".
    private static List<MdeEventIdInfo> InitializeEventIds()
    {
        // Each event gets a composed title and number tag, so a four-digit ID scores 15 on its own
        // entry. The number 2003 has two entries, one for antivirus and one for firewall, which
        // differ by Source, LogName and title.
        return new List<MdeEventIdInfo>
        {
            // Microsoft Defender Antivirus - operational log
            new MdeEventIdInfo
            {
                // "critical" adds tag 5 and content 1 to each event whose Severity is Critical.
                // Event 1119 reaches 19, because its title and description also contain the word.
                // "1000" matches this title and tag for 15 but not "Event 1001", because the term
                // is a different digit string.
                EventId = 1000, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Info", Title = "Scan started",
                Description = "A scan (quick / full / custom) was initiated either by the user, a schedule, or via MpCmdRun.",
                RecommendedAction = "Informational. Pair with event 1001 to confirm completion.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1001, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Info", Title = "Scan completed",
                Description = "A scan finished. Cross-reference 1002 if it was interrupted.",
                RecommendedAction = "Informational. Use Get-MpComputerStatus to confirm last scan timestamp.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1002, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Scan was stopped before completion",
                Description = "A scan was interrupted (user logoff, sleep, throttle, or service restart).",
                RecommendedAction = "Re-run the scan. If recurring, check CPU throttling (Set-MpPreference -ScanAvgCPULoadFactor).",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1006, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Malware detected",
                Description = "The engine has detected malicious or potentially unwanted code.",
                RecommendedAction = "Open Threats panel for details; confirm action history (1009/1116 follow-on).",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1007, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Action taken on detection",
                Description = "Defender performed an action (Quarantine, Remove, Block, Allow) against a detected threat.",
                RecommendedAction = "Cross-reference event 1116 (detection) and 1117 (action) for the full chain.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1015, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Behavioral detection (suspicious behavior)",
                Description = "Behavior Monitoring blocked or alerted on suspicious behavior.",
                RecommendedAction = "Investigate the parent process. Common during exploit attempts.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/behavioral-blocking-containment"
            },
            new MdeEventIdInfo
            {
                EventId = 1116, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Malware was detected",
                Description = "Defender AV detected malware. Includes threat name, path, user, and category.",
                RecommendedAction = "Investigate. Confirm a 1117 (action succeeded) followed.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1117, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Info", Title = "Action taken successfully",
                Description = "The configured remediation action (Quarantine/Remove/Block) succeeded.",
                RecommendedAction = "Informational confirmation. No action required.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1118, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Action FAILED on malware",
                Description = "Defender failed to remediate a detected threat (e.g., locked file, missing permissions).",
                RecommendedAction = "Run Quick Scan elevated, reboot, then re-scan. Check exclusions for over-broad paths.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1119, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Critical", Title = "Critical: failed to handle malware",
                Description = "A critical failure occurred while trying to take action against malware.",
                RecommendedAction = "Reboot and re-scan. If persistent, restart WinDefend and re-run a Full Scan.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 1121, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "ASR rule BLOCKED an event",
                Description = "An Attack Surface Reduction rule blocked an operation. Includes rule GUID and target.",
                RecommendedAction = "Look up the GUID in the ASR Rules tab. If a false positive, scope a per-app exclusion.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-reference"
            },
            new MdeEventIdInfo
            {
                EventId = 1122, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Info", Title = "ASR rule AUDITED an event",
                Description = "ASR rule in Audit mode logged an operation that would have been blocked in Block mode.",
                RecommendedAction = "Use audit events to size the impact before flipping the rule to Block.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/attack-surface-reduction-rules-deployment-test"
            },
            new MdeEventIdInfo
            {
                EventId = 2001, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Definition update failed",
                Description = "Security intelligence update did not complete successfully.",
                RecommendedAction = "Run MpCmdRun.exe -SignatureUpdate. Confirm wdcp.microsoft.com / definitionupdates.microsoft.com reachable.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/manage-protection-updates-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 2002, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Engine update failed",
                Description = "Defender engine (MpEngine) update did not complete.",
                RecommendedAction = "Free disk space; if AAD-joined, ensure Connected User Experiences (DiagTrack) is running.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/manage-protection-updates-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 2003, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Engine update reverted",
                Description = "A new engine failed validation and the previous engine was restored.",
                RecommendedAction = "Re-attempt update next cycle; collect MpSupport bundle if it persists.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 3002, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Real-time protection failure",
                Description = "Real-time protection encountered an error and may have stopped scanning a file.",
                RecommendedAction = "Restart WinDefend service. Inspect exclusions for circular references.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5001, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Critical", Title = "Real-time protection is DISABLED",
                Description = "RTP has been disabled (by policy, GP, registry, or user).",
                RecommendedAction = "Re-enable via Set-MpPreference -DisableRealtimeMonitoring $false. Check Tamper Protection.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5004, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Real-time protection feature configuration changed",
                Description = "An RTP-related setting was modified (e.g., OnAccessProtection, IOAV).",
                RecommendedAction = "Confirm change was expected (GP push). Compare against MDE baseline policy.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5007, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Info", Title = "Defender configuration changed",
                Description = "A Defender configuration setting changed (preference / policy update).",
                RecommendedAction = "Confirm change source via Group Policy / Intune. Often noisy after a policy refresh.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5008, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Critical", Title = "Engine failed to start",
                Description = "The Defender engine could not be loaded.",
                RecommendedAction = "Run sfc /scannow, then re-run Get-MpComputerStatus. May require platform repair via Windows Update.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5010, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Error", Title = "Scanning for malware is disabled",
                Description = "Anti-malware scanning is currently disabled.",
                RecommendedAction = "Verify Tamper Protection allows changes; re-enable Defender. Check for a third-party AV taking primary.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },
            new MdeEventIdInfo
            {
                EventId = 5012, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Defender AV", Severity = "Warning", Title = "Scanning for viruses is disabled",
                Description = "Specific scan type was disabled by policy or user.",
                RecommendedAction = "Re-enable scanning. Check WMI MSFT_MpPreference for the offending value.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-microsoft-defender-antivirus"
            },

            // Defender for Endpoint EDR sensor - SENSE log
            new MdeEventIdInfo
            {
                EventId = 1, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Info", Title = "Sense service started",
                Description = "The Microsoft Defender for Endpoint EDR sensor service has started.",
                RecommendedAction = "Informational. Confirms EDR pipeline is online.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 5, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Sense failed to start",
                Description = "The Defender for Endpoint sensor service failed to start.",
                RecommendedAction = "Confirm onboarding registry exists, check DiagTrack service, validate proxy/firewall to *.microsoft.com.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 6, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Info", Title = "Sense onboarded successfully",
                Description = "Device successfully onboarded to Defender for Endpoint.",
                RecommendedAction = "Informational. Check Defender XDR portal for device appearance.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 7, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Sense failed to onboard",
                Description = "Onboarding to Defender for Endpoint failed. Often a connectivity / cert / clock issue.",
                RecommendedAction = "Run MDEClientAnalyzer; re-deploy onboarding package; check system time skew and SSL inspection.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 10, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Sense failed to communicate with cloud",
                Description = "EDR could not reach its assigned cloud gateway.",
                RecommendedAction = "Run the Cloud Connectivity test in Quick Actions. Inspect proxy and TLS inspection settings.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/configure-proxy-internet"
            },
            new MdeEventIdInfo
            {
                EventId = 13, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Info", Title = "Onboarding state read from registry",
                Description = "Sense read its onboarding state from HKLM\\SOFTWARE\\Microsoft\\Windows Advanced Threat Protection\\Status.",
                RecommendedAction = "Informational. Confirms registry-driven onboarding flag.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 25, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Sense unable to write to storage",
                Description = "EDR sensor could not write telemetry to local storage.",
                RecommendedAction = "Check disk space, permissions on ProgramData\\Microsoft\\Windows Defender Advanced Threat Protection.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 27, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Info", Title = "Defender ATP service is enabled",
                Description = "Confirms the sensor is enabled and reporting.",
                RecommendedAction = "Informational.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 28, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Defender ATP service registration failed",
                Description = "Failed to register Sense with the cloud service.",
                RecommendedAction = "Validate the onboarding script ran successfully, then re-onboard.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },
            new MdeEventIdInfo
            {
                EventId = 60, LogName = "Microsoft-Windows-SENSE/Operational",
                Source = "Sense (EDR)", Severity = "Error", Title = "Onboarding script failed",
                Description = "An onboarding configuration step failed (script execution error).",
                RecommendedAction = "Re-run WindowsDefenderATPLocalOnboardingScript.cmd elevated; review SchedLgU.txt.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/troubleshoot-onboarding"
            },

            // Code Integrity - App Control for Business (WDAC) events
            new MdeEventIdInfo
            {
                EventId = 3023, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Error", Title = "Driver could not be loaded due to a per-app rule",
                Description = "A driver was blocked because it does not match the active WDAC base/supplemental policy.",
                RecommendedAction = "Identify driver, add to allow list or supplemental policy.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3033, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Error", Title = "File did not meet signing requirements (BLOCK)",
                Description = "A file was blocked by WDAC because its signer was not in the allowed list.",
                RecommendedAction = "If trusted, add the signer or hash to a supplemental policy.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3034, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Warning", Title = "File would be blocked (AUDIT)",
                Description = "Same as 3033, but the policy is in Audit mode - the file was allowed to run.",
                RecommendedAction = "Use audit events to right-size policy before flipping to Enforce.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3076, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Warning", Title = "File would be blocked (AUDIT) - block at first sight",
                Description = "Cloud-evaluated allow/block in audit mode.",
                RecommendedAction = "Investigate; ensure signers cover legitimate apps before enforcement.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3077, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Error", Title = "File BLOCKED - block at first sight",
                Description = "WDAC blocked a file based on cloud reputation / unknown signer.",
                RecommendedAction = "Validate file; if legitimate, add signer or path-based supplemental rule.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3079, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Info", Title = "Policy refresh succeeded",
                Description = "A WDAC policy was applied or refreshed successfully.",
                RecommendedAction = "Informational. Cross-reference with CiTool --refresh runs.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3089, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Info", Title = "Signature information for blocked image",
                Description = "Companion event to a 3033/3077 block - contains the signer chain.",
                RecommendedAction = "Use to construct a SignerRule for the supplemental policy.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3091, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Warning", Title = "Script / MSI would be blocked (AUDIT)",
                Description = "PowerShell / WSH / MSI execution attempt audited under WDAC.",
                RecommendedAction = "Confirm Constrained Language Mode is acceptable; add per-script allow if needed.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3092, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Error", Title = "Script / MSI BLOCKED",
                Description = "A script / MSI was blocked by WDAC.",
                RecommendedAction = "If legitimate, sign the script or add a supplemental allow rule.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 3099, LogName = "Microsoft-Windows-CodeIntegrity/Operational",
                Source = "App Control (CI)", Severity = "Info", Title = "Policy options summary",
                Description = "Emitted at policy load - lists the SiPolicyOption flags currently in effect.",
                RecommendedAction = "Compare against the Policy Rule Options tab for an expected baseline.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },

            // Firewall log
            new MdeEventIdInfo
            {
                EventId = 2003, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Warning", Title = "Firewall settings have been changed",
                Description = "A firewall profile setting was modified (rule, scope, logging).",
                RecommendedAction = "Confirm change source (GP / Intune / local). Investigate if unexpected.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },
            new MdeEventIdInfo
            {
                EventId = 2004, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Info", Title = "Rule added",
                Description = "A firewall rule was added.",
                RecommendedAction = "Confirm rule source; remove if unauthorized.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },
            new MdeEventIdInfo
            {
                EventId = 2005, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Info", Title = "Rule modified",
                Description = "An existing firewall rule was modified.",
                RecommendedAction = "Audit modification source.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },
            new MdeEventIdInfo
            {
                EventId = 2006, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Warning", Title = "Rule deleted",
                Description = "A firewall rule was deleted.",
                RecommendedAction = "Recreate if needed; confirm change is expected (e.g., GP refresh).",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },
            new MdeEventIdInfo
            {
                EventId = 2009, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Critical", Title = "Firewall policy NOT applied",
                Description = "The firewall was unable to apply a policy (e.g., due to a service issue).",
                RecommendedAction = "Confirm MpsSvc and BFE services are running; check policy XML validity.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },
            new MdeEventIdInfo
            {
                EventId = 2010, LogName = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
                Source = "Firewall", Severity = "Error", Title = "Network profile changed",
                Description = "Connected network's profile (Domain/Private/Public) changed unexpectedly.",
                RecommendedAction = "Investigate - wrong profile loosens or tightens rules unexpectedly.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/operating-system-security/network-security/windows-firewall/"
            },

            // Tamper Protection & related
            new MdeEventIdInfo
            {
                EventId = 5013, LogName = "Microsoft-Windows-Windows Defender/Operational",
                Source = "Tamper", Severity = "Warning", Title = "Tamper Protection blocked a change",
                Description = "An attempt was made to change a Defender setting that is protected by Tamper Protection.",
                RecommendedAction = "Audit caller; if legitimate, change must come from Intune / M365D portal.",
                LearnMoreUrl = "https://learn.microsoft.com/microsoft-365/security/defender-endpoint/prevent-changes-to-security-settings-with-tamper-protection"
            },

            // App Control (WDAC) - additional audit / enforcement events
            new MdeEventIdInfo
            {
                EventId = 8004, LogName = "Microsoft-Windows-CodeIntegrity/Verbose",
                Source = "App Control (CI)", Severity = "Warning", Title = "DLL would be blocked (AUDIT)",
                Description = "A DLL load would be blocked under the active WDAC base/supplemental policy.",
                RecommendedAction = "Add signer/hash to supplemental policy if legitimate, or wait for enforcement decision.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/operations/event-id-explanations"
            },
            new MdeEventIdInfo
            {
                EventId = 8028, LogName = "Microsoft-Windows-AppLocker/MSI and Script",
                Source = "AppLocker", Severity = "Warning", Title = "Script blocked by AppLocker",
                Description = "AppLocker (used alongside WDAC on older policies) blocked a script.",
                RecommendedAction = "Migrate the rule to WDAC supplemental policy when possible.",
                LearnMoreUrl = "https://learn.microsoft.com/windows/security/application-security/application-control/windows-defender-application-control/applocker/"
            },
        };
    }
    // Joins the non-empty lines of a search-index record into one searchable block.
    internal static string JoinSearchText(params IEnumerable<string>[] parts) =>
        string.Join("  ", parts.SelectMany(p => p).Where(s => !string.IsNullOrWhiteSpace(s)));
}
