namespace Dalvoza.ViewModels;

/// <summary>
/// One vulnerable software item on a device, with ranking, impact text and patch guidance derived
/// from the score and exploit flag.
/// </summary>
public sealed record CveDetail(
    string Cve,
    double CvssScore,
    string Severity,
    string SoftwareName,
    string SoftwareVendor,
    string SoftwareVersion,
    bool ExploitAvailable)
{
    /// <summary>
    /// One decimal place, so 7 shows as "7.0" and 9.85 as "9.9".
    /// </summary>
    public string CvssDisplay    => CvssScore.ToString("0.0");
    public string ExploitDisplay => ExploitAvailable ? "Yes" : "";
    public string CveUrl         => "https://nvd.nist.gov/vuln/detail/" + Cve;

    // P1 — prioritization. "Fix first" is driven by exploitability + impact, not the raw
    // number alone — that is how analysts rank a queue (a KEV'd CVSS-7 item beats a
    // theoretical CVSS-9 with no exploit).
    public string Priority => (ExploitAvailable && CvssScore >= 7.0) ? "critical"
                            : CvssScore >= 9.0 ? "critical"
                            : CvssScore >= 7.0 ? "high"
                            : CvssScore >= 4.0 ? "medium" : "low";

    /// <summary>
    /// Any value other than critical, high or medium, including an unexpected string, falls back to
    /// Low.
    /// </summary>
    public string PriorityLabel => Priority switch { "critical" => "🔴 Critical", "high" => "🟠 High", "medium" => "🟡 Medium", _ => "⚪ Low" };
    public string PriorityColor => Priority switch { "critical" => "#C42B1C", "high" => "#FF8C00", "medium" => "#FFB900", _ => "#888888" };

    // P1 — per-CVE explanation (what it means for THIS device).
    public string Impact => ExploitAvailable
        ? "Exploit is available in the wild - actively targeted. Patch immediately."
        : CvssScore >= 9.0 ? "Critical severity. Prioritize this patch in the next cycle."
        : "Standard patch cadence.";

    // P1 — per-CVE remediation. A CVE maps to a Windows KB, so steps house in the
    // software-update plane.
    public string RemediationPowerShell =>
        "Get-Hotfix   # confirm current KB level; then apply the vendor KB via WSUS / SCCM / Intune.";
    /// <summary>
    /// Fixed text, the same for every CVE; only the Cve field varies per row.
    /// </summary>
    public string RemediationIntune =>
        "Endpoint Security → Update rings → Windows 10/11 Update Rings; verify the deployment ring includes this device.";
    public string RemediationGpo =>
        "Configure WSUS / Windows Update policies to include the missing KB(s).";

    // Back-compat aliases for any binding still using the short names.
    public string DocsUrl => CveUrl;
    /// <summary>
    /// Returns the same text as RemediationPowerShell, so both names bind identically.
    /// </summary>
    public string RemediationPs => RemediationPowerShell;
}

/// <summary>
/// Priority defaults to "medium" when not supplied; the remediation and impact fields may stay
/// null.
/// </summary>
public sealed record EnforcementDetail(
    string   Component,
    string   FriendlyName,
    string   ActionType,
    string   Verdict,
    int      Count,
    string   Sample,
    string   DocsUrl,
    string   Priority = "medium",
    string?  Impact = null,
    string?  RemediationPs = null,
    string?  RemediationIntune = null,
    string?  RemediationGpo = null)
{
    /// <summary>
    /// Same label and colour mapping as CveDetail, so both tables rank alike.
    /// </summary>
    public string PriorityLabel => Priority switch { "critical" => "🔴 Critical", "high" => "🟠 High", "medium" => "🟡 Medium", _ => "⚪ Low" };
    public string PriorityColor => Priority switch { "critical" => "#C42B1C", "high" => "#FF8C00", "medium" => "#FFB900", _ => "#888888" };
}
