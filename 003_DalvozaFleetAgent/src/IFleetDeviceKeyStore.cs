namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Persisted device key records.
/// </summary>
public interface IFleetDeviceKeyStore
{
    /// <summary>
    /// The recorded protection is nullable, so an open may be requested without one.
    /// </summary>
    FleetDeviceKeyResult OpenOrCreate(DeviceKeyProtection? recordedProtection);
}
