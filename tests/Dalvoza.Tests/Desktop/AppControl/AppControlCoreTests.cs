using Dalvoza.Decisions;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.AppControl;

public class AppControlCoreTests
{
    internal const string IssuerTbs = "AABBCCDDEEFF00112233445566778899AABBCCDDEEFF00112233445566778899";
    internal const string DeniedHash = "1111111111111111111111111111111111111111111111111111111111111111";
    private const string BaseId = "{A244370E-44C9-4C06-B551-F6016E563076}";
    private const string SuppId = "{B1C2D3E4-0000-4000-8000-000000000001}";

    /// <summary>A supplemental policy in the layout Windows writes: a path allow, a hash deny and a file-publisher signer.</summary>
    internal static string SupplementalXml(string basePolicyId = BaseId) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <SiPolicy xmlns="urn:schemas-microsoft-com:sipolicy" PolicyType="Supplemental Policy">
          <VersionEx>10.0.0.1</VersionEx>
          <PolicyID>{SuppId}</PolicyID>
          <BasePolicyID>{basePolicyId}</BasePolicyID>
          <PlatformID>{"{2E07F7E4-194C-4D20-B7C9-6F44A6C5A234}"}</PlatformID>
          <Rules><Rule><Option>Enabled:UMCI</Option></Rule></Rules>
          <FileRules>
            <Allow ID="ID_ALLOW_TOOLS" FriendlyName="Tools" FilePath="%OSDRIVE%\Tools\*" />
            <Deny ID="ID_DENY_BAD" FriendlyName="Bad build" Hash="{DeniedHash}" />
            <FileAttrib ID="ID_FA_APP" FriendlyName="app" FileName="app.exe" MinimumFileVersion="2.0.0.0" />
          </FileRules>
          <Signers>
            <Signer ID="ID_SIGNER_CONTOSO" Name="Contoso CA">
              <CertRoot Type="TBS" Value="{IssuerTbs}" />
              <CertPublisher Value="Contoso Ltd" />
              <FileAttribRef RuleID="ID_FA_APP" />
            </Signer>
          </Signers>
          <SigningScenarios>
            <SigningScenario Value="12" ID="ID_SIGNINGSCENARIO_UMCI" FriendlyName="User mode">
              <ProductSigners>
                <AllowedSigners><AllowedSigner SignerId="ID_SIGNER_CONTOSO" /></AllowedSigners>
                <FileRulesRef><FileRuleRef RuleID="ID_ALLOW_TOOLS" /><FileRuleRef RuleID="ID_DENY_BAD" /></FileRulesRef>
              </ProductSigners>
            </SigningScenario>
          </SigningScenarios>
          <Settings>
            <Setting Provider="PolicyInfo" Key="Information" ValueName="Name"><Value><String>Contoso tools</String></Value></Setting>
          </Settings>
        </SiPolicy>
        """;

    internal static AdvancedHuntingEvent Event(string file, string folder, string? publisher = null, string? version = "1.0.0.0",
        string? sha256 = null, long devices = 1, string? product = null) => new()
    {
        ActionType = "AppControlCodeIntegrityPolicyBlocked",
        FileName = file,
        OriginalFileName = file,
        FolderPath = folder,
        FileVersion = version,
        SHA256 = sha256 ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder + file))),
        PublisherName = publisher,
        IssuerName = publisher is null ? null : "Contoso CA",
        IssuerTBSHash = publisher is null ? null : IssuerTbs,
        ProductName = product,
        DeviceId = "dev-" + file,
        DeviceName = "PC-" + file,
        DeviceCount = devices,
        EventCount = devices,
        Timestamp = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc),
    };

    [Fact]
    public void PolicySetAnalyzer_reports_a_supplemental_whose_base_is_missing()
    {
        var report = PolicySetAnalyzer.Analyze(new[] { new PolicySetInput("supp.xml", SupplementalXml()) });

        Assert.Single(report.Policies);
        Assert.Equal("Contoso tools", report.Policies[0].FriendlyName);
        Assert.Contains(report.Findings, f => f.Id == "supp-missing-base" && f.Severity == PolicyFindingSeverity.Problem);
        Assert.False(string.IsNullOrWhiteSpace(report.ToText()));
    }

    [Fact]
    public async Task Comparer_evaluates_events_against_a_loaded_XML_policy_and_recommends_rules()
    {
        var dir = Directory.CreateTempSubdirectory("dalvoza-policies");
        try
        {
            File.WriteAllText(Path.Combine(dir.FullName, "supp.xml"), SupplementalXml());
            File.WriteAllText(Path.Combine(dir.FullName, "notes.txt"), "not a policy");
            var comparer = new AppControlPolicyComparerService();
            var sources = comparer.EnumeratePolicyFiles(dir.FullName, recursive: false).ToList();
            await comparer.LoadPolicySourcesAsync(sources);

            var source = Assert.Single(sources);
            Assert.Equal("Loaded", source.Status);
            Assert.Equal(SuppId, source.PolicyId);
            Assert.Equal("Contoso tools", source.FriendlyName);

            var events = new[]
            {
                Event("tool.exe", @"\Device\HarddiskVolume3\Tools\"),                        // path allow
                Event("app.exe", @"C:\Program Files\App\", "Contoso Ltd", "2.5.0.0"),        // signer + FileAttrib
                Event("app.exe", @"C:\Program Files\App\", "Contoso Ltd", "1.0.0.0"),        // below the minimum version
                Event("tool.exe", @"C:\Tools\", sha256: DeniedHash),                         // hash deny beats the path allow
                Event("other.exe", @"C:\Users\ann\AppData\Local\Other\"),                   // nothing matches
            };
            var levels = new[] { AppControlFileRuleLevel.FilePublisher, AppControlFileRuleLevel.Hash };
            var results = comparer.Evaluate(events, sources, levels);

            Assert.Equal(new[]
            {
                AppControlDisposition.AllowedBySelectedPolicy, AppControlDisposition.AllowedBySelectedPolicy,
                AppControlDisposition.WouldStillBlock, AppControlDisposition.DeniedBySelectedPolicy, AppControlDisposition.WouldStillBlock,
            }, results.Select(r => r.Disposition));
            Assert.Equal(source.FilePath, results[0].MatchedBy.Single().PolicyFile);
            Assert.Equal("Contoso tools", results[1].MatchedPolicy);

            // Signed file: file-publisher rule; unsigned file: falls through to a hash rule.
            Assert.Equal(AppControlRuleType.Publisher, results[2].Recommendation!.RuleType);
            Assert.Contains($"<CertRoot Type=\"TBS\" Value=\"{IssuerTbs}\"", results[2].Recommendation!.SuggestedXml);
            Assert.Contains("FileName=\"app.exe\" MinimumFileVersion=\"1.0.0.0\"", results[2].Recommendation!.SuggestedXml);
            Assert.Equal(AppControlRuleType.Hash, results[4].Recommendation!.RuleType);

            // No selected policy: nothing to compare against.
            source.IsSelected = false;
            Assert.All(comparer.Evaluate(events, sources, levels), r => Assert.Equal(AppControlDisposition.NoPolicies, r.Disposition));
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public async Task A_file_attribute_deny_built_from_an_event_denies_that_file_at_every_version()
    {
        var target = Event("bad.exe", @"C:\Users\ann\Downloads\", version: "3.1.0.0");
        var deny = Intelligence.DenyRuleBuilder.BuildFileAttributeDenyXml(target);
        var id = System.Text.RegularExpressions.Regex.Match(deny, "<Deny ID=\"([^\"]+)\"").Groups[1].Value;
        var xml = SupplementalXml()
            .Replace("<FileRules>", "<FileRules>" + deny)
            .Replace("<FileRuleRef RuleID=\"ID_DENY_BAD\" />", $"<FileRuleRef RuleID=\"ID_DENY_BAD\" /><FileRuleRef RuleID=\"{id}\" />");
        var dir = Directory.CreateTempSubdirectory("dalvoza-deny");
        try
        {
            File.WriteAllText(Path.Combine(dir.FullName, "deny.xml"), xml);
            var comparer = new AppControlPolicyComparerService();
            var sources = comparer.EnumeratePolicyFiles(dir.FullName, recursive: false).ToList();
            await comparer.LoadPolicySourcesAsync(sources);

            var result = Assert.Single(comparer.Evaluate(new[] { target }, sources, new[] { AppControlFileRuleLevel.Hash }));
            Assert.Equal(AppControlDisposition.DeniedBySelectedPolicy, result.Disposition);
        }
        finally { dir.Delete(recursive: true); }
    }

    [Theory]
    [InlineData(@"\Device\HarddiskVolume4\Users\ann\AppData\Local\App", true, false, @"%OSDRIVE%\Users\*\AppData\Local\App")]
    [InlineData(@"C:\Program Files\Contoso\", false, true, @"%OSDRIVE%\Program Files\Contoso")]
    [InlineData(@"C:\Windows\System32\drivers", false, true, @"%SYSTEM32%\drivers")]
    [InlineData(@"C:\Windows\Temp\x", true, false, @"%WINDIR%\Temp\x")]
    [InlineData(@"D:\Apps\Tool", false, false, @"D:\Apps\Tool")]
    public void Comparer_path_rules(string folder, bool userWritable, bool adminOnly, string portable)
    {
        Assert.Equal(userWritable, AppControlPolicyComparerService.IsUserWritablePath(folder));
        Assert.Equal(adminOnly, AppControlPolicyComparerService.IsAdminOnlyPath(folder));
        Assert.Equal(portable, AppControlPolicyComparerService.BuildFleetPortableFilePath(folder));
    }

    [Fact]
    public void RecommendRule_without_usable_data_asks_for_manual_review()
    {
        var ev = new AdvancedHuntingEvent { FileName = "x.exe" };
        var rec = AppControlPolicyComparerService.RecommendRule(ev, new[] { AppControlFileRuleLevel.Publisher, AppControlFileRuleLevel.Hash });
        Assert.Equal(AppControlRuleType.ManualReview, rec.RuleType);
        Assert.Equal("", rec.SuggestedXml);
    }

    [Fact]
    public void LocalAggregator_collapses_rows_to_the_publisher()
    {
        var rows = new[]
        {
            Event("a.exe", @"C:\Program Files\A\", "Contoso Ltd", devices: 2),
            Event("b.exe", @"C:\Program Files\B\", "contoso ltd", devices: 3),
            Event("c.exe", @"C:\Tools\"),
        };

        var byPublisher = AppControlLocalAggregator.Aggregate(rows, AppControlAggregationLevel.Publisher);
        var byFile = AppControlLocalAggregator.Aggregate(rows, AppControlAggregationLevel.FileAndPath);

        Assert.Equal(2, byPublisher.Count);
        Assert.Equal(3, byFile.Count);
        Assert.True(AppControlLocalAggregator.CanDeriveLocally(AppControlAggregationLevel.FileAndPath, AppControlAggregationLevel.Publisher));
        Assert.False(AppControlLocalAggregator.CanDeriveLocally(AppControlAggregationLevel.Publisher, AppControlAggregationLevel.Hash));
    }

    internal static List<AdvancedHuntingPolicyEvaluation> Evaluations() =>
        new[]
        {
            Event("app.exe", @"C:\Program Files\App\", "Contoso Ltd", devices: 4, product: "Contoso App"),
            Event("helper.dll", @"C:\Program Files\App\", "Contoso Ltd", devices: 4, product: "Contoso App"),
            Event("tool.exe", @"C:\Users\ann\Downloads\", devices: 1),
            Event("agent.sys", @"C:\Windows\System32\drivers\", "Contoso Ltd", devices: 9, product: "Contoso Agent"),
        }.Select((e, i) => new AdvancedHuntingPolicyEvaluation
        {
            Event = e,
            Disposition = i == 1 ? AppControlDisposition.AllowedBySelectedPolicy : AppControlDisposition.WouldStillBlock,
            Recommendation = AppControlPolicyComparerService.RecommendRule(e, null),
        }).ToList();

    [Fact]
    public void Inventory_is_built_and_exported_as_CSV_and_JSON()
    {
        var inventory = AppControlInventoryService.Build(Evaluations());
        Assert.Equal(4, inventory.Applications.Count);
        Assert.Contains(inventory.Applications, a => a.HasUserWritablePath && !a.IsSigned);

        var dir = Directory.CreateTempSubdirectory("dalvoza-inventory");
        try
        {
            var csv = Path.Combine(dir.FullName, "apps.csv");
            var json = Path.Combine(dir.FullName, "inventory.json");
            AppControlInventoryService.WriteApplicationInventoryCsv(csv, inventory);
            AppControlInventoryService.WriteInventoryJson(json, inventory);
            var lines = File.ReadAllLines(csv);
            Assert.Equal(5, lines.Length);
            Assert.Contains("tool.exe", File.ReadAllText(csv));
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(json));
            Assert.Equal(System.Text.Json.JsonValueKind.Object, doc.RootElement.ValueKind);
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public void Rollout_readiness_scores_the_inventory_and_writes_a_Markdown_report()
    {
        var assessment = AppControlRolloutReadinessService.Assess(AppControlInventoryService.Build(Evaluations()));
        Assert.InRange(assessment.Score, 0, 100);
        var markdown = AppControlRolloutReadinessService.BuildMarkdownReport(assessment);
        Assert.StartsWith("#", markdown.TrimStart());
        Assert.Contains(assessment.Score.ToString(), markdown);
    }

    [Fact]
    public void Application_grouper_groups_files_of_one_application()
    {
        var groups = AdvancedHuntingApplicationGrouper.Build(Evaluations());
        var app = Assert.Single(groups, g => g.Files.Any(f => f.FileName == "helper.dll"));
        Assert.Equal(2, app.FileCount);
        Assert.Equal(1, app.WouldStillBlockCount);
        Assert.Equal(1, app.AllowedCount);
        Assert.Equal("Yes", app.Files[0].AdminFolder);
    }

    [Fact]
    public void RuleLevelAdvisor_recommends_file_publisher_for_a_signed_file_and_hash_for_an_unsigned_one()
    {
        var signed = RuleLevelAdvisor.Describe(Event("app.exe", @"C:\Program Files\App\", "Contoso Ltd"));
        var unsigned = RuleLevelAdvisor.Describe(Event("tool.exe", @"C:\Users\ann\Downloads\"));

        Assert.Equal(LocalRuleLevel.FilePublisher, signed.Single(o => o.IsRecommended).Level);
        Assert.Equal(LocalRuleLevel.Hash, unsigned.Single(o => o.IsRecommended).Level);
        Assert.False(unsigned.Single(o => o.Level == LocalRuleLevel.Publisher).IsAvailable);
    }

    [Fact]
    public void AppControlEvent_reads_audit_fields_from_event_XML()
    {
        var ev = new AppControlEvent
        {
            Id = 3076,
            Xml = """
                <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
                  <EventData>
                    <Data Name="File Name">C:\Tools\tool.exe</Data>
                    <Data Name="Process Name">C:\Windows\explorer.exe</Data>
                    <Data Name="PolicyName">Contoso tools</Data>
                    <Data Name="FileVersion">1.2.3.4</Data>
                  </EventData>
                </Event>
                """,
        };

        ev.PopulateAuditFieldsFromXml();

        Assert.Equal(@"C:\Tools\tool.exe", ev.AuditFileName);
        Assert.Equal(@"C:\Windows\explorer.exe", ev.AuditProcessName);
        Assert.Equal("Contoso tools", ev.AuditPolicyName);
        Assert.Equal("1.2.3.4", ev.AuditFileVersion);
    }

    [Fact]
    public void Binary_policy_conversion_reports_that_it_cannot_parse_here()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dalvoza-{Guid.NewGuid():N}.cip");
        File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
        try
        {
            var result = new WdacPolicyConversionService().Convert(path);
            Assert.StartsWith("Error: ", result.Status);
            Assert.Null(result.PolicyObject);
            Assert.False(result.IsSigned);

            var problem = Assert.Single(WdacPolicyConversionService.FindProblems(new[] { result }));
            Assert.StartsWith("Error: ", problem.Reason);
        }
        finally { File.Delete(path); }
    }
}
