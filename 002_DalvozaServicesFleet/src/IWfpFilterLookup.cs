using System.Runtime.Versioning;
using NETWORK_INDICATION_KEY = Interop.Wfp.NETWORK_INDICATION_KEY;

namespace Dalvoza.Services.Fleet;

internal interface IWfpFilterLookup
{
    /// <summary>
    /// Looks up a single Windows Filtering Platform filter by its 64-bit filter id.
    /// </summary>
    FilterAnswer Find(ulong id);
}
