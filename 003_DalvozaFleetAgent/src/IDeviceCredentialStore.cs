/*
 * Saves and loads the stored device credential; loading may yield null.
 */
namespace Dalvoza.Fleet.Agent;

public interface IDeviceCredentialStore
{
    StoredDeviceCredential? TryLoad();
    void Save(StoredDeviceCredential credential);
}
