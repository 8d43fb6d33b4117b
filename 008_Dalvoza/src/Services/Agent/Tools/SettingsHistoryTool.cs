using System.Text;
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// What changed in this machine's security settings, and when, from the snapshots the background
/// recorder keeps. Unlike the event log this names the setting, the old and new value and who set
/// it, and it also covers settings that raise no event at all.
/// </summary>
public sealed class SettingsHistoryTool : IAgentTool
{
    private readonly Func<SettingsTimeline.Timeline> _timeline;

    public SettingsHistoryTool() : this(() => SettingsTimeline.Read(null, 200)) { }

    public SettingsHistoryTool(Func<SettingsTimeline.Timeline> timeline)
    {
        _timeline = timeline;
    }

    public string Name => "get_settings_history";

    public string Description =>
        "Changes to this machine's security settings between the snapshots the background collector recorded: " +
        "which setting, old and new value, when, set by which source, and whether it weakened protection.";

    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        "changed", "change", "changes", "what changed", "when did", "when was", "history", "modified",
        "weakened", "reverted", "5007", "flipping", "keeps changing", "policy fight",
    };

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        SettingsTimeline.Timeline timeline;
        try { timeline = _timeline(); }
        catch (Exception ex) { return Task.FromResult(AgentToolResult.Fail($"{Name} failed: {ex.Message}")); }

        if (!timeline.HasWindow)
            return Task.FromResult(AgentToolResult.Unavailable(timeline.SnapshotsRead == 0
                ? "The background collector has not written any settings snapshots yet, so there is no history to compare."
                : "Only one settings snapshot has been written so far; a change needs two to be seen."));

        var changes = timeline.Changes;
        var weakened = changes.Where(c => c.Weakened).ToList();
        var removed = changes.Where(c => c.Removed).ToList();
        int exclusions = changes.Count(c => c.Weakened && c.Field.Contains(@"\Exclusions\", StringComparison.OrdinalIgnoreCase));
        var conflicts = SettingsConflicts.Detect(timeline);

        var signals = new Dictionary<string, double>
        {
            ["hist:changes"] = changes.Count,
            ["hist:weakened"] = weakened.Count,
            ["hist:removed"] = removed.Count,
            ["hist:exclusions"] = exclusions,
            ["hist:days"] = timeline.SpanDays,
            ["hist:conflictsPolicyFight"] = conflicts.Count(c => c.IsLikelyPolicyFight),
        };

        string summary = $"{changes.Count} change(s) across {timeline.SnapshotsRead} snapshots over {timeline.SpanDays} day(s), {weakened.Count} weakening";
        if (changes.Count == 0)
            return Task.FromResult(AgentToolResult.Empty(summary,
                $"No tracked setting changed across {timeline.SnapshotsRead} snapshots covering {timeline.SpanDays} day(s)."));

        var sb = new StringBuilder();
        sb.AppendLine($"Settings history ({timeline.SnapshotsRead} snapshots, {timeline.SpanDays} day(s)):");
        // Weakening and removals first, newest first; the rest are capped so the prompt stays bounded.
        foreach (var c in changes.OrderByDescending(c => c.Weakened || c.Removed).ThenByDescending(c => c.WhenUtc).Take(25))
        {
            string flag = c.Weakened ? " **weakened**" : c.Removed ? " **left policy**" : "";
            sb.AppendLine($"- {c.WhenUtc:yyyy-MM-dd HH:mm} UTC {c.Name} ({c.Source}): {Show(c.From)} -> {Show(c.To)}{flag}");
        }
        if (changes.Count > 25) sb.AppendLine($"- … and {changes.Count - 25} more.");
        foreach (var conflict in conflicts.Take(5))
            sb.AppendLine($"- {conflict.Name} keeps changing: {conflict.Transitions} changes between {string.Join(", ", conflict.Values)}" +
                          (conflict.IsLikelyPolicyFight ? " - likely two policies writing it." : "."));

        var cites = new[]
        {
            new AgentCitation
            {
                Label = "Settings snapshots",
                Source = SettingsTimeline.DefaultCacheFolder(),
                Detail = summary,
            },
        };
        return Task.FromResult(AgentToolResult.Ok(sb.ToString().TrimEnd(), summary, cites, signals));
    }

    private static string Show(string? v) => string.IsNullOrWhiteSpace(v) ? "(not set)" : v;
}
