namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Acquires access tokens for the given scope.
/// </summary>
public interface IFleetTokenProvider
{
    /// <summary>
    /// Returns a ValueTask, so a result can complete synchronously.
    /// </summary>
    ValueTask<FleetAccessToken> GetAccessTokenAsync(string scope, CancellationToken cancellationToken);
}
