using System.ServiceProcess;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Decides whether an interactive host process is the fleet agent.
///
/// Exactly one process per machine should register, heartbeat and poll. The
/// machine's service normally does that. A manual host started beside it would run
/// all of those as a second agent, so it stands back instead.
/// </summary>
public static class FleetAgentHostArbitration
{
    /// <summary>The service these hosts are companions to.</summary>
    public const string ServiceName = "DalvozaFleetAgent";

    /// <summary>
    /// True when no service is keeping the fleet session — this process may proceed
    /// as the host. False when the service is present and running, in which case the
    /// caller should return and let it work rather than competing with a second copy.
    ///
    /// Reads the service's state once, when called.
    /// </summary>
    public static bool ShouldDesktopHostRunAgent(IFleetLog log)
        => ShouldDesktopHostRunAgent(log, QueryServiceStatus);

    /// <summary>Testable core; <paramref name="queryStatus"/> throws if the service is not installed.</summary>
    public static bool ShouldDesktopHostRunAgent(IFleetLog log, Func<ServiceControllerStatus> queryStatus)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(queryStatus);

        try
        {
            var status = queryStatus();

            // StartPending counts: a parallel heartbeat while the service starts
            // would be a duplicate agent.
            if (status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            {
                log.Write(FleetLogLevel.Info, $"The {ServiceName} service is {status}, so this process will not also register, heartbeat or poll.");
                return false;
            }

            // Stopped, Paused and the stop, pause and continue pending states all reach this line,
            // so the host runs the loops beside such a service.
            log.Write(FleetLogLevel.Info, $"The {ServiceName} service is installed but {status}, so this process will run the fleet loops instead.");
            return true;
        }
        catch (InvalidOperationException)
        {
            // Not installed.
            log.Write(FleetLogLevel.Verbose, $"No {ServiceName} service is installed; this process will run the fleet loops.");
            return true;
        }
        catch (Exception ex)
        {
            // Denied access, or the service database unavailable. Failing to check is
            // never a reason to switch fleet participation off.
            log.Write(FleetLogLevel.Warning, $"Could not determine whether the {ServiceName} service is running. Proceeding as the fleet host.", ex);
            return true;
        }
    }

    private static ServiceControllerStatus QueryServiceStatus()
    {
        // Each call opens and disposes its own controller. The answer is a snapshot, and a service
        // that starts afterwards is not seen.
        using var controller = new ServiceController(ServiceName);
        return controller.Status;
    }
}
