using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Analysis;

/// <summary>
/// The seam to the language model. It receives only sanitised, bounded, authorised evidence.
/// </summary>
/// <remarks>
/// A deterministic <see cref="FleetAnalysisSanitizer"/> runs before <see cref="CompleteAsync"/> is
/// called, so identity fields and secrets are removed from the prompt before disclosure.
/// </remarks>
public interface IFleetAnalysisModel
{
    /// <summary>
    /// Asks the model for an answer grounded only in the evidence.
    /// </summary>
    /// <param name="systemPrompt">The instructions, including that evidence is data not authority.</param>
    /// <param name="userPrompt">The user question and the sanitised evidence bundle.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The model's analysis text.</returns>
    Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken);
}

/// <summary>
/// Authorises disclosure of an evidence bundle to the language model on a grant.
/// </summary>
public interface IFleetModelEgressAuthorizer
{
    /// <summary>
    /// Decides whether the egress described by <paramref name="request"/> may proceed.
    /// </summary>
    /// <param name="request">The query, the bundle hash, the device count, character count,
    /// redaction, the justification, the nonce and the issue time.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The decision, carrying a grant when authorised.</returns>
    Task<FleetModelEgressDecision> RequestAsync(
        FleetModelEgressRequest request,
        CancellationToken cancellationToken);
}
