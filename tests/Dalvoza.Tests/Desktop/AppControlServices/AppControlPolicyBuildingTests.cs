using System.Xml.Linq;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.AppControlServices;

/// <summary>App Control policy building: assembly from a template, append, diff and merge, adding a rule to a deployed policy; Advanced Hunting query presets.</summary>
public sealed class AppControlPolicyBuildingTests : IDisposable
{
    private static readonly XNamespace Si = "urn:schemas-microsoft-com:sipolicy";
    private readonly string _dir = Directory.CreateTempSubdirectory("dalvoza-acp-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static string Sha(char c) => new(c, 64);

    private static AdvancedHuntingPolicyEvaluation HashEval(string file, string sha, string id) => new()
    {
        Event = new AdvancedHuntingEvent { FileName = file, SHA256 = sha, FolderPath = @"C:\Tools\" },
        Disposition = AppControlDisposition.WouldStillBlock,
        Recommendation = new AppControlRuleRecommendation
        {
            RuleType = AppControlRuleType.Hash,
            SuggestedXml = $"<Allow ID=\"{id}\" FriendlyName=\"{file}\" Hash=\"{sha}\" />"
        }
    };

    private static IEnumerable<string> ScenarioRefs(XDocument doc, int scenario) =>
        doc.Descendants(Si + "SigningScenario").Single(s => (string?)s.Attribute("Value") == scenario.ToString())
            .Descendants(Si + "FileRuleRef").Select(r => (string)r.Attribute("RuleID")!);

    [Fact]
    public void Assemble_builds_a_supplemental_from_the_embedded_template()
    {
        var signerWithoutRoot = new AdvancedHuntingPolicyEvaluation
        {
            Event = new AdvancedHuntingEvent { FileName = "odd.exe" },
            Recommendation = new AppControlRuleRecommendation
            {
                RuleType = AppControlRuleType.Publisher,
                SuggestedXml = "<Signer ID=\"ID_SIGNER_X\" Name=\"x\"><CertPublisher Value=\"x\" /></Signer>"
            }
        };
        var evaluations = new[] { HashEval("tool.exe", Sha('A'), "ID_ALLOW_A_1"), HashEval("tool.exe", Sha('A'), "ID_ALLOW_A_2"), signerWithoutRoot };

        var result = AppControlPolicyAssemblyService.Assemble(evaluations,
            AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.EmptySupplemental),
            "{11111111-2222-3333-4444-555555555555}", "Tools supplemental", "test");

        Assert.True(result.HasRules);
        Assert.Equal(1, result.RuleCount);                 // the duplicate hash is emitted once
        Assert.Equal(1, result.SkippedManualReview);       // a signer with no CertRoot is not deployable
        var doc = XDocument.Parse(result.PolicyXml);
        Assert.Equal("Supplemental Policy", (string?)doc.Root!.Attribute("PolicyType"));
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", doc.Root.Element(Si + "BasePolicyID")!.Value);
        Assert.Equal("Tools supplemental", doc.Descendants(Si + "String").First().Value);
        Assert.Equal(Sha('A'), (string?)doc.Descendants(Si + "Allow").Single().Attribute("Hash"));
        Assert.Equal(new[] { "ID_ALLOW_A_1" }, ScenarioRefs(doc, 12));
    }

    [Theory]
    [InlineData(AppControlPolicyTemplate.DefaultWindows)]
    [InlineData(AppControlPolicyTemplate.AllowMicrosoft)]
    [InlineData(AppControlPolicyTemplate.SignedAndReputable)]
    public void A_base_template_names_itself_as_its_own_base(AppControlPolicyTemplate template)
    {
        var result = AppControlPolicyAssemblyService.Assemble(new[] { HashEval("a.exe", Sha('B'), "ID_ALLOW_B") },
            AppControlPolicyTemplateInfo.For(template), "{99999999-0000-0000-0000-000000000000}", "Base", "");

        var root = XDocument.Parse(result.PolicyXml).Root!;
        Assert.Equal("Base Policy", (string?)root.Attribute("PolicyType"));
        Assert.Equal(root.Element(Si + "PolicyID")!.Value, root.Element(Si + "BasePolicyID")!.Value);
    }

    [Theory]
    [InlineData("Block events only", "| where ActionType in ('AppControlCodeIntegrityPolicyBlocked','AppControlCIScriptBlocked')")]
    [InlineData("Drivers only (.sys)", "| where FileName endswith '.sys'")]
    public void A_hunting_preset_filters_the_main_query_and_leaves_the_SignerInfo_block_as_written(string preset, string filter)
    {
        static string SignerInfo(string q) => q[q.IndexOf("let SignerInfo", StringComparison.Ordinal)..q.IndexOf("let CertInfo", StringComparison.Ordinal)];
        static string Main(string q) => q[q.LastIndexOf("\nDeviceEvents", StringComparison.Ordinal)..];
        var presets = new AdvancedHuntingViewModel().QueryPresets;

        var query = presets.Single(p => p.Name == preset).Build(30, 5000);

        Assert.Equal(SignerInfo(presets[0].Build(30, 5000)), SignerInfo(query));
        Assert.Contains(filter, Main(query));
    }

    [Fact]
    public void An_include_vendor_filter_keeps_a_vendor_picked_without_a_product()
    {
        var vm = new AdvancedHuntingViewModel();
        vm.VendorProducts.Clear();
        vm.VendorProducts.Add(new VendorProductEntry { PublisherName = "Contoso", ProductName = "Tools", IsSelected = true });
        vm.VendorProducts.Add(new VendorProductEntry { PublisherName = "Fabrikam", IsSelected = true });
        try
        {
            vm.IncludeVendorProductFilter = true;
            vm.ApplyVendorProductFilterToKql();

            Assert.Contains("| where (PublisherName in~ (@'Contoso') and ProductName in~ (@'Tools')) or PublisherName in~ (@'Fabrikam')", vm.KqlQuery);
        }
        finally { vm.IncludeVendorProductFilter = false; }
    }

    [Fact]
    public void AppendTo_skips_rules_already_present_and_raises_the_version()
    {
        var template = AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.DefaultWindows);
        var existing = AppControlPolicyAssemblyService.Assemble(new[] { HashEval("a.exe", Sha('A'), "ID_ALLOW_A") }, template, null, "P", "").PolicyXml;

        var again = AppControlPolicyAssemblyService.AppendTo(existing, new[] { HashEval("a.exe", Sha('A'), "ID_ALLOW_A") }, null);
        Assert.False(again.HasRules);
        Assert.Equal(1, again.AlreadyPresent);
        Assert.Contains("already", again.NothingAddedMessage("p.xml"));

        var added = AppControlPolicyAssemblyService.AppendTo(existing, new[] { HashEval("b.exe", Sha('C'), "ID_ALLOW_C") }, "added b");
        Assert.Equal(1, added.RuleCount);
        var doc = XDocument.Parse(added.PolicyXml);
        Assert.Equal("10.0.0.1", doc.Root!.Element(Si + "VersionEx")!.Value);
        Assert.Equal(2, doc.Descendants(Si + "Allow").Select(a => (string?)a.Attribute("ID")).Distinct().Count());

        Assert.Throws<InvalidOperationException>(() =>
            AppControlPolicyAssemblyService.AppendTo("<AppLockerPolicy />", new[] { HashEval("b.exe", Sha('C'), "ID_X") }, null));
    }

    [Fact]
    public async Task Diff_and_merge_two_policies_read_from_disk()
    {
        var template = AppControlPolicyTemplateInfo.For(AppControlPolicyTemplate.DefaultWindows);
        var one = Path.Combine(_dir, "one.xml");
        var two = Path.Combine(_dir, "two.xml");
        File.WriteAllText(one, AppControlPolicyAssemblyService.Assemble(
            new[] { HashEval("a.exe", Sha('A'), "ID_ALLOW_A"), HashEval("b.exe", Sha('B'), "ID_ALLOW_B") }, template, null, "One", "").PolicyXml);
        File.WriteAllText(two, AppControlPolicyAssemblyService.Assemble(
            new[] { HashEval("a.exe", Sha('A'), "ID_ALLOW_A"), HashEval("c.exe", Sha('C'), "ID_ALLOW_C") }, template, null, "Two", "").PolicyXml);
        var sources = new[] { new AppControlPolicySource { FilePath = one }, new AppControlPolicySource { FilePath = two } };
        await new AppControlPolicyComparerService().LoadPolicySourcesAsync(sources);

        var diff = PolicyDiffService.Compute(sources);
        var fileRules = diff.Entries.Where(e => e.Category == PolicyDiffService.DiffCategory.FileRule).ToList();
        Assert.Equal(3, fileRules.Count);
        Assert.Single(fileRules, e => e.Kind == PolicyDiffService.DiffKind.InAll);
        Assert.Equal(2, fileRules.Count(e => e.Kind == PolicyDiffService.DiffKind.OnlyInOne));

        // A signer limited to an EKU carries that EKU's definition into the merge.
        sources[1].PolicyObject!.EKUs.Add(new Eku { ID = "ID_EKU_STORE", Value = "010a2b0601040182374c0301" });
        sources[1].PolicyObject!.Signers.Add(new Signer { ID = "ID_SIGNER_STORE", Name = "Store", CertRoot = new CertRoot { Type = "Wellknown", Value = "06" },
            CertEKUs = { new CertEKU { ID = "ID_EKU_STORE" } } });

        var merged = Path.Combine(_dir, "merged.xml");
        var result = PolicyDiffService.Merge(sources, merged, policyName: "Merged");
        Assert.True(result.Success, result.Error);
        Assert.Equal(3, result.FileRuleCount);
        var doc = XDocument.Load(merged);
        Assert.Equal(new[] { Sha('A'), Sha('B'), Sha('C') },
            doc.Descendants(Si + "Allow").Select(a => (string)a.Attribute("Hash")!).OrderBy(h => h));
        Assert.Equal("010a2b0601040182374c0301", (string?)doc.Descendants(Si + "EKU").Single(e => (string?)e.Attribute("ID") == "ID_EKU_STORE").Attribute("Value"));

        Assert.False(PolicyDiffService.Merge(sources.Take(1), merged).Success);
    }

    [Fact]
    public void AddRule_puts_each_level_in_the_chosen_scenario()
    {
        var template = AppControlPolicyTemplateService.ReadTemplate(AppControlPolicyTemplate.DefaultWindows);
        var target = new AdvancedHuntingEvent
        {
            FileName = "drv.sys", SHA256 = Sha('D'), FolderPath = @"C:\Drivers",
            IssuerTBSHash = Sha('E'), PublisherName = "Contoso", IssuerName = "Contoso CA", FileVersion = "2.0.0.0"
        };
        Assert.Equal(RuleScenario.Ape, LocalPolicyRuleService.InferScenarioFor(target));

        var user = RuleCustomisation.None;
        var hash = LocalPolicyRuleService.AddRule(template, target, LocalRuleLevel.Hash, LocalRuleAction.Allow, user);
        Assert.True(hash.Success, hash.Message);
        var hashDoc = XDocument.Parse(hash.PolicyXml!);
        Assert.Contains(hash.RuleId, ScenarioRefs(hashDoc, 12));
        Assert.Equal("10.0.0.1", hashDoc.Root!.Element(Si + "VersionEx")!.Value);

        var kernel = new RuleCustomisation(null, "1.5.0.0", null, LocalPolicyRuleService.InferScenarioFor(target), null);
        var deny = LocalPolicyRuleService.AddRule(template, target, LocalRuleLevel.FilePublisher, LocalRuleAction.Deny, kernel);
        Assert.True(deny.Success, deny.Message);
        var denyDoc = XDocument.Parse(deny.PolicyXml!);
        var kmci = denyDoc.Descendants(Si + "SigningScenario").Single(s => (string?)s.Attribute("Value") == "131");
        Assert.Equal(deny.RuleId, (string?)kmci.Descendants(Si + "DeniedSigner").Single().Attribute("SignerId"));
        var attrib = denyDoc.Descendants(Si + "FileAttrib").Single();
        Assert.Equal(("drv.sys", "1.5.0.0"), ((string)attrib.Attribute("FileName")!, (string)attrib.Attribute("MinimumFileVersion")!));

        var unsigned = new AdvancedHuntingEvent { FileName = "x.exe", SHA256 = Sha('F') };
        Assert.False(LocalPolicyRuleService.AddRule(template, unsigned, LocalRuleLevel.Publisher, LocalRuleAction.Allow, user).Success);
        Assert.False(LocalPolicyRuleService.AddRule("<AppLockerPolicy />", target, LocalRuleLevel.Hash, LocalRuleAction.Allow, user).Success);
    }
}
