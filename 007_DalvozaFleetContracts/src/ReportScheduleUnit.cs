namespace Dalvoza.Fleet.Contracts;

/// <summary>Cadence unit for automatically refreshed report or fleet-query data.</summary>
/// <remarks>
/// Persisted as small integers inside stored schedule JSON, so members must never be renumbered or
/// reordered. Append new members at the end and give them unused backing values instead.
/// </remarks>
public enum ReportScheduleUnit
{
    /// <summary>
    /// Explicit values pin the stored integers; a stored 2 always reads as Hours.
    /// </summary>
    Seconds = 0,
    Minutes = 1,
    Hours = 2,
}
