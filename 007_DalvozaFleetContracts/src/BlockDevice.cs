using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>Per device view of blocked activity. Carries no user, path or payload data.</summary>
public sealed record BlockDevice
{
    /// <summary>
    /// Events and LastUtc both describe the same device; a device with no blocked activity may
    /// carry zero events and a null LastUtc.
    /// </summary>
    public Guid   AgentId    { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int    Events     { get; init; }
    public DateTimeOffset? LastUtc { get; init; }
}
