using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Deterministic triage over whatever has already been collected, so "are there any problems"
/// gets the same answer whether or not a model is loaded.
/// </summary>
/// <remarks>
/// Deliberately not a re-run of collection: the agent works against the dashboard's data, so a
/// question is answered in milliseconds.
/// </remarks>
public sealed class LocalAnalysisTool : IAgentTool
{
    private readonly Func<LocalInsightReport?> _reportFactory;

    public LocalAnalysisTool(Func<LocalInsightReport?> reportFactory) => _reportFactory = reportFactory;

    public string Name => "run_local_analysis";

    public string Description =>
        "Runs the deterministic posture rules over everything currently collected and returns " +
        "scored findings with evidence, impact and remediation.";

    public IReadOnlyList<string> Triggers { get; } = new[]
    {
        "analyse", "analyze", "analysis", "posture", "score", "assessment", "review", "how am i doing",
        "problems", "issues", "wrong", "risk", "findings", "triage",
        "summary", "summarise", "summarize", "overall",
        // Asking what the data could not tell you is the same review as asking what is
        // wrong - the answer is the report's unknowns.
        "could not read", "couldn't read", "unable to read",
        "data gap", "data gaps", "what is missing", "what's missing", "not collected",
        "leave unknown", "what do you not know", "blind spot", "blind spots", "coverage",
    };

    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        // The factory is called on every request, so the answer reflects whatever the dashboard
        // holds right now; null means nothing has been collected yet.
        var report = _reportFactory();
        if (report is null)
            return Task.FromResult(AgentToolResult.Unavailable(
                "No collected data is available yet. Refresh the dashboard first."));

        var md = LocalInsightEngine.ToMarkdown(report);
        var top = $"score {report.PostureScore}/100, {report.CriticalCount} critical, {report.HighCount} high";
        // Only the first eight insights are cited, in report order; the markdown still carries all
        // of them.
        var cites = report.Insights.Take(8).Select(i => new AgentCitation
        {
            Label  = i.Title,
            Source = "Local rules engine",
            Detail = i.Evidence,
        }).ToList();

        return Task.FromResult(AgentToolResult.Ok(md, top, cites));
    }
}
