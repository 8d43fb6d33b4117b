/*
 * Looks up a WFP filter by numeric id. The nullable result allows "not found".
 */
using System.Runtime.Versioning;

namespace Dalvoza.Services.Fleet;

internal interface IWfpFilterLookup
{
    FilterAnswer? Find(ulong id);
}
