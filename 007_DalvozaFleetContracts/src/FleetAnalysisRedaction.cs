namespace Dalvoza.Fleet.Contracts;

/// <summary>The identifying values a briefing redacts before content is sent externally.</summary>
[Flags]
public enum FleetAnalysisRedaction
{
    None = 0,
    DeviceNames = 1 << 0,
    IpAddresses = 1 << 1,
    UserPrincipalNames = 1 << 2,
    SerialNumbers = 1 << 3,
    /// <summary>
    /// All combines every flag; a new flag is outside All unless added here.
    /// </summary>
    All = DeviceNames | IpAddresses | UserPrincipalNames | SerialNumbers
}
