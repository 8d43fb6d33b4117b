using System.Text.Json;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;
using Dalvoza.Tests.Agent;

namespace Dalvoza.Tests.Fleet002;

/// <summary>The read-only collectors, each on input the test makes through the seam the handler already has.</summary>
public sealed class CollectorTests
{
    /// <summary>A device as the custom-check probe sees it.</summary>
    private sealed class FakeProbe : ICustomCheckProbe
    {
        public List<string> Reads { get; } = [];

        public CustomCheckObservation ReadRegistry(string normalizedPath, string valueName)
        {
            Reads.Add($"reg {normalizedPath}|{valueName}");
            return valueName == "EnableLUA" ? new(true, "1", 1) : new(false);
        }

        public CustomCheckObservation ReadFile(string path, bool includeHash)
        {
            Reads.Add($"file {path}");
            return new(true, "10.0.19041.1");
        }

        public CustomCheckObservation ReadService(string name)
        {
            Reads.Add($"svc {name}");
            return name == "WinDefend" ? new(true, "Running", null, "Automatic") : new(false);
        }
    }

    [Fact]
    public async Task CustomChecks_JudgeEachCheckFromTheProbe()
    {
        var probe = new FakeProbe();
        const string set = """
        {"checks":[
          {"id":"uac","name":"UAC","kind":"registry","target":"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System","valueName":"EnableLUA","condition":"matches","expected":"1"},
          {"id":"defender","name":"Defender starts","kind":"service","target":"WinDefend","condition":"matches","expected":"Automatic"},
          {"id":"agent","name":"Agent present","kind":"service","target":"SomeAgent","condition":"exists"},
          {"id":"kernel","name":"Kernel version","kind":"file","target":"C:\\Windows\\System32\\ntoskrnl.exe","condition":"atLeast","expected":"10.0.22000.1"}
        ]}
        """;

        using var result = JsonDocument.Parse(await new CustomChecksOperationHandler(probe).ExecuteAsync(set, default));

        var root = result.RootElement;
        Assert.True(root.GetProperty("success").GetBoolean());
        Assert.Equal((2, 2), (root.GetProperty("metCount").GetInt32(), root.GetProperty("notMetCount").GetInt32()));
        var states = root.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("status").GetString()).ToList();
        Assert.Equal(["Met", "Met", "NotMet", "NotMet"], states);
        // The key was folded to one spelling before the probe was asked.
        Assert.Contains(@"reg HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System|EnableLUA", probe.Reads);
    }

    [Fact]
    public async Task CustomChecks_ACredentialCompare_IsRefusedWithoutAnyRead()
    {
        var probe = new FakeProbe();
        const string set = """
        {"checks":[{"id":"pw","name":"Password","kind":"registry","target":"HKLM\\SOFTWARE\\Vendor","valueName":"AdminPassword","condition":"matches","expected":"x"}]}
        """;

        using var result = JsonDocument.Parse(await new CustomChecksOperationHandler(probe).ExecuteAsync(set, default));

        Assert.False(result.RootElement.GetProperty("success").GetBoolean());
        Assert.Empty(probe.Reads);
    }

    [Fact]
    public void AiSecurity_ReadsServersAndCredentialsFromAProfileTree()
    {
        using var users = new TempDirectory();
        var ann = Directory.CreateDirectory(users.File("ann")).FullName;
        Directory.CreateDirectory(users.File("Public"));
        File.WriteAllText(Path.Combine(ann, ".claude.json"), """
        {"mcpServers":{"files":{"command":"npx","args":["-y","@modelcontextprotocol/server-filesystem","C:\\Users\\ann\\Documents"],
                               "env":{"GITHUB_TOKEN":"ghp_0123456789abcdefghijklmnopqrstuvwxyz"}},
                       "remote":{"type":"sse","url":"https://mcp.example.test:8443/sse"}}}
        """);
        File.WriteAllText(Path.Combine(ann, ".git-credentials"), "https://ann:secret@example.test");
        Directory.CreateDirectory(Path.Combine(ann, ".ssh"));
        File.WriteAllText(Path.Combine(ann, ".ssh", "id_ed25519"), "key");
        File.WriteAllText(Path.Combine(ann, ".ssh", "id_ed25519.pub"), "key");

        var result = AiSecurityHandler.Collect(users.Path, default);

        Assert.True(result.Available);
        var files = Assert.Single(result.McpServers, s => s.Name == "files");
        Assert.Equal(("ann", "claude-code", "stdio", true), (files.User, files.Client, files.Transport, files.LiteralCredentials));
        // The account's name does not leave the device inside a path.
        Assert.Equal([@"%USERPROFILE%\Documents"], files.FilesystemPaths);
        var remote = Assert.Single(result.McpServers, s => s.Name == "remote");
        Assert.Equal(("sse", "mcp.example.test", 8443), (remote.Transport, remote.Host, remote.Port));
        Assert.Contains(result.Assets, a => a.Key == "claude-code");
        Assert.Equal(["Git credentials", "SSH keys"], result.Resources.Select(r => r.Kind).Order().ToList());
        Assert.DoesNotContain(result.Resources, r => r.User == "Public");
    }

    [Theory]
    [InlineData(@"C:\Users\ann\AppData\Local\tool.exe", @"%USERPROFILE%\AppData\Local\tool.exe")]
    [InlineData(@"""C:\Users\bob\x.exe"" /in D:\users\carol\a.txt", @"""%USERPROFILE%\x.exe"" /in %USERPROFILE%\a.txt")]
    [InlineData(@"C:\Users\Public\Desktop\run.lnk", @"C:\Users\Public\Desktop\run.lnk")]
    [InlineData(@"C:\Program Files\Vendor\v.exe", @"C:\Program Files\Vendor\v.exe")]
    [InlineData("  ", null)]
    public void RedactPath_HidesEveryAccountFolder(string path, string? expected)
        => Assert.Equal(expected, AppControlEvidenceOperationHandlers.RedactPath(path));

    [Fact]
    public void Fit_KeepsTheLongestHeadThatSerializesWithinTheBudget()
    {
        var items = Enumerable.Range(0, 100).Select(i => new string('x', 100) + i).ToList();

        var kept = AppControlEvidenceOperationHandlers.Fit(items, list => new { items = list }, budget: 3000);

        Assert.InRange(JsonSerializer.Serialize(new { items = kept }, FleetJson.Options).Length, 1, 3000);
        Assert.Equal(items.Take(kept.Count), kept);
        Assert.True(kept.Count > 20);
    }

    [Fact]
    public void SigningEvidence_OfAFileThatIsNotAProgram_IsUnknown()
    {
        using var folder = new TempDirectory();
        File.WriteAllText(folder.File("notes.exe"), "not a PE file");

        var evidence = SigningEvidenceReader.Read(folder.File("notes.exe"));

        Assert.Equal(("Unknown", (string?)null, 0), (evidence.Signature, evidence.Source, evidence.Chain.Count));
    }

    [Fact]
    public void DeviceControlEvent_NamesTheDeviceFromAdjacentFields()
    {
        const string record = """
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event"><System><EventID>6423</EventID></System><EventData><Data Name="DeviceId">USB\VID_0781</Data><Data Name="DeviceDescription">SanDisk Cruzer</Data><Data Name="ClassName">USB</Data></EventData></Event>
            """;

        Assert.Equal(("SanDisk Cruzer", "USB"), DeviceControlEvents.Parse(record));
        Assert.Null(DeviceControlEvents.Parse("<Event><EventData><Data Name=\"DeviceId\">x</Data></EventData></Event>"));
    }
}
