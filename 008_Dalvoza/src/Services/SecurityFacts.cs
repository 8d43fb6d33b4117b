/*
 * Plain data carrier for the security state that AiFeedbackService.BuildPrompt formats into the
 * model prompt.
 */
namespace Dalvoza.Services;

public sealed class SecurityFacts
{
    public string? RealTimeProtection { get; set; }
    public string? CloudProtection { get; set; }
    public string? TamperProtection { get; set; }
    /// <summary>
    /// Null means the signature age is unknown, and the prompt shows it as -1.
    /// </summary>
    public int? AntivirusSignatureAgeHours { get; set; }
    public int? AntispywareSignatureAgeHours { get; set; }
    public int DeviceControlGroupCount { get; set; }
    public int DeviceControlRuleCount { get; set; }
    public string? DeviceControlDefault { get; set; }
    public int WdacPolicyCount { get; set; }
    public int WdacFileRuleTotal { get; set; }
    public int WdacSignerTotal { get; set; }
    /// <summary>
    /// The lists start empty, so building a prompt from a fresh instance needs no null checks.
    /// </summary>
    public List<PolicyNameValue> PolicySummaries { get; set; } = new();
    public List<string> FirewallProfilesEnabled { get; set; } = new();
    public int FirewallRecentDropCount { get; set; }
}

/// <summary>
/// One policy setting as a name and value pair. Both start as empty strings.
/// </summary>
public sealed class PolicyNameValue
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}
