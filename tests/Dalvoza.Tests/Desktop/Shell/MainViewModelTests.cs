using System.Security;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Fleet;

namespace Dalvoza.Tests.Desktop.Shell;

public class MainViewModelTests
{
    [Theory]
    [InlineData("localhost", false)]
    [InlineData("", false)]
    [InlineData(".", false)]
    [InlineData("srv01", true)]
    [InlineData(@"\\srv01 ", true)]
    public void Target_machine_decides_local_or_remote(string target, bool remote)
    {
        var vm = new MainViewModel(false) { TargetMachine = target };

        Assert.Equal(remote, vm.IsRemote);
        Assert.Equal(remote ? "srv01" : Environment.MachineName, vm.EffectiveTargetMachine);
        Assert.StartsWith(remote ? "Remote: srv01" : "Local machine", vm.TargetMachineStatus);
    }

    [Fact]
    public void Own_machine_name_is_local_and_a_blank_target_goes_back_to_localhost()
    {
        var vm = new MainViewModel(false) { TargetMachine = Environment.MachineName };
        Assert.False(vm.IsRemote);

        vm.TargetMachine = "  ";
        vm.ApplyTargetMachineDefault();

        Assert.Equal("localhost", vm.TargetMachine);
    }

    [Fact]
    public void Remote_password_is_handed_out_as_copies_and_cleared()
    {
        var vm = new MainViewModel(false);
        var password = new SecureString();
        password.AppendChar('x');
        vm.SetRemotePassword(password);

        using (var copy = vm.GetRemotePasswordCopy())
        {
            Assert.NotSame(password, copy);
            Assert.Equal(1, copy!.Length);
        }
        vm.SetRemotePassword(null);

        Assert.Null(vm.GetRemotePasswordCopy());
        Assert.Throws<ObjectDisposedException>(() => password.Length);
    }

    [Fact]
    public async Task Demo_data_fills_the_pages_and_a_refresh_keeps_it()
    {
        var vm = new MainViewModel(false) { IsDemoDataLoaded = true };
        vm.LoadDemoData();

        Assert.NotEmpty(vm.AsrRuleStates);
        Assert.Equal(vm.AsrRuleStates.Count, vm.AsrTotalRules);
        Assert.Equal(vm.AsrRuleStates.Count(r => r.IsProtecting), vm.AsrBlockingCount);
        Assert.NotEmpty(vm.DeviceControlEvents);
        Assert.NotEmpty(vm.FirewallRules);
        Assert.NotNull(vm.WfpFilterCount);
        Assert.Contains("(demo data)", vm.RunModeDisplay);

        vm.FirewallRules.Clear();
        await vm.RefreshDataAsync();

        Assert.NotEmpty(vm.FirewallRules);
        Assert.NotEqual(DateTime.MinValue, vm.LastRefreshed);
    }

    [Fact]
    public async Task Page_refresh_loads_only_its_sources_and_reports_a_failing_one()
    {
        var folder = Directory.CreateTempSubdirectory("dalvoza-cip").FullName;
        var vm = new MainViewModel(false) { WdacCipDirectory = folder };

        await vm.RefreshPageAsync("WdacPolicies");

        Assert.Empty(vm.WdacPolicies);
        Assert.StartsWith("Refreshed ", vm.StatusText);
        Assert.False(vm.IsBusy);

        File.WriteAllBytes(Path.Combine(folder, "broken.cip"), [1, 2, 3]);
        await vm.LoadWdacPoliciesAsync(fullScan: false, showStatus: true, forceRefresh: true);

        var loaded = Assert.Single(vm.WdacPolicies);
        Assert.StartsWith("Error", loaded.Status);
        Assert.Same(loaded, Assert.Single(vm.WdacPolicyProblems).Source);
        Assert.Contains("1 problem(s)", vm.WdacStatusText);

        await vm.RefreshSourcesAsync(new HashSet<string> { "Defender logs" });

        if (!OperatingSystem.IsWindows())
            Assert.Contains("Defender logs:", vm.StatusText);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public void Page_filters_narrow_rules_events_and_policies()
    {
        var vm = new MainViewModel(false);
        vm.FirewallRules.Add(new FirewallRule { DisplayName = "Web in", Direction = "Inbound", Action = "Allow" });
        vm.FirewallRules.Add(new FirewallRule { DisplayName = "Telnet out", Direction = "Outbound", Action = "Block" });
        vm.DeviceControlEvents.Add(new DeviceControlEvent { GrantedAccess = "Read" });
        vm.DeviceControlEvents.Add(new DeviceControlEvent { DeniedAccess = "Write" });
        vm.DefenderPolicies.Add(new PolicySetting { DisplayName = "DisableRealtimeMonitoring", InterpretedValue = "1" });

        vm.FirewallRuleDirectionFilter = "Outbound";
        Assert.Equal("Telnet out", Assert.Single(vm.FilteredFirewallRules).DisplayName);
        vm.FirewallRuleDirectionFilter = "All";
        vm.FirewallRuleActionFilter = "Allow";
        vm.FirewallRuleFilterText = "telnet";
        Assert.Empty(vm.FilteredFirewallRules);

        vm.DcFilter = "Denied";
        Assert.Equal("Write", Assert.Single(vm.FilteredDeviceControlEvents).DeniedAccess);

        vm.MdePolicySearchText = "realtime";
        Assert.Single(vm.FilteredDefenderPolicies);
        vm.MdePolicySearchText = "cloud";
        Assert.Empty(vm.FilteredDefenderPolicies);
    }

    [Fact]
    public void Device_control_policy_xml_reads_back_as_the_writer_writes_it()
    {
        const string rules = """
            <PolicyRules><PolicyRule Id="{r1}"><Name>USB</Name>
              <IncludedIdList><GroupId>{g1}</GroupId></IncludedIdList><ExcludedIdList><GroupId>{g2}</GroupId></ExcludedIdList>
              <Entry Id="{e1}"><Type>Deny</Type><AccessMask>6</AccessMask><Options>0</Options><Sid>S-1-5-32-545</Sid></Entry>
              <Entry Id="{e2}"><Type>AuditDenied</Type><AccessMask>2</AccessMask><Options>3</Options></Entry>
            </PolicyRule></PolicyRules>
            """;

        var rule = Assert.Single(MainViewModel.ParseDeviceControlRules(rules));
        var groups = MainViewModel.ParseDeviceControlGroups("""<Groups><Group Id="{g1}"><MatchType>MatchAny</MatchType><DescriptorIdList><VID_PID>0951_1666</VID_PID></DescriptorIdList></Group></Groups>""");

        Assert.Equal(("{r1}", "USB"), (rule.Id, rule.Name));
        Assert.Equal(["{g1}"], rule.IncludedGroupIds);
        Assert.Equal(["{g2}"], rule.ExcludedGroupIds);
        Assert.Equal([(1, 6, "S-1-5-32-545"), (3, 2, "")], rule.Entries.Select(e => (e.AccessLevel, e.AccessMask, e.UserSid)));
        Assert.Equal("VID_PID=0951_1666", Assert.Single(Assert.Single(groups).Descriptors));
        Assert.Empty(MainViewModel.ParseDeviceControlRules(null));
    }

    [Theory]
    [InlineData(1, 0, null, null, true, "Allow", "Local")]
    [InlineData(1, 0, 0, null, false, "Allow", "Group Policy")]
    [InlineData(1, 1, null, 0, true, "Allow", "Group Policy")]
    public void Firewall_profile_takes_group_policy_over_local_values(int localOn, int localIn, int? policyOn, int? policyIn, bool enabled, string inbound, string source)
    {
        var p = MainViewModel.ToProfileStatus("Public", localOn, localIn, 1, policyOn, policyIn, null);

        Assert.Equal((enabled, inbound, "Block", source), (p.Enabled, p.EffectiveInbound, p.EffectiveOutbound, p.Source));
    }

    [Fact]
    public void Compliance_share_leaves_out_controls_that_are_not_configured()
    {
        var items = new List<ComplianceItem>
        {
            new() { RequiredDisplay = "Enabled", Compliant = true },
            new() { RequiredDisplay = "Enabled", Compliant = false },
            new() { RequiredDisplay = "Not configured", Compliant = false },
        };

        Assert.Equal(50.0, MainViewModel.ComputeCompliancePercentage(items));
        Assert.Contains("1 of 2", MainViewModel.BuildComplianceSummary(items));
        Assert.Null(MainViewModel.ComputeCompliancePercentage([]));
    }

    [Theory]
    [InlineData("""<SiPolicy xmlns="urn:schemas-microsoft-com:sipolicy" PolicyType="Supplemental Policy"><BasePolicyID>{B}</BasePolicyID></SiPolicy>""", "Supplemental Policy", "{B}", false)]
    [InlineData("""<SiPolicy xmlns="urn:schemas-microsoft-com:sipolicy"><Rules><Rule><Option>Enabled:Allow Supplemental Policies</Option></Rule></Rules></SiPolicy>""", "Base Policy", "", true)]
    [InlineData("not xml", "Base Policy", "", false)]
    public void Wdac_summary_reads_type_base_and_supplemental_option_from_the_xml(string xml, string type, string basePolicyId, bool allowsSupplementals)
    {
        var summary = MainViewModel.ToSummary(new WdacPolicyConversionResult { Xml = xml });

        Assert.Equal((type, basePolicyId, allowsSupplementals), (summary.PolicyType, summary.BasePolicyId, summary.AllowsSupplementals));
    }

    [Fact]
    public async Task Leaving_demo_mode_replaces_the_demo_firewall_and_device_events_with_the_readers()
    {
        var vm = new MainViewModel(false) { IsDemoDataLoaded = true };
        vm.LoadDemoData();
        vm.IsDemoDataLoaded = false;

        await vm.RefreshSourcesAsync(new HashSet<string> { "Firewall drops", "Device Control events" });

        Assert.Empty(vm.FirewallEvents);
        Assert.Empty(vm.DeviceControlEvents);
        if (!OperatingSystem.IsWindows())
        {
            Assert.StartsWith("Firewall events cannot be read here.", vm.FirewallLoggingStatusMessage);
            Assert.Contains("Device Control events:", vm.StatusText);
        }
    }

    [Theory]
    [InlineData("Outbound", "10.0.0.5", 50000, "192.0.2.10", 443, "SEND")]
    [InlineData("Inbound", "192.0.2.10", 443, "10.0.0.5", 50000, "RECEIVE")]
    public void Audit_event_becomes_a_firewall_row_with_the_sender_as_source(string direction, string sourceIp, int sourcePort, string destinationIp, int destinationPort, string info)
    {
        var at = new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero);
        var row = MainViewModel.ToFirewallLogEntry(new WfpAuditReader.Entry(at, 5157, "Block", direction, "TCP",
            "10.0.0.5", 50000, "192.0.2.10", 443, @"\device\harddiskvolume3\tool.exe", 4242, 70001, "ALE Auth Connect v4"));

        Assert.Equal((at.LocalDateTime, "Block", "TCP", @"\device\harddiskvolume3\tool.exe", 4242), (row.Timestamp, row.Action, row.Protocol, row.Path, row.Pid));
        Assert.Equal((sourceIp, sourcePort, destinationIp, destinationPort, info), (row.SourceIp, row.SourcePort, row.DestinationIp, row.DestinationPort, row.Info));
    }

    [Fact]
    public void Device_events_become_granted_and_denied_rows_and_an_unreadable_log_is_reported()
    {
        var at = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var rows = MainViewModel.ToDeviceControlEvents(new
        {
            available = true,
            recent = new object[]
            {
                new { timeUtc = (DateTime?)at, blocked = false, Description = "SanDisk Cruzer", ClassName = (string?)"USB" },
                new { timeUtc = (DateTime?)null, blocked = true, Description = (string?)null, ClassName = (string?)"WPD" },
            }
        });

        Assert.Equal((at.ToLocalTime(), "SanDisk Cruzer · USB", "Recognized", ""), (rows[0].Timestamp, rows[0].InstancePathId, rows[0].GrantedAccess, rows[0].DeniedAccess));
        Assert.Equal(("WPD", "", "Installation"), (rows[1].InstancePathId, rows[1].GrantedAccess, rows[1].DeniedAccess));
        Assert.Contains("EventLogException", Assert.Throws<InvalidOperationException>(() =>
            MainViewModel.ToDeviceControlEvents(new { available = false, reason = "EventLogException" })).Message);
    }
}
