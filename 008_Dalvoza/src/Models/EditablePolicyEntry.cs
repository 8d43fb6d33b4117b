namespace Dalvoza.Models;

/// <summary>
/// One Entry of a Device Control PolicyRule while it is edited or created. DeviceControlPolicyWriterService
/// writes it back as Type/AccessMask/Options/ComputerSid/Sid.
/// </summary>
public sealed class EditablePolicyEntry
{
    /// <summary>Id of the Entry it was loaded from; empty for a new entry (a new GUID is written).</summary>
    public string OriginalId { get; set; } = "";
    /// <summary>0 Allow, 1 Deny, 2 AuditAllowed, 3 AuditDenied.</summary>
    public int AccessLevel { get; set; }
    /// <summary>Device Control access mask (1 read, 2 write, 4 execute, ...).</summary>
    public int AccessMask { get; set; }
    public string ComputerSid { get; set; } = "";
    public string UserSid { get; set; } = "";
}
