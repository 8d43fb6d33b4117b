namespace Dalvoza.Fleet.Agent;

/// <summary>A log that discards everything, for components constructed without one.</summary>
public sealed class NullFleetLog : IFleetLog
{
    /// <summary>
    /// Private so the shared Instance is the only one; compare against it instead of creating new
    /// ones.
    /// </summary>
    private NullFleetLog()
    {
    }

    /// <summary>Discards the entry.</summary>
    public void Write(FleetLogLevel level, string message, Exception? exception = null)
    {
    }

    /// <summary>The shared instance.</summary>
    public static NullFleetLog Instance { get; } = new();
}
