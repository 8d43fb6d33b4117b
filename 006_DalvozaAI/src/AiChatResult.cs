namespace Dalvoza.AI;

/// <summary>
/// What a provider call gave back. A failure is a result, not an exception, so every caller can decide how to
/// show it; <see cref="Text"/> is null on failure and <see cref="Error"/> null on success.
/// </summary>
public sealed record AiChatResult(bool Succeeded, string? Text, string? Error)
{
    public static AiChatResult Success(string? text) => new(true, text, null);

    public static AiChatResult Failure(string error) => new(false, null, error);
}
