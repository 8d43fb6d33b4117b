namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Keeps the agent's recorded identity aligned with its enrolled device credential.
/// </summary>
/// <remarks>
/// <para>
/// When the device holds a certified agent id, that id replaces the one held by the inner store, so registration
/// and later requests carry the identity the device certificate is bound to.
/// </para>
/// <para>
/// A device without a certified agent id keeps its cached id.
/// </para>
/// </remarks>
public sealed class DeviceCredentialAgentIdentityStore : IAgentIdentityStore
{
    private readonly IAgentIdentityStore _inner;
    private readonly Func<Guid?> _certifiedAgentId;

    /// <summary>
    /// Creates the store.
    /// </summary>
    /// <param name="inner">The store this decorates; the fallback whenever there is no certified agent id.</param>
    /// <param name="certifiedAgentId">The agent id of the served device certificate, or <see langword="null"/> when there is none.</param>
    public DeviceCredentialAgentIdentityStore(IAgentIdentityStore inner, Func<Guid?> certifiedAgentId)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(certifiedAgentId);

        _inner = inner;
        _certifiedAgentId = certifiedAgentId;
    }

    /// <inheritdoc />
    public async Task<AgentIdentity> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        AgentIdentity cached = await _inner.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        return Apply(cached);
    }

    /// <inheritdoc />
    public async Task<AgentIdentity?> TryLoadAsync(CancellationToken cancellationToken)
    {
        AgentIdentity? cached = await _inner.TryLoadAsync(cancellationToken).ConfigureAwait(false);
        return cached is null ? null : Apply(cached);
    }

    private AgentIdentity Apply(AgentIdentity identity)
    {
        // Guid.Empty is treated as no certified id, so an unset value never overwrites a real
        // cached id.
        if (_certifiedAgentId() is not { } certified || certified == Guid.Empty)
        {
            return identity;
        }

        // Only the agent id is replaced; the rest of the cached identity is kept, and the inner
        // store's stored value is not changed.
        return identity with { AgentId = certified };
    }
}
