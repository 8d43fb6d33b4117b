namespace Dalvoza.Fleet.Security;

public interface INonceStore
{
    /// <summary>
    /// Consumes the nonce; the first caller wins, everyone else gets false.
    /// </summary>
    Task<bool> TryConsumeAsync(
        Guid tenantId,
        string nonce,
        DateTimeOffset retainUntilUtc,
        CancellationToken cancellationToken
    );

    /// <summary>
    /// Deletes expired rows.
    /// </summary>
    Task<int> PruneAsync(
        DateTimeOffset nowUtc,
        int maxRows,
        CancellationToken cancellationToken
    );
}
