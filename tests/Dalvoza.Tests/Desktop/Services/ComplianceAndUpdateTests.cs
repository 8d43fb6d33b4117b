using System.Security.Cryptography;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.Services;

public class ComplianceAndUpdateTests
{
    // Here no registry hive can be opened, so every STIG value reads as missing: the rules still
    // run and decide what a missing value means.

    [Fact]
    public void FirewallStig_EvaluatesEveryRuleAndMarksDomainRulesNotApplicableOffDomain()
    {
        var items = DefenderFirewallStigComplianceService.Evaluate(false, true, null, out _, out _).ToList();

        Assert.Equal(21, items.Count);
        Assert.All(items, i => Assert.True(i.IsStig));
        var domainEnabled = items.Single(i => i.StigId == "V-241989");
        Assert.Equal(("NA", true, "N/A"), (domainEnabled.RequiredDisplay, domainEnabled.Compliant, domainEnabled.CompliantDisplay));
        var privateEnabled = items.Single(i => i.StigId == "V-241990");
        Assert.Equal(("<missing>", false, "Finding"), (privateEnabled.CurrentDisplay, privateEnabled.Compliant, privateEnabled.CompliantDisplay));
        Assert.Equal(">=16384", items.Single(i => i.StigId == "V-241999").RequiredDisplay);
        Assert.True(items.Single(i => i.StigId == "V-242009").Compliant);
    }

    [Fact]
    public void FirewallStig_DomainJoinedMachineIsHeldToTheDomainRules()
    {
        var items = DefenderFirewallStigComplianceService.Evaluate(true, true).ToList();
        Assert.All(items.Where(i => i.StigId is "V-241989" or "V-241992" or "V-241993" or "V-241994"),
            i => Assert.Equal("Finding", i.CompliantDisplay));
    }

    [Fact]
    public void AvStig_MissingValuesAreFindingsUnlessTheRuleAllowsAbsence()
    {
        var items = DefenderAvStigComplianceService.Evaluate(null, out _, out _).ToList();

        Assert.NotEmpty(items);
        Assert.All(items, i => Assert.StartsWith("(AV STIG) " + i.StigId, i.Name));
        var pua = items.Single(i => i.StigId == "V-213426");
        Assert.Equal(("PUAProtection=<missing>", false, "Finding"), (pua.CurrentDisplay, pua.Compliant, pua.CompliantDisplay));
        // Routine remediation may be absent: absence is the compliant default.
        Assert.True(items.Single(i => i.StigId == "V-213427").Compliant);
    }

    [Fact]
    public void UpdateManifest_OffersANewerReleaseAndVerifiesTheDownload()
    {
        var manifest = ReleaseManifest.TryParse("""
            {"version":"99.1.0","client":{"file":"Dalvoza.msi","url":"https://updates.contoso.test/Dalvoza.msi","size":3,"sha256":"X"}}
            """);
        Assert.NotNull(manifest);
        Assert.True(manifest!.IsNewerThan("1.2.3"));
        Assert.False(manifest.IsNewerThan("99.1.0"));
        Assert.Equal("Dalvoza.msi", manifest.Client!.File);

        var manifestUrl = "https://updates.contoso.test/releases/latest.json";
        Assert.True(ReleaseManifest.IsTrustedUrl(manifest.Client.Url, manifestUrl));
        Assert.False(ReleaseManifest.IsTrustedUrl("http://updates.contoso.test/Dalvoza.msi", manifestUrl));
        Assert.False(ReleaseManifest.IsTrustedUrl("https://evil.test/Dalvoza.msi", manifestUrl));

        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            var hash = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
            Assert.True(ReleaseManifest.HashMatches(file, hash.ToLowerInvariant()));
            Assert.False(ReleaseManifest.HashMatches(file, "00"));
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("""{"version":"latest"}""")]
    public void UpdateManifest_UnreadableManifestIsNull(string json)
        => Assert.Null(ReleaseManifest.TryParse(json));
}
