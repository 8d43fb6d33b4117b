using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace Dalvoza.Services.Fleet;

/// <summary>One audited file write: when, which path, by whom and by which process.</summary>
internal sealed record FileAuditWrite(DateTimeOffset TimeUtc, string Path, string Actor, string Process) : IAuditWrite;

/// <summary>What the actor resolvers match an audited write on: when it was stamped and by which process.</summary>
internal interface IAuditWrite
{
    DateTimeOffset TimeUtc { get; }

    string Process { get; }
}
