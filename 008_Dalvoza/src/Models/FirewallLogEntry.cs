using System;

namespace Dalvoza.Models;

/// <summary>One line of the Windows Firewall log (pfirewall.log): a dropped or allowed packet.</summary>
public sealed class FirewallLogEntry
{
    public DateTime Timestamp { get; set; }
    public string? Action { get; set; }
    public string? Protocol { get; set; }
    public string? SourceIp { get; set; }
    public string? DestinationIp { get; set; }
    public int? SourcePort { get; set; }
    public int? DestinationPort { get; set; }
    public int? Size { get; set; }
    /// <summary>The log's path column (SEND / RECEIVE).</summary>
    public string? Info { get; set; }
    /// <summary>Owning process image, empty for inbound traffic.</summary>
    public string? Path { get; set; }
    public int? Pid { get; set; }
}
