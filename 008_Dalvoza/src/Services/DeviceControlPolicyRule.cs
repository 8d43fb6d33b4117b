using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>A Device Control PolicyRule (PolicyRules XML): groups it includes/excludes and its entries.</summary>
public sealed class DeviceControlPolicyRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> IncludedGroupIds { get; set; } = new();
    public List<string> ExcludedGroupIds { get; set; } = new();
    public List<EditablePolicyEntry> Entries { get; set; } = new();

    public string IncludedGroupsDisplay => string.Join(", ", IncludedGroupIds);
    public string ExcludedGroupsDisplay => string.Join(", ", ExcludedGroupIds);

    /// <summary>One "Type mask" item per entry, e.g. "Deny 7; AuditDenied 7".</summary>
    public string EntrySummary => string.Join("; ", Entries.Select(e => $"{TypeName(e.AccessLevel)} {e.AccessMask}"));

    private static string TypeName(int accessLevel) => accessLevel switch
    {
        1 => "Deny",
        2 => "AuditAllowed",
        3 => "AuditDenied",
        _ => "Allow"
    };
}
