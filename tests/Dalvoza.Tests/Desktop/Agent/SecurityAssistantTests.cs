using System.Net;
using System.Text;
using Dalvoza.AI.Core;
using Dalvoza.Models.Agent;
using Dalvoza.Services;
using Dalvoza.Services.Agent;
using Dalvoza.Services.Agent.Tools;

namespace Dalvoza.Tests.Desktop.Agent;

public class SecurityAssistantTests
{
    private static readonly MdeKnowledgeBase Kb = new();

    private static AgentMachineSnapshot Snapshot() => new()
    {
        Firewall = new FirewallFacts
        {
            Profiles =
            [
                new FirewallProfileFact { Profile = "Domain", Enabled = true, InboundAction = "Block", OutboundAction = "Allow" },
                new FirewallProfileFact { Profile = "Private", Enabled = true, InboundAction = "Block", OutboundAction = "Allow" },
                new FirewallProfileFact { Profile = "Public", Enabled = false, InboundAction = "Allow", OutboundAction = "Allow" },
            ],
        },
        Compliance = new ComplianceFacts
        {
            PolicyName = "Defender baseline",
            TotalItems = 4, CompliantItems = 2, Percentage = 50,
            StigTotal = 2, StigCompliant = 1, StigPercentage = 50,
            Failures =
            [
                new ComplianceFailureFact { Id = "V-213426", Name = "Real-time protection", Expected = "1", Actual = "0", IsStig = true },
                new ComplianceFailureFact { Id = "", Name = "Cloud block level", Expected = "High", Actual = "Default" },
            ],
        },
    };

    [Fact]
    public async Task Assistant_answers_from_the_machine_snapshot()
    {
        var agent = SecurityAgent.CreateDefault(Kb, reportProvider: () => null,
            agentSnapshotProvider: Snapshot, reasoner: new LocalReasoner());

        var answer = await agent.AskAsync("Is the firewall enabled on every profile?", []);

        Assert.Contains("Public", answer.FullContent);
        Assert.Contains(answer.Citations, c => c.Label == "Firewall profiles");
    }

    [Fact]
    public async Task Compliance_tool_names_the_failing_stig_control_and_cites_the_baseline()
    {
        var result = await new ComplianceTool(Snapshot)
            .ExecuteAsync(new AgentToolRequest { Question = "Would this machine pass a STIG audit?" });

        Assert.True(result.Succeeded);
        Assert.Equal("50% compliant (2/4)", result.Summary);
        Assert.Contains("V-213426 (Real-time protection)", result.Answer);
        var cite = Assert.Single(result.Citations);
        Assert.Equal("Defender baseline", cite.Source);
    }

    [Fact]
    public async Task Snapshot_tools_report_missing_data_instead_of_failing()
    {
        var result = await new FirewallTool(() => null!).ExecuteAsync(new AgentToolRequest { Question = "firewall?" });

        Assert.True(result.DataUnavailable);
        Assert.Empty(result.Citations);
    }

    [Fact]
    public async Task Knowledge_search_and_grounding_come_from_the_knowledge_base()
    {
        var hits = Kb.Search("tamper protection");
        Assert.Contains("Tamper", hits[0].Title, StringComparison.OrdinalIgnoreCase);
        Assert.All(Kb.AllEntries, e => Assert.False(string.IsNullOrWhiteSpace(e.Title)));
        Assert.Contains(Kb.AllEntries, e => e.NavigateTo == "ASR Rules");

        var retriever = new AiKnowledgeRetriever(Kb);
        var grounding = retriever.BuildGroundingBlock("{\"tamperProtection\":\"Disabled\"} what does tamper protection do");
        Assert.StartsWith("REFERENCE_KNOWLEDGE", grounding);
        Assert.Contains(hits[0].Title, grounding);
        Assert.Equal("", retriever.BuildGroundingBlock("  "));

        var tool = await new KnowledgeSearchTool(Kb)
            .ExecuteAsync(new AgentToolRequest { Question = "What does tamper protection mean?" });
        Assert.NotEmpty(tool.Citations);
        Assert.All(tool.Citations, c => Assert.StartsWith("Dalvoza knowledge base", c.Source));
        Assert.Contains("tamper", tool.Answer, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Knowledge_search_finds_an_asr_rule_by_its_guid()
    {
        var rule = Kb.AsrRules[0];
        Assert.Equal(rule.Name, Kb.Search(rule.RuleGuid.ToLowerInvariant())[0].Title);
    }

    private sealed class ChatHandler(HttpStatusCode status, string content) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            var body = "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":" +
                       System.Text.Json.JsonSerializer.Serialize(content) + "}}]}";
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private static IReadOnlyList<IAgentTool> Tools() => [new FirewallTool(Snapshot), new KnowledgeSearchTool(Kb)];

    [Fact]
    public async Task Ai_reasoner_plans_through_the_chat_service()
    {
        var handler = new ChatHandler(HttpStatusCode.OK,
            "{\"intent\":\"targeted\",\"tools\":[\"get_firewall\",\"no_such_tool\"],\"reasoning\":\"firewall question\",\"missing\":\"\"}");
        var ai = new AiReasoner(_ => Task.FromResult<AiFeedbackService?>(
            new AiFeedbackService("https://ai.example.test/", "chat", "secret", new HttpClient(handler))));

        var plan = await ai.PlanAsync("which tool covers the firewall?", Tools(), []);

        Assert.True(ai.LastPlanUsedModel);
        Assert.Equal(["get_firewall"], plan.ToolNames);
        Assert.Equal("firewall question", plan.Rationale);
        var request = Assert.Single(handler.Requests);
        Assert.Equal("https://ai.example.test/openai/deployments/chat/chat/completions?api-version=2024-02-15-preview", request.RequestUri!.ToString());
        Assert.Equal("secret", request.Headers.GetValues("api-key").Single());
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}", "the planning call failed: HttpRequestException")]
    [InlineData(HttpStatusCode.OK, "I would look at the firewall.", "the model's reply contained no usable JSON")]
    [InlineData(HttpStatusCode.OK, "{\"tools\":[\"made_up\"]}", "the model named no tool that exists in the catalogue")]
    public async Task Ai_reasoner_falls_back_to_the_local_plan(HttpStatusCode status, string reply, string reason)
    {
        var ai = new AiReasoner(_ => Task.FromResult<AiFeedbackService?>(
            new AiFeedbackService("https://ai.example.test", "chat", "token", useBearer: true, new HttpClient(new ChatHandler(status, reply)))));
        var local = await new LocalReasoner().PlanAsync("is the firewall on?", Tools(), []);

        var plan = await ai.PlanAsync("is the firewall on?", Tools(), []);

        Assert.False(ai.LastPlanUsedModel);
        Assert.Equal(reason, ai.LastPlanFallbackReason);
        Assert.Equal(local.ToolNames, plan.ToolNames);
    }

    [Fact]
    public async Task Reasoners_fall_back_when_no_model_is_available()
    {
        var ai = new AiReasoner(_ => Task.FromResult<AiFeedbackService?>(null));
        await ai.PlanAsync("is the firewall on?", Tools(), []);
        Assert.Equal("no model endpoint is configured or reachable", ai.LastPlanFallbackReason);

        var adaptive = new AdaptiveReasoner(() => true, () => new LocalReasoner(), () => throw new InvalidOperationException());
        Assert.IsType<LocalReasoner>(adaptive.Active);
        Assert.IsType<LocalReasoner>(new AdaptiveReasoner(() => false, () => new LocalReasoner(), () => ai).Active);
    }
}
