using System.Xml.Linq;
using Dalvoza.Tests.Desktop.AppControl;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class BlockApplicationsViewModelTests
{
    private static readonly XNamespace Si = "urn:schemas-microsoft-com:sipolicy";

    private static IEnumerable<string> Refs(XDocument doc, string scenario) =>
        doc.Descendants(Si + "SigningScenario").Single(s => (string?)s.Attribute("Value") == scenario)
            .Descendants(Si + "FileRuleRef").Select(r => (string)r.Attribute("RuleID")!);

    [Fact]
    public void Generated_deny_policy_denies_the_chosen_application_and_lets_everything_else_run()
    {
        var vm = new BlockApplicationsViewModel();
        vm.Load(AppControlCoreTests.Evaluations().Select(e => e.Event), isSample: false);
        vm.SelectedApplication = vm.Applications.Single(a => a.Representative.FileName == "tool.exe");
        Assert.NotNull(vm.Recommendation!.Recommended);

        vm.GeneratePolicy();

        var doc = XDocument.Parse(vm.GeneratedPolicyXml);
        var denyIds = doc.Descendants(Si + "Deny").Select(d => (string)d.Attribute("ID")!).ToList();
        Assert.NotEmpty(denyIds);
        Assert.Equal("*", (string?)doc.Descendants(Si + "Allow").Single().Attribute("FileName"));
        // User-mode target: its denies and the allow-everything rule in UMCI, only the latter in KMCI.
        Assert.Equal(denyIds.Append(BlockApplicationsViewModel.AllowAllRuleId).Order(), Refs(doc, "12").Order());
        Assert.Equal(new[] { BlockApplicationsViewModel.AllowAllRuleId }, Refs(doc, "131"));
        Assert.Equal(doc.Root!.Element(Si + "PolicyID")!.Value, doc.Root.Element(Si + "BasePolicyID")!.Value);

        // Choosing another application drops the policy generated for the last one.
        vm.SelectedApplication = vm.Applications.First(a => a.Representative.FileName != "tool.exe");
        Assert.Equal("", vm.GeneratedPolicyXml);
    }
}
