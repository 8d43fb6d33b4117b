using System.Security.Cryptography;
using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;
using static Dalvoza.Services.Fleet.AppControlEvidenceOperationHandlers;

namespace Dalvoza.Tests.Fleet002;

/// <summary>The App Control evidence operations and software trust, each through its seam on input the test makes.</summary>
public sealed class AppControlTests
{
    private static readonly string SignedDll = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "System.AppContext.dll");
    private static readonly string UnsignedDll = typeof(FleetOperations).Assembly.Location;

    private static InstalledApplicationEntry? Key(string key, params (string Name, object Value)[] values) =>
        InstalledApplications.FromUninstallKey(key, n => values.FirstOrDefault(v => v.Name == n).Value, "Machine", "x64");

    [Fact]
    public void InstalledApplications_KeepTopLevelProgramsAndPackages_OncePerScope_SortedByName()
    {
        var entries = new[]
        {
            Key("{6F5E0C21-0000-4B3A-9C1D-2B7E7A000001}", ("DisplayName", "Zeta Tool"), ("DisplayVersion", "2.0"), ("WindowsInstaller", 1)),
            Key("alpha", ("DisplayName", " Alpha "), ("Publisher", "Vendor")),
            Key("ALPHA-copy", ("DisplayName", "alpha")),
            Key("hidden", ("DisplayName", "Runtime part"), ("SystemComponent", 1)),
            Key("KB1", ("DisplayName", "Update for Zeta"), ("ParentKeyName", "Zeta")),
            Key("blank"),
            InstalledApplications.FromPackage("Contoso.Notes_1.2.3.0_x64__8wekyb3d8bbwe", "User:S-1-5-21-1"),
            InstalledApplications.FromPackage("Contoso.Notes_1.2.3.0_neutral_split.scale-125_8wekyb3d8bbwe", "User:S-1-5-21-1")
        }.OfType<InstalledApplicationEntry>();

        var result = InstalledApplications.Build(entries, available: true);

        Assert.Equal(["Alpha", "Contoso.Notes", "Zeta Tool"], result.Applications.Select(a => a.Name));
        Assert.Equal((3, false), (result.Total, result.Truncated));
        var zeta = result.Applications[2];
        Assert.Equal(("Msi", "{6F5E0C21-0000-4B3A-9C1D-2B7E7A000001}", "x64"), (zeta.Source, zeta.ProductCode, zeta.Architecture));
        var notes = result.Applications[1];
        Assert.Equal(("Msix", "Contoso.Notes_8wekyb3d8bbwe", "1.2.3.0", "User:S-1-5-21-1"), (notes.Source, notes.PackageFamilyName, notes.Version, notes.Scope));
    }

    [Fact]
    public void InstalledApplications_PastMaxEntriesAndTheBudget_AreCutAndCounted()
    {
        var entries = Enumerable.Range(0, InstalledApplicationsResult.MaxEntries + 5).Select(i => Key($"k{i}", ("DisplayName", $"App {i:D4}"))!);

        var result = InstalledApplications.Build(entries, available: true);

        Assert.Equal((InstalledApplicationsResult.MaxEntries + 5, true), (result.Total, result.Truncated));
        Assert.InRange(result.Applications.Count, 300, InstalledApplicationsResult.MaxEntries);
        Assert.InRange(JsonSerializer.Serialize(result, FleetJson.Options).Length, 1, AppControlEvidenceOperationHandlers.ResultBudget);
    }

    private static LoggedEvent Ci(int id, int second, string file, Guid activity, params (string, string)[] data) => new(
        id, new DateTimeOffset(2026, 12, 1, 9, 0, second, TimeSpan.Zero), activity,
        data.Append(("File Name", file)).ToDictionary(d => d.Item1, d => d.Item2));

    [Fact]
    public void AppControlEvents_MergeOneRunOfAFile_WithItsSigner_AndNameNoAccount()
    {
        var run = Guid.NewGuid();
        const string tool = @"\Device\HarddiskVolume3\Users\bob\Downloads\tool.exe";
        var events = new[]
        {
            Ci(3077, 11, tool, Guid.NewGuid()),
            Ci(3089, 10, tool, run, ("IssuerName", "Contoso CA"), ("IssuerTBSHash", "AB12"), ("PublisherTBSHash", "CD34")),
            Ci(3076, 10, tool, run, ("SHA256 Flat Hash", "ABCDEF"), ("PolicyName", "Base"), ("Process Name", @"\Device\HarddiskVolume3\Windows\explorer.exe")),
            Ci(3077, 40, @"\Device\HarddiskVolume3\Windows\Temp\other.dll", Guid.NewGuid())
        };

        var result = AppControlEvents.Summarize(events, DateTimeOffset.UnixEpoch,
            new Dictionary<string, string> { [@"\Device\HarddiskVolume3"] = "C:" }, cut: false);

        Assert.Equal((true, 3, false), (result.Available, result.EventsRead, result.Truncated));
        Assert.Equal(["other.dll", "tool.exe"], result.Groups.Select(g => g.FileName));
        var tool1 = result.Groups[1];
        Assert.Equal((@"%USERPROFILE%\Downloads\tool.exe", 2, "abcdef", "Base", @"C:\Windows\explorer.exe"),
            (tool1.Path, tool1.Count, tool1.Sha256, tool1.PolicyName, tool1.Process));
        Assert.Equal(("Contoso CA", "AB12", "CD34", "Blocked", "CodeIntegrity"),
            (tool1.Issuer, tool1.IssuerTbsHash, tool1.PublisherTbsHash, tool1.Kind, tool1.Channel));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"publisher":"Contoso"}""")]
    [InlineData("""{"name":"App","productCode":"6F5E0C21-0000-4B3A-9C1D-2B7E7A000001"}""")]
    [InlineData("""{"name":"App","packageFamilyName":"..\\..\\Windows"}""")]
    public async Task ApplicationFiles_RefuseARequestThatNamesNoApplication(string parameters)
    {
        var result = JsonSerializer.Deserialize<ApplicationFilesResult>(
            await new ApplicationFiles().ExecuteAsync(parameters, default), FleetJson.Options)!;

        Assert.Equal((false, false, "The request does not name an application."), (result.Available, result.Located, result.Reason));
    }

    [Fact]
    public void ApplicationFiles_ListProgramFilesAndTheUninstaller_GroupedBySigner()
    {
        using var folder = new TempDirectory();
        using var outside = new TempDirectory();
        Directory.CreateDirectory(folder.File("bin"));
        File.Copy(SignedDll, folder.File(Path.Combine("bin", "signed.dll")));
        File.Copy(UnsignedDll, folder.File("app.exe"));
        File.WriteAllText(folder.File("readme.txt"), "not a program");
        File.Copy(SignedDll, outside.File("uninstall.exe"));

        var result = ApplicationFiles.Scan(folder.Path, "test", outside.File("uninstall.exe"), default);

        Assert.Equal((true, true, 3, 1, false), (result.Available, result.Located, result.FilesInspected, result.UnsignedFiles, result.Truncated));
        var signer = Assert.Single(result.Signers);
        Assert.Equal((2, false), (signer.Files, string.IsNullOrEmpty(signer.PublisherTbsHash)));
        var unsigned = Assert.Single(result.Files, f => f.Signer is null);
        Assert.Equal(("file", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(UnsignedDll)))), (unsigned.Kind, unsigned.Sha256));
        Assert.NotNull(unsigned.AuthenticodeSha256);
        Assert.Equal("uninstall_exe", Assert.Single(result.Files, f => f.Path.EndsWith("uninstall.exe")).Kind);
    }

    [Theory]
    [InlineData(@"C:\Program Files\Contoso\App|C:\Program Files\Contoso\App\bin|C:\Program Files\Contoso\Shared", @"C:\Program Files\Contoso")]
    [InlineData(@"C:\Program Files\Contoso\App|C:\Program Files\Common Files\Contoso", @"C:\Program Files\Contoso\App")]
    [InlineData(@"D:\Apps\Tool|C:\Windows\System32", @"D:\Apps\Tool")]
    public void ApplicationFiles_TakeTheFolderTheComponentsShare(string folders, string expected)
        => Assert.Equal(expected, ApplicationFiles.CommonFolder(folders.Split('|')));

    [Theory]
    [InlineData(0, 40_000, null)]
    [InlineData(80_000, 20_000, null)]
    [InlineData(100_001, 0, "The offset is past the end of the policy.")]
    [InlineData(-1, 0, "The request does not name a policy by its SHA-256 and an offset.")]
    public void PolicyContent_ServesTheActivePolicyNamedByItsHash_ChunkByChunk(long offset, int length, string? reason)
    {
        using var folder = new TempDirectory();
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(folder.File("{0F6D4D1C-36A2-4E0B-9E44-6A6E0E0F0A01}.cip"), bytes);
        File.WriteAllBytes(folder.File("{0F6D4D1C-36A2-4E0B-9E44-6A6E0E0F0A02}.cip"), [1, 2, 3]);
        var request = new AppControlPolicyContentRequest { Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Offset = offset };

        var result = PolicyContent.Read(request, folder.Path);

        Assert.Equal((reason is null, reason), (result.Available, result.Reason));
        if (reason is not null) return;
        Assert.Equal(("{0F6D4D1C-36A2-4E0B-9E44-6A6E0E0F0A01}", 100_000L), (result.PolicyId, result.TotalBytes));
        Assert.Equal(bytes.Skip((int)offset).Take(length), Convert.FromBase64String(result.ChunkBase64!));
    }

    [Fact]
    public void PolicyContent_WithoutAPolicyOfThatHash_SaysSo()
        => Assert.Equal("No active policy on this device has that SHA-256.",
            PolicyContent.Read(new AppControlPolicyContentRequest { Sha256 = new string('a', 64) }, Path.GetTempPath()).Reason);

    [Fact]
    public void SoftwareTrust_InspectsEachProgramOnce_AndNamesNoAccount()
    {
        var result = SoftwareTrustHandler.Collect([SignedDll, SignedDll.ToUpperInvariant(), @"C:\Users\ann\AppData\Local\tool.exe"], default);

        Assert.Equal((true, 2, false), (result.Available, result.Found, result.Truncated));
        var signed = Assert.Single(result.Items, i => i.Processes == 2);
        Assert.Equal(("Embedded", TrustCertificateRoles.Signer), (signed.SignatureSource, signed.Chain[0].Role));
        Assert.NotNull(signed.Sha256);
        var missing = Assert.Single(result.Items, i => i.Processes == 1);
        Assert.Equal((@"%USERPROFILE%\AppData\Local\tool.exe", "Unknown"), (missing.Path, missing.Signature));
    }

    [Fact]
    public void SoftwareTrust_PastMaxItemsAndTheBudget_CountsWhatItFound()
    {
        var result = SoftwareTrustHandler.Collect(Enumerable.Range(0, SoftwareTrustResult.MaxItems + 3).Select(i => $@"C:\Tools\t{i}.exe"), default);

        Assert.Equal((SoftwareTrustResult.MaxItems + 3, true), (result.Found, result.Truncated));
        Assert.InRange(result.Items.Count, 200, SoftwareTrustResult.MaxItems);
        Assert.InRange(JsonSerializer.Serialize(result, FleetJson.Options).Length, 1, AppControlEvidenceOperationHandlers.ResultBudget);
    }
}
