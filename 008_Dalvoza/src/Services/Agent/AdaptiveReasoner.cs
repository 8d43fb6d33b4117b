using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Chooses, on each call, whether the coordinator reasons with the foundation
/// model or with heuristics — reading the preference then.
///
/// Reading it then rather than at construction is what lets Settings switch the
/// brain mid-conversation without rebuilding the session: the user keeps their
/// history and their grounding, and only the reasoning changes hands.
/// </summary>
public sealed class AdaptiveReasoner : IAgentReasoner
{
    /// <summary>
    /// Evaluated on every member access, never cached, so a changed preference takes effect on the
    /// next call.
    /// </summary>
    private readonly System.Func<bool> _useModel;
    private readonly Lazy<IAgentReasoner> _local;
    private readonly Lazy<IAgentReasoner> _model;

    public AdaptiveReasoner()
        : this(() => DalvozaAiPreferences.ModelReasoningActive,
               () => new LocalReasoner(),
               () => new AiReasoner(null)) { }

    /// <summary>For tests, so the switching behaviour does not depend on what
    /// happens to be installed on the machine running them.</summary>
    public AdaptiveReasoner(
        System.Func<bool> useModel,
        System.Func<IAgentReasoner> localFactory,
        System.Func<IAgentReasoner> modelFactory)
    {
        _useModel = useModel;
        // Lazy means neither reasoner is built until first needed. A session that never switches
        // to the model never constructs it.
        _local = new Lazy<IAgentReasoner>(localFactory);
        _model = new Lazy<IAgentReasoner>(modelFactory);
    }

    public IAgentReasoner Active
    {
        get
        {
            // When the preference is off, the model reasoner is never touched, so a broken model
            // setup costs nothing here.
            if (!_useModel()) return _local.Value;

            // If the model cannot initialise, reasoning does not stop: the
            // heuristic reasoner answers instead of nothing at all.
            try { return _model.Value; }
            catch { return _local.Value; }
        }
    }

    /// <summary>Lets a caller tune the always-available heuristic reasoner.
    /// Forwarded rather than exposed as a member, so <see cref="Active"/> stays
    /// the one thing this class decides with.</summary>
    public void ConfigureLocal(System.Action<LocalReasoner> configure)
    {
        // Reading _local.Value here constructs the heuristic reasoner if it does not exist yet.
        if (_local.Value is LocalReasoner local) configure(local);

        // Only when the model reasoner already exists, never as a side effect
        // of configuring.
        if (_model.IsValueCreated && _model.Value is AiReasoner ai)
            ai.ConfigureLocal(configure);
    }

    // Read on every use, so the footer's provider label and the header's
    // "offline" wording track the switch rather than frozen at first use.
    public string DisplayName => Active.DisplayName;
    /// <summary>
    /// Both properties resolve Active separately. A preference flip between the two reads can
    /// therefore return values from different reasoners.
    /// </summary>
    public bool IsOffline => Active.IsOffline;

    /// <summary>
    /// Each call picks the reasoner at call time. A plan and its following answer can come from
    /// different reasoners if the setting changes in between.
    /// </summary>
    public Task<AgentPlan> PlanAsync(
        string question, IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyList<AgentMessage> history, bool deepResearch = false,
        CancellationToken ct = default)
        => Active.PlanAsync(question, availableTools, history, deepResearch, ct);

    public Task<AgentAnswer> AnswerAsync(
        AgentContext context, Action<string>? onToken = null, CancellationToken ct = default)
        => Active.AnswerAsync(context, onToken, ct);

    public Task<IReadOnlyList<string>> ReconsiderAsync(
        AgentContext context, IReadOnlyList<IAgentTool> availableTools,
        IReadOnlyCollection<string> alreadyRun, CancellationToken ct = default)
        => Active.ReconsiderAsync(context, availableTools, alreadyRun, ct);
}
