using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Windows equivalent of the per-account chmod 700 in the AppV5 foundation. Restricts the fleet
/// identity directory to SYSTEM, the Administrators group and the account running the agent with inheritance
/// enabled, matching the AppV5.Agent, so the agent process does not rely on
/// permissions inherited from its installation path.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FleetDirectoryAcl
{
/// <summary>
/// Applies the fleet directory ACL when it is present.
/// </summary>
/// <param name="directory">The directory to evaluate and update.</param>
/// <param name="log">The provided log value.</param>
    internal static void TryHarden(string directory, IFleetLog log)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            var security = info.GetAccessControl();
            // Protecting the ACL and discarding inherited rules means only the three rules added
            // below remain effective on the directory.
            security.SetAccessRuleProtection(true, false);
            foreach (var rule in GetDesiredRules())
            {
                // Container and object inheritance apply each rule to files and subfolders created
                // later, such as the identity file.
                security.AddAccessRule(new FileSystemAccessRule(
                    rule.Sid,
                    rule.Rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            // Nothing changes on disk until this write, so a failure before it leaves the existing
            // ACL untouched.
            info.SetAccessControl(security);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            log.Write(FleetLogLevel.Warning, "Could not harden the fleet identity directory ACL. The installer is responsible for setting it; continuing with inherited permissions.", exception);
        }
    }

    private static IEnumerable<(SecurityIdentifier Sid, FileSystemRights Rights)> GetDesiredRules()
    {
        yield return (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
        yield return (new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl);
        // The account running the agent gets full control, so the agent can read and write the
        // identity directory's contents while other signed-in accounts cannot open them.
        yield return (WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl);
    }
}
