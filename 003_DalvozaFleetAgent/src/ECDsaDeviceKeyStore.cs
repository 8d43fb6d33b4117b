using System.Security.Cryptography;

namespace Dalvoza.Fleet.Agent;

/// <summary>Why the device credential could not be obtained or renewed.</summary>
public enum DeviceCredentialFailure
{
    /// <summary>No failure; the credential is ready to use.</summary>
    None,

    /// <summary>The device is not Entra-joined, so it has no identity to renew against.</summary>
    NotJoined,

    /// <summary>The device credential key could not be produced.</summary>
    KeyUnavailable,

    /// <summary>The portal refused the request.</summary>
    Refused,

    /// <summary>The portal could not issue a credential.</summary>
    ServiceUnavailable,

    /// <summary>The device is revoked.</summary>
    Revoked,

    /// <summary>The device already holds a credential whose key does not match this device's key.</summary>
    KeyConflict,

    /// <summary>No connection was available.</summary>
    Unreachable,

    /// <summary>The portal's answer could not be read.</summary>
    InvalidResponse,

    /// <summary>A hardware-bound device credential key is not available right now.</summary>
    KeyTemporarilyUnavailable
}

/// <summary>
///     Where the device credential key is held. A TPM or platform-crypto-provider key when the
///     machine offers one; a software key otherwise.
/// </summary>
public enum DeviceKeyProtection
{
    /// <summary>A software key, available everywhere.</summary>
    Software,

    /// <summary>A key bound to the TPM or platform crypto provider.</summary>
    Tpm
}
