using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The device's Entra device certificate with its private key, which signs the attestation
/// statement. Owns the certificate.
/// </summary>
public sealed class EntraDeviceCertificate : IDisposable
{
    public EntraDeviceCertificate(X509Certificate2 certificate, Guid deviceId, Guid? tenantId)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        Certificate = certificate;
        DeviceId = deviceId;
        TenantId = tenantId;
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>The Entra device id the certificate names.</summary>
    public Guid DeviceId { get; }

    /// <summary>The tenant of the join record, when exactly one names this certificate.</summary>
    public Guid? TenantId { get; }

    /// <summary>Signs the statement bytes with the device key: RSA PKCS#1 v1.5 over SHA-256, what the service verifies.</summary>
    public byte[] SignStatement(byte[] statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        using RSA key = Certificate.GetRSAPrivateKey()
            ?? throw new CryptographicException("The Entra device certificate has no usable RSA private key.");
        return key.SignData(statement, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public void Dispose() => Certificate.Dispose();
}
