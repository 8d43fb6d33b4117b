namespace Dalvoza.Intelligence;

public enum ApplicationRiskBand
{
    Low,
    Moderate,
    Elevated,
    High,
    Critical
}

/// <summary>
/// Each scale runs from worst to best or best to worst as written; compare by name, not by ordinal.
/// </summary>
public enum EnforcementIssueSeverity { Blocker, High, Medium, Informational }
public enum EvasionResistance { Trivial, Weak, Strong, VeryStrong }
public enum OverPermission { Exact, Low, Broad, Unsafe }
public enum OverBlockRisk { None, Low, High, Unacceptable }

/// <summary>
/// How likely an allow rule is to keep matching after the file changes.
/// </summary>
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
