using System.IO.Compression;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.Services;

public class TriageReportTests
{
    private static string AnalyzerZip(string dir)
    {
        var zipPath = Path.Combine(dir, $"MDEClientAnalyzerResult-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("MDEClientAnalyzer.xml").Open());
        w.Write("""<Results><Finding severity="Red" title="Sensor service stopped"><Detail>MsSense is not running.</Detail></Finding></Results>""");
        return zipPath;
    }

    [Fact]
    public async Task TriageReport_CarriesTheLoadedSupportBundleAndStatus()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalvoza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var vm = new MainViewModel(false);
            // Nothing can be read from this machine; every page source reports its own failure.
            await vm.RefreshDataAsync();
            await vm.LoadMdeAnalyzerZipAsync(AnalyzerZip(dir));
            Assert.Contains(vm.MpSupportIssues, i => i.Title == "Sensor service stopped" && i.Severity == MpSupportIssueSeverity.Error);
            Assert.Contains(vm.SupportBundleVm.MpSupportFiles, f => f.RelativePath == "MDEClientAnalyzer.xml");

            var md = Path.Combine(dir, "triage.md");
            var mdResult = await MdeTriageReportService.ExportMarkdownAsync(vm, md, CancellationToken.None);
            Assert.True(mdResult.Success, mdResult.Error);
            var text = File.ReadAllText(md);
            Assert.StartsWith("# MDE Triage Report", text);
            Assert.Contains("## Support Bundle Findings", text);
            Assert.Contains("Sensor service stopped", text);

            var html = Path.Combine(dir, "triage.html");
            var htmlResult = await MdeTriageReportService.ExportHtmlAsync(vm, html, CancellationToken.None);
            Assert.True(htmlResult.Success, htmlResult.Error);
            var page = File.ReadAllText(html);
            Assert.Contains("<title>MDE Triage Report - ", page);
            Assert.Contains("Sensor service stopped", page);

            // A path that cannot be written is a failed result, not an exception.
            var bad = await MdeTriageReportService.ExportMarkdownAsync(vm, Path.Combine(dir, "missing", "x.md"), CancellationToken.None);
            Assert.False(bad.Success);
            Assert.NotNull(bad.Error);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ReportExport_WritesTheChosenFormatsForTheViewModel()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalvoza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var vm = new MainViewModel(false);
            vm.LoadDemoData();
            var options = ExportOptions.Default;
            options.Format = ExportFormat.Pdf | ExportFormat.Html;
            options.IncludeJsonSnapshot = true;
            options.Redaction = RedactionOptions.MachineName;

            var result = await vm.ExportReportAsync(options, Path.Combine(dir, "report"));

            Assert.True(result.Success, result.Error);
            Assert.Equal(result.PdfPath, result.PrimaryPath);
            Assert.True(File.Exists(result.PdfPath) && File.Exists(result.HtmlPath) && File.Exists(result.JsonPath));
            var html = File.ReadAllText(result.HtmlPath!);
            Assert.Contains("Device Control Events (30)", html);
            Assert.DoesNotContain("DEMO-WORKSTATION", html);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Overview_IsBuiltFromTheLoadedPagesAndTheOverviewReads()
    {
        var vm = new MainViewModel(false);
        vm.LoadDemoData();

        await vm.LoadOverviewAsync();

        var overview = vm.Overview!;
        // Nothing is read from this machine, so protection state stays unread rather than off.
        Assert.NotEqual("Protection off", overview.Antivirus.Value);
        Assert.Contains(overview.Findings, f => f.ActionTarget == "DCEvents" && f.Title.EndsWith("Device Control denials"));
        Assert.Contains(overview.Findings, f => f.ActionTarget == "WfpEvents");
        Assert.Equal($"{overview.Findings.Count} to review", overview.FindingsCard.Value);
    }
}
