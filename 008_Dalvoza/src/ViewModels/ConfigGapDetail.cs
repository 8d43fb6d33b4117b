namespace Dalvoza.ViewModels;

/// <summary>A single cloud-config gap with its structured remediation paths.</summary>
public sealed record ConfigGapDetail(
    string ConfigurationId,
    string FriendlyName,
    string Category,
    string Subcategory,
    string DocsUrl,
    string Priority = "medium",
    string? Impact = null,
    string? RemediationPs = null,
    string? RemediationIntune = null,
    string? RemediationGpo = null,
    string? VerifyPs = null,
    string? LastEvaluated = null)
{
    /// <summary>Shows a ✓/✗ verify button on the card when a verify snippet exists.</summary>
    public bool HasVerify => !string.IsNullOrEmpty(VerifyPs);

    /// <summary>Shows "last checked" caption on the card when populated.</summary>
    public bool HasLastEvaluated => !string.IsNullOrEmpty(LastEvaluated);

    /// <summary>Human-readable priority label used on the card badge.</summary>
    public string PriorityLabel => Priority switch
    {
        "critical" => "🔴 Critical",
        "high" => "🟠 High",
        "medium" => "🟡 Medium",
        _ => "⚪ Low",
    };

    /// <summary>Badge color for the priority card indicator.</summary>
    public string PriorityColor => Priority switch
    {
        "critical" => "#C42B1C",
        "high" => "#FF8C00",
        "medium" => "#FFB900",
        _ => "#888888",
    };
}
