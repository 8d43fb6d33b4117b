namespace Dalvoza.Services.Fleet;

/// <summary>
/// One value added, changed or removed between two reads of a watched registry root.
/// </summary>
internal sealed record RegistryValueChange(string Key, string Name, string Kind, string Before, string After);

/// <summary>
/// When one Group Policy extension last ran: its recorded start and end, either null when the
/// record did not hold it.
/// </summary>
internal sealed record GroupPolicyWindow(DateTimeOffset? Start, DateTimeOffset? End);

/// <summary>One audited registry write: when, which key and value, by whom and by which process.</summary>
internal sealed record RegistryAuditWrite(DateTimeOffset TimeUtc, string Key, string Name, string Actor, string Process) : IAuditWrite;
