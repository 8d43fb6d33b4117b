using System.Text.Json;
using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Tests.Libraries;

public class FleetJsonTests
{
    [Fact]
    public void Round_trip_writes_enums_as_camel_case_strings_and_reads_them_back()
    {
        var part = new CustomCheckPart { Kind = CustomCheckKind.Registry, Target = @"HKLM\SOFTWARE\X", Condition = CustomCheckCondition.NotMatches, Expected = "1" };
        var json = JsonSerializer.Serialize(part, FleetJson.Options);
        Assert.Contains("\"kind\":\"registry\"", json);
        Assert.Contains("\"condition\":\"notMatches\"", json);
        Assert.Equal(part, JsonSerializer.Deserialize<CustomCheckPart>(json, FleetJson.Options));
    }

    [Theory]
    [InlineData("{\"target\":\"x\",\"surprise\":1}")]           // unknown member
    [InlineData("{\"target\":\"x\",\"kind\":1}")]              // enum as a number
    [InlineData("{\"target\":\"x\",}")]                        // trailing comma
    [InlineData("{\"target\":\"x\" /* c */}")]                  // comment
    public void Refuses_what_the_wire_does_not_allow(string json)
        => Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize<CustomCheckPart>(json, FleetJson.Options));
}

public class FleetOperationsTests
{
    [Fact]
    public void Approval_is_exact_and_FilterApproved_drops_unknown_and_repeats()
    {
        Assert.True(FleetOperations.IsApproved(FleetOperations.GetAgentHealth));
        Assert.False(FleetOperations.IsApproved("getagenthealth"));
        Assert.False(FleetOperations.IsApproved(""));
        Assert.Equal(
            [FleetOperations.GetAsrStatus, FleetOperations.RunSelfTests],
            FleetOperations.FilterApproved([FleetOperations.GetAsrStatus, "Format-Disk", null!, FleetOperations.GetAsrStatus, FleetOperations.RunSelfTests]));
        Assert.Empty(FleetOperations.FilterApproved(null));
    }

    [Theory]
    [InlineData(FleetOperations.ApplyLabChange, true, true)]
    [InlineData(FleetOperations.RestoreLabChange, true, true)]
    [InlineData(FleetOperations.ApplyAsrExclusion, true, true)]
    [InlineData(FleetOperations.RemoveAsrExclusion, true, true)]
    [InlineData(FleetOperations.GetAsrEvents, false, true)]
    [InlineData(FleetOperations.GetAgentHealth, false, false)]
    public void Limited_changes_are_the_lab_and_asr_exclusion_operations(string operation, bool limited, bool serviceOnly)
    {
        Assert.Equal(limited, FleetOperations.IsLimitedChange(operation));
        Assert.Equal(serviceOnly, FleetOperations.IsServiceOnly(operation));
    }
}

public class FleetNonceAndVersionTests
{
    [Fact]
    public void Created_nonces_are_well_formed_and_distinct()
    {
        var a = FleetNonce.Create();
        Assert.True(FleetNonce.IsWellFormed(a));
        Assert.NotEqual(a, FleetNonce.Create());
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("short-nonce", false)]
    [InlineData("abcdefghijklmnop", true)]
    [InlineData("abcdefghijklmno=", false)]
    [InlineData("abcdefghijklmn p", false)]
    public void IsWellFormed_checks_length_and_alphabet(string? nonce, bool expected)
        => Assert.Equal(expected, FleetNonce.IsWellFormed(nonce));

    [Fact]
    public void IsWellFormed_refuses_past_the_maximum()
        => Assert.False(FleetNonce.IsWellFormed(new string('a', FleetNonce.MaxLength + 1)));

    [Theory]
    [InlineData(FleetContractVersion.Current, true)]
    [InlineData("2.0", false)]
    [InlineData(" ", false)]
    public void Contract_version_support(string version, bool expected)
        => Assert.Equal(expected, FleetContractVersion.IsSupported(version));
}

public class CustomCheckValidatorTests
{
    private static string Set(string check) => "{\"checks\":[" + check + "]}";

    [Fact]
    public void Parse_accepts_a_valid_set_and_normalises_the_registry_path()
    {
        var (set, error) = CustomCheckValidator.Parse(Set(
            "{\"id\":\"uac\",\"name\":\"UAC on\",\"kind\":\"registry\",\"target\":\"HKEY_LOCAL_MACHINE/SOFTWARE/Policies/X/\",\"valueName\":\"EnableLUA\",\"condition\":\"matches\",\"expected\":\"1\"}"));
        Assert.Null(error);
        Assert.Equal(@"HKLM\SOFTWARE\Policies\X", set!.Checks[0].Target);
    }

    [Theory]
    [InlineData("", "No checks were supplied.")]
    [InlineData("{not json", "The check set is not valid JSON.")]
    [InlineData("{\"checks\":[{\"id\":\"A B\",\"name\":\"n\",\"kind\":\"service\",\"target\":\"WinDefend\",\"condition\":\"exists\"}]}", "n: The id must be 1-48 lower-case letters, digits or hyphens.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"service\",\"target\":\"WinDefend\",\"condition\":\"unspecified\"}]}", "n: Choose a condition.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"registry\",\"target\":\"HKLM\\\\SOFTWARE\\\\X\",\"condition\":\"matches\",\"expected\":\"1\"}]}", "n: Name a registry value to compare; a key on its own can only exist or be missing.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"registry\",\"target\":\"HKCU\\\\SOFTWARE\\\\X\",\"condition\":\"exists\"}]}", "n: Registry checks must name a key under HKLM\\SOFTWARE or HKLM\\SYSTEM\\CurrentControlSet.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"service\",\"target\":\"WinDefend\",\"condition\":\"matches\",\"expected\":\"Sleeping\"}]}", "n: A service can equal one of: Running, Stopped, Paused, Automatic, Manual, Disabled.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"service\",\"target\":\"WinDefend\",\"condition\":\"exists\",\"match\":\"anyOf\"}]}", "n: Any-of needs at least two conditions.")]
    [InlineData("{\"checks\":[{\"id\":\"a\",\"name\":\"n\",\"kind\":\"service\",\"target\":\"WinDefend\",\"condition\":\"exists\"},{\"id\":\"a\",\"name\":\"m\",\"kind\":\"service\",\"target\":\"Sense\",\"condition\":\"exists\"}]}", "Check id 'a' is used twice.")]
    public void Parse_refuses_with_the_reason(string parameters, string expected)
    {
        var (set, error) = CustomCheckValidator.Parse(parameters);
        Assert.Null(set);
        Assert.Equal(expected, error);
    }

    [Theory]
    [InlineData(@"%ProgramFiles%\App\app.exe", true)]
    [InlineData(@"C:\Windows\System32\x.dll", true)]
    [InlineData(@"C:\Users\bob\x.exe", false)]
    [InlineData(@"\\server\share\x.exe", false)]
    [InlineData(@"%ProgramFiles%\..\x.exe", false)]
    [InlineData(@"%TEMP%\x.exe", false)]
    public void File_paths_are_limited_to_program_and_system_folders(string path, bool allowed)
        => Assert.Equal(allowed, CustomCheckValidator.IsAllowedFilePath(path));
}

public class DeviceClassAndTagTests
{
    [Theory]
    [InlineData("eu-prod-01", null, null, DeviceClasses.Production)]
    [InlineData("product-team", null, null, DeviceClasses.Unclassified)]
    [InlineData("lab", null, "tier-0", DeviceClasses.Critical)]
    [InlineData("test,prod", null, null, DeviceClasses.Production)]
    [InlineData("pilot, lab", null, null, DeviceClasses.Canary)]
    [InlineData(null, "QA", null, DeviceClasses.Test)]
    [InlineData("Sandbox", null, null, DeviceClasses.Lab)]
    public void Classify_takes_the_most_restrictive_whole_word_match(string? tag, string? orgUnit, string? environment, string expected)
        => Assert.Equal(expected, DeviceClasses.Classify(tag, orgUnit, environment));

    [Theory]
    [InlineData(DeviceClasses.Lab, true)]
    [InlineData(DeviceClasses.Test, true)]
    [InlineData(DeviceClasses.Canary, false)]
    [InlineData(DeviceClasses.Unclassified, false)]
    public void Only_lab_and_test_are_lab_safe(string deviceClass, bool expected)
        => Assert.Equal(expected, DeviceClasses.IsLabSafe(deviceClass));

    [Fact]
    public void Product_type_tags_combine_with_policy_tags_without_repeats()
    {
        Assert.Equal([DeviceClassTags.Server, DeviceClassTags.DomainController], DeviceClassTags.FromProductType(" lanmannt "));
        Assert.Empty(DeviceClassTags.FromProductType("Other"));
        Assert.Equal("Workstation,Finance", DeviceClassTags.Combine("workstation;Finance", DeviceClassTags.FromProductType("WinNT")));
    }

    [Fact]
    public void Tags_split_on_every_separator_keep_the_first_spelling_and_skip_bad_tags()
    {
        var tooLong = new string('x', FleetTags.MaxLength + 1);
        Assert.Equal(["Prod", "EU", "Ring1"], FleetTags.Split($"Prod; prod |EU,{tooLong}\nRing1, bad\u0001tag"));
        Assert.Null(FleetTags.Normalize("  ,; "));
        Assert.True(FleetTags.Has("a,B", " b "));
        Assert.Equal(["a", "ou"], FleetTags.AllOf("a", " ou ", "A"));
    }

    [Fact]
    public void Tags_stop_at_the_count_cap_and_the_list_is_cut_at_a_tag_boundary()
    {
        Assert.Equal(FleetTags.MaxTags, FleetTags.Split(string.Join(',', Enumerable.Range(0, 20).Select(i => $"t{i}"))).Count);
        var normalized = FleetTags.Normalize(string.Join(',', Enumerable.Range(0, 5).Select(i => new string((char)('a' + i), 60))))!;
        Assert.True(normalized.Length <= FleetTags.MaxListLength);
        Assert.All(normalized.Split(','), t => Assert.Equal(60, t.Length));
        Assert.Equal(4, normalized.Split(',').Length);
    }

    [Fact]
    public void Lab_states_and_methods()
    {
        Assert.True(LabStates.IsFinal(LabStates.Cancelled));
        Assert.False(LabStates.IsFinal(LabStates.Restoring));
        Assert.True(LabMethods.IsValid(LabMethods.DalvozaChange));
        Assert.False(LabMethods.IsValid("manual"));
    }
}

public class WatchRulesTests
{
    [Theory]
    [InlineData("registry", @"HKEY_LOCAL_MACHINE/SOFTWARE/Contoso/App\", "Registry", @"SOFTWARE\Contoso\App")]
    [InlineData("File", @"%ProgramData%\Contoso\*.config", "File", @"%ProgramData%\Contoso\*.config")]
    [InlineData("File", @"C:\Tools\app.config", "File", @"C:\Tools\app.config")]
    public void Check_tidies_an_acceptable_entry(string kind, string location, string expectedKind, string expectedLocation)
    {
        var check = WatchRules.Check(new WatchEntry(kind, location, " why "));
        Assert.Null(check.Problem);
        Assert.Equal(new WatchEntry(expectedKind, expectedLocation, "why"), check.Entry);
    }

    [Theory]
    [InlineData("Registry", @"HKCU\Software\X", "Only keys under HKEY_LOCAL_MACHINE are watched.")]
    [InlineData("Registry", @"SOFTWARE", "Name a key under SOFTWARE or SYSTEM, not the whole hive.")]
    [InlineData("Registry", @"SAM\X", "Only keys under SOFTWARE or SYSTEM can be watched.")]
    [InlineData("Registry", @"SOFTWARE\Policies\Contoso", @"Already watched by default (SOFTWARE\Policies).")]
    [InlineData("Registry", @"SOFTWARE\*\X", "Wildcards aren't supported in a key. Name the key; everything under it is watched.")]
    [InlineData("File", @"\\server\share\a.txt", "Network and device paths aren't supported. Use a local path.")]
    [InlineData("File", @"C:\hosts", "Put the file in a folder. The top of a drive isn't watched.")]
    [InlineData("File", @"C:\Tools\*.*", "Name part of the file too, for example *.config. A bare * isn't allowed.")]
    [InlineData("File", @"C:\*\a.txt", "Wildcards work in the file name only.")]
    [InlineData("File", @"%SystemRoot%\System32\drivers\etc\hosts", "Already watched by default.")]
    [InlineData("File", @"relative\a.txt", @"Use a full local path such as C:\Tools\app.config, or start with %ProgramData%, %ProgramFiles%, %SystemRoot% or %SystemDrive%.")]
    [InlineData("Share", @"C:\Tools\a.txt", "Choose Registry or File.")]
    [InlineData("File", "", "Enter a key or a path.")]
    public void Check_refuses_with_the_reason(string kind, string location, string problem)
    {
        var check = WatchRules.Check(new WatchEntry(kind, location, ""));
        Assert.Null(check.Entry);
        Assert.Equal(problem, check.Problem);
    }

    [Fact]
    public void CheckAll_fails_on_one_bad_entry_while_Valid_skips_it_and_both_drop_repeats()
    {
        WatchEntry[] entries = [new("Registry", @"SOFTWARE\A\B", ""), new("registry", @"HKLM\SOFTWARE\A\B", ""), new("File", "bad", "")];
        var (all, problem) = WatchRules.CheckAll(entries);
        Assert.Empty(all);
        Assert.StartsWith("bad: ", problem);
        Assert.Equal([new WatchEntry("Registry", @"SOFTWARE\A\B", "")], WatchRules.Valid(entries));
        var many = Enumerable.Range(0, WatchRules.MaxEntries + 1).Select(i => new WatchEntry("Registry", $@"SOFTWARE\K{i}", ""));
        Assert.Equal($"Keep to {WatchRules.MaxEntries} entries.", WatchRules.CheckAll(many).Problem);
        Assert.Equal(WatchRules.MaxEntries, WatchRules.Valid(many).Count);
    }
}
