/*
 * Immutable chat message and request records; requests default to temperature 0.1 and 700 tokens.
 */
namespace Dalvoza.AI;

public sealed record AiChatMessage(string Role, string Content);
public sealed record AiChatRequest(IReadOnlyList<AiChatMessage> Messages, double Temperature = 0.1, int MaxTokens = 700);
