namespace Dalvoza.Fleet.Agent;

/// <summary>How the agent authenticates to the portal control plane, for the enrollment and heartbeat exchanges.</summary>
public enum FleetAuthenticationMode
{
    /// <summary>No authentication mode is configured, or a value was supplied that names none.</summary>
    Unsupported = -1,

    /// <summary>Entra ID client credentials: clientId and tenantId plus a certificate or client secret.</summary>
    EntraId = 0,

    /// <summary>A tenant-pinned portal-issued device certificate; legacy, for upgrade rollout only.</summary>
    ClientCertificate = 1,

    /// <summary>The portal-issued device credential, proven by a signed request.</summary>
    DeviceCertificate = 2
}
