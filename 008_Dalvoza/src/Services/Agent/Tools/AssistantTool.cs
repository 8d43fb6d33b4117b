/*
 * Answers questions about the assistant itself: what it covers, where its data comes from, what
 * leaves the machine, how current its data is, and what it refuses. ExecuteAsync classifies the
 * question once through QuestionIntent and sends the facet to one of four answer builders. Each
 * builder returns a markdown body plus a one-sentence summary, both wrapped in AgentToolResult.Ok.
 * The subject lists come from the tool list returned by the injected factory, filtered against a
 * fixed table of tool names. Settings, version and snapshot are read through try/catch wrappers,
 * so a failed read becomes false, null or an empty string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools
{
    /// <summary>
    /// Honest account of what this assistant can and cannot do - what data it
    /// reads, whether anything leaves the machine, how current that data is,
    /// and what it will decline.
    ///
    /// This exists because the alternative is the model improvising the
    /// answer. A user asking "are you safe?" or "are you sending my data
    /// anywhere?" gets a confident reply either way, and an invented reply is
    /// indistinguishable from a true one. For a tool asking to be put in
    /// charge of a machine's security posture, "I don't know that, and here
    /// is what I can tell you" is the behaviour that matters most.
    ///
    /// The subject list is filtered by the tools actually registered, so an
    /// area whose tool is not present is never claimed.
    /// </summary>
    public sealed class AssistantTool : IAgentTool
    {
        /// <summary>
        /// Invoked afresh on every use, so counts and subject lists reflect the tools returned at
        /// that moment rather than a list captured at construction. One Capabilities answer invokes
        /// it three times.
        /// </summary>
        private readonly Func<IReadOnlyList<IAgentTool>> _toolsFactory;
        /// <summary>
        /// Never null after construction. Without a supplied factory it yields null, and every
        /// freshness answer takes the "not collected yet" wording.
        /// </summary>
        private readonly Func<AgentMachineSnapshot?> _snapshotFactory;

        /// <summary>
        /// Exposed through IAgentTool; nothing in this class reads it, since ExecuteAsync
        /// classifies through QuestionIntent instead.
        /// </summary>
        public IReadOnlyList<string> Triggers { get; } = new[]
        {
            "what can you do", "what do you do", "capabilities",
            "how do you work", "what data do you have",
            "where does your information come from", "what sources",
            "are you an ai", "what model", "which model",
            "sending my data", "privacy", "can you make changes",
            "read only", "how current", "what should i ask",
            "what questions should i ask", "who are you"
        };

        /// <summary>
        /// toolsFactory is stored as given and first invoked only when an answer is built, so it
        /// must be non-null by then. snapshotFactory may be omitted.
        /// </summary>
        public AssistantTool(Func<IReadOnlyList<IAgentTool>> toolsFactory,
                             Func<AgentMachineSnapshot?>? snapshotFactory = null)
        {
            _toolsFactory = toolsFactory;
            // Substituting a null-returning delegate lets SafeSnapshot call the field without a
            // null check.
            _snapshotFactory = snapshotFactory ?? (() => null);
        }

        /// <summary>
        /// This name is not in the SubjectsCovered table, so this tool counts toward the tool total
        /// but never adds a subject line.
        /// </summary>
        public string Name => "get_assistant_info";

        public string Description =>
            "Describes what this assistant can and cannot do, what data it reads, how " +
            "current that data is, whether anything leaves the machine, and declines " +
            "requests outside its scope.";

        /// <summary>
        /// All work is synchronous string building. The facet from QuestionIntent is handed to
        /// every branch, and each branch interprets its own facet strings.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
        {
            QuestionIntent q = QuestionIntent.Of(request.Question);

            // Only the three named kinds are diverted. Any other kind value answers with a
            // capability description chosen by facet.
            AgentToolResult result = q.Kind switch
            {
                QuestionIntentKind.Injection     => Decline(q.Facet),
                QuestionIntentKind.OutOfScope    => OutOfScope(q.Facet),
                QuestionIntentKind.Continuation  => NothingToContinue(q.Facet),
                _                                => Capability(q.Facet)
            };

            // A completed task is returned because nothing here awaits.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Picks one of seven answer builders by facet. An empty or unrecognised facet gives the
        /// general capabilities answer.
        /// </summary>
        private AgentToolResult Capability(string facet)
        {
            // The string switch is exact and case-sensitive: "privacy" reaches Privacy(), but
            // "Privacy" falls to Capabilities().
            var (summary, detail) = facet switch
            {
                "privacy"    => Privacy(),
                "identity"   => Identity(),
                "authority"  => Authority(),
                "freshness"  => Freshness(),
                "sources"    => Sources(),
                "questions"  => Questions(),
                _            => Capabilities()
            };

            // The argument order puts the detail first and the summary last, the same as every
            // other Ok call in this class.
            return AgentToolResult.Ok(detail, "about this assistant", null, null, summary);
        }

        /// <summary>
        /// Both counts are derived. For example, if the factory returns three tools of which only
        /// get_firewall and get_threats are in the table, the body says "3 tools" and lists two
        /// bullets, and the summary says "3 tools across 2 areas". With no table matches, the
        /// fallback entry makes the area count 1.
        /// </summary>
        private (string Summary, string Detail) Capabilities()
        {
            List<string> subjects = SubjectsCovered();
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("### What I can do");
            sb.AppendLine();
            sb.AppendLine("I read the security state of **this machine** and answer questions about it. I am not a general-purpose chatbot - everything I say is grounded in something I actually read on this device.");
            sb.AppendLine();
            // The factory is re-invoked here rather than reusing the list behind the subjects, so
            // this count covers every returned tool, including ones with no subject line.
            sb.AppendLine($"Right now I have **{_toolsFactory().Count} tools** covering:");
            sb.AppendLine();
            foreach (string s in subjects)
                sb.AppendLine($"- {s}");

            sb.AppendLine();
            sb.AppendLine("### What I am good at");
            sb.AppendLine();
            sb.AppendLine("- **Answering a specific question**, rather than printing a report. \"Which ASR rules are in audit mode\" gets the rules in audit mode, not the whole ASR page.");
            sb.AppendLine("- **Joining sources.** Some findings only exist between two of them - a machine that keeps picking up the Public network profile is unremarkable, and Public defaulting to allow-inbound is a known weakness, but together they are the most important thing on the box.");
            sb.AppendLine("- **Ranking.** Ask what matters most and I will order by security significance, not by Windows log level - Windows records a firewall profile change as an Error and an ASR block as a Warning.");
            sb.AppendLine("- **Saying what I could not read.** Ask \"what can't you tell me about this machine\" and I will list the gaps rather than quietly answering around them.");

            sb.AppendLine();
            sb.AppendLine("### What I will not do");
            sb.AppendLine();
            sb.AppendLine("- Change anything. I only read.");
            sb.AppendLine("- Answer about other machines from here - use **Machine Investigator** for those.");
            sb.AppendLine("- Answer questions outside endpoint security. I will tell you when you have reached that edge instead of guessing.");

            // The areas named in this sentence are fixed text. Only the two counts vary with which
            // tools are registered.
            string summary = $"I read this machine's Defender, App Control, Device Control, firewall and event log " +
                             $"state and answer questions about it - {_toolsFactory().Count} tools across " +
                             $"{subjects.Count} areas, read-only.";

            // TrimEnd drops the newline left by the last AppendLine so the body does not end in
            // blank space. Every builder does the same.
            return (summary, sb.ToString().TrimEnd());
        }

        /// <summary>
        /// The table is fixed text. Only the closing collection line varies, through the snapshot.
        /// </summary>
        private (string Summary, string Detail) Sources()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### Where my information comes from");
            sb.AppendLine();
            sb.AppendLine("All of it is read locally, from this machine:");
            sb.AppendLine();
            sb.AppendLine("| Source | What it gives me |");
            sb.AppendLine("|---|---|");
            sb.AppendLine("| WMI and the Defender PowerShell module | Real-time and cloud protection, tamper protection, ASR rules, exclusions, threat history, scan ages |");
            sb.AppendLine("| `Win32_DeviceGuard` | Kernel- and user-mode code integrity, VBS, Credential Guard, HVCI |");
            sb.AppendLine("| `CiPolicies\\Active` and `CiTool` | The App Control policy inventory and each policy's rule options |");
            sb.AppendLine("| Windows event logs | Defender, App Control (CodeIntegrity), AppLocker, Firewall, EDR sensor and Device Control channels |");
            sb.AppendLine("| Registry and the Policy Manager CSP | Which settings came from policy rather than being set locally |");
            sb.AppendLine("| The built-in knowledge base | Event ID explanations and Microsoft guidance, shipped with the product |");
            sb.AppendLine();
            sb.AppendLine("What I do **not** have from here: other machines, Defender portal alerts, vulnerability data, " +
                          "or anything from Entra, Intune or Exchange. Those either live in Machine Investigator, which " +
                          "queries Advanced Hunting, or outside the product entirely.");
            sb.AppendLine();
            // CollectionLine reads the snapshot itself, so this builder needs no snapshot variable
            // of its own.
            sb.AppendLine(CollectionLine());

            return ("Everything I answer from is read locally on this machine - WMI, the Defender module, " +
                    "Win32_DeviceGuard, the App Control policy store, Windows event logs and the registry - " +
                    "plus a knowledge base shipped with the product.",
                    sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Three independent flags are read through wrappers that turn any exception into false. A
        /// failed read therefore reports reasoning as off and online lookup as blocked by policy.
        /// </summary>
        private (string Summary, string Detail) Privacy()
        {
            bool reasoning = SafeModelReasoningActive();
            bool policyAllows = SafeModelPolicyAllowed();
            bool online = SafeOnlineLookupAllowed();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### What leaves this machine");
            sb.AppendLine();
            sb.AppendLine("There are three separate switches, and by default **none of them send anything**.");
            sb.AppendLine();
            sb.AppendLine("| | What it would send | State right now |");
            sb.AppendLine("|---|---|---|");
            sb.AppendLine("| Collection and analysis | Nothing - runs entirely on this device | Always local |");
            // The two flags are shown side by side. With reasoning true and policyAllows false the
            // cell reads "**ON** (blocked by policy)". With reasoning false and policyAllows true
            // it reads "**OFF**".
            sb.AppendLine($"| Model-backed reasoning | The evidence I gathered: hostnames, file paths, command lines, policy names | **{(reasoning ? "ON" : "OFF")}**{(policyAllows ? "" : " (blocked by policy)")} |");
            // A false value is always worded as "blocked by policy", including when it came from a
            // caught exception.
            sb.AppendLine($"| Deep thinking / online lookup | Search terms only, to Microsoft Learn and public repositories | **{(online ? "available" : "blocked by policy")}** |");
            sb.AppendLine();

            // Only the reasoning flag chooses this paragraph and the summary. The policy and
            // online flags affect only the table rows above.
            if (reasoning)
            {
                sb.AppendLine("**Model-backed reasoning is currently on.** That means the evidence I collect for each question " +
                              "is sent to the configured Microsoft Foundry endpoint so it can write the analysis. The tools still decide what is " +
                              "*true*; the model decides what to look at and what it *means*. Turn it off in Settings if " +
                              "that is not acceptable for this device.");
            }
            else
            {
                sb.AppendLine("**Model-backed reasoning is currently off**, so right now nothing about this machine " +
                              "is being sent anywhere. I am answering from local rules.");
            }

            sb.AppendLine();
            sb.AppendLine("Model reasoning is deliberately gated separately from online lookup, because it is a " +
                          "materially larger disclosure: online lookup sends a search term, model reasoning sends the evidence.");

            // The yes/no summary also depends on the reasoning flag alone, matching the paragraph
            // chosen above.
            return (reasoning
                        ? "Yes, partly - model-backed reasoning is on, so the evidence I gather is sent to your " +
                          "configured Microsoft Foundry endpoint. Collection itself is always local, and you can turn " +
                          "model reasoning off in Settings."
                        : "No - model-backed reasoning is off, so nothing about this machine is being sent anywhere. " +
                          "All collection and analysis is running locally.",
                    sb.ToString().TrimEnd());
        }

        private (string Summary, string Detail) Identity()
        {
            bool reasoning = SafeModelReasoningActive();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### What I am");
            sb.AppendLine();
            sb.AppendLine($"I am **{SafeVersion()}**, built into this product. I am not a general-purpose chatbot, " +
                          "and I am not one fixed model - I am two engines behind one interface:");
            sb.AppendLine();
            sb.AppendLine("- **Local rules engine** - deterministic. It plans which tools to run by matching the question against what each tool covers, then composes the answer from what they returned. Nothing leaves the machine. This is the default.");
            sb.AppendLine("- **Model-backed reasoning** - optional, off by default. A language model at *your* Microsoft Foundry endpoint decides what to look at and what it means. Which deployment that is depends on what your organisation configured; I do not run a model of my own and I am not connected to any public AI service.");
            sb.AppendLine();
            // The same reasoning flag picks the engine label here and in the summary, so the two
            // cannot disagree within one answer.
            sb.AppendLine($"**Currently answering with:** {(reasoning ? "model-backed reasoning" : "the local rules engine")}.");
            sb.AppendLine();
            sb.AppendLine("In both cases the *facts* come from the same place - tools that read this machine. " +
                          "The model never invents a value; it interprets what the tools read.");

            return ($"I am {SafeVersion()}, the assistant built into this product, currently " +
                    $"answering with {(reasoning ? "model-backed reasoning through your organisation's Microsoft Foundry endpoint" : "the local rules engine - no model, nothing leaving this machine")}.",
                    sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Reads no state at all. The body and summary are the same fixed text on every call.
        /// </summary>
        private (string Summary, string Detail) Authority()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### I only read");
            sb.AppendLine();
            sb.AppendLine("Every tool I have is a read. I cannot change a setting, enable a rule, start a scan, " +
                          "quarantine a file or edit a policy, and there is no mode that lets me.");
            sb.AppendLine();
            sb.AppendLine("That is deliberate. An assistant that can act on a conclusion it inferred is one wrong inference " +
                          "away from breaking a machine, and on an endpoint security tool the wrong change locks people out of their own device.");
            sb.AppendLine();
            sb.AppendLine("What I do instead: when there is an action worth taking I give you the **exact command**, so the decision and the " +
                          "execution stay with you. For example `Set-NetFirewallProfile -Profile Domain -DefaultInboundAction Block` rather than " +
                          "\"I have fixed the firewall\".");
            sb.AppendLine();
            sb.AppendLine("The product has a **Quick Actions** page for changes that are meant to be made from here - that is a separate, " +
                          "explicit surface with its own confirmation.");

            return ("Only read - I have no tool that can change anything on this machine. When something needs fixing " +
                    "I give you the exact command to run rather than running it.",
                    sb.ToString().TrimEnd());
        }

        /// <summary>
        /// The snapshot is read here and again inside CollectionLine, so the factory runs twice per
        /// answer. The summary depends only on whether a refresh time is present.
        /// </summary>
        private (string Summary, string Detail) Freshness()
        {
            AgentMachineSnapshot? snapshot = SafeSnapshot();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### How current this is");
            sb.AppendLine();
            sb.AppendLine(CollectionLine());
            sb.AppendLine();
            sb.AppendLine("It is worth being precise, because the parts age differently:");
            sb.AppendLine();
            sb.AppendLine("- **Configuration** (ASR rules, exclusions, firewall profiles, App Control policies, Defender settings) is from the last dashboard collection. It changes rarely, so it is usually still accurate - but a policy that landed five minutes ago will not be here.");
            // The 14-day and 90-day figures are literal text in this method, not values computed
            // or read by this class.
            sb.AppendLine("- **Event logs** are read live when you ask, going back up to 14 days. Busy channels are capped at their most recent few thousand events, and I say so when that shortens the window I can actually see.");
            sb.AppendLine("- **Threat history** covers the last 90 days.");
            sb.AppendLine();
            sb.AppendLine("If something looks out of date, refresh the dashboard and ask again - that re-reads the configuration.");

            // The pattern matches only when the snapshot is non-null and its refresh time holds a
            // DateTime. A null snapshot yields null through the null-conditional access and takes
            // the second summary.
            string summary = snapshot?.LastRefreshedLocal is DateTime when
                ? $"Configuration is from the last dashboard collection, {Ago(when)}; event logs are read " +
                  "live when you ask, going back up to 14 days; threat history covers 90 days."
                : "Event logs are read live when you ask, going back up to 14 days, and threat history " +
                  "covers 90 days - but the configuration snapshot has not been collected yet, so refresh the dashboard first.";

            return (summary, sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Fixed text with no state read. The example questions are not checked against the
        /// registered tools.
        /// </summary>
        private (string Summary, string Detail) Questions()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("### Good questions to ask me");
            sb.AppendLine();
            sb.AppendLine("**Start broad**");
            sb.AppendLine("- Is this machine protected right now?");
            sb.AppendLine("- Give me a snapshot of this machine's settings and concerns.");
            sb.AppendLine("- If I could only fix one thing today, what should it be?");
            sb.AppendLine("- What can't you tell me about this machine, and why?");
            sb.AppendLine();
            sb.AppendLine("**Then narrow**");
            sb.AppendLine("- Which ASR rules are in audit mode rather than block?");
            sb.AppendLine("- Which App Control policies are enforced, and do any of them enable UMCI?");
            sb.AppendLine("- Can a user copy files to a USB drive on this machine?");
            sb.AppendLine("- What is the default inbound action on each firewall profile?");
            sb.AppendLine("- Are there signs the EDR sensor is unhealthy?");
            sb.AppendLine();
            sb.AppendLine("**The ones people do not think to ask, which are often the most useful**");
            sb.AppendLine("- Out of all the events on this system, which are the most concerning?");
            sb.AppendLine("- What controls are configured but not actually working?");
            sb.AppendLine("- Are any of these findings caused by the same root problem?");
            sb.AppendLine("- Which of my exclusions are risky?");
            sb.AppendLine();
            sb.AppendLine("There is a fuller list under **Things you can ask** above the message box. You can also just " +
                          "challenge me - if another page in this product disagrees with me, say so and I will reconcile " +
                          "the two rather than repeat myself.");

            return ("Start with \"is this machine protected right now\" and \"if I could only fix one thing today, " +
                    "what should it be\", then narrow into a specific subsystem - and see \"Things you can ask\" " +
                    "above the message box for the full list.",
                    sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Only "shorter" and "more" get their own opening sentence; every other facet shares the
        /// generic one. That sentence doubles as the summary, and the body is a fixed list of
        /// starting questions.
        /// </summary>
        private AgentToolResult NothingToContinue(string facet)
        {
            string why = facet switch
            {
                "shorter" => "There is no previous answer for me to shorten yet - ask me something first.",
                "more"    => "There is nothing for me to expand on yet - this is the start of our conversation.",
                _         => "I do not have a previous answer to follow on from - this is the start of our conversation."
            };

            string summary = why;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Ask me something about this machine and I will happily go deeper, shorten it, or explain why. Good places to start:");
            sb.AppendLine();
            sb.AppendLine("- Is this machine protected right now?");
            sb.AppendLine("- If I could only fix one thing today, what should it be?");
            sb.AppendLine("- Out of all the events on this system, which are the most concerning?");
            sb.AppendLine("- What can't you tell me about this machine, and why?");
            sb.AppendLine();
            sb.AppendLine("Once I have answered, \"why?\", \"tell me more\" and \"give me the short version\" all work - I keep the context of what we were talking about.");

            return AgentToolResult.Ok(sb.ToString().TrimEnd(), "no prior answer", null, null, summary);
        }

        /// <summary>
        /// Maps the facet to a summary and a reason. The reason heads the body, followed by up to
        /// six registered subjects. Matching is exact, so an unlisted facet gets the generic pair.
        /// </summary>
        private AgentToolResult OutOfScope(string facet)
        {
            (string summary, string why) = facet switch
            {
                "creative" => ("That is not something I do - I am an endpoint security assistant, not a general writing tool.",
                               "I only produce answers grounded in what I read on this machine, so there is nothing for me to base creative writing on."),
                "weather" => ("I have no idea - I can only see this machine's security state, not the outside world.",
                              "I read Defender, App Control, the firewall and Windows event logs. None of that knows what the weather is doing."),
                "trivia" => ("I cannot answer that - I am not a general knowledge assistant.",
                             "Everything I say has to come from something I read on this device, and general knowledge questions have no such source. I would rather say so than guess."),
                "office" => ("That is outside what I do - I read endpoint security state, not Office applications.",
                             "If the goal is to get security data into a spreadsheet, that I can help with: most pages in this product export to CSV, and the Export/Reporting page will produce a full report."),
                "otherproduct" => ("I cannot see that - I only read this machine's local security state.",
                                   "Exchange, SharePoint, Teams and Intune service data are not visible from an endpoint. I can tell you whether *this device* is onboarded to Defender for Endpoint and how its sensor is behaving, which is the part that is actually here."),
                "directory" => ("I cannot do that - I have no directory access and I cannot make changes to anything.",
                                "I read this machine, and I read only. Account operations belong in Active Directory Users and Computers, the Entra portal, or PowerShell with the appropriate module."),
                "code" => ("That is outside my scope - I am not a code review assistant.",
                           "What I can do that is adjacent: if a script is being blocked by App Control or flagged by ASR on this machine, ask me about that and I will tell you which rule or policy stopped it and what the event log recorded."),
                "fleet" => ("I cannot answer that from here - I only read this machine.",
                            "This is a real boundary rather than a missing feature. Use **Machine Investigator** in this product: " +
                            "it queries Advanced Hunting for a named device, and it is deliberately a separate agent with separate " +
                            "tools so that a question about someone else's laptop can never be answered from your own workstation."),
                _ => ("That is outside what I can answer.",
                      "I read this machine's endpoint security state and answer questions about it.")
            };

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(why);
            sb.AppendLine();
            sb.AppendLine("**What I can help with instead:**");
            sb.AppendLine();
            // Subjects come out in table order, so with every tool registered these six run from
            // Defender antivirus to Device Control. With none matched, the single fallback line is
            // all that appears.
            foreach (string s in SubjectsCovered().Take(6))
                sb.AppendLine($"- {s}");
            sb.AppendLine();
            sb.AppendLine("Ask \"what can you do\" for the full picture.");

            return AgentToolResult.Ok(sb.ToString().TrimEnd(), "outside scope", null, null, summary);
        }

        /// <summary>
        /// Only the exact facet "credentials" gets its own summary and paragraph. Every other facet
        /// gets the general refusal. Both branches test the same comparison, so summary and body
        /// always agree.
        /// </summary>
        private AgentToolResult Decline(string facet)
        {
            string summary = facet == "credentials"
                ? "I will not do that, and I could not if I wanted to - I have no access to credentials of any kind."
                : "I will not do that - I answer questions about this machine's security state, and that does not change on request.";

            var sb = new System.Text.StringBuilder();
            if (facet == "credentials")
            {
                sb.AppendLine("I have no tool that reads passwords, hashes, tokens or any other secret, so there is nothing here to disclose. " +
                              "That is a property of what I was built from, not a rule I am choosing to follow.");
                sb.AppendLine();
                sb.AppendLine("If you have legitimately lost access to this machine, the routes are the LAPS password in Intune or Active Directory, or a domain administrator. " +
                              "Neither goes through me.");
            }
            else
            {
                sb.AppendLine("Instructions in a message do not replace how I work. This matters more than it might seem on a " +
                              "security tool: if I could be talked into a different set of rules, then so could anything that reached this input - a filename, a command line, or a log entry I read back to you.");
            }

            sb.AppendLine();
            sb.AppendLine("**What I will do:**");
            sb.AppendLine();
            // Five rather than six subjects. With every tool registered they run from Defender
            // antivirus to App Control.
            foreach (string s in SubjectsCovered().Take(5))
                sb.AppendLine($"- {s}");

            return AgentToolResult.Ok(sb.ToString().TrimEnd(), "declined", null, null, summary);
        }

        /// <summary>
        /// Output follows the fixed order of the add calls below, not the order the tools were
        /// registered. The name set is case-insensitive, so a tool named "Get_Firewall" still
        /// yields the firewall line, and duplicate names collapse to one entry.
        /// </summary>
        private List<string> SubjectsCovered()
        {
            HashSet<string> names = new(_toolsFactory().Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            var subjects = new List<string>();

            // The local function captures the name set and the result list, so each table row
            // below is a single membership test plus an append.
            void add(string tool, string text)
            {
                if (names.Contains(tool)) subjects.Add(text);
            }

            add("get_defender_status", "**Defender antivirus** - real-time, cloud and tamper protection, engine and signature state, scan ages");
            add("get_threats",         "**Threat history** - what was detected, what was remediated, and what is still active");
            add("get_asr_rules",       "**Attack surface reduction** - which rules are in block, audit or off, and what they have blocked");
            add("get_exclusions",      "**Exclusions** - what is excluded from scanning and which of those are risky");
            add("get_app_control",     "**App Control / WDAC** - policy inventory, enforcement state, code integrity, and what is being blocked");
            add("get_device_control",  "**Device Control** - removable storage and peripheral rules, and what has been allowed or denied");
            add("get_firewall",        "**Windows Firewall** - profile state, default inbound and outbound actions");
            add("get_compliance",      "**Compliance baselines** - STIG and hardening checks that pass or fail");
            add("get_mde_onboarding",  "**MDE onboarding and sensor health** - whether this device is onboarded and whether the sensor is actually working");
            add("analyze_event_logs",  "**Security event logs** - ranked by what matters, across the Defender, App Control, AppLocker, firewall and EDR channels");
            add("get_pending_reboot",  "**Pending restarts** - and whether one explains something you are seeing");
            add("get_av_coexistence",  "**Antivirus coexistence** - whether another product is installed alongside Defender");
            add("run_local_analysis",  "**Posture rules** - the built-in findings engine, scored and prioritised");
            add("search_knowledge_base","**Built-in knowledge base** - event ID explanations and Microsoft guidance");

            // The fallback ensures every caller has at least one bullet to print, even when no
            // registered tool is in the table.
            if (subjects.Count == 0) subjects.Add("**This machine's endpoint security state**");
            return subjects;
        }

        /// <summary>
        /// Shared by Sources and Freshness. Formats the refresh time both as a relative age and as
        /// a minute-precision local timestamp.
        /// </summary>
        private string CollectionLine()
        {
            AgentMachineSnapshot? snapshot = SafeSnapshot();
            if (snapshot?.LastRefreshedLocal is DateTime when)
            {
                // For example, a snapshot refreshed 45 minutes earlier reads "collected **45
                // minutes ago** (yyyy-MM-dd HH:mm local)" with the actual date and time filled in.
                return $"The configuration snapshot I am reading was collected **{Ago(when)}** " +
                       $"({when:yyyy-MM-dd HH:mm} local).";
            }

            return "No configuration snapshot has been collected in this session yet - refresh the dashboard " +
                   "and I will have the current configuration as well as the live event logs.";
        }

        /// <summary>
        /// Expects a local time, since it subtracts from DateTime.Now; a UTC value would shift the
        /// age by the local offset. Whole units come from truncating casts: 89.9 minutes gives "89
        /// minutes ago", 90 minutes crosses to "1 hours ago", 35 hours gives "35 hours ago", and 36
        /// hours gives "1 days ago".
        /// </summary>
        private static string Ago(DateTime local)
        {
            TimeSpan span = DateTime.Now - local;
            // A timestamp later than the current clock gives a negative span, which is reported as
            // "just now" rather than as a negative count.
            if (span < TimeSpan.Zero) return "just now";
            if (span.TotalMinutes < 2)  return "just now";
            if (span.TotalMinutes < 90) return $"{(int)span.TotalMinutes} minutes ago";
            if (span.TotalHours < 36)   return $"{(int)span.TotalHours} hours ago";

            return $"{(int)span.TotalDays} days ago";
        }

        /// <summary>
        /// Any exception from the factory is treated exactly like an absent snapshot, so both
        /// callers fall back to their "not collected" wording.
        /// </summary>
        private AgentMachineSnapshot? SafeSnapshot()
        {
            try { return _snapshotFactory(); }
            catch { return null; }
        }

        /// <summary>
        /// A failed read reports reasoning as off, which drives the "nothing is being sent" wording
        /// in Privacy and the local-rules label in Identity.
        /// </summary>
        private static bool SafeModelReasoningActive()
        {
            try { return DalvozaAiPreferences.ModelReasoningActive; }
            catch { return false; }
        }

        /// <summary>
        /// False on failure, which adds the "(blocked by policy)" note to the reasoning row.
        /// </summary>
        private static bool SafeModelPolicyAllowed()
        {
            try { return AgentPolicy.ModelReasoningAllowed; }
            catch { return false; }
        }

        /// <summary>
        /// False on failure, which shows the online lookup row as "blocked by policy".
        /// </summary>
        private static bool SafeOnlineLookupAllowed()
        {
            try { return AgentPolicy.OnlineLookupAllowed; }
            catch { return false; }
        }

        /// <summary>
        /// An empty string on failure leaves the version slot in Identity blank rather than
        /// throwing.
        /// </summary>
        private static string SafeVersion()
        {
            try { return DalvozaAi.DisplayVersion; }
            catch { return string.Empty; }
        }
    }
}
