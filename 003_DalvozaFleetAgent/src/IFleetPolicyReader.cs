using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// A named policy value, read from the device.
/// </summary>
public interface IFleetPolicyReader
{
    /// <summary>
    /// Each getter returns null where no value of that name and type is read.
    /// </summary>
    string? GetString(string name);
    bool? GetBoolean(string name);
    int? GetInt32(string name);
}
