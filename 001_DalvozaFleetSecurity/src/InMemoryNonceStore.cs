using System.Collections.Concurrent;

namespace Dalvoza.Fleet.Security;

/// <summary>In-memory nonce store for <see cref="ReplayGuard"/>: one process, nothing survives a restart.</summary>
/// <remarks>
/// Nonces are keyed per tenant, so the same value in two tenants is two entries.
/// </remarks>
public sealed class InMemoryNonceStore : INonceStore
{
    private readonly ConcurrentDictionary<(Guid TenantId, string Nonce), DateTimeOffset> _nonces = new();

    /// <inheritdoc />
    public Task<bool> TryConsumeAsync(
        Guid tenantId,
        string nonce,
        DateTimeOffset retainUntilUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(nonce);
        cancellationToken.ThrowIfCancellationRequested();

        // TryAdd is atomic: of two concurrent callers with the same nonce exactly one adds it.
        return Task.FromResult(_nonces.TryAdd((tenantId, nonce), retainUntilUtc));
    }

    /// <inheritdoc />
    public Task<int> PruneAsync(
        DateTimeOffset nowUtc,
        int maxRows,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var removed = 0;
        foreach (var entry in _nonces)
        {
            if (removed >= maxRows)
            {
                break;
            }

            if (entry.Value <= nowUtc && _nonces.TryRemove(entry.Key, out _))
            {
                removed++;
            }
        }

        return Task.FromResult(removed);
    }
}
