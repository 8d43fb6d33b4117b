using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One CI policy as reported by one device's agent.
/// </summary>
public sealed record AppControlDevicePolicy
{
    /// <summary>
    /// Defaults to empty rather than null; IsSupplemental compares against it as-is.
    /// </summary>
    public string PolicyId { get; init; } = string.Empty;
    /// <summary>
    /// A null value, or one equal to PolicyId, marks a base policy. The comparison is ordinal, so
    /// ids differing only in case count as different, making the policy supplemental.
    /// </summary>
    public string? BasePolicyId { get; init; }
    public string? Name { get; init; }
    public string? Version { get; init; }
    public bool Active { get; init; }
    public bool IsSystem { get; init; }
    public bool Signed { get; init; }
    public bool Expected { get; init; }
    public string? Hash { get; init; }
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True for a policy that supplements another: it names a base policy other than itself.
    /// </summary>
    public bool IsSupplemental => BasePolicyId is not null
        && !string.Equals(BasePolicyId, PolicyId, StringComparison.Ordinal);
}
