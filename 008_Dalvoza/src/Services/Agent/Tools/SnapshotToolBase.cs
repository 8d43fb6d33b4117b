using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Base for the tools that answer from the dashboard's machine snapshot rather than reading the
/// machine themselves. Modelled on <see cref="DefenderToolBase"/>: the derived tool supplies its
/// name, description, triggers and an Execute over the snapshot; this class fetches the snapshot
/// and turns a missing snapshot or a failure into a result instead of an exception.
/// </summary>
public abstract class SnapshotToolBase : IAgentTool
{
    private readonly Func<AgentMachineSnapshot?> _snapshot;

    protected SnapshotToolBase(Func<AgentMachineSnapshot?> snapshot)
    {
        _snapshot = snapshot;
    }

    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract IReadOnlyList<string> Triggers { get; }

    protected abstract AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request);

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        try
        {
            // The snapshot factory may build the snapshot on first use, so it runs off the
            // caller's thread like the Defender tools' reads.
            return await Task.Run(() =>
            {
                var snap = _snapshot();
                return snap is null
                    ? AgentToolResult.Unavailable(
                        "The machine snapshot has not been collected yet. Refresh the dashboard and ask again.")
                    : Execute(snap, request);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            return AgentToolResult.Fail($"{Name} failed: {e.Message}");
        }
    }

    protected static AgentCitation Cite(string label, string source, string? detail = null) =>
        new() { Label = label, Source = source, Detail = detail };

    /// <summary>
    /// Blank and whitespace values are shown as "unknown" so the report never prints an empty
    /// field.
    /// </summary>
    protected static string Or(string? v) => string.IsNullOrWhiteSpace(v) ? "unknown" : v;

    /// <summary>
    /// True when the question tells of a setting that was changed and did not take effect ("I set
    /// it to block but it still allows", "the change didn't stick"), rather than asking what the
    /// setting is.
    /// </summary>
    protected static bool NarratesASettingThatDidNotTake(string? question)
    {
        var shape = QuestionShape.Of(question);
        bool changed = shape.Mentions("i set", "i've set", "i have set", "we set", "i changed", "i've changed",
            "i have changed", "we changed", "i configured", "i turned", "i enabled", "i disabled", "i switched",
            "i pushed", "i deployed", "i applied", "set it to", "changed it to");
        bool didNotTake = shape.Mentions("still", "didn't take", "did not take", "didn't stick", "did not stick",
            "not taking effect", "not take effect", "no effect", "nothing happened", "nothing changed",
            "keeps reverting", "reverted", "but it", "yet it");
        return changed && didNotTake;
    }
}
