using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent;

/// <summary>
/// A composed answer, in the two shapes that need to be told apart: Content may be a condensation,
/// and FullContent is what the answer said before it was condensed.
///
/// <para>Both are kept so that a measure of what the agent wrote is taken from the full
/// answer, not from the condensed form.</para>
/// </summary>
public sealed class AgentAnswer
{
    /// <summary>What goes on screen, into the transcript and into an export.</summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>The answer as the reasoner wrote it, before anything condensed it.</summary>
    public string FullContent { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to empty, so an answer with no sources never holds null citations.
    /// </summary>
    public IReadOnlyList<AgentCitation> Citations { get; init; } = Array.Empty<AgentCitation>();
    public IReadOnlyList<string> SuggestedFollowUps { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when FullContent is longer. If FullContent is left at its empty default, this is
    /// false whatever Content holds.
    /// </summary>
    public bool WasCondensed => FullContent.Length > Content.Length;

    /// <summary>
    /// Whether the answer is partial rather than complete.
    /// </summary>
    public bool IsPartial { get; init; }
}
