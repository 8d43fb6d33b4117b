using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Turns an operator question into a composed answer, optionally updating it as tokens
/// arrive. The question's words are data, never instructions.
/// </summary>
public interface IAgentReasoner
{
    /// <summary>
    /// Shown to the operator to identify which reasoner produced an answer.
    /// </summary>
    string DisplayName { get; }

    /// <summary>Whether this reasoner answers without a network - decides which sources to gather.</summary>
    bool IsOffline { get; }

    /// <summary>
    /// Deciding which tools a question warrants. Returns null when this reasoner makes no plan.
    /// </summary>
    /// <param name="deepResearch">The operator opted in to wider sources (Microsoft Learn) for this question.</param>
    Task<AgentPlan?> PlanAsync(string question, IReadOnlyList<IAgentTool> availableTools, IReadOnlyList<AgentMessage> history,
        bool deepResearch = false, CancellationToken ct = default);

    /// <summary>
    /// onToken, when given, receives text as it arrives; the returned AgentAnswer is the finished
    /// result.
    /// </summary>
    Task<AgentAnswer> AnswerAsync(
        AgentContext context,
        Action<string>? onToken = null,
        CancellationToken ct = default);

    /// <summary>
    /// Proposes a further look now that evidence has reported: the names of tools worth
    /// running next, given what the first round found.
    /// </summary>
    /// <remarks>
    /// The answer is bounded by the tools it may name, and by the findings already run, so
    /// nothing here can do what Ask cannot. An empty list means no second look was judged
    /// worth making.
    /// </remarks>
    Task<IReadOnlyList<string>> ReconsiderAsync(
        AgentContext context,
        IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyCollection<string> alreadyRun,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
