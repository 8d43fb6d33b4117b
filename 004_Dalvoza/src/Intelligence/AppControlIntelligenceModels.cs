/*
 * Declares four enums; members number from zero in declaration order.
 */
namespace Dalvoza.Intelligence;

public enum EnforcementIssueSeverity { Blocker, High, Medium, Informational }
public enum OverPermission { Exact, Low, Broad, Unsafe }

public enum AllowDurability
{
    Fragile,
    Moderate,
    Durable
}

public enum DenyRuleKind
{
    Hash,
    FileAttribute,
    Publisher,
    FilePath
}
