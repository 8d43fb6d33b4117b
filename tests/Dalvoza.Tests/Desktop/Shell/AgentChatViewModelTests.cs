using Dalvoza.Models.Agent;
using Dalvoza.Services.Agent;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class AgentChatViewModelTests
{
    private sealed class Reasoner(Func<AgentContext, AgentAnswer> answer) : IAgentReasoner
    {
        public string DisplayName => "test";
        public bool IsOffline => true;
        public Task<AgentPlan?> PlanAsync(string question, IReadOnlyList<IAgentTool> availableTools, IReadOnlyList<AgentMessage> history,
            bool deepResearch = false, CancellationToken ct = default) =>
            Task.FromResult<AgentPlan?>(new AgentPlan { ToolNames = availableTools.Select(t => t.Name).ToList() });
        public Task<AgentAnswer> AnswerAsync(AgentContext context, Action<string>? onToken = null, CancellationToken ct = default) =>
            Task.FromResult(answer(context));
    }

    private sealed class Tool : IAgentTool
    {
        public string Name => "get_defender_status";
        public string Description => "Defender status";
        public IReadOnlyList<string> Triggers => [];
        public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default) =>
            Task.FromResult(new AgentToolResult { Content = "RTP on, target " + request.TargetMachine, Summary = "ok" });
    }

    private static async Task SendAsync(AgentChatViewModel vm, string text)
    {
        vm.InputText = text;
        Assert.True(vm.SendCommand.CanExecute(null));
        vm.SendCommand.Execute(null);
        // The answer is awaited on no UI context; wait until the reply stops streaming.
        for (var i = 0; i < 200 && vm.Messages[^1].IsStreaming; i++) await Task.Delay(10);
    }

    [Fact]
    public async Task A_question_gets_the_agents_answer_with_its_tool_calls_and_the_conversation_so_far()
    {
        AgentContext? seen = null;
        var agent = new SecurityAgent([new Tool()], new Reasoner(c =>
        {
            seen = c;
            return new AgentAnswer { Content = "Protected.", FullContent = "Protected. " + c.ToolCalls[0].Result, SuggestedFollowUps = ["Why?"] };
        }));
        var vm = new AgentChatViewModel(agent, () => "PC-7", welcome: "Hello", suggestions: ["Is Defender on?"]);
        Assert.Equal(new[] { "Is Defender on?" }, vm.Messages.Single().SuggestedFollowUps);

        await SendAsync(vm, "  Is Defender on?  ");

        Assert.Equal(3, vm.Messages.Count);
        Assert.Equal("Is Defender on?", vm.Messages[1].Content);
        var reply = vm.Messages[2];
        Assert.Equal("Protected.", reply.Content);
        Assert.Equal("Protected. RTP on, target PC-7", reply.FullContent);
        Assert.Equal("get_defender_status", Assert.Single(reply.ToolCalls).ToolName);
        Assert.Equal(new[] { "Why?" }, reply.SuggestedFollowUps);
        Assert.Equal("Hello", Assert.Single(seen!.History).Content);
        Assert.Equal("", vm.InputText);
        Assert.False(vm.SendCommand.CanExecute(null));
    }

    [Fact]
    public async Task A_failing_agent_leaves_a_reply_that_says_why()
    {
        var agent = new SecurityAgent([], new Reasoner(_ => throw new InvalidOperationException("no model configured")));
        var vm = new AgentChatViewModel(agent, () => null);

        await SendAsync(vm, "hello");

        Assert.Equal("The agent could not answer: no model configured", vm.Messages[^1].Content);
        Assert.False(vm.Messages[^1].IsStreaming);
    }
}
