using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalvoza.Fleet.Agent;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Turns on the two things that make a write attributable: Security 4663
/// records carrying the actor (the File System audit subcategory and the
/// security privilege) and the System ACL entries that generate them.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FileAuditSetup
{
    // File System, not File Share: 4663 carries the actor and process, which
    // is what attribution is for.
    private const string FileSystemSubcategory = "{0CCE921D-69AE-11D9-BED3-505054503030}";

    // Creating, appending and deleting on the watched paths.
    internal const FileSystemRights Watched =
        FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.Delete;

    /// <summary>
    /// Enables auditing subcategory and privilege, then adds a SACL rule to
    /// every target that has an audit path. Returns false if either subsystem
    /// refused or no rule could be set; existing rules are left alone, so this
    /// is safe to retry.
    /// </summary>
    internal static bool TryEnable(IReadOnlyList<FileTarget> targets, IFleetLog log)
    {
        try
        {
            if (!RegistryAuditSetup.TryPrepare("File", FileSystemSubcategory, log)) return false;

            var applied = 0;
            // Targets without an AuditPath are skipped and do not count toward the result.
            foreach (var t in targets)
                if (t.AuditPath is { } path && EnsureRule(path, t.AuditSubtree, log, t.AuditFolderFiles)) applied++;

            log.Write(FleetLogLevel.Info, $"File auditing is on for {applied} watched paths.");
            // Returns true as soon as at least one path has a rule, even if other paths failed.
            return applied > 0;
        }
        catch (Exception ex)
        {
            log.Write(FleetLogLevel.Warning, "File auditing was not turned on.", ex);
            return false;
        }
    }

    /// <summary>
    /// Whether an existing SACL already audits the watched rights for everyone,
    /// with the inheritance the target needs. A rule that audits less is not
    /// taken as enough.
    /// </summary>
    internal static bool HasRule(IEnumerable<FileSystemAuditRule> rules, bool subtree, bool filesOnly = false)
        => rules.Any(r =>
            r.IdentityReference is SecurityIdentifier sid
            && sid.IsWellKnown(WellKnownSidType.WorldSid)
            && (r.AuditFlags & AuditFlags.Success) != 0
            && (r.FileSystemRights & Watched) == Watched
            && (filesOnly
                ? (r.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0
                : !subtree || ((r.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0
                               && (r.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0)));

    /// <summary>
    /// Returns false when the path does not exist, so a file or folder created later can be covered
    /// by a retry.
    /// </summary>
    internal static bool EnsureRule(string path, bool subtree, IFleetLog log, bool filesOnly = false)
    {
        try
        {
            const InheritanceFlags subtreeAudit = InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit;
            // filesOnly takes precedence over subtree. It audits the files inside the folder
            // through object inheritance only.
            var inheritance = filesOnly ? InheritanceFlags.ObjectInherit : subtree ? subtreeAudit : InheritanceFlags.None;
            var rule = new FileSystemAuditRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                Watched,
                inheritance,
                filesOnly ? PropagationFlags.InheritOnly : PropagationFlags.None,
                AuditFlags.Success);

            // Subtree and folder-files rules go on the directory. A plain rule goes on the file
            // itself.
            if (subtree || filesOnly)
            {
                var dir = new DirectoryInfo(path);
                if (!dir.Exists) return false;

                var acl = dir.GetAccessControl(AccessControlSections.Audit);
                // Only explicit rules are examined, not inherited ones. A rule is added only when
                // no existing one already covers it, so repeated calls do not stack duplicates.
                if (!HasRule(acl.GetAuditRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAuditRule>(), subtree, filesOnly))
                {
                    acl.AddAuditRule(rule);
                    dir.SetAccessControl(acl);
                }
            }
            else
            {
                var file = new FileInfo(path);
                if (!file.Exists) return false;

                var acl = file.GetAccessControl(AccessControlSections.Audit);
                // A plain file rule needs no inheritance, so subtree is passed as false.
                if (!HasRule(acl.GetAuditRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAuditRule>(), false))
                {
                    acl.AddAuditRule(rule);
                    file.SetAccessControl(acl);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            log.Write(FleetLogLevel.Warning, $"File auditing could not be set on {path}.", ex);
            return false;
        }
    }
}
