using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Tests.Libraries;

public class FleetPermissionsAndSignalsTests
{
    [Theory]
    [InlineData(FleetPermission.None, "Read only")]
    [InlineData(FleetPermission.RunQueries, "Operator")]
    [InlineData(FleetPermission.All, "Delegated admin")]
    [InlineData(FleetPermission.View | FleetPermission.ManageBaselines, "View, Baselines")]
    public void Describe_names_the_preset_or_lists_the_bits(FleetPermission permissions, string expected)
        => Assert.Equal(expected, FleetPermissions.Describe(permissions));

    [Fact]
    public void Normalize_keeps_defined_bits_and_always_adds_view()
    {
        Assert.Equal(FleetPermission.View | FleetPermission.AsrExclusionApproval,
            FleetPermissions.Normalize(FleetPermission.AsrExclusionApproval | (FleetPermission)(1 << 20)));
        Assert.Equal(FleetPermission.View, FleetPermissions.Normalize(FleetPermission.None));
    }

    [Fact]
    public void Signal_revision_depends_on_values_and_watch_entries_not_on_order()
    {
        var a = new Dictionary<string, bool> { ["FleetFirewallReportingEnabled"] = true, ["FleetCustomChecksEnabled"] = false };
        var b = new Dictionary<string, bool> { ["FleetCustomChecksEnabled"] = false, ["FleetFirewallReportingEnabled"] = true };
        Assert.Equal(ClientSignals.Revision(a), ClientSignals.Revision(b));
        Assert.Matches("^[0-9a-f]{12}$", ClientSignals.Revision(a));
        Assert.NotEqual(ClientSignals.Revision(a), ClientSignals.Revision(new Dictionary<string, bool>(a) { ["FleetCustomChecksEnabled"] = true }));
        Assert.NotEqual(ClientSignals.Revision(a), ClientSignals.Revision(a, [new WatchEntry("File", @"C:\a\b.txt", "")]));
        Assert.Equal(ClientSignals.Revision(a, [new WatchEntry("File", @"C:\a\b.txt", "x")]), ClientSignals.Revision(a, [new WatchEntry("file", @"c:\A\B.TXT", "y")]));
        Assert.True(ClientSignals.IsKnown("FleetReportLastLoggedOnUser"));
        Assert.False(ClientSignals.IsKnown("fleetreportlastloggedonuser"));
    }
}

public class AsrExclusionPathsTests
{
    [Theory]
    [InlineData(@"C:\Tools\app.exe", null)]
    [InlineData(@"D:\Apps\Contoso\", null)]
    [InlineData("", "Enter the full path of one file or folder.")]
    [InlineData(@"C:\Tools\*.exe", "The path has a character that is not allowed. Wildcards, variables, quotes and separators other than a backslash are refused.")]
    [InlineData(@"%TEMP%\a.exe", "The path has a character that is not allowed. Wildcards, variables, quotes and separators other than a backslash are refused.")]
    [InlineData(@"\\server\share\a.exe", "Use a full local path such as C:\\Tools\\app.exe. Network paths and relative paths are refused.")]
    [InlineData(@"C:\\", "A whole drive cannot be excluded.")]
    [InlineData(@"C:\Tools\..\a.exe", "The path has an empty, relative or oddly ended part.")]
    [InlineData(@"C:\Program Files", "That folder is too broad to exclude. Name the file or the application folder inside it.")]
    [InlineData(@"c:\windows\system32\cmd.exe", "Windows and Microsoft Defender folders cannot be excluded.")]
    [InlineData(@"C:\ProgramData\Microsoft\Windows Defender\x", "Windows and Microsoft Defender folders cannot be excluded.")]
    [InlineData(@"C:\Users\bob\Downloads", "A folder like \"Downloads\" is writable by anyone and too broad to exclude. Name the exact file or the application folder.")]
    [InlineData(@"C:\Users\bob", "A whole user profile cannot be excluded.")]
    public void Validate_refuses_broad_or_unsafe_paths(string path, string? problem)
        => Assert.Equal(problem, AsrExclusionPaths.Validate(path));
}

public class FirewallFingerprintTests
{
    private static readonly FirewallRuleInfo Rule = new()
    {
        Id = "web", Direction = "Inbound", Action = "Allow", Protocol = "TCP", LocalPorts = "80, 443,80", RemotePorts = "Any",
        LocalAddresses = "", RemoteAddresses = "*", Application = @"C:\web.exe", Service = "", PackageId = "", Profiles = "Domain,Private",
        InterfaceTypes = "All", Security = "",
    };

    [Fact]
    public void Fingerprint_ignores_case_order_repeats_and_any_spellings_but_not_meaning()
    {
        var same = Rule with { Id = "other", LocalPorts = "443,80", RemotePorts = "", Profiles = "private,DOMAIN", Application = @" c:\WEB.exe " };
        Assert.Equal(FirewallFingerprint.Of(Rule), FirewallFingerprint.Of(same));
        Assert.Matches("^[0-9a-f]{64}$", FirewallFingerprint.Of(Rule));
        Assert.NotEqual(FirewallFingerprint.Of(Rule), FirewallFingerprint.Of(Rule with { Action = "Block" }));
        Assert.NotEqual(FirewallFingerprint.Of(Rule), FirewallFingerprint.Of(Rule with { EdgeTraversal = true }));
    }

    [Theory]
    [InlineData("", true, true)]
    [InlineData("Any", true, true)]
    [InlineData("10.0.0.0/8, 0.0.0.0/0", true, false)]
    [InlineData("Any,80", true, false)]
    [InlineData("10.0.0.1", false, false)]
    public void Any_address_and_any_port(string value, bool anyAddress, bool anyPort)
    {
        Assert.Equal(anyAddress, FirewallFingerprint.IsAnyAddress(value));
        Assert.Equal(anyPort, FirewallFingerprint.IsAnyPort(value));
    }

    [Fact]
    public void Describe_reads_the_local_port_inbound_and_the_remote_port_outbound()
    {
        Assert.Equal("TCP port 80, 443,80", FirewallFingerprint.Describe(Rule));
        Assert.Equal("TCP any port", FirewallFingerprint.Describe(Rule with { Direction = "Outbound" }));
    }
}

public class NoiseAndPostureTests
{
    [Fact]
    public void Default_noise_rules_have_unique_scoped_ids_and_firewall_seeds_are_registry_only()
    {
        Assert.Equal(NoiseDefaults.Rules.Count, NoiseDefaults.Rules.Select(r => r.Id).Distinct().Count());
        Assert.All(NoiseDefaults.Rules, r => Assert.StartsWith(r.Scope + ":", r.Id));
        Assert.Contains(NoiseDefaults.Rules, r => r.Id == "registry:fw-appcontainer");
        Assert.DoesNotContain(NoiseDefaults.Rules, r => r.Id == "setting:fw-appcontainer");
        Assert.Contains(NoiseDefaults.Rules, r => r.Id == "setting:mde-epoch");
    }

    [Theory]
    [InlineData(@"C:\ProgramData\x.json", NoiseScopes.File)]
    [InlineData(@"SOFTWARE\Policies\X", NoiseScopes.Registry)]
    public void Watcher_keys_map_to_a_scope(string key, string scope)
    {
        Assert.Equal(scope, NoiseScopes.ForWatcherKey(key));
        Assert.True(NoiseScopes.IsKnown(scope));
    }

    private static FleetPostureBaseline Baseline(string? tag, params (string Key, string Expected)[] settings) => new()
    {
        Tag = tag, ContractVersion = FleetContractVersion.Current,
        Settings = settings.Select(s => new PostureBaselineSetting { Key = s.Key, Expected = s.Expected }).ToList(),
    };

    [Fact]
    public void The_first_matching_tag_baseline_is_layered_over_the_default()
    {
        var fallback = Baseline(null, ("a", "1"), ("b", "1"));
        var prod = Baseline("Prod", ("b", "2"));
        var empty = Baseline("Lab");
        var effective = PostureBaselineSelector.EffectiveFor(fallback, [empty, prod], "lab, prod", null, null)!;
        Assert.Equal("Prod", effective.Tag);
        Assert.Equal([("b", "2"), ("a", "1")], effective.Settings.Select(s => (s.Key, s.Expected)));
        Assert.Same(fallback, PostureBaselineSelector.EffectiveFor(fallback, [prod], "other", null, null));
        Assert.Null(PostureBaselineSelector.EffectiveFor(Baseline(null), [], null, null, null));
        Assert.Equal([prod], PostureBaselineSelector.AllTaggedFor([empty, prod], "lab", null, "PROD"));
    }
}

public class SignalCatalogsTests
{
    [Theory]
    [InlineData(10L * 1024 * 1024 * 1024 - 1, 1_000L * 1024 * 1024 * 1024, true)]  // under 10 GB free
    [InlineData(20L * 1024 * 1024 * 1024, 100L * 1024 * 1024 * 1024, false)]         // 20 %
    [InlineData(20L * 1024 * 1024 * 1024, 200L * 1024 * 1024 * 1024, true)]          // 10 %
    [InlineData(0, 0, false)]
    public void Low_disk_is_under_10_GB_or_15_percent(long free, long total, bool low)
        => Assert.Equal(low, DeviceVitals.IsLowDisk(free, total));

    [Fact]
    public void Vitals_percentages_and_low_memory()
    {
        Assert.Equal(25, new DeviceVitals { OsDriveTotalBytes = 400, OsDriveFreeBytes = 100 }.OsDriveFreePercent);
        Assert.Null(new DeviceVitals().OsDriveFreePercent);
        Assert.True(DeviceVitals.IsLowMemoryValue(512L * 1024 * 1024, 64L * 1024 * 1024 * 1024));
        Assert.False(DeviceVitals.IsLowMemoryValue(8L * 1024 * 1024 * 1024, 16L * 1024 * 1024 * 1024));
    }

    [Fact]
    public void Health_signals_and_self_tests_are_known_by_exact_name()
    {
        Assert.Equal("ASR blocks", HealthSignals.LabelOf(HealthSignals.AsrBlock));
        Assert.Equal("made.up", HealthSignals.LabelOf("made.up"));
        Assert.False(HealthSignals.IsKnown("ASR.BLOCK"));
        Assert.True(SelfTests.IsKnown(SelfTests.Protection));
        Assert.False(SelfTests.IsKnown(null));
        Assert.Equal("Memory is not short", SelfTests.LabelOf(SelfTests.Performance));
    }

    [Fact]
    public void Every_audit_event_type_has_an_activity_label()
    {
        var missing = Enum.GetNames<AuditEventType>().Where(n => n != nameof(AuditEventType.Unspecified) && !FleetActivityCatalog.IsKnown(n));
        Assert.Empty(missing);
    }

    [Theory]
    [InlineData("AgentDisabled", "ops@contoso", FleetActivityCategory.People)]
    [InlineData("AgentDisabled", "service:expiry", FleetActivityCategory.Service)]
    [InlineData("AuthorizationDecision", "device:abc", FleetActivityCategory.Devices)]
    [InlineData("NotAnEvent", "bob", FleetActivityCategory.Unknown)]
    public void Activity_category_lets_the_actor_override_the_event_default(string eventType, string actor, FleetActivityCategory expected)
        => Assert.Equal(expected, FleetActivityCatalog.CategoryOf(eventType, actor));

    [Fact]
    public void Activity_slugs_round_trip_for_the_three_sections()
    {
        foreach (var c in new[] { FleetActivityCategory.People, FleetActivityCategory.Devices, FleetActivityCategory.Service })
            Assert.Equal(c, FleetActivityCatalog.ParseSlug(FleetActivityCatalog.Slug(c).ToUpperInvariant()));
        Assert.Null(FleetActivityCatalog.ParseSlug(FleetActivityCatalog.Slug(FleetActivityCategory.Unknown)));
    }

    [Fact]
    public void Report_schedule_items_clamp_to_their_range()
    {
        var heartbeat = ReportScheduleCatalog.Find(ReportScheduleCatalog.HeartbeatInterval)!;
        Assert.Equal(60, heartbeat.Clamp(5));
        Assert.Equal(3600, heartbeat.Clamp(99_999));
        Assert.False(heartbeat.IsAllowed(59));
        Assert.Equal("60 to 3600 seconds", heartbeat.RangeText);
        Assert.Null(ReportScheduleCatalog.Find("heartbeatinterval"));
        Assert.All(ReportScheduleCatalog.All, i => Assert.True(i.IsAllowed(i.Default), i.Key));
    }
}
