using System.Collections.Concurrent;

namespace Dalvoza.Fleet.Security;

/// <summary>Bounded, lock-free in-memory audit sink.</summary>
/// <remarks>
/// Capacity is enforced after each write by evicting the oldest events.
/// </remarks>
public sealed class InMemoryAuditEventWriter : IAuditEventWriter
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<AuditEvent> _events = new();

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is less than one.</exception>
    public InMemoryAuditEventWriter(int capacity = 1_024)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    /// <summary>Snapshot of the retained events, oldest first. Safe while writes are in flight.</summary>
    public IReadOnlyCollection<AuditEvent> Events => _events.ToArray();

    /// <summary>Appends <paramref name="auditEvent"/>, evicting the oldest beyond the capacity.</summary>
    public Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        cancellationToken.ThrowIfCancellationRequested();

        _events.Enqueue(auditEvent);

        // Concurrent writers may each dequeue, so the count can briefly exceed capacity or drop
        // slightly below it; it is bounded, not exact. TryDequeue failing ends the loop.
        while (_events.Count > _capacity && _events.TryDequeue(out _))
        {
        }

        return Task.CompletedTask;
    }
}
