/*
 * Windows-only source of a client certificate; the returned certificate may be null.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Agent;

[SupportedOSPlatform("windows")]
public interface IFleetClientCertificateProvider
{
    X509Certificate2? GetClientCertificate();
}
