using System;

namespace Dalvoza.Models;

/// <summary>
/// Recent Code Integrity history of one file (keyed by SHA256): how often it was blocked (3077)
/// or audited (3076), and the newest event's path and publisher.
/// </summary>
public sealed class WdacFileHistory
{
    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Sha256Hash { get; init; } = "";
    public string Publisher { get; init; } = "";
    public int BlockCount { get; init; }
    public int AuditCount { get; init; }
    public DateTimeOffset LastSeen { get; init; }
}
