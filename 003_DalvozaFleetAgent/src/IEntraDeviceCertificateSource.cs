/*
 * Windows-only certificate lookup: TryLocate returns whether it succeeded and gives a failure
 * message through an out parameter.
 */
using Dalvoza.Fleet.Contracts;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Agent;

[SupportedOSPlatform("windows")]
public interface IEntraDeviceCertificateSource
{
    bool TryLocate(out EntraDeviceCertificate? certificate, out string failure);
}
