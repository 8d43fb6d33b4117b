/*
 * Lets Fleet analysis run its prompts through the installation's configured chat model. Each
 * CompleteAsync call builds a fresh client, sends a system message then a user message, and
 * returns the reply text.
 */
using Dalvoza.Fleet.Analysis;
using Dalvoza.Services.Agent;

namespace Dalvoza.Services.Fleet;
/// <summary>
/// Adapter exposing the configured diagnostic AI model as an IFleetAnalysisModel,
/// through AiFeedbackService.SendChatAsync.
/// </summary>
public sealed class DalvozaFleetAnalysisModel : IFleetAnalysisModel
{
    public async Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
    {
        AiFeedbackService client = await AiClientFactory.TryCreateAsync(cancellationToken)
            .ConfigureAwait(false);

        // TryCreateAsync reports a missing model as null, which becomes an exception here rather
        // than an empty reply.
        if (client is null)
        {
            throw new InvalidOperationException("No AI model is configured for this installation.");
        }

        return await client.SendChatAsync(
            new[] { ("system", systemPrompt), ("user", userPrompt) },
            0.0,
            1200,
            cancellationToken).ConfigureAwait(false);
    }
}
