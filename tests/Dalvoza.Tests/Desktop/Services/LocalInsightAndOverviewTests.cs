using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.Services;

public class LocalInsightAndOverviewTests
{
    [Fact]
    public void LocalInsightReport_RanksFindingsScoresAndRendersMarkdown()
    {
        var input = new LocalInsightInput
        {
            TargetMachine = "PC01",
            RealTimeProtectionEnabled = false,
            TamperProtectionEnabled = false,
            RunningMode = "Normal",
            AntivirusSignatureAgeHours = 100,
            QuickScanAgeDays = 1,
            FullScanAgeDays = 2,
        };

        var report = LocalInsightEngine.Analyze(input);

        // Critical findings first, then the stale-signature High one.
        Assert.Equal(new[] { "AV-RTP-OFF", "AV-TAMPER-OFF" }, report.Insights.Take(2).Select(i => i.Id).OrderBy(x => x));
        Assert.Equal(InsightSeverity.Critical, report.Insights[0].Severity);
        Assert.Contains(report.Insights, i => i.Id == "AV-SIG-STALE" && i.Severity == InsightSeverity.High);
        Assert.Equal("Critical", report.Verdict);
        Assert.Equal(2, report.CriticalCount);
        Assert.StartsWith("PC01: 2 critical, 1 high.", report.Headline);
        Assert.True(report.PostureScore < 50);

        var md = LocalInsightEngine.ToMarkdown(report);
        Assert.Contains("### Critical Findings", md);
        Assert.Contains("⛔ Real-time protection is disabled", md);
        Assert.Contains("Set-MpPreference -DisableRealtimeMonitoring $false", md);
        Assert.Contains("### Data Gaps", md);
    }

    [Fact]
    public void LocalInsight_PassiveModeIsInformationalAndUnreadStateIsAGapNotAFinding()
    {
        var passive = LocalInsightEngine.Analyze(new LocalInsightInput
        {
            TargetMachine = "PC01", RealTimeProtectionEnabled = false, RunningMode = "Passive Mode"
        });
        Assert.DoesNotContain(passive.Insights, i => i.Id == "AV-RTP-OFF");
        Assert.Contains(passive.Insights, i => i.Id == "AV-PASSIVE" && i.Severity == InsightSeverity.Informational);

        var unread = LocalInsightEngine.Analyze(new LocalInsightInput { TargetMachine = "" });
        Assert.Empty(unread.Insights);
        Assert.Contains("RealTimeProtection", unread.DataGaps);
        Assert.Equal("Insufficient data", unread.Verdict);
        Assert.StartsWith("This device: no issues found in the data collected", unread.Headline);

        Assert.Throws<ArgumentNullException>(() => LocalInsightEngine.Analyze(null!));
        Assert.Equal("", LocalInsightEngine.ToPromptContext(null!));
    }

    [Fact]
    public void OverviewTriage_BuildsCardsAndSortedFindingsFromEvidence()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0);
        var snapshot = OverviewTriage.Build(new OverviewInputs
        {
            RealTimeProtection = "Off",
            TamperProtected = false,
            OnboardingState = 1,
            OnboardedButNotRunning = true,
            SenseServiceState = "Stopped",
            SignatureAge = "4.5 days",
            AsrBlocks24h = 3,
            AppControlPolicyProblems = new[] { "a", "b", "c", "d", "e" },
            CollectedAt = now.AddMinutes(-42),
        }, now);

        Assert.Equal("Protection off", snapshot.Antivirus.Value);
        Assert.Equal(OverviewTone.Critical, snapshot.Sensor.Tone);
        Assert.Equal("Collected 42 min ago", snapshot.Freshness.Value);
        // Critical first, then caution, then info; the card counts the same list.
        Assert.Equal(OverviewTone.Critical, snapshot.Findings[0].Tone);
        Assert.Equal(OverviewTone.Info, snapshot.Findings[^1].Tone);
        Assert.Equal($"{snapshot.Findings.Count} to review", snapshot.FindingsCard.Value);
        Assert.Equal("2 need action now", snapshot.FindingsCard.Detail);
        Assert.Contains(snapshot.Findings, f => f.Title == "Antivirus signatures are 4.5 days old");
        Assert.Contains(snapshot.Findings, f => f.Detail == "a; b; c; +2 more" && f.ActionTarget == "WdacPolicies");
    }

    [Theory]
    [InlineData(" enabled ", true)]
    [InlineData("Off", false)]
    [InlineData("Unknown", null)]
    [InlineData(null, null)]
    public void OverviewTriage_ParseOnOffNeverReadsUnknownAsOff(string? text, bool? expected)
        => Assert.Equal(expected, OverviewTriage.ParseOnOff(text));

    [Theory]
    [InlineData("4.7 days", 4.7)]
    [InlineData("12d", 12.0)]
    [InlineData("about 3 days", null)]
    [InlineData("-1", null)]
    public void OverviewTriage_SignatureAgeParsesOnlyAPlainNumberOfDays(string text, double? expected)
        => Assert.Equal(expected, OverviewTriage.ParseSignatureAgeDays(text));

    [Fact]
    public void OverviewTriage_UnreadStateStaysUnknownAndNothingCollectedIsExplicit()
    {
        var snapshot = OverviewTriage.Build(new OverviewInputs { IsRemote = true }, DateTime.Now);
        Assert.Equal(OverviewTone.Unknown, snapshot.Antivirus.Tone);
        Assert.Equal("Not read", snapshot.Sensor.Value);
        Assert.Equal("Not collected", snapshot.Freshness.Value);
        Assert.Empty(snapshot.Findings);
        Assert.Equal(OverviewTone.Good, snapshot.FindingsCard.Tone);
    }
}
