namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Supplies the current bootstrap secret.
/// </summary>
public interface IEnrollmentSecretStore
{
    /// <summary>
    /// Null means no bootstrap secret is available.
    /// </summary>
    string? TryRead();
    /// <summary>
    /// Separate from TryRead, so reading the secret alone does not consume it.
    /// </summary>
    void Consume();
}
