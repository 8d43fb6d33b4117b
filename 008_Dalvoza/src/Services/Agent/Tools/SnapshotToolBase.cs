using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Base for the tools that answer from the dashboard's machine snapshot rather than reading the
/// machine themselves. Modelled on <see cref="DefenderToolBase"/>: the derived tool supplies its
/// name, description, triggers and an Execute over the snapshot; this class fetches the snapshot
/// and turns a missing one into a result; <see cref="DefenderToolBase"/> turns a failure into one.
/// </summary>
public abstract class SnapshotToolBase : DefenderToolBase
{
    private readonly Func<AgentMachineSnapshot?> _snapshot;

    protected SnapshotToolBase(Func<AgentMachineSnapshot?> snapshot)
    {
        _snapshot = snapshot;
    }

    protected abstract AgentToolResult Execute(AgentMachineSnapshot snap, AgentToolRequest request);

    /// <summary>
    /// The snapshot factory may build the snapshot on first use, so it runs here, off the caller's
    /// thread like the Defender tools' reads.
    /// </summary>
    protected sealed override AgentToolResult Execute(AgentToolRequest request, CancellationToken ct)
    {
        var snap = _snapshot();
        return snap is null
            ? AgentToolResult.Unavailable(
                "The machine snapshot has not been collected yet. Refresh the dashboard and ask again.")
            : Execute(snap, request);
    }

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
