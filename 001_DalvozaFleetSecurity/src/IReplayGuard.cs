namespace Dalvoza.Fleet.Security;

public interface IReplayGuard
{
    /// <summary>
    /// Single enforcement gate for request nonces.
    /// </summary>
    Task<TrustDecision> ValidateAsync(
        Guid tenantId,
        string nonce,
        CancellationToken cancellationToken
    );
}
