using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Each call copies the sequence into a new collection, so edits to it leave the source untouched.
/// </summary>
public static class DeviceControlPolicyMappingExtensions
{
    public static ObservableCollection<DeviceControlPolicyRule> ToObservable(
        this IEnumerable<DeviceControlPolicyRule> src)
        => new(src);

    public static ObservableCollection<DeviceControlPolicyGroup> ToObservable(
        this IEnumerable<DeviceControlPolicyGroup> src)
        => new(src);
}
