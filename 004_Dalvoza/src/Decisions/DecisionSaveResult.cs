/*
 * Carries what an administrator save produced: the outcome, the resulting record, any field
 * conflicts, validation errors and a message.
 */
namespace Dalvoza.Decisions;

public sealed class DecisionSaveResult
{
    public DecisionSaveOutcome Outcome { get; init; }
    public DecisionRecord? Record { get; init; }
    public IReadOnlyList<DecisionFieldConflict> Conflicts { get; init; } = Array.Empty<DecisionFieldConflict>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = "";
}
