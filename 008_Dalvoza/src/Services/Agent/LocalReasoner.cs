using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Answers agent questions without a language model.
///
/// Each tool already returns meaning-bearing text, so the local reasoner does not need to
/// understand the question - it needs to find the tool whose words most resemble the
/// question's, run it, and present what came back. Selection is weighted keyword overlap
/// against each tool's Triggers, which is crude but transparent: there is no model behind it
/// that could confidently invent a setting that does not exist.
///
/// The design assumes questions are about this machine. When one is not, the reasoner still
/// answers - from the knowledge base, labelled as documentation - rather than serving a
/// machine report that would look like an answer to a different question.
/// </summary>
public sealed partial class LocalReasoner : IAgentReasoner
{
    public string DisplayName => "Dalvoza Local Agent";
    public bool IsOffline => true;

    /// <summary>
    /// Built by the caller rather than by this type.
    /// </summary>
    public Func<AgentMachineSnapshot>? SnapshotFactory { get; set; }

    /// <summary>
    /// The full tool report behind the snapshot, for questions that need what the snapshot
    /// condensed away: every item a history scan covered and which of them were actions.
    /// Built by the caller, same as the snapshot - this type reads no sources itself.
    /// </summary>
    public Func<LocalInsightReport>? LocalReportFactory { get; set; }

    public Task<AgentPlan> PlanAsync(string question, IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyList<AgentMessage> history, bool deepResearch = false,
        CancellationToken ct = default)
    {
        // q is normalised once up front; later phrase tests match ordinally against it, while the
        // shape test reads the raw question.
        string q = Normalise(question);
        var shape = QuestionIntent.Of(question);

        // A continuation with nothing before it has nothing to continue, so it is answered
        // from the assistant's own record rather than from a machine report.
        bool conversational = history.Any(m => m.IsUser);
        // Only user turns count as prior conversation; a history of assistant messages alone still
        // takes this branch.
        if (shape.Kind == QuestionIntentKind.Continuation && !conversational &&
            availableTools.Any(t => t.Name == "get_assistant_info"))
        {
            return Task.FromResult(new AgentPlan
            {
                Intent = "assistant",
                ToolNames = ["get_assistant_info"],
                // No machine report, policy or outbound call on a bare conversational exchange.
                KnowledgeTopics = [],
                DeepResearch = deepResearch,
                Rationale = "This continues a previous answer, and there is not one yet."
            });
        }

        // The assistant, asked about itself. This precedes the platform, console and machine
        // tests because what is being asked is what the product is, not what the machine holds.
        if (shape.IsAssistantIntent && availableTools.Any(t => t.Name == "get_assistant_info"))
        {
            return Task.FromResult(new AgentPlan
            {
                Intent = "assistant",
                ToolNames = ["get_assistant_info"],
                KnowledgeTopics = [],
                KnowledgeOnly = false,
                DeepResearch = deepResearch,
                Rationale = shape.Kind == QuestionIntentKind.Capability
                    ? "This is a question about the assistant itself, so it is answered from what is registered and configured right now rather than from the machine."
                    : "This is outside what the assistant reads, so the honest answer is the boundary and a redirect - not a guess, and not a generic fallback."
            });
        }

        // Follow-ups get the earlier question prepended so short replies still find their
        // subject.
        var lastUser = PreviousUserTurn(history, question)?.Content;
        // Prepending the earlier turn means every later test, including the foreign-platform and
        // triage checks, sees both questions together; topics named only in the earlier turn can
        // steer this one.
        string planningText = IsFollowUp(q) && lastUser is not null
            ? Normalise(lastUser) + " " + q
            : q;

        // ---- Foreign-platform intent ----
        //
        // Only on this machine's platform are the tools' triggers the right vocabulary. A
        // question about another platform is answered from documentation rather than from
        // this machine. Only the fetch stays behind Deep Research, because a page must never
        // be downloaded behind the user's back.
        bool foreignPlatform = availableTools.Any(t => t.Name == "get_platform_support") &&
                               NamesForeignPlatform(planningText);
        // Runs before the console and machine tests, so a platform name outranks "my",
        // "configured" and similar ownership words.
        if (foreignPlatform)
        {
            var tools = new List<string>();
            AddIfPresent(tools, availableTools, "get_platform_support");
            AddIfPresent(tools, availableTools, "search_knowledge_base");

            // Online tools need both the policy switch and Deep Research; without either the plan
            // stays on local documentation.
            if (AgentPolicy.OnlineLookupAllowed && deepResearch)
            {
                AddIfPresent(tools, availableTools, "fetch_ms_learn");
                AddIfPresent(tools, availableTools, "research_web");
            }

            return Task.FromResult(new AgentPlan
            {
                Intent = "platform",
                ToolNames = tools,
                KnowledgeTopics = ExtractTopics(planningText),
                KnowledgeOnly = false,
                DeepResearch = deepResearch,
                Rationale = "This asks about a platform I am not running on, so it is answered from Microsoft's documentation rather than from this machine."
            });
        }

        // ---- "How do I do X in the portal / in Intune / in KQL" ----
        //
        // Checked before the machine-signal test below. A method question names no machine -
        // that is what makes it a method question - so the answer lives in the knowledge base
        // and in Microsoft's documentation. KQL and licensing are tested here too: there is
        // no tool on the device that holds either answer.
        if (!MentionsThisMachine(planningText) &&
            (AsksHowToInConsole(planningText) || AsksForHuntingQuery(planningText) ||
             AsksAboutLicensing(planningText)))
        {
            var tools = new List<string>();
            AddIfPresent(tools, availableTools, "search_knowledge_base");
            if (AgentPolicy.OnlineLookupAllowed && deepResearch)
            {
                AddIfPresent(tools, availableTools, "fetch_ms_learn");
                AddIfPresent(tools, availableTools, "research_web");
            }

            return Task.FromResult(new AgentPlan
            {
                Intent = "knowledge",
                ToolNames = tools,
                KnowledgeTopics = ExtractTopics(planningText),
                KnowledgeOnly = false,
                DeepResearch = deepResearch,
                SuggestDeepResearch = AgentPolicy.OnlineLookupAllowed && !deepResearch,
                Rationale = "This asks about the product rather than about this machine's state, so it is answered from documentation."
            });
        }

        // Computed before the advisory branch so a Broad appetite can force it true at line 180.
        bool isTriage = IsWholeMachineAssessment(planningText);

        // ---- Advisory intent ----
        //
        // A recommendation is neither narration nor a fact lookup, and answering one with a
        // health report is worse than ignoring it: it takes the ask as agreement that there
        // is a problem. Only a broad appetite falls through to the whole-machine sweep.
        var advice = AdvisoryIntent.Of(planningText);
        if (advice != AdvisoryKind.None)
        {
            EvidenceAppetite appetite = AdvisoryIntent.Appetite(advice);

            var tools = new List<string>();
            switch (appetite)
            {
                case EvidenceAppetite.KnowledgeOnly:
                    AddIfPresent(tools, availableTools, "search_knowledge_base");
                    break;
                case EvidenceAppetite.Light:
                    AddIfPresent(tools, availableTools, "run_local_analysis");
                    break;
                case EvidenceAppetite.Focused:
                    // Only what this asker asked about. A bare posture check is not an
                    // answer to "should I disable Defender?".
                    AddIfPresent(tools, availableTools, "get_defender_status");
                    AddIfPresent(tools, availableTools, "get_device_control");
                    break;
                case EvidenceAppetite.Broad:
                    // No return here: Broad falls through to the normal path with triage forced
                    // on, running the full sweep.
                    isTriage = true;
                    break;
            }

            if (appetite != EvidenceAppetite.Broad)
            {
                if (AgentPolicy.OnlineLookupAllowed && deepResearch)
                {
                    // Advice is the textbook case for going online: the user asked whether
                    // something is wise, and documentation can say yes or no where a state
                    // report only describes. Gated on the same switch as every other
                    // research path, and only when the user asked for research.
                    AddIfPresent(tools, availableTools, "fetch_ms_learn");
                    AddIfPresent(tools, availableTools, "research_web");
                }

                return Task.FromResult(new AgentPlan
                {
                    Intent = "advisory",
                    ToolNames = tools,
                    KnowledgeTopics = ExtractTopics(planningText),
                    KnowledgeOnly = false,
                    DeepResearch = deepResearch,
                    Rationale = AdvisoryIntent.Rationale(advice)
                });
            }
        }

        bool machineQuestion = MentionsThisMachine(planningText);

        // A request to fix something quoted from the previous answer is about this machine,
        // and brings along the evidence that answer rested on.
        CrossSourceInsights.Guidance? guidance = AsksHowToFix(q)
            ? CrossSourceInsights.GuidanceFor(QuotedFromPreviousAnswer(history, question))
            : null;
        if (guidance is not null)
        {
            // Forced true so the knowledge-base tool is dropped and the knowledge intent is not
            // chosen.
            machineQuestion = true;
        }

        // Conceptual wording counts only when no machine signal was found; a machine question
        // never becomes "knowledge".
        bool knowledgeQuestion = !machineQuestion && ConceptualIntents.Any(t => ContainsPhrase(planningText, t));

        // Knowledge-first: network tools are left out of the plan unless Deep Research is on.
        List<(IAgentTool Tool, int Score)> scored = availableTools
            .Select(t => (Tool: t, Score: ScoreTool(t, planningText)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ToList();

        // Kept before the filter below removes network tools, so a network-only match can still
        // raise the Deep Research suggestion further down even when those tools are not run.
        List<(IAgentTool Tool, int Score)> useful = scored.Where(x => x.Tool.RequiresNetwork).ToList();

        if (!deepResearch && useful.Count > 0)
        {
            // Only network tools are removed here; when nothing matched a network trigger the list
            // is unchanged.
            scored = scored.Where(x => !x.Tool.RequiresNetwork).ToList();
        }

        // A question about this machine is answered from the machine, not from the knowledge
        // base that also mentions the subject.
        if (machineQuestion)
        {
            // The knowledge-base tool is stripped from the scored list only; the fallback further
            // down can still add it back when the question also reads as conceptual or Deep
            // Research is on.
            scored = scored.Where(x => x.Tool.Name != "search_knowledge_base").ToList();
        }

        List<string> selected = [];

        if (guidance is not null)
        {
            // Guidance evidence goes in first, so it holds its place ahead of scored tools and the
            // cap of 3 or 6 below never pushes it out.
            AddIfPresent(selected, availableTools, guidance.Evidence);
        }

        if (isTriage)
        {
            // A triage question names no subsystem, so no tool scored - and that is
            // correct, because an assessment is about ALL of them. But running zero tools
            // and then complaining the machine "reported nothing" is a failure of the
            // plan, not of the machine.
            foreach (string name in TriageSweep)
            {
                AddIfPresent(selected, availableTools, name);
            }
        }
        else
        {
            // Named topics narrow the selection: a registry *remediation* question
            // does not need firewall telemetry.
            foreach (var s in FocusOnNamedTopics(scored, planningText).Take(deepResearch ? 6 : 3))
            {
                if (!selected.Contains(s.Tool.Name))
                {
                    selected.Add(s.Tool.Name);
                }
            }

            // Companion tools are added after the cap and are not counted against it, so a plan
            // can hold more than 3 tools.
            AddCompanionTools(selected, availableTools, planningText);
        }

        // A question about this machine that scored nothing still gets the machine's basic state.
        if (selected.Count == 0 && machineQuestion)
        {
            // Only reached when the filters above removed or never produced anything; AddIfPresent
            // skips any of these that are not registered.
            AddIfPresent(selected, availableTools, "run_local_analysis");
            AddIfPresent(selected, availableTools, "get_defender_status");
            AddIfPresent(selected, availableTools, "get_pending_reboot");
        }

        // An empty selection always falls back to the knowledge base, so a plan is never empty
        // while that tool is registered.
        if (knowledgeQuestion || deepResearch || selected.Count == 0)
        {
            AddIfPresent(selected, availableTools, "search_knowledge_base");
        }

        // ---- Fetching from documentation ----
        //
        // Gated on AgentPolicy.OnlineLookupAllowed - the tool may still be registered, but
        // it must never run. Beyond that: fetch only under Deep Research, and otherwise offer
        // it when the question asks for external docs or a network tool matched it.
        bool wantsExternalHelp = WantsExternalDocs(planningText) || useful.Count > 0;

        bool deepResearchSuggestion = false;

        // Nothing online is added or suggested unless the policy allows it, whatever the user
        // asked.
        if (AgentPolicy.OnlineLookupAllowed)
        {
            if (deepResearch)
            {
                AddIfPresent(selected, availableTools, "fetch_ms_learn");
                AddIfPresent(selected, availableTools, "research_web");
            }
            else if (wantsExternalHelp)
            {
                // The question plainly wants more than this machine knows - but lookups
                // travel further than any local data, so they only ever go out on the
                // user's say-so. Offer it once, where asking is one click away, rather
                // than padding the first answer with evidence they did not ask for.
                deepResearchSuggestion = true;
            }
        }

        // Triage outranks knowledge, and either outranks targeted.
        string intent = isTriage ? "triage" : knowledgeQuestion ? "knowledge" : "targeted";
        return Task.FromResult(new AgentPlan
        {
            Intent = intent,
            ToolNames = selected,
            KnowledgeTopics = ExtractTopics(planningText),
            KnowledgeOnly = intent == "knowledge" && selected.Count == 1,
            DeepResearch = deepResearch,
            SuggestDeepResearch = deepResearchSuggestion,
            Rationale = BuildRationale(intent, selected, availableTools)
        });
    }

    /// <summary>
    /// Asks about a platform this machine is not - the assistant used to answer these from
    /// the laptop it runs on, which is worse than not answering: a confident report of
    /// Defender, a registry and a firewall about "macOS support".
    ///
    /// Strong signals only - a platform name, or a named product that is only ever about
    /// another platform - because "is it supported" alone would capture every question about
    /// this machine.
    /// </summary>
    private static bool NamesForeignPlatform(string q)
    {
        // Named platforms, and the products that are only ever about another platform. Nothing
        // here is also a word for this machine or its settings - that would make the test state
        // instead of classify ("work device", "mac address").
        string[] names =
        [
            "macos", "mac os", "osx", "macbook", "jamf",
            "linux", "ubuntu", "rhel", "red hat", "centos", "debian", "suse", "fedora",
            "oracle linux", "amazon linux", "rocky linux", "alma linux",
            "server 2012", "server 2016", "server 2019", "server 2022", "server 2025",
            "server core", "azure local", "azure stack hci",
            "unified solution", "unified agent", "modern unified", "down-level", "downlevel",
            "which platforms", "what platforms", "cross platform", "cross-platform",
            "platform support", "support matrix", "supported platforms", "feature parity", "non-windows"
        ];

        // Plain substring match, so "linux" also matches inside longer words; the list avoids
        // terms that also describe this machine.
        if (names.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // "Windows Server" alone is ambiguous, so it counts only alongside a support or
        // deployment question.
        if (!(new[] { "windows server", "on servers", "on a server" })
            .Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return new[]
        {
            "support", "supported", "work on", "works on", "available", "run on", "runs on",
            "can i run", "which feature", "what feature", "features", "compatible", "compatibility",
            "parity", "difference", "onboard", "deploy", "install", "how do i", "how to",
            "requires", "requirement", "need", "needs", "version"
        }.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Asks how to *do* something somewhere - a portal, a console, a query language.
    /// Needs both halves: a console or language to be operated, and how to operate it,
    /// which is what keeps a bare "what does the Defender portal show" out of this.
    /// </summary>
    private static bool AsksHowToInConsole(string q)
    {
        string[] consoles =
        [
            "intune", "endpoint manager", "endpoint.microsoft.com", "security.microsoft.com",
            "defender portal", "security portal", "m365 defender", "microsoft 365 defender",
            "azure portal", "entra", "configuration manager", "sccm", "mecm",
            "group policy editor", "gpedit", "gpo editor", "admin center", "admin centre"
        ];

        if (!consoles.Any(c => q.Contains(c, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        string[] howto =
        [
            "where in", "where do i", "where can i", "where is the", "where are the",
            "how do i", "how can i", "how to", "steps to", "walk me through",
            "navigate", "create a", "configure", "deploy", "assign"
        ];

        return howto.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writing a query in KQL - which, like a portal path, is nowhere on this machine.
    /// </summary>
    private static bool AsksForHuntingQuery(string q)
    {
        string[] markers = ["kql", "kusto", "advanced hunting", "hunting query", "hunting queries"];
        return markers.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Asks about product licensing - and only then, so an ordinary "ASR rules" question is
    /// not reclassified just because it mentions a licence. Two tests together: one of the
    /// licence-carrying words, and a phrase that marks the question as being about what is
    /// bought rather than a currently-licensed device merely being discussed.
    /// </summary>
    private static bool AsksAboutLicensing(string q)
    {
        if (!new[] { "licence", "license", "licensing", "licensed", "sku", "subscription",
                     "e5", "e3", "plan 1", "plan 2", "entitlement", "entitled" }
            .Any(w => q.Contains(w, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        string[] about =
        [
            "do i need", "what licence", "what license", "which licence", "which license",
            "do i have to buy", "need to buy", "is it included", "included in", "covered by",
            "require", "required", "requires", "enough", "cheaper"
        ];
        return about.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    private static void AddIfPresent(List<string> into, IReadOnlyList<IAgentTool> tools, string name)
    {
        // Adds no duplicates and never adds a name that is not registered, so plans list only
        // tools that exist.
        if (!into.Contains(name) && tools.Any(t => t.Name == name))
        {
            into.Add(name);
        }
    }

    /// <summary>
    /// Related tools a positive hit should pull along - the selection is useless
    /// if "attack" questions never read the log the answer lives in.
    /// </summary>
    private static void AddCompanionTools(List<string> selected,
        IReadOnlyList<IAgentTool> tools, string question)
    {
        // A compromise question's evidence is the event logs AND the ASR layer that
        // blocks exactly what an attacker does.
        if (question.Contains("evidence of an attack") || question.Contains("been attacked") ||
            question.Contains("been compromised") || question.Contains("sign of compromise") ||
            question.Contains("signs of compromise") || question.Contains("indicator of compromise") ||
            question.Contains("breach"))
        {
            AddIfPresent(selected, tools, "analyze_event_logs");
            AddIfPresent(selected, tools, "get_asr_rules");
        }

        // A timeline question needs snapshots AND the change log to attribute them.
        bool changeQuestion = question.Contains("chang") || question.Contains("modif");
        bool timeQuestion = question.Contains("when did") || question.Contains("when was") ||
                            question.Contains("who ") || question.Contains("last change");

        // Both halves are required: a bare "what changed" or "when was it installed" does not add
        // the history tool.
        if (changeQuestion && timeQuestion)
        {
            AddIfPresent(selected, tools, "get_settings_history");
        }

        // A configuration-change event is read from the log and explained from the history.
        if (MentionsConfigChangeEvent(question))
        {
            AddIfPresent(selected, tools, "analyze_event_logs");
            AddIfPresent(selected, tools, "get_settings_history");
        }

        // A slow scanner is usually another product scanning alongside it, or a missing exclusion.
        if (AsksAboutScannerPerformance(question))
        {
            AddIfPresent(selected, tools, "get_av_coexistence");
            AddIfPresent(selected, tools, "get_exclusions");
            AddIfPresent(selected, tools, "get_defender_status");
        }
    }

    /// <summary>
    /// Names the scanner together with a resource complaint about it. A question about what
    /// the scanner usually costs is general, not a complaint about this machine.
    /// </summary>
    private static bool AsksAboutScannerPerformance(string q)
    {
        string[] scanner =
        [
            "msmpeng", "mssense", "mpcmdrun", "antimalware service executable", "defender",
            "antivirus", "real-time protection", "realtime protection", "scan"
        ];
        string[] pressure =
        [
            "cpu", "memory", "ram", "disk usage", "slow", "slowing", "sluggish", "performance",
            "hogging", "pegged", "100%", "high usage", "using so much", "eating", "spiking",
            "spikes", "thrashing", "fans"
        ];
        string[] general =
        [
            "normally", "normal for", "typically", "typical", "supposed to", "expected to",
            "on average", "in general", "usually"
        ];

        // Any general-frequency word vetoes the match, even alongside a clear complaint.
        if (general.Any(p => q.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Both a scanner word and a pressure word are required; "scan" alone matches as a
        // substring, so "scanning" counts.
        return scanner.Any(s => q.Contains(s, StringComparison.OrdinalIgnoreCase)) &&
               pressure.Any(s => q.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names one of the Defender events raised when its configuration or protection state changes.
    /// </summary>
    private static bool MentionsConfigChangeEvent(string q) =>
        ContainsWord(q, "5007") || ContainsWord(q, "5004") ||
        ContainsWord(q, "5010") || ContainsWord(q, "5012");

    /// <summary>
    /// Asks whether something happening often is a problem - a frequency phrase and a
    /// concern phrase together.
    /// </summary>
    private static bool AsksIfVolumeIsAProblem(string q)
    {
        string[] frequency =
        [
            "constantly", "repeatedly", "over and over", "all the time", "so many", "lots of",
            "a lot of", "hundreds", "thousands", "flooding", "spam", "spamming", "keeps",
            "every few", "non-stop", "nonstop", "frequently", "often"
        ];
        string[] concern =
        [
            "a problem", "problem", "concerned", "concerning", "worry", "worried", "bad",
            "normal", "should i", "matter", "serious", "is that ok", "is this ok"
        ];

        return frequency.Any(p => ContainsPhrase(q, p)) && concern.Any(p => ContainsPhrase(q, p));
    }

    /// <summary>
    /// Keeps only the scored tools that serve a topic the question names, as long as that
    /// leaves at least one tool that is not universal; otherwise the scoring stands as it is.
    /// </summary>
    private static List<(IAgentTool Tool, int Score)> FocusOnNamedTopics(
        List<(IAgentTool Tool, int Score)> scored, string question)
    {
        // Zero or one scored tool leaves nothing to narrow.
        if (scored.Count <= 1)
        {
            return scored;
        }

        IReadOnlyCollection<string> topics = AgentTopics.Detect(question);
        if (topics.Count == 0)
        {
            return scored;
        }

        var focused = scored.Where(x => AgentTopics.ToolServes(x.Tool.Name, topics)).ToList();
        if (focused.Count == 0)
        {
            return scored;
        }

        // Focusing that keeps only universal tools is dropped in favour of the full scored list,
        // so the named topic never reduces the plan to generic tools alone.
        return focused.Any(x => !AgentTopics.IsUniversalTool(x.Tool.Name)) ? focused : scored;
    }

    /// <summary>
    /// Weighted overlap between a tool's triggers and the question: a multi-word trigger
    /// scores 5 and is matched against the whole question, a single word scores 2 and is
    /// matched with compound phrases masked out. Short triggers must stand as a phrase.
    /// </summary>
    private static int ScoreTool(IAgentTool tool, string question)
    {
        // Masked once per tool and used only for single-word triggers, so a word inside a compound
        // subsystem phrase cannot score a tool by itself.
        string masked = MaskCompoundSubsystems(question);
        int score = 0;

        foreach (string trigger in tool.Triggers)
        {
            string normalised = Normalise(trigger);
            if (normalised.Length == 0)
            {
                continue;
            }

            bool multiWord = normalised.Contains(' ');
            string text = multiWord ? question : masked;
            // Triggers of three characters or fewer need letter boundaries, so "asr" does not
            // match inside "fasr"; longer ones match as plain substrings.
            bool hit = normalised.Length <= 3
                ? ContainsPhrase(text, normalised)
                : text.Contains(normalised, StringComparison.Ordinal);

            if (hit)
            {
                // Example: two multi-word hits and one single-word hit score 5 + 5 + 2 = 12.
                score += multiWord ? 5 : 2;
            }
        }

        return score;
    }

    private static string MaskCompoundSubsystems(string question)
    {
        string masked = question;
        foreach (string phrase in CompoundSubsystems)
        {
            // Replacing with spaces of the same length keeps the string length and word gaps, so
            // neighbouring words are not joined.
            if (masked.Contains(phrase, StringComparison.Ordinal))
            {
                masked = masked.Replace(phrase, new string(' ', phrase.Length), StringComparison.Ordinal);
            }
        }

        return masked;
    }

    /// <summary>
    /// Whether the question assesses the machine as a whole. A named subsystem means it does
    /// not; a request to prioritise, to find what is missing, for a full inventory, or one of
    /// the triage phrases means it does; otherwise it must name both a subject and this machine.
    /// </summary>
    private static bool IsWholeMachineAssessment(string q)
    {
        // Any named subsystem vetoes triage outright, before the prioritisation and inventory
        // tests.
        if (Subsystems.Any(s => q.Contains(s, StringComparison.Ordinal)))
        {
            return false;
        }

        if (AsksForPrioritisation(q) || AsksWhatIsMissing(q) || AsksForFullInventory(q))
        {
            return true;
        }

        if (TriagePhrases.Any(p => ContainsPhrase(q, p)))
        {
            return true;
        }

        if (!AssessmentSubjects.Any(s => ContainsWord(q, s)))
        {
            return false;
        }

        // The last resort needs both an assessment subject and a scope word as whole words.
        return AssessmentScopes.Any(s => ContainsWord(q, s));
    }

    private static bool ContainsWord(string haystack, string word) =>
        Regex.IsMatch(haystack, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase);

    private static bool AsksWhatIsMissing(string q)
    {
        string[] gaps =
        [
            "not enabled", "not turned on", "not configured", "not set up", "not switched on",
            "isn't enabled", "isnt enabled", "aren't enabled", "arent enabled", "gap", "gaps",
            "missing", "weakest", "weak spot", "weak spots", "lacking", "left to do", "should be on"
        ];

        // A gap phrase alone is not enough; it must be paired with a scope word to count as a
        // whole-machine question.
        if (!gaps.Any(p => ContainsPhrase(q, p)))
        {
            return false;
        }

        return AssessmentScopes.Any(s => ContainsWord(q, s));
    }

    private static bool AsksForFullInventory(string q)
    {
        string[] inventory =
        [
            "snapshot", "full picture", "whole picture", "complete picture", "full rundown",
            "rundown", "full inventory", "full list of settings", "all the settings",
            "settings and concerns", "full health check", "show me everything", "tell me everything",
            "everything you know", "everything you can see", "everything you found", "full detail",
            "all the detail"
        ];

        // Like the gap test, an inventory phrase needs a scope word; "snapshot" by itself does not
        // make triage.
        if (!inventory.Any(p => ContainsPhrase(q, p)))
        {
            return false;
        }

        return AssessmentScopes.Any(s => ContainsWord(q, s));
    }

    /// <summary>
    /// Whether the resolved question wants a verdict rather than the full detail. A request
    /// for a full inventory always gets the detail.
    /// </summary>
    private static bool AnswersWithVerdictOnly(AgentContext ctx)
    {
        string resolved = ResolvedQuestion(ctx);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return false;
        }

        // Normalised here because AsksForFullInventory matches phrases ordinally against
        // normalised text.
        if (AsksForFullInventory(Normalise(resolved)))
        {
            return false;
        }

        return QuestionShape.Of(resolved).WantsVerdict;
    }

    /// <summary>
    /// The phrase occurs with no letter directly before or after it.
    /// </summary>
    private static bool ContainsPhrase(string haystack, string phrase)
    {
        // An empty phrase would match everywhere, so it is rejected.
        if (string.IsNullOrEmpty(phrase))
        {
            return false;
        }

        int start = 0;
        while ((start = haystack.IndexOf(phrase, start, StringComparison.Ordinal)) >= 0)
        {
            int end = start + phrase.Length;
            // Edges of the string count as non-letters, so a phrase at the very start or end still
            // matches.
            char before = start == 0 ? ' ' : haystack[start - 1];
            char after = end >= haystack.Length ? ' ' : haystack[end];

            // Only letters break a match; digits and punctuation beside the phrase are allowed, so
            // "gap2" still matches "gap".
            if (!char.IsLetter(before) && !char.IsLetter(after))
            {
                return true;
            }

            // Resumes after the rejected hit; overlapping occurrences starting inside it are not
            // tried.
            start = end;
        }

        return false;
    }

    /// <summary>
    /// A tool result that says nothing was collected.
    /// </summary>
    private static bool IsNoData(string s)
    {
        // Null, empty or whitespace output counts as no data.
        if (string.IsNullOrWhiteSpace(s))
        {
            return true;
        }

        string lower = s.ToLowerInvariant();
        return lower.Contains("no collected data") || lower.Contains("not collected data") ||
               lower.Contains("has not collected") || lower.Contains("could not gather") ||
               lower.Contains("no data is available") || lower.Contains("not available yet") ||
               lower.Contains("nothing to report") || lower.Contains("refresh it and ask again");
    }

    /// <summary>
    /// Asks the agent about what it found - which can only be about this machine.
    /// </summary>
    private static bool AddressesTheAgentAboutFindings(string q)
    {
        if (string.IsNullOrWhiteSpace(q))
        {
            return false;
        }

        string[] markers =
        [
            "did you find", "have you found", "do you find", "did you see", "do you see",
            "are you seeing", "you found", "you detected", "did you detect", "you observed",
            "did you spot", "you flagged", "did you flag", "you picked up", "you noticed",
            "did you notice", "you reported", "you are seeing", "youre seeing",
            "what do you make of", "did you learn"
        ];

        // Ordinal and case-sensitive, so it relies on q being normalised to lower case; "youre"
        // covers text without the apostrophe.
        return markers.Any(m => q.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// The user describes a change they made themselves ("we disabled ...", "I've removed ...").
    /// </summary>
    private static bool NarratesAChangeTheyMade(string q)
    {
        string[] subjects = ["i ", "we ", "i've ", "we've ", "i have ", "we have "];
        string[] actions =
        [
            "removed", "remove", "deleted", "delete", "disabled", "disable", "turned off", "turn off",
            "unassigned", "unassign", "uninstalled", "uninstall", "changed", "change", "set",
            "enabled", "enable", "turned on", "turn on", "applied", "apply", "deployed", "deploy",
            "added", "add", "configured", "configure", "reset", "rolled back", "roll back",
            "revoked", "revoke", "cleared", "clear"
        ];

        foreach (string subject in subjects)
        {
            // Every occurrence of each subject is tried, not just the first, so a later "we
            // disabled" is still found.
            for (int at = q.IndexOf(subject, StringComparison.Ordinal);
                 at >= 0;
                 at = q.IndexOf(subject, at + 1, StringComparison.Ordinal))
            {
                char before = at == 0 ? ' ' : q[at - 1];
                // Rejects subjects that end another word, like the "i " at the end of "wi-fi ".
                if (char.IsLetterOrDigit(before))
                {
                    continue;
                }

                string rest = q.Substring(at + subject.Length);
                if (actions.Any(a => rest.StartsWith(a, StringComparison.Ordinal)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Asks why something on the machine shows or reports what it does - unless the "why"
    /// is about documentation or a benchmark.
    /// </summary>
    private static bool ReportsWhatSomethingShows(string q)
    {
        if (!q.Contains("why", StringComparison.Ordinal))
        {
            return false;
        }

        string[] documentation =
        [
            "microsoft", "docs", "learn", "documentation", "the article", "the guide", "disa",
            "the stig", "the benchmark", "cis ", "the vendor", "the standard"
        ];

        // Checked before the verbs: any documentation word means the question is not about this
        // machine, even with "why ... shows".
        if (documentation.Any(a => q.Contains(a, StringComparison.Ordinal)))
        {
            return false;
        }

        // The verbs carry spaces on both sides so they match only as whole words; at the very
        // start or end of q they cannot match.
        string[] verbs =
        [
            " show ", " shows ", " showing ", " show,", " shows,", " report ", " reports ",
            " reporting ", " say ", " says ", " saying ", " display ", " displays ", " displaying ",
            " read ", " reads ", " reading ", " list ", " lists ", " listing "
        ];

        return verbs.Any(v => q.Contains(v, StringComparison.Ordinal));
    }

    /// <summary>
    /// An affirmative test that the question is about this machine: it quotes a page, asks
    /// for priorities, asks what the agent found, narrates a change, names this machine, or
    /// asks for a configured value.
    /// </summary>
    private static bool MentionsThisMachine(string q)
    {
        if (QuotesAPage(q) || AsksForPrioritisation(q) || AddressesTheAgentAboutFindings(q) ||
            NarratesAChangeTheyMade(q) || ReportsWhatSomethingShows(q))
        {
            return true;
        }

        string[] ownership =
        [
            "my", "our", "this machine", "this device", "this box", "this endpoint", "this computer",
            "this system", "i have", "we have", "currently", "right now", "configured", "in place",
            "look like", "look", "set up", "setup", "status of"
        ];

        // Single words are matched whole, so "my" does not hit "myself" or "economy"; phrases use
        // plain substring matching.
        if (ownership.Any(p => p.Contains(' ') ? q.Contains(p, StringComparison.Ordinal) : ContainsWord(q, p)))
        {
            return true;
        }

        string[] stateQuestions =
        [
            "default inbound", "default outbound", "inbound action", "outbound action", "what mode",
            "which mode", "what setting", "which setting", "what value", "each profile", "each rule",
            "each policy", "are loaded", "is loaded", "are applied", "is applied", "are enabled",
            "is enabled", "are active", "are open", "are failing", "are set", "is set to", "are running"
        ];

        // A plain substring match, so "is set to" also catches wording like "this set to".
        return stateQuestions.Any(p => q.Contains(p, StringComparison.Ordinal));
    }
}
