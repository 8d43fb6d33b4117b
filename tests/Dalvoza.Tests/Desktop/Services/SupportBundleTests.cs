using System.IO.Compression;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.Services;

public class SupportBundleTests
{
    private static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalvoza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string AnalyzerZip(string dir)
    {
        var zipPath = Path.Combine(dir, $"MDEClientAnalyzerResult-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        Add("MDEClientAnalyzer.xml", """
            <Results>
              <Finding severity="Red" title="Sensor service stopped"><Detail>MsSense is not running.</Detail><Recommendation>Start the service.</Recommendation></Finding>
              <Test name="Cloud" result="Failed"><URL>https://winatp-gw-weu.microsoft.com</URL></Test>
            </Results>
            """);
        Add("SystemInfoLogs/MpPreference.txt", """
            MAPSReporting                 : 0
            SubmitSamplesConsent          : 2
            ExclusionPath                 : {C:\Temp, D:\Data}
            AttackSurfaceReductionRules_Ids : {9e6c4e1f-7d60-472f-ba1a-a39ef669e4b2, 00000000-0000-0000-0000-000000000001}
            AttackSurfaceReductionRules_Actions : {1, 2}
            """);
        return zipPath;
    }

    [Fact]
    public async Task MdeClientAnalyzerZip_IsRecognisedAndAnalysed()
    {
        var dir = NewTempDir();
        var zip = AnalyzerZip(dir);
        Assert.True(MdeAnalyzerService.IsAnalyzerZip(zip));

        var result = await new MdeAnalyzerService().AnalyzeAsync(zip, CancellationToken.None);
        Directory.Delete(result.ExtractedRootPath!, true);
        Directory.Delete(dir, true);

        Assert.Contains(result.Issues, i => i.Title == "Sensor service stopped" && i.Severity == MpSupportIssueSeverity.Error);
        Assert.Contains(result.ConnectivityResults, c => c.Endpoint == "https://winatp-gw-weu.microsoft.com" && c.Status == "Error");
        Assert.Contains(result.Issues, i => i.Title == "1 Cloud Connectivity Failures");
        Assert.Contains(result.Issues, i => i.Title == "Cloud Protection (MAPS) Disabled");
        Assert.Contains(result.Issues, i => i.Title == "Automatic Sample Submission Disabled");
        Assert.Contains(result.Exclusions, e => e.Value == @"C:\Temp" && e.Type == "Path" && e.RiskLevel == "High");
        Assert.Contains(result.Exclusions, e => e.Value == @"D:\Data");
        // ASR rules are named from the embedded analyzer catalog; an unknown id keeps its id.
        Assert.Contains(result.RegistrySample, r => r.Name == "Block credential stealing from LSASS" && r.Value == "1");
        Assert.Contains(result.RegistrySample, r => r.Name == "00000000-0000-0000-0000-000000000001" && r.Value == "2");
    }

    [Fact]
    public async Task MdeClientAnalyzerZip_MissingOrForeignFileIsReportedNotThrown()
    {
        var dir = NewTempDir();
        var missing = await new MdeAnalyzerService().AnalyzeAsync(Path.Combine(dir, "none.zip"), CancellationToken.None);
        Assert.Equal("ZIP file not found", Assert.Single(missing.Issues).Title);

        var other = Path.Combine(dir, "other.zip");
        using (var zip = ZipFile.Open(other, ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        Assert.False(MdeAnalyzerService.IsAnalyzerZip(other));
        Assert.False(MdeAnalyzerService.IsAnalyzerZip(Path.Combine(dir, "none.zip")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task SupportBundle_ExtractedFilesAreIndexedAndParsed()
    {
        // A CAB whose extraction folder already holds its files is not expanded again, so the
        // program's own acquire path indexes the text files this test lays down.
        var dir = NewTempDir();
        var cab = Path.Combine(dir, "MpSupportFiles.cab");
        File.WriteAllText(cab, "not a real cab");
        var stamp = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc).AddSeconds(Random.Shared.Next(0, 86400 * 300));
        File.SetLastWriteTimeUtc(cab, stamp);
        var host = "TEST-" + Guid.NewGuid().ToString("N")[..8];
        var extractRoot = Path.Combine(Path.GetTempPath(), "Dalvoza", "SupportBundle", host, stamp.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(extractRoot);
        File.WriteAllText(Path.Combine(extractRoot, "MPRegistry.txt"), """
            Current configuration options for location "system policy"
            [HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths]
                C:\Temp [REG_DWORD] : 0 (0X0)
            [HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions\Extensions]
                .exe [REG_DWORD] : 0 (0X0)
            """);

        var service = new MpSupportBundleService();
        var result = await service.AcquireAsync(false, CancellationToken.None, host, customCabPath: cab);
        Assert.Equal(extractRoot, result.ExtractedRootPath);
        Assert.Contains(result.Issues, i => i.Title == "Extraction reused");
        Assert.Contains(result.Files, f => f.RelativePath == "MPRegistry.txt");

        await service.AnalyzeAsync(result, CancellationToken.None);
        Directory.Delete(Path.GetDirectoryName(extractRoot)!, true);
        Directory.Delete(dir, true);

        var path = Assert.Single(result.Exclusions, e => e.Type == "Path");
        Assert.Equal((@"C:\Temp", "Local", "High"), (path.Value, path.Source, path.RiskLevel));
        var ext = Assert.Single(result.Exclusions, e => e.Type == "Extension");
        Assert.Equal((".exe", "GPO", "High"), (ext.Value, ext.Source, ext.RiskLevel));
        Assert.DoesNotContain(result.Issues, i => i.Title is "Analysis error" or "Analysis aborted");
    }

    [Fact]
    public async Task SupportBundle_MissingCabOrExtractionIsAnIssue()
    {
        var service = new MpSupportBundleService();
        var missing = await service.AcquireAsync(false, CancellationToken.None, "host", customCabPath: Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cab"));
        Assert.Contains(missing.Issues, i => i.Title == "CAB not found" && i.Severity == MpSupportIssueSeverity.Error);
        Assert.Null(missing.ExtractedRootPath);

        await service.AnalyzeAsync(missing, CancellationToken.None);
        Assert.Contains(missing.Issues, i => i.Title == "Analysis aborted");
    }

    [Theory]
    [InlineData("Microsoft-Windows-Windows Defender", 1116, "Warning", "Threat Detection", "Warning")]
    [InlineData("Microsoft-Windows-Windows Defender", 1000, "Information", "Scanning", "Info")]
    [InlineData("Service Control Manager", 7034, "Error", "Service Stability", "Error")]
    [InlineData("Application Error", 1000, "Error", "Application Crash", "Warning")]
    [InlineData("SecurityCenter", 15, "Information", "AV Registration", "Warning")]
    [InlineData("Microsoft-Windows-Security-Auditing", 4625, "Information", "Security Audit", "Warning")]
    [InlineData("SomeVendor-Security", 9, "Error", "Security Error", "Error")]
    public void EventInsights_ProviderAndIdDecideTheInsight(string provider, int id, string level, string category, string severity)
    {
        var result = new MpSupportAnalysisResult();
        result.AllEvents.Add(new MpSupportEventRecord { Provider = provider, EventId = id, Level = level, Message = "notepad.exe faulted" });

        MpSupportBundleService.DecodeEventInsights(result);

        var insight = Assert.Single(result.EventInsights);
        Assert.Equal((category, severity, id, provider), (insight.Category, insight.Severity, insight.EventId, insight.Provider));
    }

    [Theory]
    [InlineData("securitycenter-other", 15, "Information")]
    [InlineData("Service Control Manager", 7036, "Information")]
    [InlineData("Microsoft-Windows-Sense", 1, "Information")]
    public void EventInsights_UnmappedEventsGiveNoInsight(string provider, int id, string level)
    {
        var result = new MpSupportAnalysisResult();
        result.AllEvents.Add(new MpSupportEventRecord { Provider = provider, EventId = id, Level = level });
        result.AllEvents.Add(new MpSupportEventRecord { Provider = provider, EventId = null, Level = "Error" });
        MpSupportBundleService.DecodeEventInsights(result);
        Assert.Empty(result.EventInsights);
    }

    [Fact]
    public void EventInsights_CountsRaiseIssuesAndSortMostSevereFirst()
    {
        var result = new MpSupportAnalysisResult();
        void Add(int id, string level, int minutes) => result.AllEvents.Add(new MpSupportEventRecord
        {
            Provider = "Microsoft-Windows-Windows Defender", EventId = id, Level = level,
            TimeCreatedUtc = new DateTime(2026, 1, 1).AddMinutes(minutes), Message = new string('x', 400)
        });
        Add(1000, "Information", 1);
        Add(5001, "Warning", 2);
        for (var i = 0; i < 3; i++) Add(2001, "Error", 10 + i);
        Add(1008, "Error", 20);

        MpSupportBundleService.DecodeEventInsights(result);

        Assert.Equal("Error", result.EventInsights[0].Severity);
        Assert.Equal("Info", result.EventInsights[^1].Severity);
        Assert.All(result.EventInsights, i => Assert.True(i.Detail.Length <= 303));
        Assert.Contains(result.Issues, i => i.Title == "1 Real-Time Protection Issue(s) in Event Logs" && i.Severity == MpSupportIssueSeverity.Critical);
        Assert.Contains(result.Issues, i => i.Title == "1 Threat Remediation Failure(s)");
        // Three update failures stay under the threshold of more than three.
        Assert.DoesNotContain(result.Issues, i => i.Title.Contains("Definition Update Failures"));
    }

    [Theory]
    [InlineData("Driver", 60, "Recurring issue - likely active problem")]
    [InlineData("Driver", 11, "Frequent - investigate")]
    [InlineData("Driver", 10, "Kernel-level protection may be impaired")]
    [InlineData("Other", 6, "Recurring - review")]
    [InlineData("Other", 5, "Low frequency")]
    public void LogErrorImpact_CountThresholdsComeBeforeCategory(string category, int count, string expected)
        => Assert.Equal(expected, MpSupportBundleService.DescribeErrorImpact(category, count));
}
