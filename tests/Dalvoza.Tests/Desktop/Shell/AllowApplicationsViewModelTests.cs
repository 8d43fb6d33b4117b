using System.Xml.Linq;
using Dalvoza.Tests.Desktop.AppControl;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class AllowApplicationsViewModelTests
{
    private static readonly XNamespace Si = "urn:schemas-microsoft-com:sipolicy";

    [Theory]
    [InlineData("5d2f1a3c-0000-4000-8000-00000000beef", "{5D2F1A3C-0000-4000-8000-00000000BEEF}")]
    [InlineData(null, AdvancedHuntingViewModel.AllowAllBasePolicyId)]
    public void Generated_allow_policy_supplements_the_policy_that_blocked_the_application(string? blockingPolicy, string expectedBase)
    {
        var events = AppControlCoreTests.Evaluations().Select(e => e.Event).ToList();
        events.ForEach(e => e.PolicyId = blockingPolicy);
        var vm = new AllowApplicationsViewModel();
        vm.Load(events, withDemoFlag: false);
        vm.SelectedApplication = vm.Applications.Single(a => a.Representative.FileName == "app.exe");

        vm.GeneratePolicy();

        var doc = XDocument.Parse(vm.GeneratedPolicyXml);
        Assert.Equal("Supplemental Policy", (string?)doc.Root!.Attribute("PolicyType"));
        Assert.Equal(expectedBase, doc.Root.Element(Si + "BasePolicyID")!.Value);
        // The signed application is allowed through its signer, referenced from user mode.
        var signerIds = doc.Descendants(Si + "Signer").Select(s => (string)s.Attribute("ID")!).ToList();
        Assert.NotEmpty(signerIds);
        var umci = doc.Descendants(Si + "SigningScenario").Single(s => (string?)s.Attribute("Value") == "12");
        Assert.Equal(signerIds, umci.Descendants(Si + "AllowedSigner").Select(a => (string)a.Attribute("SignerId")!));
        Assert.Contains(blockingPolicy is null ? "REPLACE" : expectedBase, vm.Status);
    }
}
