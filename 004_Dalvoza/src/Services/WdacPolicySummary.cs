namespace Dalvoza.Services;

/// <summary>Result of converting a WDAC policy to XML and parsing it into the typed model.</summary>
public class WdacPolicySummary
{
    public string Status { get; set; } = "";
    public string CipPath { get; set; } = "";
    public string PolicyScope { get; set; } = "";          // "Single" | "Multi"
    public string PolicyId { get; set; } = "";
    public string Xml { get; set; } = "";                  // Raw XML with urn:schemas-microsoft-com:sipolicy namespace
    public int FileRuleCount { get; set; }
    public int SignerCount { get; set; }
    public int ScenarioCount { get; set; }
    public bool IsSigned { get; set; }                     // CMS SignedData present (= signature-bearing policy)
    /// <summary>
    /// Starts as "Unknown" rather than empty until a type is assigned.
    /// </summary>
    public string PolicyType { get; set; } = "Unknown";    // BasePolicy / SupplementalPolicy
    public string BasePolicyId { get; set; } = "";
    public bool AllowsSupplementals { get; set; }
    /// <summary>
    /// Typed as object, so consumers must cast to reach the model.
    /// </summary>
    public object? PolicyObject { get; set; }              // Custom SiPolicy model (strict-schema compliant)
    public object? Full { get; set; }
}
