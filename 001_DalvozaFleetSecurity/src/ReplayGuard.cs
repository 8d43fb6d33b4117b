namespace Dalvoza.Fleet.Security;

using Dalvoza.Fleet.Contracts;

/// <summary>
/// Rejects request and handshake nonces already seen within the store's retention
/// window — the anti-replay control of OWASP A08:2025. A nonce is consumed only once.
/// </summary>
public sealed class ReplayGuard : IReplayGuard
{
    private readonly INonceStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly FleetFreshnessOptions _freshness;

    public ReplayGuard(INonceStore store, TimeProvider timeProvider, FleetFreshnessOptions freshness)
    {
        // Validate runs here so a bad configuration fails when the guard is built, not when the
        // first request arrives.
        ArgumentNullException.ThrowIfNull(freshness);

        _store = store ?? throw new ArgumentNullException(nameof(store));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        freshness.Validate();
        _freshness = freshness;
    }

    /// <inheritdoc />
    public async Task<TrustDecision> ValidateAsync(
        Guid tenantId,
        string nonce,
        CancellationToken cancellationToken)
    {
        // Replay protection is scoped per tenant so one tenant cannot consume another's
        // nonce: a nonce is unique only within its own tenant.
        if (tenantId == Guid.Empty)
        {
            return TrustDecision.Deny(
                "HW-TENANT-001",
                "A nonce cannot be consumed without a tenant in scope.");
        }

        // Validate the nonce's shape at the boundary, so an empty or malformed value
        // is rejected before it reaches the store.
        if (!FleetNonce.IsWellFormed(nonce))
        {
            return TrustDecision.Deny(
                "HW-REQUEST-006",
                "Request nonce was missing or not well formed.");
        }

        // With the default options this keeps each nonce for 5 + 2 + 2 = 9 minutes. That is longer
        // than the freshness window (a request dated up to two minutes ahead and up to seven
        // minutes old). So a nonce is always still held while a request carrying it could pass the
        // freshness check.
        var retentionExpiry = _timeProvider.GetUtcNow()
            + _freshness.MaxRequestAge + _freshness.ClockSkew + _freshness.ClockSkew;

        // The store is called only after both checks above pass, so a denied tenant or a malformed
        // nonce never takes up a slot. A false result means the nonce was already held for this
        // tenant.
        var consumed = await _store.TryConsumeAsync(tenantId, nonce, retentionExpiry, cancellationToken)
            .ConfigureAwait(false);

        return consumed
            ? TrustDecision.Allow()
            : TrustDecision.Deny(
                "HW-REQUEST-003",
                "Request nonce has already been used.");
    }
}
