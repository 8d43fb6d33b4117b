using System.Collections.Generic;

namespace Dalvoza.Services;

/// <summary>The rows read from one event-log channel, or why the read stopped.</summary>
internal sealed class ChannelReadResult
{
    /// <summary>
    /// A timed-out read may still carry the rows read before it stopped.
    /// </summary>
    public bool TimedOut { get; set; }
    public string? Error { get; set; }
    public long ElapsedMs { get; set; }
    public string Channel { get; init; } = "";
    /// <summary>
    /// Get-only, so rows are added to this list rather than replacing it.
    /// </summary>
    public List<EventRow> Rows { get; } = new();
}
