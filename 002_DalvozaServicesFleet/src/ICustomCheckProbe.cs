/*
 * Interface for reading a registry value, a file or a service, with each reading returned as a
 * CustomCheckObservation.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Dalvoza.Services.Fleet;

internal interface ICustomCheckProbe
{
    CustomCheckObservation ReadRegistry(string normalizedPath, string valueName);
    /// <summary>
    /// The includeHash flag asks for the file's hash in the observation.
    /// </summary>
    CustomCheckObservation ReadFile(string path, bool includeHash);
    CustomCheckObservation ReadService(string name);
}
