using System.Xml.Linq;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.AppControlServices;

/// <summary>AppLocker to App Control migration: parse, give a publisher rule its signer, build the policy and report.</summary>
public sealed class AppLockerMigrationTests
{
    private static readonly XNamespace Si = "urn:schemas-microsoft-com:sipolicy";
    private static readonly string Tbs = new('E', 64);

    private const string Policy = """
        <AppLockerPolicy Version="1">
          <RuleCollection Type="Exe" EnforcementMode="Enabled">
            <FilePathRule Id="1" Name="Contoso tools" Description="" UserOrGroupSid="S-1-1-0" Action="Allow">
              <Conditions><FilePathCondition Path="%PROGRAMFILES%\Contoso\*" /></Conditions>
            </FilePathRule>
            <FilePublisherRule Id="2" Name="Contoso signed" Description="" UserOrGroupSid="S-1-1-0" Action="Allow">
              <Conditions><FilePublisherCondition PublisherName="O=CONTOSO LTD, L=SEATTLE, S=WASHINGTON, C=US" ProductName="CONTOSO SUITE" BinaryName="*">
                <BinaryVersionRange LowSection="1.0.0.0" HighSection="*" /></FilePublisherCondition></Conditions>
            </FilePublisherRule>
            <FileHashRule Id="3" Name="Old tool" Description="" UserOrGroupSid="S-1-1-0" Action="Deny">
              <Conditions><FileHashCondition><FileHash Type="SHA256" Data="0xABCDEF0123" SourceFileName="old.exe" SourceFileLength="10" /></FileHashCondition></Conditions>
            </FileHashRule>
            <FilePathRule Id="4" Name="Admins" Description="" UserOrGroupSid="S-1-5-32-544" Action="Allow">
              <Conditions><FilePathCondition Path="*" /></Conditions>
            </FilePathRule>
          </RuleCollection>
        </AppLockerPolicy>
        """;

    [Fact]
    public void Parse_apply_signer_and_build_the_policy()
    {
        var import = AppLockerMigrationService.Parse(Policy);
        Assert.Null(import.Error);
        Assert.True(import.AnyEnforced);
        var byName = import.Rules.ToDictionary(r => r.Name);
        Assert.Equal(AppLockerConversion.Ready, byName["Contoso tools"].Conversion);
        Assert.Equal(AppLockerConversion.NeedsSigner, byName["Contoso signed"].Conversion);
        Assert.Equal(AppLockerConversion.Ready, byName["Old tool"].Conversion);
        Assert.NotEqual(AppLockerConversion.Ready, byName["Admins"].Conversion);
        Assert.Contains("Administrators", byName["Admins"].AppliesTo);

        AppLockerSignerResolver.ApplySigner(byName["Contoso signed"], "Contoso Ltd", Tbs, "Contoso Code Signing CA", "from test");
        Assert.Equal(AppLockerConversion.Ready, byName["Contoso signed"].Conversion);

        var (xml, count) = AppLockerMigrationService.BuildPolicy(import, "Migrated");
        Assert.Equal(3, count);
        var doc = XDocument.Parse(xml);
        Assert.Contains(doc.Descendants(Si + "Allow"), a => ((string?)a.Attribute("FilePath"))?.EndsWith(@"\Contoso\*") == true);
        Assert.Equal("ABCDEF0123", (string?)doc.Descendants(Si + "Deny").Single().Attribute("Hash"));
        // The base template brings its own signers; the migrated one is the signer scoped to a file attribute.
        var signer = doc.Descendants(Si + "Signer").Single(s => s.Element(Si + "FileAttribRef") is not null);
        Assert.Equal(Tbs, (string?)signer.Element(Si + "CertRoot")!.Attribute("Value"));
        var attribId = (string?)signer.Element(Si + "FileAttribRef")!.Attribute("RuleID");
        var attrib = doc.Descendants(Si + "FileAttrib").Single(a => (string?)a.Attribute("ID") == attribId);
        Assert.Equal(("CONTOSO SUITE", "1.0.0.0"), ((string)attrib.Attribute("ProductName")!, (string)attrib.Attribute("MinimumFileVersion")!));
        Assert.Contains(signer.Attribute("ID")!.Value, doc.Descendants(Si + "AllowedSigner").Select(s => (string)s.Attribute("SignerId")!));

        var report = AppLockerMigrationService.BuildReport(import);
        Assert.Contains("Contoso signed", report);
        Assert.Contains("starts in audit", report);
    }

    [Theory]
    [InlineData("<NotAppLocker />", "not an AppLocker policy")]
    [InlineData("<AppLockerPolicy", "not valid XML")]
    [InlineData("", "No AppLocker policy")]
    public void Parse_reports_input_it_cannot_use(string xml, string error) =>
        Assert.Contains(error, AppLockerMigrationService.Parse(xml).Error);

    [Theory]
    [InlineData("O=CONTOSO LTD, L=SEATTLE, C=US", "CONTOSO LTD")]
    [InlineData("O=\"FABRIKAM, \"\"WEST\"\" INC\", C=US", "FABRIKAM, \"WEST\" INC")]
    [InlineData("CN=Nobody", "")]
    public void Organization_is_the_O_part_of_the_publisher(string publisher, string org) =>
        Assert.Equal(org, AppLockerSignerResolver.Organization(publisher));
}
