namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Records what the service is about to refuse to do, and why.
/// </summary>
public interface IFleetLog
{
    /// <summary>
    /// The exception is optional, so plain messages need no placeholder.
    /// </summary>
    void Write(FleetLogLevel level, string message, Exception? exception = null);
}
