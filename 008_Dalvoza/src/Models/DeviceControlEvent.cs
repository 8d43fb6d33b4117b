using System;

namespace Dalvoza.Models;

/// <summary>One Device Control (removable storage) access event.</summary>
public sealed class DeviceControlEvent
{
    public DateTime Timestamp { get; set; }
    public string? InstancePathId { get; set; }
    public string? VID { get; set; }
    public string? PID { get; set; }
    public string? GrantedAccess { get; set; }
    public string? DeniedAccess { get; set; }
}
