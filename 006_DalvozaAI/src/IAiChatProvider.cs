/*
 * Declares one asynchronous call that turns a chat request into a result and can be cancelled by
 * token.
 */
namespace Dalvoza.AI;

public interface IAiChatProvider
{
    Task<AiChatResult> CompleteAsync(AiChatRequest request, CancellationToken cancellationToken);
}
