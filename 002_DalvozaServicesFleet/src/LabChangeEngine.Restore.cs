using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>The undoing half of a lab change: the rule goes back to what the lease remembered.</summary>
internal sealed partial class LabChangeEngine
{
    /// <summary>Puts one change back from its lease. Asking again after it is back changes nothing.</summary>
    public LabChangeResult Restore(Guid leaseId)
    {
        try
        {
            var lease = Leases().FirstOrDefault(l => l.LeaseId == leaseId);
            // No lease means the change was never made here or is already back, so the machine is
            // already as it was.
            if (lease is null)
                return Result(leaseId, "NotFound", null, "No change with this lease is held here. Nothing was changed.");

            Undo(lease);

            // Read back as Apply does: a policy can hold the rule where it is. The lease stays
            // then, so the guard tries again.
            var now = _store.Read(lease.RuleId);
            var back = lease.Original is null ? now is null or NotConfigured : now == lease.Original;
            if (!back)
                return Result(leaseId, "Failed", Words(lease.Original),
                    "The setting did not go back. It may be managed by policy, which overrides a local change. It will be tried again.");

            // The lease goes last, so a crash before this line still leaves the restore to be done.
            Delete(lease.LeaseId);
            return Result(leaseId, "Restored", Words(lease.Original), "The rule was put back and read back.");
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or
                                       UnauthorizedAccessException or IOException or JsonException or
                                       System.Runtime.InteropServices.COMException)
        {
            return Result(leaseId, "Failed", null, "The change could not be put back: " + ex.GetType().Name + ". It will be tried again.");
        }
    }
}
