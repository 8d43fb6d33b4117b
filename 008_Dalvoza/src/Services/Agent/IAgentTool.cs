using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// A capability the agent can apply to answer a question, e.g. compliance scoring or EOL lookup.
/// </summary>
public interface IAgentTool
{
    string Name { get; }
    string Description { get; }

    /// <summary>Lower-cased phrases that suggest this tool is relevant to a question.</summary>
    IReadOnlyList<string> Triggers { get; }

    /// <summary>True when this tool must reach the network (e.g. documentation lookups).</summary>
    bool RequiresNetwork { get => false; }

    Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default);
}

/// <summary>
/// Arguments defaults to an empty dictionary, so GetArgument can be called without a null check.
/// </summary>
public sealed class AgentToolRequest
{
    public string Question { get; init; } = string.Empty;
    public string? TargetMachine { get; init; }
    public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// A missing key returns null rather than throwing.
    /// </summary>
    public string? GetArgument(string key) => Arguments.TryGetValue(key, out var value) ? value : null;
}

/// <summary>
/// What a tool found. The distinctions between these exist so the agent can say
/// something true: "found nothing" is not "had nothing to look in" is not "failed".
/// </summary>
public sealed class AgentToolResult
{
    /// <summary>
    /// Defaults to true, so a result built without a factory counts as a success unless Succeeded
    /// is set.
    /// </summary>
    public bool Succeeded { get; init; } = true;
    public string Content { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<AgentCitation> Citations { get; init; } = Array.Empty<AgentCitation>();

    /// <summary>
    /// Measured values the wording line reports against. Empty on a tool that has nothing to
    /// report.
    /// </summary>
    public IReadOnlyDictionary<string, double> Signals { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// The tool ran and searched, and there was nothing to find. An empty account is an
    /// answer, not a gap, and the composer reports it as one.
    /// </summary>
    public bool NoFindings { get; init; }

    /// <summary>
    /// The tool could not look: there was no snapshot, or the machine has reported nothing.
    /// </summary>
    public bool DataUnavailable { get; init; }
    /// <summary>
    /// Set only by Fail; null on every other factory.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// The tool's own account of the finding, for the answer to quote.
    /// </summary>
    public string? Answer { get; init; }

    /// <summary>
    /// Null citations or signals become empty collections, so readers never meet null in those
    /// properties.
    /// </summary>
    public static AgentToolResult Ok(
        string content,
        string summary,
        IReadOnlyList<AgentCitation>? citations = null,
        IReadOnlyDictionary<string, double>? signals = null,
        string? answer = null) => new()
        {
            Succeeded = true,
            Content = content,
            Summary = summary,
            Citations = citations ?? Array.Empty<AgentCitation>(),
            Signals = signals ?? new Dictionary<string, double>(),
            Answer = answer
        };

    /// <summary>Found nothing, and proved it: the snapshot held this data and there was no finding.</summary>
    public static AgentToolResult Empty(string summary, string? content = null) => new()
    {
        Succeeded = true,
        NoFindings = true,
        Content = content ?? summary,
        Summary = summary
    };

    /// <summary>Could not look: not collected on this machine, or the machine never reported it.</summary>
    public static AgentToolResult Unavailable(string reason, string? summary = null, string? answer = null) => new()
    {
        Succeeded = true,
        DataUnavailable = true,
        Content = reason,
        Answer = answer,
        Summary = summary ?? reason
    };

    /// <summary>
    /// Content carries the error text too, so anything that shows Content still shows why it
    /// failed.
    /// </summary>
    public static AgentToolResult Fail(string error) => new()
    {
        Succeeded = false,
        Error = error,
        Content = error,
        Summary = "failed"
    };
}
