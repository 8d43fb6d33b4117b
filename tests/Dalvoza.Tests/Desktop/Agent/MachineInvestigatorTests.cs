using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.Agent;

public class MachineInvestigatorTests
{
    private const string Snapshot = """
        {"deviceName":"PC01",
         "sections":{
           "DeviceInfo":[{"OSPlatform":"Windows11","OSVersion":"10.0","OSBuild":22631,"SensorHealthState":"Active","OnboardingStatus":"Onboarded"}],
           "Vulnerabilities":[
             {"CveId":"CVE-2024-0001","CvssScore":5.5,"VulnerabilitySeverityLevel":"Medium","SoftwareName":"zip","SoftwareVendor":"z","SoftwareVersion":"1","IsExploitAvailable":false},
             {"CveId":"CVE-2024-0002","CvssScore":8.1,"VulnerabilitySeverityLevel":"High","SoftwareName":"edge","SoftwareVendor":"microsoft","SoftwareVersion":"120","IsExploitAvailable":true}],
           "AsrEvents":[{"ActionType":"AsrLsassCredentialTheftBlocked","FileName":"procdump.exe","Count":3},
                        {"ActionType":"AsrLsassCredentialTheftAudited","FileName":"x.exe","Count":2}],
           "SecureConfigGaps":[{"ConfigurationId":"scid-2010","ConfigurationCategory":"Security controls","ConfigurationSubcategory":"Antivirus"}],
           "Logons":[{"ActionType":"LogonFailed","LogonType":"Network","FailureReason":"WrongPassword","Count":40}],
           "Alerts":[]},
         "errors":{"Network":"timeout"}}
        """;

    [Fact]
    public void Local_analyzer_builds_the_report_from_a_device_snapshot()
    {
        var snap = MachineInvestigationService.DeviceSnapshot.FromJson(Snapshot);

        var report = new LocalMachineAnalyzer().Analyze(snap, 7);

        Assert.Equal("PC01", report.DeviceName);
        // An exploitable CVSS 8.1 is a "fix first" finding.
        Assert.Equal("🔴 Investigate now", report.Verdict);
        Assert.Equal(["CVE-2024-0002", "CVE-2024-0001"], report.Vulnerabilities.Select(v => v.Cve));
        Assert.Collection(report.Enforcement.OrderBy(e => e.ActionType),
            e => Assert.Equal(("Audited", 2), (e.Verdict, e.Count)),
            e => Assert.Equal(("Blocked", 3, "procdump.exe"), (e.Verdict, e.Count, e.Sample)));
        Assert.Equal("scid-2010", Assert.Single(report.ConfigGaps).ConfigurationId);
        Assert.Equal(40, Assert.Single(report.Activity).Count);
        Assert.True(report.HasErrors);
        Assert.Contains("Network: timeout", report.ErrorSummary);
        Assert.Contains("**Data Gaps**", report.Body);
    }

    [Theory]
    [InlineData("""{"deviceName":"PC02","sections":{"Alerts":[]}}""", "🟢 Healthy")]
    [InlineData("""{"deviceName":"PC02","sections":{"SecureConfigGaps":[{"ConfigurationId":"scid-1"}]}}""", "🟡 Needs attention")]
    [InlineData("""{"deviceName":"PC02","sections":{"Alerts":[{"Title":"x","Severity":"High"}]}}""", "🔴 Investigate now")]
    [InlineData("""{"deviceName":"PC02","sections":{"AvDetections":[{"ActionType":"AntivirusDetection","FileName":"eicar.com"}]}}""", "🔴 Investigate now")]
    public void Verdict_follows_the_worst_finding(string json, string verdict)
        => Assert.Equal(verdict, new LocalMachineAnalyzer().Analyze(MachineInvestigationService.DeviceSnapshot.FromJson(json), 7).Verdict);
}
