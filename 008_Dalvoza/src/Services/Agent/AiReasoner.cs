using System.Text;
using System.Text.Json;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// An <see cref="IAgentReasoner"/> that uses a language model (see <see cref="AiClientFactory"/>)
/// for both the planning step and the final summarisation, and falls back to the deterministic
/// reasoner whenever the model is unavailable or misbehaves.
/// </summary>
public sealed class AiReasoner : IAgentReasoner
{
    private readonly Func<CancellationToken, Task<Dalvoza.Services.AiFeedbackService?>> _clientFactory;
    private readonly LocalReasoner _local = new();

    public AiReasoner(Func<CancellationToken, Task<Dalvoza.Services.AiFeedbackService?>>? clientFactory = null)
    {
        // With no factory supplied, planning and answering use AiClientFactory.TryCreateAsync;
        // tests can pass a factory that returns null to force the local path.
        _clientFactory = clientFactory ?? AiClientFactory.TryCreateAsync;
    }

    /// <summary>
    /// Lets the host configure the deterministic reasoner this one builds on and falls back to.
    /// </summary>
    public void ConfigureLocal(Action<LocalReasoner> configure) => configure(_local);

    /// <summary>
    /// True once the most recent <see cref="AnswerAsync"/> produced text from the model; false if
    /// that call fell back to the deterministic summarisation.
    /// </summary>
    public bool LastAnswerUsedModel { get; private set; }

    /// <summary>
    /// True once the most recent <see cref="PlanAsync"/> chose its tools from the model's JSON plan;
    /// false if that call fell back to the deterministic planner (no reply, unusable JSON, or an
    /// unreachable model).
    /// </summary>
    public bool LastPlanUsedModel { get; private set; }

    /// <summary>
    /// Why the most recent <see cref="PlanAsync"/> fell back to the deterministic planner, empty when
    /// it didn't. Kept so a run can be diagnosed without reproducing it.
    /// </summary>
    public string LastPlanFallbackReason { get; private set; } = "";

    /// <summary>
    /// The label reflects only the most recent plan and answer calls, so it can change between
    /// questions in the same session.
    /// </summary>
    public string DisplayName
        => LastPlanUsedModel && LastAnswerUsedModel ? "Dalvoza AI (model-assisted)"
         : LastAnswerUsedModel ? "Dalvoza AI (model-assisted analysis, local tool selection)"
         : LastPlanUsedModel ? "Dalvoza AI (model-assisted planning, local analysis)"
         : "Dalvoza AI (local rules)";

    public bool IsOffline => false;

    /// <summary>
    /// Asks the model which of the available tools are needed, falling back to the deterministic
    /// matcher when the model can't be reached or returns something we can't use.
    ///
    /// The model is only allowed to choose from the literal catalogue and only to name tools that
    /// exist - any invented name is dropped.
    /// </summary>
    public async Task<AgentPlan> PlanAsync(
        string question,
        IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyList<AgentMessage> history,
        bool deepResearch = false,
        CancellationToken ct = default)
    {
        // The deterministic plan is computed before the model is tried, so every fallback path
        // below returns it unchanged and the trace can compare both choices.
        var fallback = await _local.PlanAsync(question, availableTools, history, deepResearch, ct).ConfigureAwait(false);
        LastPlanUsedModel = false;
        LastPlanFallbackReason = "";

        var client = await SafeClientAsync(ct).ConfigureAwait(false);
        if (client is null) return FellBack(fallback, "no model endpoint is configured or reachable");

        try
        {
            var catalogue = new StringBuilder();
            foreach (var tool in availableTools)
                catalogue.AppendLine($"- {tool.Name}: {tool.Description}");

            const string system =
                """
                You are the planner for Dalvoza, a Microsoft Defender for Endpoint analysis tool. Choose which tools to run to answer the operator's question.

                Rules:
                1. Choose only tools that help answer THIS question. Fewer, more relevant tools beat more tools - irrelevant output buries the answer.
                2. If the question names a specific subsystem (firewall, device control, ASR, app control, antivirus), pick the tools covering that subsystem only.
                3. If the question is a broad health or triage question, pick a wide set.
                4. If no tool covers what was asked, return an empty tool list and put the reason in "missing". Do NOT substitute a tool about a different subsystem.
                5. Never invent tool names. Use only names from the catalogue.

                Reply with JSON only, no prose, no code fences:
                {"intent":"targeted|triage|knowledge","tools":["name"],"reasoning":"one short sentence","missing":""}
                """;

            var user = new StringBuilder();
            user.AppendLine("Available tools:");
            user.Append(catalogue);
            user.AppendLine();
            // Recent history so a follow-up like "what about the second one" resolves to the right thing.
            var recent = history.TakeLast(4).ToList();
            if (recent.Count > 0)
            {
                user.AppendLine("Recent conversation (for follow-up questions like \"what about the second one\"):");
                foreach (var message in recent)
                    user.AppendLine($"{message.Role}: {Truncate(message.Content, 400)}");
                user.AppendLine();
            }
            user.AppendLine($"Question: {question}");

            // Temperature 0.0 and a 400-token cap keep the plan repeatable and short; the same
            // messages are passed to the trace and to the call so the log matches what was sent.
            var reply = await AiTrace.RecordAsync("plan", question, new[]
            {
                ("system", system), ("user", user.ToString()),
            }, token => client.SendChatAsync(
                new[] { ("system", system), ("user", user.ToString()) }, 0.0, 400, token), ct).ConfigureAwait(false);
            // ExtractJson takes the first balanced object, so a reply holding two objects is
            // judged by the first alone.
            var json = ExtractJson(reply);
            if (json is null)
                return FellBack(fallback, "the model's reply contained no usable JSON");

            // A malformed object throws JsonException here, which the catch below turns into a
            // fallback with the exception type as the reason.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var tools = new List<string>();
            if (root.TryGetProperty("tools", out var toolsElement) && toolsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in toolsElement.EnumerateArray())
                {
                    var name = element.GetString();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Names are matched case-insensitively but stored with the catalogue's
                    // spelling, and duplicates collapse, so ["Firewall","firewall"] yields one
                    // entry.
                    var match = availableTools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (match is not null && !tools.Contains(match.Name)) tools.Add(match.Name);
                }
            }

            var missing = root.TryGetProperty("missing", out var missingElement) ? missingElement.GetString() : null;

            if (tools.Count == 0)
            {
                // A no-coverage answer is accepted only when the model gave a reason and the local
                // matcher found at most one tool; otherwise the local plan is preferred over
                // running nothing.
                if (!string.IsNullOrWhiteSpace(missing) && fallback.ToolNames.Count <= 1)
                {
                    // The model explicitly decided nothing covers this, and the deterministic matcher
                    // wouldn't have found anything either - answer plainly rather than running noise.
                    FellBack(fallback, "the model reported that no tool covers the question");
                    return new AgentPlan
                    {
                        Intent = "no_coverage",
                        ToolNames = fallback.ToolNames,
                        KnowledgeTopics = fallback.KnowledgeTopics,
                        DeepResearch = fallback.DeepResearch,
                        SuggestDeepResearch = fallback.SuggestDeepResearch,
                        Rationale = missing.Trim(),
                    };
                }
                return FellBack(fallback, "the model named no tool that exists in the catalogue");
            }

            var intent = root.TryGetProperty("intent", out var intentElement) ? intentElement.GetString() : null;
            var reasoning = root.TryGetProperty("reasoning", out var reasoningElement) ? reasoningElement.GetString() : null;

            // What the model actually chose, against what the deterministic matcher would have.
            AiTrace.Note("plan.decision", question, new
            {
                modelChose = tools,
                deterministicWouldHaveChosen = fallback.ToolNames,
                intent,
                reasoning,
            });

            LastPlanUsedModel = true;
            return new AgentPlan
            {
                Intent = string.IsNullOrWhiteSpace(intent) ? fallback.Intent : intent.Trim(),
                ToolNames = tools,
                KnowledgeTopics = fallback.KnowledgeTopics,
                KnowledgeOnly = tools.Count == 1 && tools[0].Contains("knowledge", StringComparison.OrdinalIgnoreCase),
                DeepResearch = fallback.DeepResearch,
                SuggestDeepResearch = fallback.SuggestDeepResearch,
                Rationale = string.IsNullOrWhiteSpace(reasoning) ? fallback.Rationale : reasoning.Trim(),
            };
        }
        catch (Exception ex)
        {
            // Only the type name is recorded, not the message, so the fallback reason carries no
            // model or endpoint text.
            return FellBack(fallback, $"the planning call failed: {ex.GetType().Name}");
        }
    }

    private AgentPlan FellBack(AgentPlan fallback, string reason)
    {
        LastPlanUsedModel = false;
        LastPlanFallbackReason = reason;
        AiTrace.Note("plan.fallback", "", new { reason, deterministicWouldHaveChosen = fallback.ToolNames });
        return fallback;
    }

    /// <summary>
    /// Has the model decide whether the evidence so far makes another check worthwhile, and which one.
    ///
    /// This call can only ever ADD tools, only ever from what is left of the catalogue after dropping
    /// names already attempted, and at most two of them.
    ///
    /// Deliberately asks for nothing when the model is absent or uncertain. The default is to stop -
    /// an unnecessary round is only ever cost, while a wrong one buries the answer in noise.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReconsiderAsync(
        AgentContext context,
        IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyCollection<string> alreadyRun,
        CancellationToken ct = default)
    {
        IReadOnlyList<string> none = Array.Empty<string>();
        // With no results yet there is nothing to reconsider, so no model call is made.
        if (context.ToolCalls.Count == 0) return none;

        // Ruled out BEFORE the model is asked, not filtered afterwards.
        var remaining = availableTools
            .Where(t => !alreadyRun.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Everything has already run, so the model is not asked; an empty list means stop.
        if (remaining.Count == 0) return none;

        var client = await SafeClientAsync(ct).ConfigureAwait(false);
        if (client is null) return none;

        try
        {
            const string system =
                """
                You are the planner for Dalvoza, a Microsoft Defender for Endpoint analysis tool. Tools have already run. Decide whether their results make it necessary to check something else before answering.

                Rules:
                1. Default to running nothing. Only add a tool when a specific result makes it necessary - not because it might be interesting.
                2. Good reasons: a result is ambiguous without another one; a result points at a subsystem nobody has looked at; something failed and another tool covers it.
                3. Bad reasons: general thoroughness, or gathering context the question did not ask for. Extra output buries the answer.
                4. At most 2 tools. Use only names from the list. Never invent names.

                Reply with JSON only, no prose, no code fences:
                {"tools":["name"],"reasoning":"what in the results made this necessary"}
                """;

            var user = new StringBuilder();
            user.AppendLine($"Question: {context.Question}");
            user.AppendLine();
            user.AppendLine("Tools not yet run:");
            foreach (var tool in remaining)
                user.AppendLine($"- {tool.Name}: {tool.Description}");
            user.AppendLine();
            user.AppendLine("Results so far:");
            foreach (var call in context.ToolCalls)
            {
                if (!call.Succeeded)
                    user.AppendLine($"--- {call.ToolName}: FAILED ({call.Error}) ---");
                else
                {
                    user.AppendLine($"--- {call.ToolName} ---");
                    // The summary is preferred over the raw result and capped at 700 characters,
                    // keeping the prompt small for a yes-or-no decision.
                    user.AppendLine(Truncate(string.IsNullOrWhiteSpace(call.Summary) ? call.Result : call.Summary, 700));
                }
            }

            var reply = await AiTrace.RecordAsync("reconsider", context.Question, new[]
            {
                ("system", system), ("user", user.ToString()),
            }, token => client.SendChatAsync(
                new[] { ("system", system), ("user", user.ToString()) }, 0.0, 250, token), ct).ConfigureAwait(false);

            var json = ExtractJson(reply);
            if (json is null) return none;

            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("tools", out var toolsElement)
                || toolsElement.ValueKind != JsonValueKind.Array)
                return none;

            var chosen = new List<string>();
            foreach (var element in toolsElement.EnumerateArray())
            {
                var name = element.GetString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                var match = remaining.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match is null || chosen.Contains(match.Name)) continue;
                chosen.Add(match.Name);
                // The cap of two is enforced here regardless of how many names the model returns.
                if (chosen.Count == 2) break;
            }

            AiTrace.Note("reconsider.decision", context.Question, new { alreadyRun, addedToRoundTwo = chosen });
            return chosen;
        }
        catch
        {
            // Any failure, including malformed JSON, means no further round rather than an error.
            return none;
        }
    }

    public async Task<AgentAnswer> AnswerAsync(AgentContext context, Action<string>? onToken = null, CancellationToken ct = default)
    {
        LastAnswerUsedModel = false;

        // The baseline is computed first and never discarded: its evidence tables, citations and
        // follow-ups are kept, and the model is only ever asked for the prose that goes above them.
        var baseline = await _local.AnswerAsync(context, onToken: null, ct).ConfigureAwait(false);

        var client = await SafeClientAsync(ct).ConfigureAwait(false);
        if (client is null)
        {
            onToken?.Invoke(baseline.Content);
            return baseline;
        }

        try
        {
            var evidence = BuildEvidence(context);
            // BuildEvidence is empty only when no call succeeded with output and none failed.
            if (string.IsNullOrWhiteSpace(evidence))
            {
                // Nothing to analyse - the baseline already covers it.
                onToken?.Invoke(baseline.Content);
                return baseline;
            }

            const string system =
                """
                You are Dalvoza AI, a Microsoft Defender for Endpoint analyst.

                You are given an operator's question and the raw output of the tools that were run to answer it. Write the ANALYSIS that goes above the evidence.

                Absolute rules:
                1. Use ONLY the evidence provided. Never state a fact that is not in it. You are looking at one specific machine and you cannot see anything else about it.
                2. If the evidence does not answer the question, say so plainly in the first sentence and say what it does show instead. Never pad with generic advice.
                3. Distinguish 'audit' from 'block'. An audited rule did NOT stop anything.
                4. Distinguish 'queried and found nothing' from 'not checked'. Never report a device as clean for something that failed to run.
                5. Be specific. Name the files, processes, rules and counts from the evidence.

                Format:
                - Open with one bold sentence that directly answers the question.
                - Then at most 4 short bullets: what it means, and what to do about it.
                - Under 180 words. Markdown. No headings - the evidence below supplies those.
                - Do not repeat the evidence tables. Interpret them.
                """;

            var user = new StringBuilder();
            user.AppendLine($"Question: {context.Question}");
            if (!string.IsNullOrWhiteSpace(context.TargetMachine))
                user.AppendLine($"Machine: {context.TargetMachine}");
            user.AppendLine();
            user.AppendLine("Evidence:");
            user.AppendLine(evidence);

            // Low temperature. The evidence is fixed and the instruction is full - this is not a place
            // to be creative, and variation here is what makes two runs of the same question disagree.
            var analysis = await AiTrace.RecordAsync("analyse", context.Question, new[]
            {
                ("system", system), ("user", user.ToString()),
            }, token => client.SendChatAsync(
                new[] { ("system", system), ("user", user.ToString()) }, 0.1, 600, token), ct).ConfigureAwait(false);

            analysis = CleanAnalysis(analysis);
            if (string.IsNullOrWhiteSpace(analysis))
            {
                onToken?.Invoke(baseline.Content);
                return baseline;
            }

            LastAnswerUsedModel = true;

            // The analysis goes above the baseline, which keeps its evidence tables.
            var content = analysis + Environment.NewLine + Environment.NewLine + StripLeadSummary(baseline.Content);
            var fullContent = analysis + Environment.NewLine + Environment.NewLine + StripLeadSummary(baseline.FullContent);

            var result = new AgentAnswer
            {
                Content = content.TrimEnd(),
                FullContent = fullContent.TrimEnd(),
                Citations = baseline.Citations,
                SuggestedFollowUps = baseline.SuggestedFollowUps,
                IsPartial = baseline.IsPartial,
            };
            onToken?.Invoke(result.Content);
            return result;
        }
        catch
        {
            // The baseline is complete and already rendered, so a failed analysis call costs nothing
            // the operator can notice.
            onToken?.Invoke(baseline.Content);
            return baseline;
        }
    }

    private async Task<Dalvoza.Services.AiFeedbackService?> SafeClientAsync(CancellationToken ct)
    {
        // A factory that throws is treated the same as one that returns null: the caller takes the
        // local path.
        try { return await _clientFactory(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    /// <summary>
    /// Builds the evidence block for the model. Each successful tool result is capped in length so a
    /// large output cannot overflow the model's context; tools that failed are listed as not checked.
    /// </summary>
    private static string BuildEvidence(AgentContext context)
    {
        var builder = new StringBuilder();

        // Successful output is listed before failures; each result is capped at 2500 characters,
        // so ten tools add at most about 25,000 characters plus headers.
        foreach (var call in context.ToolCalls.Where(c => c.Succeeded && !string.IsNullOrWhiteSpace(c.Result)))
        {
            builder.AppendLine($"--- {call.ToolName} ---");
            builder.AppendLine(Truncate(call.Result, 2500));
            builder.AppendLine();
        }

        foreach (var call in context.ToolCalls.Where(c => !c.Succeeded))
            builder.AppendLine($"--- {call.ToolName}: NOT CHECKED ({call.Error}) ---");

        return builder.ToString();
    }

    /// <summary>
    /// Removes the bold summary line the baseline opens with (and the blank lines after it), since the
    /// model's analysis replaces it and keeping both would stack two summaries.
    /// </summary>
    private static string StripLeadSummary(string content)
    {
        if (string.IsNullOrEmpty(content))
            return content;

        // Splitting on '\n' keeps any '\r', and the join restores the original line endings.
        var lines = content.Split('\n');
        var index = 0;

        // Only a first line beginning with "**" counts as the summary; otherwise the content is
        // returned unchanged.
        if (lines.Length > 0 && lines[0].TrimStart().StartsWith("**", StringComparison.Ordinal))
        {
            index = 1;
            while (index < lines.Length && string.IsNullOrWhiteSpace(lines[index]))
                index++;
        }

        return string.Join('\n', lines.Skip(index));
    }

    // ------------------------------------------------------------------ parsing helpers

    /// <summary>
    /// Pulls the first balanced JSON object out of a model reply, tolerating the prose or fenced code
    /// blocks small models like to wrap it in. Returns null when there is no JSON at all.
    /// </summary>
    private static string? ExtractJson(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply))
            return null;

        int start = reply.IndexOf('{');
        if (start < 0)
            return null;

        int depth = 0;
        bool inString = false;
        bool escape = false;

        for (int i = start; i < reply.Length; i++)
        {
            char c = reply[i];

            // Quote and escape tracking means braces inside string values, such as "a{b", do not
            // change the depth.
            if (escape)
            {
                escape = false;
                continue;
            }

            if (c == '\\' && inString)
            {
                escape = true;
                continue;
            }

            if (c == '"')
            {
                inString = !inString;
                continue;
            }

            if (inString)
                continue;

            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                    return reply.Substring(start, i - start + 1);
            }
        }

        return null; // Unbalanced - the model was cut off or wrote prose.
    }

    /// <summary>
    /// Strips the code fences small models add despite being told not to.
    /// </summary>
    private static string CleanAnalysis(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        string result = text.Trim();

        // Remove ``` fences if the model wrapped everything in markdown anyway.
        if (result.StartsWith("```", StringComparison.Ordinal))
        {
            int firstNewline = result.IndexOf('\n');
            // The opening fence line, including any language tag, is dropped; a fence with no
            // newline after it is left as is.
            if (firstNewline > 0)
                result = result.Substring(firstNewline + 1);

            if (result.EndsWith("```", StringComparison.Ordinal))
                result = result.Substring(0, result.Length - 3);
        }

        return result.Trim();
    }

    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // The marker states how many characters were cut, e.g. 1000 characters at max 700 keep 700
        // and report 300 more.
        return value.Length <= max ? value : value[..max] + $"\n… (truncated, {value.Length - max} more characters)";
    }
}
