/*
 * Passes key existence checks, opens and creations straight to the static CngKey methods through
 * one shared Instance, which CngFleetKeyStore's public constructors supply by default.
 */
using System.Security.Cryptography;

namespace Dalvoza.Services.Fleet;

internal sealed class SystemCngKeyOperations : ICngKeyOperations
{
    public static readonly SystemCngKeyOperations Instance = new();

    /// <summary>
    /// Private, so Instance is the only object; the class holds no state.
    /// </summary>
    private SystemCngKeyOperations()
    {
    }

    public bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options) =>
        CngKey.Exists(keyName, provider, options);

    public CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options) =>
        CngKey.Open(keyName, provider, options);

    public CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters) =>
        CngKey.Create(algorithm, keyName, parameters);
}
