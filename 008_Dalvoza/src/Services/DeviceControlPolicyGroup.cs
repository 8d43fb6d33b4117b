using System.Collections.Generic;

namespace Dalvoza.Services;

/// <summary>A Device Control group (Groups XML): the devices a policy rule matches.</summary>
public sealed class DeviceControlPolicyGroup
{
    public string Id { get; set; } = "";
    /// <summary>MatchAny / MatchAll / MatchExcludeAll / MatchExcludeAny.</summary>
    public string MatchType { get; set; } = "";
    /// <summary>The group's descriptors as "Name: value" text.</summary>
    public List<string> Descriptors { get; set; } = new();
}
