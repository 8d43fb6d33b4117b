/*
 * Holds the fields of one event as init-only properties, so a row is filled once by an object
 * initializer and not changed after; the text fields that must be present start as an empty
 * string, not null.
 */
namespace Dalvoza.Services;

/// <summary>One event read from an event-log channel.</summary>
internal sealed class EventRow
{
    public DateTime Time { get; init; }
    public int Id { get; init; }
    /// <summary>
    /// Nullable, so a row with no level stays distinct from one at level 0.
    /// </summary>
    public byte? Level { get; init; }
    public long RecordId { get; init; }
    public int ProcessId { get; init; }
    public int ThreadId { get; init; }
    public Guid? ActivityId { get; init; }
    public string? UserSid { get; init; }
    public string? Task { get; init; }
    public string? Opcode { get; init; }
    public string? Keywords { get; init; }
    public string Provider { get; init; } = "";
    public string Channel { get; init; } = "";
    public string MachineName { get; init; } = "";
    public string Message { get; init; } = "";
    public string Xml { get; init; } = "";
}
