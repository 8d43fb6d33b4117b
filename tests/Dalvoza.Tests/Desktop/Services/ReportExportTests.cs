using System.Text;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Demo;

namespace Dalvoza.Tests.Desktop.Services;

public class ReportExportTests
{
    private static PdfExportService.Snapshot Snapshot(string rtp = "Enabled") => new()
    {
        GeneratedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
        Defender = new DefenderStatus { RealTimeProtection = rtp, CloudProtection = "Enabled (Advanced)", IsTamperProtected = true, AntivirusSignatureAge = "1 days" },
        PlatformUpToDate = true,
        EngineUpToDate = true,
        SystemInfo = new SystemInfo { MachineName = "PC01", CurrentUser = "CONTOSO\\alice", IPAddress = "10.1.2.3", JoinType = "Hybrid" },
        TargetMachine = "PC01",
        FirewallProfilesMultiline = "Domain: On\nPrivate: On",
        IntuneEnrollmentUpn = "alice@contoso.com",
        Policies = new List<PolicySetting> { new() { DisplayName = "<script>alert(1)</script>", InterpretedValue = "On", Severity = "Info" } },
        Storage = new StorageHealth
        {
            CapacityRead = true,
            EncryptionRead = false,
            Volumes = new[] { new StorageVolume { Letter = "C:", IsSystemVolume = true, TotalBytes = 100L << 30, FreeBytes = 2L << 30 } }
        },
    };

    [Fact]
    public void HtmlReport_RendersSelectedSectionsWithVerdictAndEncodedValues()
    {
        var html = new HtmlExportService().BuildHtml(Snapshot(rtp: "Disabled"),
            ExportSections.Dashboard | ExportSections.DefenderPolicies | ExportSections.Storage);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<title>Dalvoza Report - PC01</title>", html);
        // Real-time protection off is a "bad" pillar, so the whole report is degraded.
        Assert.Contains("verdict-degraded", html);
        Assert.Contains("id=\"dashboard\"", html);
        Assert.Contains("id=\"policies\"", html);
        Assert.DoesNotContain("id=\"system-info\"", html);
        Assert.DoesNotContain("<script>alert(1)</script>", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        // An unreadable BitLocker state is said, not shown as "not encrypted".
        Assert.Contains("BitLocker state could not be read", html);
    }

    [Theory]
    [InlineData("Enabled (audit)", "ok")]
    [InlineData("Partial", "warn")]
    [InlineData("Stopped", "bad")]
    [InlineData("Real-time protection disabled", "bad")]
    [InlineData("  unknown ", "unknown")]
    [InlineData("Something else", "unknown")]
    public void HtmlReport_PillarClassTriesOkThenWarnThenBad(string state, string expected)
        => Assert.Equal(expected, HtmlExportService.PillarClass(state).CssClass);

    [Fact]
    public void PdfReport_WritesAPdfDocument()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dalvoza-report-{Guid.NewGuid():N}.pdf");
        try
        {
            new PdfExportService().WritePdfAsync(path, Snapshot(), ExportSections.All).GetAwaiter().GetResult();
            var bytes = File.ReadAllBytes(path);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.True(bytes.Length > 1000);
        }
        finally { File.Delete(path); }

        Assert.Throws<ArgumentNullException>(() => new PdfExportService().BuildPdf(null!, ExportSections.All));
    }

    [Fact]
    public void Redaction_HidesIdentifiersOnACopyAndLeavesTheSourceAlone()
    {
        var source = Snapshot();
        source.FirewallEvents = new List<FirewallLogEntry> { new() { SourceIp = "10.0.0.5", DestinationIp = "", Action = "DROP" } };
        source.FirewallLoggingStatus = "log owner bob@contoso.com at 192.168.1.10, version 10.0.19041.1";

        var redacted = SnapshotRedactor.Redact(source, RedactionOptions.MachineName | RedactionOptions.Upn | RedactionOptions.IpAddresses);

        Assert.Equal("[redacted]", redacted.TargetMachine);
        Assert.Equal("[redacted]", redacted.SystemInfo!.MachineName);
        Assert.Equal("[redacted]", redacted.SystemInfo.IPAddress);
        Assert.Equal("[redacted]", redacted.IntuneEnrollmentUpn);
        Assert.Equal("log owner [redacted] at [redacted], version 10.0.19041.1", redacted.FirewallLoggingStatus);
        Assert.Equal("[redacted]", redacted.FirewallEvents![0].SourceIp);
        Assert.Equal("", redacted.FirewallEvents[0].DestinationIp);
        // The caller's snapshot is untouched.
        Assert.Equal("PC01", source.SystemInfo!.MachineName);
        Assert.Equal("10.0.0.5", source.FirewallEvents[0].SourceIp);
        Assert.Same(source, SnapshotRedactor.Redact(source, RedactionOptions.None));
    }

    [Fact]
    public void DemoData_FillsTheReportSections()
    {
        var snapshot = Snapshot();
        snapshot.Policies = DemoDataFactory.DefenderPolicies();
        snapshot.DeviceControlEvents = DemoDataFactory.DeviceControlEvents();
        snapshot.FirewallEvents = DemoDataFactory.FirewallEvents();

        var html = new HtmlExportService().BuildHtml(snapshot, ExportSections.All);

        Assert.Equal(30, snapshot.DeviceControlEvents.Count);
        Assert.Contains("Device Control Events (30)", html);
        Assert.Contains($"Firewall Drops ({snapshot.FirewallEvents.Count})", html);
        Assert.Contains("Exclusion paths", html);
        Assert.All(snapshot.Policies, p => Assert.StartsWith("DEMO DATA", p.Description));
        Assert.Contains(snapshot.Policies, p => p.Severity == "Risk" && p.Exclusions is { Count: > 0 });
    }
}
