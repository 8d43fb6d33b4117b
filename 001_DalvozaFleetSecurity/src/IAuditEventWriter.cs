/*
 * Contract for writing one audit event, taking a cancellation token.
 */
namespace Dalvoza.Fleet.Security;

public interface IAuditEventWriter
{
    Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken);
}
