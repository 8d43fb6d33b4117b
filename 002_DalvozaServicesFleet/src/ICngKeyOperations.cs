/*
 * Interface over three CNG key operations: checking that a named key exists, opening it, and
 * creating a key with given parameters.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Services.Fleet;

internal interface ICngKeyOperations
{
    bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options);
    /// <summary>
    /// CngKey is disposable, so callers of Open or Create must dispose it.
    /// </summary>
    CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options);
    CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters);
}
