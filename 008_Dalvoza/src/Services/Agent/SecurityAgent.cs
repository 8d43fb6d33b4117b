using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalvoza.Models.Agent;
using Dalvoza.Services.Agent.Tools;
using Dalvoza.ViewModels;

namespace Dalvoza.Services.Agent;

/// <summary>
/// The autonomous agent.
///
/// Three stages:
///
///   PLAN    — the reasoner reads the question and chooses which tools are worth running. The choice
///             is advice: a tool name that is not registered is skipped.
///
///   OBSERVE — each chosen tool is run in turn. Findings are saved to the run context with their
///             citations. Tools that need the network are skipped when online lookup is disabled.
///
///   ANSWER  — the reasoner writes the answer from the collected observations.
///
/// Bounded: at most AgentPolicy.MaxIterations tool-selection rounds (a few more for deep research).
/// A loop that can run tools forever is not an agent, it is a daemon with a mortgage.
/// </summary>
public sealed class SecurityAgent
{
    private readonly IReadOnlyList<IAgentTool> _tools;
    private readonly IAgentReasoner _reasoner;

    public SecurityAgent(IReadOnlyList<IAgentTool> tools, IAgentReasoner reasoner)
    {
        _tools = tools;
        _reasoner = reasoner;
    }

    /// <summary>The reasoner this agent plans and answers with.</summary>
    public IAgentReasoner Reasoner => _reasoner;

    /// <summary>The tools this agent can run.</summary>
    public IReadOnlyList<IAgentTool> Tools => _tools;

    /// <summary>Fires as each tool starts and finishes, so the UI can show live prose.</summary>
    public event Action<string>? Progress;
    public event Action<AgentToolCall>? ToolCompleted;

    public async Task<AgentAnswer> AskAsync(
        string question,
        IReadOnlyList<AgentMessage> history,
        string? targetMachine = null,
        bool deepResearch = false,
        CancellationToken ct = default)
    {
        // Intent routing, before any tool is chosen: a focus question is answered with the
        // prepared narrative instead of going through the planner and the tools.
        if (PolicySetFocus.IsFocusQuestion(question))
        {
            var text = PolicySetFocus.Narrative;
            return new AgentAnswer { Content = text, FullContent = text };
        }

        var context = new AgentContext
        {
            Question = question,
            History = history,
            TargetMachine = targetMachine,
        };

        // When the reasoner is adaptive, plan and answer with its active engine.
        var reasoner = (_reasoner as AdaptiveReasoner)?.Active ?? _reasoner;

        // ---- PLAN ---------------------------------------------------------
        Progress?.Invoke(deepResearch
            ? "Deep research - working out what to check…"
            : "Working out what to check…");
        // The planner is handed the full tool list, but its choice is only advice: names it
        // returns are checked against the registered tools before anything runs.
        var plan = await reasoner.PlanAsync(question, _tools, history, deepResearch, ct).ConfigureAwait(false);
        // The context is rebuilt rather than updated so the plan travels with it; the pre-plan
        // context is never read after this point.
        context = new AgentContext
        {
            Question = question,
            History = history,
            TargetMachine = targetMachine,
            Plan = plan,
        };

        if (!string.IsNullOrWhiteSpace(plan.Rationale))
            Progress?.Invoke(plan.Rationale);

        // ---- OBSERVE ------------------------------------------------------
        var executed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicate names in the plan are harmless: the executed set below drops every repeat
        // after the first.
        var toRun = new Queue<string>(plan.ToolNames);
        var iterations = 0;
        // A deep research question earns a few more rounds, but never more than 8.
        var maxIterations = deepResearch
            ? System.Math.Min(8, AgentPolicy.MaxIterations + 3)
            : AgentPolicy.MaxIterations;

        // Both exits matter: an empty queue ends a run that has nothing left to check, and the
        // iteration cap ends a run whose follow-ups keep producing new names. With the cap at 5, a
        // deep research question gets min(8, 5 + 3) = 8 rounds.
        while (toRun.Count > 0 && iterations < maxIterations)
        {
            iterations++;
            // Drain the whole wave into a list BEFORE awaiting anything in it, so tools added
            // during this round are kept for the NEXT round.
            var batch = new List<string>();
            while (toRun.Count > 0) batch.Add(toRun.Dequeue());

            foreach (var toolName in batch)
            {
                // Cancellation is checked before each tool, so a cancelled turn stops between
                // tools and nothing later reaches the answer stage.
                ct.ThrowIfCancellationRequested();
                // The name is marked as executed before the lookup and policy checks, so an
                // unknown or network-blocked tool is also never retried in a later round.
                if (!executed.Add(toolName)) continue;

                // Matching here is ordinal and case-sensitive, while the executed set ignores
                // case. A name that differs only in case from a registered tool is therefore
                // skipped, and its correctly cased form is then treated as already run.
                var tool = _tools.FirstOrDefault(t => t.Name == toolName);
                if (tool is null) continue;
                if (tool.RequiresNetwork && !AgentPolicy.OnlineLookupAllowed)
                {
                    Progress?.Invoke($"Skipping {toolName} - online lookup is disabled by policy.");
                    continue;
                }

                Progress?.Invoke($"Checking {Describe(toolName)}…");
                // A tool failure comes back as a failed call instead of an exception, so one
                // broken tool still leaves the rest of the batch to run.
                var call = await RunToolAsync(tool, question, targetMachine, ct).ConfigureAwait(false);
                // Failed calls are recorded too, so the answer stage can say that a check failed
                // rather than treat it as silent.
                context.ToolCalls.Add(call);
                foreach (var citation in call.Citations)
                    context.Citations.Add(citation);

                ToolCompleted?.Invoke(call);
            }

            // After a round, derive follow-ups from what came back. This is what makes tool
            // choice reactive rather than a one-shot plan.
            foreach (var followUp in DeriveFollowUpTools(context, executed))
                toRun.Enqueue(followUp);

            // Second opinion: let the reasoner review what came back and say what to go and
            // look at NEXT.
            if (iterations < maxIterations)
            {
                // The reasoner is not consulted after the last permitted round, because anything
                // it suggested could never run.
                var more = await reasoner.ReconsiderAsync(context, _tools, executed, ct).ConfigureAwait(false);
                foreach (var next in more)
                {
                    // Suggestions already run or already queued are dropped, so the same tool
                    // cannot be queued twice within one round.
                    if (executed.Contains(next) || toRun.Contains(next)) continue;
                    // Only registered names get a progress line, so the user never sees "checking"
                    // for a tool that will not run.
                    if (!_tools.Any(t => t.Name == next)) continue;

                    Progress?.Invoke($"That raises a question about {Describe(next)} - checking…");
                    toRun.Enqueue(next);
                }
            }
        }

        // ---- ANSWER -------------------------------------------------------
        Progress?.Invoke("Putting the answer together…");
        // The answer is built even when every tool was skipped or failed. It then rests only on
        // the plan and the question.
        var answered = await reasoner.AnswerAsync(context, ct: ct).ConfigureAwait(false);
        return answered;
    }

    private async Task<AgentToolCall> RunToolAsync(
        IAgentTool tool, string question, string? target, CancellationToken ct)
    {
        // The stopwatch covers only the tool call, so Duration reports tool time, not the agent's
        // own bookkeeping.
        var sw = Stopwatch.StartNew();
        try
        {
            var req = new AgentToolRequest { Question = question, TargetMachine = target };
            var result = await tool.ExecuteAsync(req, ct).ConfigureAwait(false);
            sw.Stop();

            return new AgentToolCall
            {
                ToolName = tool.Name,
                Description = tool.Description,
                Result = result.Content,
                Summary = result.Summary,
                Answer = result.Answer,
                Citations = result.Citations,
                Succeeded = result.Succeeded,
                Error = result.Error,
                NoFindings = result.NoFindings,
                Signals = result.Signals,
                Duration = sw.Elapsed,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being recorded as a failed tool, so a cancelled
            // turn ends instead of producing a partial answer.
            throw;
        }
        catch (Exception ex)
        {
            // One tool failing must never sink the turn. Record it, carry on with the rest.
            sw.Stop();
            // Citations and signals are left at their defaults on failure, so a failed call
            // contributes no evidence.
            return new AgentToolCall
            {
                ToolName = tool.Name,
                Description = tool.Description,
                Succeeded = false,
                Error = ex.Message,
                Result = $"{tool.Name} failed: {ex.Message}",
                Summary = "failed",
                Duration = sw.Elapsed,
            };
        }
    }

    /// <summary>
    /// Deterministic reactive follow-ups: when a tool's OWN result names something another tool
    /// answers more directly, go and get it rather than leaving the reasoner to infer it from
    /// prose. A follow-up is only added when that tool is registered and has not already run.
    /// </summary>
    private IEnumerable<string> DeriveFollowUpTools(AgentContext ctx, HashSet<string> executed)
    {
        // The executed set ignores case but this lookup does not. A follow-up is added only when
        // its exact name is registered and no spelling of it has run.
        bool Has(string name) => _tools.Any(t => t.Name == name) && !executed.Contains(name);

        var followUps = new List<string>();

        // Defender in passive mode or EDR in block mode: check antivirus coexistence. Device Control
        // enabled: check the restart state.
        var defenderRead = ctx.ToolCalls.FirstOrDefault(c => c.ToolName == "get_defender_status" && c.Succeeded);
        // Only the first successful read counts. A failed Defender read triggers no follow-ups,
        // because its Result text is not a status.
        if (defenderRead is not null)
        {
            // This is a substring test on free text, so any result that mentions "Passive"
            // anywhere triggers the coexistence check.
            if (defenderRead.Result.Contains("Passive", StringComparison.OrdinalIgnoreCase) ||
                defenderRead.Result.Contains("EDR Block", StringComparison.OrdinalIgnoreCase))
            {
                if (Has("get_av_coexistence")) followUps.Add("get_av_coexistence");
            }

            if (defenderRead.Result.Contains("Device Control: Enabled", StringComparison.OrdinalIgnoreCase) &&
                Has("get_pending_reboot"))
            {
                followUps.Add("get_pending_reboot");
            }
        }

        // Local analysis mentions threats: pull the threat history.
        var localRead = ctx.ToolCalls.FirstOrDefault(c => c.ToolName == "run_local_analysis" && c.Succeeded);
        // "threat" also matches words such as "threats" or "no threats found", so this can ask for
        // the threat history even when nothing was detected.
        if (localRead is not null && localRead.Result.Contains("threat", StringComparison.OrdinalIgnoreCase) &&
            Has("get_threats"))
        {
            followUps.Add("get_threats");
        }

        return followUps;
    }

    /// <summary>A short, human phrase for what a tool examines - used in progress text.</summary>
    private static string Describe(string toolName) => toolName switch
    {
        "get_defender_status" => "Defender status",
        "get_asr_rules" => "ASR rules",
        "get_exclusions" => "exclusions",
        "get_threats" => "threat history",
        "get_pending_reboot" => "restart state",
        "get_av_coexistence" => "antivirus coexistence",
        "run_local_analysis" => "posture rules",
        "get_app_control" => "App Control (WDAC) policies",
        "get_firewall" => "firewall profiles",
        "get_device_control" => "Device Control policy and device activity",
        "get_mde_onboarding" => "MDE onboarding state and EDR sensor health",
        "get_assistant_info" => "what this assistant can and cannot do",
        "get_windows_basics" => "Windows platform facts - version, uptime, Secure Boot, BitLocker, disk, services, join state",
        "get_compliance" => "compliance and STIG results",
        "search_knowledge_base" => "the knowledge base",
        "analyze_event_logs" => "the Windows event logs",
        "get_device_findings" => "the rules engine findings",
        "get_device_facts" => "device facts and sensor health",
        "get_device_alerts" => "alerts raised on this device",
        "get_device_vulnerabilities" => "open vulnerabilities",
        "get_device_enforcement" => "what Defender blocked or audited",
        "get_device_activity" => "notable device activity",
        "get_device_config_gaps" => "secure configuration gaps",
        "fetch_ms_learn" => "Microsoft Learn",
        "research_web" => "Microsoft Learn, Microsoft's repos and practitioner sources",
        _ => toolName,
    };

    // ==================================================================
    // FACTORIES
    // ==================================================================

    /// <summary>
    /// Build the agent for THIS device, for the per-device Investigate chat.
    ///
    /// This is deliberately a different tool set from the default agent: the device's findings, its
    /// recorded configuration and its telemetry, plus the knowledge and lookup tools.
    /// </summary>
    public static SecurityAgent CreateForDevice(
        MdeKnowledgeBase knowledgeBase,
        Func<MachineInvestigationService.DeviceSnapshot> snapshotProvider,
        Func<DeviceReport?> reportProvider,
        IAgentReasoner? reasoner = null,
        Func<string, CollectorSnapshotStore.Snapshot?>? collectorProvider = null)
    {
        // Without a caller-supplied provider, the collector's shared snapshot store is used.
        collectorProvider ??= CollectorSnapshotStore.Find;
        // DeviceFindingsTool comes FIRST: it is the assessment engine's list of issues on this device.
        var tools = new List<IAgentTool>
        {
            new DeviceFindingsTool(reportProvider),
            new KnowledgeSearchTool(knowledgeBase),
            new PlatformSupportTool(),
            new MsLearnLookupTool(),
            new ResearchTool(),

            // The device's own recorded configuration, read from the collector's snapshot rather than
            // inferred.
            new DeviceConfigurationTool(
                deviceName: () => snapshotProvider()?.DeviceName,
                fetchSnapshot: collectorProvider),
        };

        // Live device telemetry, and the tools that explain it - off the device's own telemetry
        // snapshot.
        tools.AddRange(DeviceTelemetryTool.CreateSet(snapshotProvider, collectorProvider));

        // Always last, and always handed everything registered above it: it describes the
        // OTHER tools.
        tools.Add(new AssistantTool(() => tools, snapshotFactory: null));

        // Unlike the default agent, this one does not get its correlation sources wired into the
        // local reasoner.
        return new SecurityAgent(tools, reasoner ?? DefaultReasoner());
    }

    /// <summary>
    /// Build the default agent over this machine's data.
    /// </summary>
    public static SecurityAgent CreateDefault(
        MdeKnowledgeBase knowledgeBase,
        Func<LocalInsightReport?> reportProvider,
        Func<Dalvoza.Models.Agent.AgentMachineSnapshot?>? agentSnapshotProvider = null,
        Task<Dalvoza.Models.Agent.AgentMachineSnapshot?>? agentSnapshotTask = null,
        IAgentReasoner? reasoner = null,
        Func<IReadOnlyList<Dalvoza.Models.AdvancedHuntingEvent>?>? eventsProvider = null,
        Func<IReadOnlyList<Dalvoza.Models.AdvancedHuntingPolicyEvaluation>?>? evaluationsProvider = null)
    {
        var localReportFactory = reportProvider;
        var appControlEventsFactory = eventsProvider;
        var appControlEvaluationsFactory = evaluationsProvider;
        // A snapshot already being built is waited on when no provider is given.
        var snapshotFactory = agentSnapshotProvider
            ?? (agentSnapshotTask is null ? null : () => agentSnapshotTask.GetAwaiter().GetResult());
        var tools = new List<IAgentTool>
        {
            new DefenderStatusTool(),
            new MdeOnboardingTool(),
            new AvCoexistenceTool(),
            new PendingRebootTool(),
            // Windows platform facts - version, uptime, Secure Boot, BitLocker, disk, services, join
            // state.
            new WindowsBasicsTool(),
            new AsrRulesTool(),
            new ExclusionsTool(),
            new ThreatsTool(),
            new KnowledgeSearchTool(knowledgeBase),
            new PlatformSupportTool(),
            new EventLogTool(knowledgeBase),
            new SettingsHistoryTool(),
            new LocalAnalysisTool(localReportFactory),
            new MsLearnLookupTool(),
            new ResearchTool(),
        };

        // These tools read the machine snapshot. Without the snapshot factory they are left out
        // rather than reporting against nothing.
        if (snapshotFactory is not null)
        {
            // All four tools read the same snapshot factory, so they are either all present or all
            // absent.
            tools.Add(new AppControlTool(snapshotFactory));
            tools.Add(new FirewallTool(snapshotFactory));
            tools.Add(new ComplianceTool(snapshotFactory));
            tools.Add(new DeviceControlTool(snapshotFactory));
        }

        // App Control attribution over the Advanced Hunting events. Registered only when the event
        // fetcher is wired; the evaluation fetcher may be missing, and then yields nothing.
        if (appControlEventsFactory is not null)
        {
            // A missing evaluation fetcher is replaced by one that returns null, so the tool
            // always receives a callable delegate.
            tools.Add(new AppControlIntelligenceTool(appControlEventsFactory, appControlEvaluationsFactory ?? (() => null)));
        }

        // Describes everything above. Last on purpose, and handed a resolver rather than the set.
        tools.Add(new AssistantTool(() => tools, snapshotFactory));

        // The reasoner is wired before the agent is built, so the first question already has the
        // snapshot and the local report to correlate against.
        var engine = reasoner ?? DefaultReasoner();
        WireCorrelationSources(engine, snapshotFactory, localReportFactory);
        return new SecurityAgent(tools, engine);
    }

    /// <summary>
    /// Hands the local engine the same read-only factories the tools use. Reaches through
    /// <see cref="AdaptiveReasoner"/>/<see cref="AiReasoner"/> wrappers too, so the share
    /// reaches the engine whichever way the assistant is configured.
    /// </summary>
    private static void WireCorrelationSources(
        IAgentReasoner engine,
        Func<Dalvoza.Models.Agent.AgentMachineSnapshot?>? snapshotFactory,
        Func<LocalInsightReport?> localReportFactory)
    {
        void Configure(LocalReasoner l)
        {
            l.SnapshotFactory = snapshotFactory;
            l.LocalReportFactory = localReportFactory;
        }

        // Any other reasoner type is left as it is, with no correlation sources.
        switch (engine)
        {
            case LocalReasoner l:
                Configure(l);
                break;
            case AdaptiveReasoner adaptive:
                adaptive.ConfigureLocal(Configure);
                break;
            case AiReasoner ai:
                ai.ConfigureLocal(Configure);
                break;
        }
    }

    private static IAgentReasoner DefaultReasoner()
        => new AdaptiveReasoner();
}
