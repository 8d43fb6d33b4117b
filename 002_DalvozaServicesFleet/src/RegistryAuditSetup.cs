using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalvoza.Fleet.Agent;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Turns on the two things that make a registry write attributable: Security 4657 records
/// carrying the actor (the Registry audit subcategory and the security privilege) and the System
/// ACL entries on the watched roots that generate them. The file watch shares the subcategory and
/// privilege steps through <see cref="FileAuditSetup"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RegistryAuditSetup
{
    // Registry, under Object Access: 4657 carries the actor and process.
    private const string RegistrySubcategory = "{0CCE921E-69AE-11D9-BED3-505054503030}";

    private const uint PolicyAuditEventSuccess = 0x1;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const uint SePrivilegeEnabled = 0x2;
    private const int ErrorNotAllAssigned = 1300;

    // ACCESS_SYSTEM_SECURITY: what a handle needs to read or write a SACL.
    private const RegistryRights AccessSystemSecurity = (RegistryRights)0x01000000;

    // Setting, creating and deleting under the watched roots.
    internal const RegistryRights Watched =
        RegistryRights.SetValue
        | RegistryRights.CreateSubKey
        | RegistryRights.Delete;

    /// <summary>
    /// Enables the subcategory and privilege, then adds a SACL rule to every root. Returns false
    /// if either subsystem refused or no rule could be set; existing rules are left alone, so this
    /// is safe to retry.
    /// </summary>
    internal static bool TryEnable(IReadOnlyList<string> roots, IFleetLog log)
    {
        try
        {
            if (!TryPrepare("Registry", RegistrySubcategory, log)) return false;

            var applied = 0;
            foreach (var root in roots)
                if (EnsureRule(root, log)) applied++;

            log.Write(FleetLogLevel.Info, $"Registry auditing is on for {applied} watched keys.");
            return applied > 0;
        }
        catch (Exception ex)
        {
            log.Write(FleetLogLevel.Warning, "Registry auditing was not turned on.", ex);
            return false;
        }
    }

    /// <summary>
    /// The steps the file and registry auditing share: elevation, the audit subcategory and the
    /// security privilege. False, with the reason logged, when one of them is missing.
    /// </summary>
    internal static bool TryPrepare(string what, string subcategory, IFleetLog log)
    {
        // Setting the audit policy and writing SACLs need elevation, so nothing is attempted
        // without it.
        if (!PolicySettingsHandler.IsElevated())
        {
            log.Write(FleetLogLevel.Warning, $"{what} auditing was not turned on: the agent is not elevated.");
            return false;
        }

        // Without the subcategory, no 4663 or 4657 records are produced. Without
        // SeSecurityPrivilege, the SACL cannot be read or written.
        if (!EnableSubcategory(log, subcategory) || !EnablePrivilege("SeSecurityPrivilege"))
        {
            log.Write(FleetLogLevel.Warning, $"{what} auditing was not turned on: the audit policy or privilege could not be set.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Turns on success auditing for one audit subcategory, keeping whatever else it audits.
    /// True when it is on afterwards.
    /// </summary>
    internal static bool EnableSubcategory(IFleetLog log, string subcategory)
    {
        try
        {
            var id = Guid.Parse(subcategory);
            if (!AuditQuerySystemPolicy([id], 1, out var buffer))
            {
                log.Write(FleetLogLevel.Warning, $"The audit policy for {subcategory} could not be read (error {Marshal.GetLastWin32Error()}).");
                return false;
            }

            AuditPolicyInformation current;
            try
            {
                current = Marshal.PtrToStructure<AuditPolicyInformation>(buffer);
            }
            finally
            {
                AuditFree(buffer);
            }

            // Already on: nothing is written, so an administrator's own setting is left as it is.
            if ((current.AuditingInformation & PolicyAuditEventSuccess) != 0)
                return true;

            current.AuditingInformation |= PolicyAuditEventSuccess;
            if (!AuditSetSystemPolicy([current], 1))
            {
                log.Write(FleetLogLevel.Warning, $"The audit policy for {subcategory} could not be set (error {Marshal.GetLastWin32Error()}).");
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is FormatException or DllNotFoundException or EntryPointNotFoundException)
        {
            log.Write(FleetLogLevel.Warning, $"The audit policy for {subcategory} could not be set.", ex);
            return false;
        }
    }

    /// <summary>
    /// The auditing bits one subcategory is set to (success 1, failure 2); null when the policy
    /// cannot be read.
    /// </summary>
    internal static uint? QuerySubcategory(Guid subcategory)
    {
        if (!AuditQuerySystemPolicy([subcategory], 1, out var buffer))
            return null;

        try
        {
            return Marshal.PtrToStructure<AuditPolicyInformation>(buffer).AuditingInformation;
        }
        finally
        {
            AuditFree(buffer);
        }
    }

    /// <summary>Enables one privilege in this process's token. True only when it was granted.</summary>
    internal static bool EnablePrivilege(string privilege)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            return false;

        try
        {
            if (!LookupPrivilegeValue(null, privilege, out var luid))
                return false;

            var state = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // AdjustTokenPrivileges succeeds even when the privilege is not held; the last error
            // then says so.
            return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Whether an existing SACL already audits the watched rights for everyone on the whole
    /// subtree. A rule that audits less is not taken as enough.
    /// </summary>
    internal static bool HasRule(IEnumerable<RegistryAuditRule> rules)
        => rules.Any(r =>
            r.IdentityReference is SecurityIdentifier sid
            && sid.IsWellKnown(WellKnownSidType.WorldSid)
            && (r.AuditFlags & AuditFlags.Success) != 0
            && (r.RegistryRights & Watched) == Watched
            && (r.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0);

    /// <summary>Returns false when the key does not exist or its SACL could not be set.</summary>
    internal static bool EnsureRule(string path, IFleetLog log)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path,
                RegistryRights.ReadKey | RegistryRights.ChangePermissions | AccessSystemSecurity);
            if (key is null) return false;

            var acl = key.GetAccessControl(AccessControlSections.Audit);
            if (!HasRule(acl.GetAuditRules(true, false, typeof(SecurityIdentifier)).Cast<RegistryAuditRule>()))
            {
                acl.AddAuditRule(new RegistryAuditRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    Watched,
                    InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AuditFlags.Success));
                key.SetAccessControl(acl);
            }

            return true;
        }
        catch (Exception ex)
        {
            log.Write(FleetLogLevel.Warning, $"Registry auditing could not be set on {path}.", ex);
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AuditPolicyInformation
    {
        public Guid AuditSubCategoryGuid;
        public uint AuditingInformation;
        public Guid AuditCategoryGuid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public Luid Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AuditQuerySystemPolicy(Guid[] subCategoryGuids, uint policyCount, out IntPtr auditPolicy);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AuditSetSystemPolicy(AuditPolicyInformation[] auditPolicy, uint policyCount);

    [DllImport("advapi32.dll")]
    private static extern void AuditFree(IntPtr buffer);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges,
        ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
