using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Blocked activity grouped by what blocked it and what was affected, for one time window.
/// Each row is a count of distinct devices and events, so a dashboard can rank and chart
/// without holding the raw rows. No user names, file paths or payloads appear in any row.
/// </summary>
public sealed record BlocksView
{
    /// <summary>
    /// Hours is the width of the window the rows cover; Rows and ActiveDevices are counted over
    /// that window only.
    /// </summary>
    public int Hours { get; init; }
    public DateTimeOffset GeneratedUtc { get; init; }
    public int ActiveDevices { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a reader can iterate without a null check when nothing was
    /// blocked.
    /// </summary>
    public IReadOnlyList<BlockRow> Rows { get; init; } = Array.Empty<BlockRow>();
    /// <summary>Tables that could not be read for this query (schema change, missing index).</summary>
    public IReadOnlyList<string> Gaps { get; init; } = Array.Empty<string>();
}
