using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.Tests.Desktop.AppControlServices;

/// <summary>File scan against a policy, local file verification, firewall migration export, machine lists.</summary>
public sealed class FileAndFirewallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalvoza-scan-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task Scanned_files_are_judged_against_a_policy_loaded_from_disk()
    {
        var allowed = Write("allowed.ps1", "Write-Output 'allowed'");
        var other = Write("other.ps1", "Write-Output 'other'");
        var template = AppControlPolicyTemplateService.ReadTemplate(AppControlPolicyTemplate.DefaultWindows);
        var rule = LocalPolicyRuleService.AddRule(template, new AdvancedHuntingEvent { FileName = "allowed.ps1", SHA256 = Sha256Of(allowed) },
            LocalRuleLevel.Hash, LocalRuleAction.Allow, RuleCustomisation.None);
        var policy = Write("policy.xml", rule.PolicyXml!);
        var sources = new[] { new AppControlPolicySource { FilePath = policy, IsSelected = true } };
        await new AppControlPolicyComparerService().LoadPolicySourcesAsync(sources);

        var scanner = new AppControlScannerService();
        var results = new List<FileScanResult> { await scanner.ScanFileAsync(allowed), await scanner.ScanFileAsync(other) };
        Assert.Equal(Sha256Of(allowed), results[0].Sha256Hash, ignoreCase: true);
        await scanner.EvaluateAgainstPoliciesAsync(results, sources);

        Assert.Equal(AppControlDisposition.AllowedBySelectedPolicy, results[0].Disposition);
        Assert.Equal(AppControlDisposition.WouldStillBlock, results[1].Disposition);
    }

    [Theory]
    [InlineData(AppControlPolicyTemplate.AllowMicrosoft)]
    [InlineData(AppControlPolicyTemplate.SignedAndReputable)]
    public async Task A_base_template_allows_a_Microsoft_signed_file_and_blocks_an_unsigned_one(AppControlPolicyTemplate template)
    {
        // A runtime DLL on this machine; a runtime built without Authenticode signatures leaves nothing to test.
        var signed = Directory.EnumerateFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")
            .FirstOrDefault(f => LocalFileVerifier.Verify(f).Status == LocalVerificationStatus.Verified);
        if (signed is null) return;
        var sources = new[] { new AppControlPolicySource { FilePath = Write("base.xml", AppControlPolicyTemplateService.ReadTemplate(template)), IsSelected = true } };
        await new AppControlPolicyComparerService().LoadPolicySourcesAsync(sources);

        var scanner = new AppControlScannerService();
        var results = new List<FileScanResult> { await scanner.ScanFileAsync(signed), await scanner.ScanFileAsync(Write("unsigned.dll", "not a portable executable")) };
        await scanner.EvaluateAgainstPoliciesAsync(results, sources);

        Assert.Equal(AppControlDisposition.AllowedBySelectedPolicy, results[0].Disposition);
        Assert.Equal(AppControlDisposition.WouldStillBlock, results[1].Disposition);
        Assert.Equal(template == AppControlPolicyTemplate.SignedAndReputable,
            sources[0].PolicyObject!.Rules.Any(r => r.Item == OptionType.EnabledIntelligentSecurityGraphAuthorization));
    }

    [Fact]
    public void LocalFileVerifier_tells_missing_different_and_unsigned_files_apart()
    {
        var file = Write("tool.exe", "not a portable executable");
        var sha = Sha256Of(file);

        Assert.Equal(LocalVerificationStatus.NotFound, LocalFileVerifier.Verify(Path.Combine(_dir, "gone.exe"), sha).Status);
        Assert.Equal(LocalVerificationStatus.HashMismatch, LocalFileVerifier.Verify(file, new string('0', 64)).Status);
        var unsigned = LocalFileVerifier.Verify(file, sha.ToLowerInvariant());
        Assert.Equal(LocalVerificationStatus.Unsigned, unsigned.Status);
        Assert.Equal(sha, unsigned.Sha256);
    }

    private static FirewallRule Rule(string name, string direction = "Inbound", string action = "Allow") => new()
    {
        Name = Guid.NewGuid().ToString(), DisplayName = name, Direction = direction, Action = action, Enabled = true,
        Profile = "Domain", Protocol = "TCP", LocalPort = "443", Program = @"C:\App\app.exe", PolicyStoreSourceType = "Local"
    };

    [Fact]
    public void Firewall_rules_export_to_Intune_policy_json_files()
    {
        var service = new FirewallMigrationService();
        var rules = new[] { Rule("Web"), Rule("Web"), Rule("Block out", "Outbound", "Block") };

        var payloads = service.ConvertToIntunePayloads(rules, "FW-Migration", maxRulesPerPolicy: 2);
        Assert.Equal(2, payloads.Count);
        Assert.Equal(3, payloads.Sum(p => p.RuleCount));

        var files = service.ExportToJsonFiles(payloads, Path.Combine(_dir, "export"));
        Assert.Equal(2, files.Count);
        using var doc = JsonDocument.Parse(File.ReadAllText(files[0]));
        Assert.Equal("windows10", doc.RootElement.GetProperty("platforms").GetString());
        var instance = doc.RootElement.GetProperty("settings")[0].GetProperty("settingInstance");
        Assert.Equal(2, instance.GetProperty("groupSettingCollectionValue").GetArrayLength());
        var json = File.ReadAllText(files[0]);
        Assert.Contains("Web [TCP-In-2]", json);   // duplicate names are told apart

        var groups = service.GetRulesGroupedBySource(rules.Append(new FirewallRule { DisplayName = "Off", Enabled = false }), includeDisabledRules: false);
        Assert.Equal(3, groups.Sum(g => g.RuleCount));
    }

    [Fact]
    public async Task Device_control_policy_writes_are_refused_while_a_remote_machine_is_targeted()
    {
        var previous = RemoteTargetContext.Host;
        try
        {
            RemoteTargetContext.Set("localhost");
            Assert.False(RemoteTargetContext.IsRemote);
            RemoteTargetContext.Set(@"\\pc-remote01");
            Assert.Equal("pc-remote01", RemoteTargetContext.Host);
            Assert.NotEmpty(RemoteTargetContext.LocalOnlyNotice("Device Control"));

            var (success, message) = await new DeviceControlPolicyWriterService().CreatePolicyRuleAsync(
                "Block USB", new[] { "{group}" }, Array.Empty<string>(), new[] { new EditablePolicyEntry { AccessLevel = 1, AccessMask = 7 } });
            Assert.False(success);
            Assert.Equal(DeviceControlPolicyWriterService.RemoteWriteBlockedMessage, message);
        }
        finally
        {
            RemoteTargetContext.Set(previous);
        }
    }

    [Theory]
    [InlineData("pc01\r\npc-02.contoso.test\nn/a\n(none)\n# comment", "pc01,pc-02.contoso.test")]
    [InlineData("ComputerName,Owner\npc01,ops\npc01,dup", "pc01")]
    [InlineData("\"\\\\PC03\" pc04", "PC03,pc04")]
    [InlineData("pc01, pc02;pc03", "pc01,pc02,pc03")]
    public void MachineListParser_keeps_plausible_host_names(string text, string expected) =>
        Assert.Equal(expected.Split(','), MachineListParser.Parse(text));
}
