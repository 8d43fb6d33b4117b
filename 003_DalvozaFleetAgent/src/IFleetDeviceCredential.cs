namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The agent's signing state as a consumer sees it: the credential it currently
/// signs with, and a way to report that the server rejected a key.
/// </summary>
public interface IFleetDeviceCredential
{
    /// <summary>What this device signs new requests with.</summary>
    DeviceSigningCredential? Current { get; }

    /// <summary>
    /// The server has refused a request signed with this key.
    /// </summary>
    void ReportRejected(string keyId);
}
