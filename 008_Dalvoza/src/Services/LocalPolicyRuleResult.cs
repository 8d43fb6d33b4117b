namespace Dalvoza.Services;

/// <summary>
/// Outcome of previewing or applying a rule to a deployed policy: the rebuilt policy XML and the
/// new rule's ID on success, the reason otherwise, and where the previous policy was backed up.
/// </summary>
public sealed record LocalPolicyRuleResult(
    bool Success,
    string Message,
    string? PolicyXml = null,
    string? RuleId = null,
    string? BackupPath = null);
