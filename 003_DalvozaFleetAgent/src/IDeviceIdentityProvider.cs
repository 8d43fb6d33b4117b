/*
 * Supplies this device's identity as a DeviceIdentity, synchronously and without cancellation.
 */
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Fleet.Agent;

public interface IDeviceIdentityProvider
{
    DeviceIdentity GetDeviceIdentity();
}
