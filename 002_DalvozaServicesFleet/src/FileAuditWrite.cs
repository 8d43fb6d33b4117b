using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace Dalvoza.Services.Fleet;

/// <summary>One audited file write: when, which path, by whom and by which process.</summary>
internal sealed record FileAuditWrite(DateTimeOffset TimeUtc, string Path, string Actor, string Process);
