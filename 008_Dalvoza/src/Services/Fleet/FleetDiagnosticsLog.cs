using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Adapter exposing the application's main AppDiagnostics service as the Fleet
/// agent's IFleetLog interface, so Fleet runtime services take the interface
/// instead of calling AppDiagnostics directly.
/// </summary>
public sealed class FleetDiagnosticsLog : IFleetLog
{
    private FleetDiagnosticsLog()
    {
    }

    /// <summary>
    /// Single shared instance; the private constructor prevents others.
    /// </summary>
    public static FleetDiagnosticsLog Instance { get; } = new();

    public void Write(FleetLogLevel level, string message, Exception? exception = null)
    {
        try
        {
            // The "Fleet: " prefix lets fleet entries be told apart in the shared app log.
            Dalvoza.Services.AppDiagnostics.Log(MapLevel(level), exception, "Fleet: " + message);
        }
        catch
        {
            // Diagnostics logging is best-effort; never let it disturb a Fleet task.
        }
    }

    /// <summary>
    /// Unknown levels log as INFO rather than being dropped.
    /// </summary>
    private static string MapLevel(FleetLogLevel level) => level switch
    {
        FleetLogLevel.Verbose => "DEBUG",
        FleetLogLevel.Info => "INFO",
        FleetLogLevel.Warning => "WARN",
        FleetLogLevel.Error => "ERROR",
        _ => "INFO"
    };
}
