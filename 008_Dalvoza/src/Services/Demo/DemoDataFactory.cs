/*
 * Builds fresh synthetic datasets for demo mode: attack surface reduction rule states and events,
 * Defender policy rows, removable-device events, firewall log entries and rules, and a
 * filter-count summary. Each method allocates new objects on every call and keeps no shared state,
 * so the methods can be called in any order. Event timestamps are offsets from DateTime.Now, read
 * inside each method, so every call yields a window that ends before the moment of the call. The
 * datasets refer to one another by hand. Rule GUIDs, paths such as the dispatch executable, and
 * firewall rule names recur across methods, so renaming one in a single place breaks the match
 * with the others.
 */
using System;
using System.Collections.Generic;
using Dalvoza.Models;

namespace Dalvoza.Services.Demo;

/// <summary>
/// Synthetic observations for demo mode. Hand-curated data tells a story and
/// reads as if a person wrote it; constructed variation does neither. This
/// builds data where the irregularity is the point -- a single source producing
/// much of the blocked traffic, a long sparse tail, uneven groups -- because a
/// demo that renders evenly is more suspicious than an empty one. All names,
/// IPs, GUIDs and paths are synthetic; no row corresponds to a real device.
/// </summary>
internal static class DemoDataFactory
{
    /// <summary>
    /// Eleven rules. By Mode, three are Block, three Audit, one Warn, one Disabled and three
    /// NotConfigured. One row sets PolicyMode to Block but EffectiveMode to Audit, which gives a
    /// policy-versus-effective divergence to display. The Local-source row sets no PolicyMode, and
    /// the NotConfigured rows set only Mode and Source, leaving the other modes at their defaults.
    /// </summary>
    public static AsrRuleStateResult AsrRuleStates() => new()
    {
        Rules =
        [
            // A deliberately uneven mix of Block, Audit, Warn, disabled and not
            // configured. A page of green looks configured; this looks like a
            // real machine.
            new() { Guid = "BE9BA2D9-53EA-4CDC-84E5-9B1EEEE46550", Name = "Block executable content from email client and webmail", Category = "Office", Mode = AsrMode.Block, PolicyMode = AsrMode.Block, EffectiveMode = AsrMode.Block, Source = AsrSource.PolicyManager },
            new() { Guid = "D4F940AB-401B-4EFC-AADC-AD5F3C50688A", Name = "Block all Office applications from creating child processes", Category = "Office", Mode = AsrMode.Block, PolicyMode = AsrMode.Block, EffectiveMode = AsrMode.Block, Source = AsrSource.PolicyManager },
            new() { Guid = "3B576869-A4EC-4529-8536-B80A7769E899", Name = "Block Office applications from creating executable content", Category = "Office", Mode = AsrMode.Audit, PolicyMode = AsrMode.Audit, EffectiveMode = AsrMode.Audit, Source = AsrSource.PolicyManager },
            new() { Guid = "D3E037E1-3EB8-44C8-A917-57927947596D", Name = "Block JavaScript or VBScript from launching downloaded executable content", Category = "Script", Mode = AsrMode.Warn, PolicyMode = AsrMode.Warn, EffectiveMode = AsrMode.Warn, Source = AsrSource.PolicyManager },
            new() { Guid = "9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2", Name = "Block credential stealing from the Windows local security authority subsystem", Category = "Credential", Mode = AsrMode.Audit, PolicyMode = AsrMode.Block, EffectiveMode = AsrMode.Audit, Source = AsrSource.PolicyManager },
            new() { Guid = "5BEB7EFE-FD9A-4556-801D-275E5FFC04CC", Name = "Block execution of potentially obfuscated scripts", Category = "Script", Mode = AsrMode.Block, EffectiveMode = AsrMode.Block, Source = AsrSource.Local },
            new() { Guid = "01443614-CD74-433A-B99E-2ECDC07BFC25", Name = "Block executable files from running unless they meet a prevalence, age, or trusted list criterion", Category = "Executable", Mode = AsrMode.Audit, PolicyMode = AsrMode.Audit, EffectiveMode = AsrMode.Audit, Source = AsrSource.PolicyManager,
                Exclusions = new[] { @"C:\DEMO\LineOfBusiness\dispatch.exe", @"C:\DEMO\LineOfBusiness\updater.exe" } },
            new() { Guid = "26190899-1602-49E8-8B27-EB1D0A1CE869", Name = "Block Office communication application from creating child processes", Category = "Office", Mode = AsrMode.Disabled, PolicyMode = AsrMode.Disabled, EffectiveMode = AsrMode.Disabled, Source = AsrSource.GroupPolicy },
            new() { Guid = "56A863A9-875E-4185-98A7-B882C64B5CE5", Name = "Block abuse of exploited vulnerable signed drivers", Category = "Driver", Mode = AsrMode.NotConfigured, Source = AsrSource.NotConfigured },
            new() { Guid = "C1DB55AB-C21A-4637-BB3F-A12568109D35", Name = "Use advanced protection against ransomware", Category = "Ransomware", Mode = AsrMode.NotConfigured, Source = AsrSource.NotConfigured },
            new() { Guid = "B2B3F03D-6A65-4F7B-A9C7-1C7EF74A9BA4", Name = "Block untrusted and unsigned processes that run from USB", Category = "Removable", Mode = AsrMode.NotConfigured, Source = AsrSource.NotConfigured },
        ],
        EffectiveStateAvailable = true,
        Diagnostics = "DEMO DATA. Synthetic rule states; Get-MpPreference was not consulted.",
        Warning = null,
    };

    /// <summary>
    /// Returns 45 rows in four blocks: 34 audit, 6 block, 4 bypassed and 1 credential-rule row.
    /// Each block reuses a rule GUID and name from AsrRuleStates so the two views can be joined.
    /// </summary>
    public static List<AsrEventEntry> AsrEvents()
    {
        // Rows are appended block by block, not by time. Audit rows run to 363 minutes past t0
        // while block rows start at 180 minutes, so the list is not in timestamp order and any
        // consumer that needs order must sort it.
        var events = new List<AsrEventEntry>();
        // The largest offset used below is 14 hours, so every event falls between two days and 34
        // hours before the call.
        var t0 = DateTime.Now.AddDays(-2);

        // 34 boring 1122 "Audit" rows against one rule -- the noise.
        for (var i = 0; i < 34; i++)
        {
            // Eleven-minute steps place these rows from t0 to t0 plus 363 minutes (i = 33). The
            // {i:D2} format names the targets month-end-00 to month-end-33.
            events.Add(new AsrEventEntry
            {
                Timestamp = t0.AddMinutes(i * 11),
                EventId = 1122,
                RuleGuid = "3B576869-A4EC-4529-8536-B80A7769E899",
                RuleName = "Block Office applications from creating executable content",
                RuleCategory = "Office",
                Action = "Audit",
                ProcessName = "EXCEL.EXE",
                ProcessPath = @"C:\Program Files\Microsoft Office\root\Office16\EXCEL.EXE",
                TargetPath = $@"C:\DEMO\Finance\month-end-{i:D2}.xlsm",
                User = @"DEMO\a.wilkins",
                SecurityIntelligenceVersion = "1.407.512.0",
                ProductVersion = "4.18.24010.7",
                RawMessage = "DEMO DATA. Synthetic ASR event.",
            });
        }

        // The interesting part: 1121/Block rows, and 1126/Bypassed rows.
        for (var i = 0; i < 6; i++)
        {
            // Starts three hours after t0 and steps 47 minutes, so the six rows run from 3h00 to
            // 6h55 (i = 5 gives 235 minutes) and interleave in time with the audit rows.
            events.Add(new AsrEventEntry
            {
                Timestamp = t0.AddHours(3).AddMinutes(i * 47),
                EventId = 1121,
                RuleGuid = "BE9BA2D9-53EA-4CDC-84E5-9B1EEEE46550",
                RuleName = "Block executable content from email client and webmail",
                RuleCategory = "Office",
                Action = "Block",
                ProcessName = "OUTLOOK.EXE",
                ProcessPath = @"C:\Program Files\Microsoft Office\root\Office16\OUTLOOK.EXE",
                TargetPath = $@"C:\Users\DEMO\AppData\Local\Temp\invoice-{i}.scr",
                User = @"DEMO\r.okafor",
                SecurityIntelligenceVersion = "1.407.512.0",
                ProductVersion = "4.18.24010.7",
                RawMessage = "DEMO DATA. Synthetic ASR event.",
            });
        }

        // Four rows, nine hours after t0, at 19-minute steps. They span 9h00 to 9h57 against the
        // Warn-mode script rule.
        for (var i = 0; i < 4; i++)
        {
            // Event ID 1126 with Action "Bypassed" marks rows where the warned rule was
            // overridden. This ID appears only in this block.
            events.Add(new AsrEventEntry
            {
                Timestamp = t0.AddHours(9).AddMinutes(i * 19),
                EventId = 1126,
                RuleGuid = "D3E037E1-3EB8-44C8-A917-57927947596D",
                RuleName = "Block JavaScript or VBScript from launching downloaded executable content",
                RuleCategory = "Script",
                Action = "Bypassed",
                ProcessName = "wscript.exe",
                ProcessPath = @"C:\Windows\System32\wscript.exe",
                TargetPath = $@"C:\DEMO\Downloads\setup-helper-{i}.js",
                User = @"DEMO\s.petrov",
                SecurityIntelligenceVersion = "1.407.512.0",
                ProductVersion = "4.18.24010.7",
                RawMessage = "DEMO DATA. Synthetic ASR event.",
            });
        }

        // A single row fourteen hours after t0, and the only event for the credential rule. Its
        // Action matches that rule's effective Audit mode in AsrRuleStates.
        events.Add(new AsrEventEntry
        {
            Timestamp = t0.AddHours(14),
            EventId = 1121,
            RuleGuid = "9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2",
            RuleName = "Block credential stealing from the Windows local security authority subsystem",
            RuleCategory = "Credential",
            Action = "Audit",
            ProcessName = "procdump64.exe",
            ProcessPath = @"C:\DEMO\Tools\procdump64.exe",
            TargetPath = @"C:\Windows\System32\lsass.exe",
            User = @"DEMO\svc-backup",
            SecurityIntelligenceVersion = "1.407.512.0",
            ProductVersion = "4.18.24010.7",
            RawMessage = "DEMO DATA. Synthetic ASR event.",
        });

        // A new list on every call, so callers can sort or filter it without affecting later
        // calls.
        return events;
    }

    /// <summary>
    /// Fourteen rows: two with Severity "Risk" (tamper protection and exclusion paths), eight
    /// "Warning" and four "Info". Severity, Source and Category are plain strings, so a consumer
    /// grouping on them must match this exact spelling.
    /// </summary>
    public static List<PolicySetting> DefenderPolicies()
    {
        // RawValue holds numbers in most rows and a string in the intelligence-version row.
        // InterpretedValue is the human wording and is not derived from RawValue, so the two must
        // be edited together.
        var list = new List<PolicySetting>
        {
            new() { DisplayName = "Real-time protection", InterpretedValue = "Enabled", RawValue = 1, Severity = "Info", Source = "Policy Manager", Category = "Antivirus", Description = "DEMO DATA. Real-time scanning is active." },
            new() { DisplayName = "Behavior monitoring", InterpretedValue = "Enabled", RawValue = 1, Severity = "Info", Source = "Policy Manager", Category = "Antivirus", Description = "DEMO DATA." },

            // The posture-determining row. Everything below it is advisory on
            // anything that can run as SYSTEM.
            new() { DisplayName = "Tamper protection", InterpretedValue = "Disabled", RawValue = 0, Severity = "Risk", Source = "Local", Category = "Antivirus", Description = "DEMO DATA. With tamper protection off, anything running as SYSTEM can turn Defender off and the rest of this page becomes advisory." },

            // Enabled, but not at a high level.
            new() { DisplayName = "Cloud-delivered protection level", InterpretedValue = "Default (not high)", RawValue = 0, Severity = "Warning", Source = "Policy Manager", Category = "Cloud", Description = "DEMO DATA. Cloud protection is on but at the least aggressive level, so the fastest-moving detections arrive late." },
            new() { DisplayName = "Sample submission consent", InterpretedValue = "Never send", RawValue = 2, Severity = "Warning", Source = "Policy Manager", Category = "Cloud", Description = "DEMO DATA. Never-send suppresses the sample-based half of cloud protection while the summary still reports cloud protection as enabled." },
            new() { DisplayName = "Cloud block timeout", InterpretedValue = "10 seconds (default)", RawValue = 10, Severity = "Warning", Source = "Computed", Category = "Cloud", Description = "DEMO DATA. The default is often too short for a verdict to return on a slow link, and the file is released." },

            new() { DisplayName = "PUA protection", InterpretedValue = "Audit", RawValue = 2, Severity = "Warning", Source = "Policy Manager", Category = "Antivirus", Description = "DEMO DATA. Potentially unwanted applications are logged but not blocked." },
            new() { DisplayName = "Network protection", InterpretedValue = "Audit", RawValue = 2, Severity = "Warning", Source = "Policy Manager", Category = "Network", Description = "DEMO DATA. Malicious destinations are recorded, not blocked." },
            new() { DisplayName = "Controlled folder access", InterpretedValue = "Disabled", RawValue = 0, Severity = "Warning", Source = "Not configured", Category = "Ransomware", Description = "DEMO DATA." },

            new() { DisplayName = "Scan removable drives", InterpretedValue = "Disabled", RawValue = 0, Severity = "Warning", Source = "Policy Manager", Category = "Antivirus", Description = "DEMO DATA. Removable media is not scanned on access." },

            new() { DisplayName = "Signature update interval", InterpretedValue = "Every 8 hours", RawValue = 8, Severity = "Info", Source = "Policy Manager", Category = "Updates", Description = "DEMO DATA." },
            new() { DisplayName = "Security intelligence version", InterpretedValue = "1.407.512.0", RawValue = "1.407.512.0", Severity = "Info", Source = "Computed", Category = "Updates", Description = "DEMO DATA." },

            // The single largest finding on the page. Defender honours these
            // unconditionally, so a whole-drive entry removes D: from every
            // other setting above -- including real-time protection.
            new() { DisplayName = "Exclusion paths", InterpretedValue = "3 configured", RawValue = 3, Severity = "Risk", Source = "Policy Manager", Category = "Exclusions", Description = "DEMO DATA. A whole-drive exclusion is present; everything beneath it is unscanned regardless of every other setting on this page.",
                Exclusions = new[] { @"D:\", @"C:\DEMO\LineOfBusiness", @"C:\DEMO\Tools" } },
            new() { DisplayName = "Exclusion processes", InterpretedValue = "1 configured", RawValue = 1, Severity = "Warning", Source = "Local", Category = "Exclusions", Description = "DEMO DATA. Set locally rather than deployed, so it will not survive a rebuild and exists on no other machine.",
                Exclusions = new[] { @"C:\DEMO\LineOfBusiness\dispatch.exe" } },
        };

        // Returned as a fresh list; nothing here is cached between calls.
        return list;
    }

    /// <summary>
    /// Returns 30 removable-device events in four blocks of 8, 14, 3 and 5. In each block
    /// GrantedAccess and DeniedAccess split read, write and execute between them, with an empty
    /// string rather than null for "none".
    /// </summary>
    public static List<DeviceControlEvent> DeviceControlEvents()
    {
        // Blocks are appended in time order and each block's last row precedes the next block's
        // first, so this list, unlike the ASR one, is already chronological.
        var events = new List<DeviceControlEvent>();
        // The latest row sits at 15 hours plus 116 minutes, just under 17 hours, so all events
        // fall within the day before the call.
        var t0 = DateTime.Now.AddDays(-1);

        // Eight fully granted rows at 37-minute steps, from t0 to t0 plus 259 minutes.
        for (var i = 0; i < 8; i++)
        {
            // {i:D4} pads the index to four digits, for example DEMO0007. Serials restart at 0 in
            // each block, so an instance path stays unique only through its vendor and product
            // segment.
            events.Add(new DeviceControlEvent
            {
                Timestamp = t0.AddMinutes(i * 37),
                InstancePathId = $@"USBSTOR\DISK&VEN_KINGSTON&PROD_DATATRAVELER\DEMO{i:D4}SERIAL&0",
                VID = "0951", PID = "1666",
                GrantedAccess = "Read, Write, Execute",
                DeniedAccess = "",
            });
        }

        // The largest block, fourteen read-only rows. Together with the blocks of 8, 3 and 5, it
        // gives the uneven group sizes the demo wants.
        for (var i = 0; i < 14; i++)
        {
            // Starts at t0 plus two hours with 23-minute steps, ending at 2h plus 299 minutes
            // (about 6h59), before the 9-hour block begins.
            events.Add(new DeviceControlEvent
            {
                Timestamp = t0.AddHours(2).AddMinutes(i * 23),
                InstancePathId = $@"USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER_BLADE\DEMO{i:D4}SERIAL&0",
                VID = "0781", PID = "5567",
                GrantedAccess = "Read",
                DeniedAccess = "Write, Execute",
            });
        }

        // An access denial with no corresponding grant, alone.
        for (var i = 0; i < 3; i++)
        {
            // GrantedAccess is empty and every right is denied. This is the only block with no
            // grant at all.
            events.Add(new DeviceControlEvent
            {
                Timestamp = t0.AddHours(9).AddMinutes(i * 51),
                InstancePathId = $@"USBSTOR\DISK&VEN_GENERIC&PROD_MASS_STORAGE\DEMO{i:D4}SERIAL&0",
                VID = "058F", PID = "6387",
                GrantedAccess = "",
                DeniedAccess = "Read, Write, Execute",
            });
        }

        // Five rows at 15 hours plus 29-minute steps. Execute alone is denied.
        for (var i = 0; i < 5; i++)
        {
            // Same {i:D4} serial pattern as above; only the vendor and product segment tells these
            // devices apart from earlier blocks.
            events.Add(new DeviceControlEvent
            {
                Timestamp = t0.AddHours(15).AddMinutes(i * 29),
                InstancePathId = $@"USBSTOR\DISK&VEN_WD&PROD_MY_PASSPORT\DEMO{i:D4}SERIAL&0",
                VID = "1058", PID = "25E2",
                GrantedAccess = "Read, Write",
                DeniedAccess = "Execute",
            });
        }

        // 8 + 14 + 3 + 5 = 30 rows.
        return events;
    }

    /// <summary>
    /// Returns 67 dropped connections in four blocks: 28 + 24 + 9 + 6. The addresses come from
    /// ranges reserved for documentation, so no row points at a reachable host.
    /// </summary>
    public static List<FirewallLogEntry> FirewallEvents()
    {
        // Blocks are appended one after another and their time ranges overlap, so this list is not
        // in timestamp order.
        var events = new List<FirewallLogEntry>();
        // t0 is six hours back. The latest offset below is 303 minutes (the sweep block at i =
        // 23), so every row falls within the last six hours.
        var t0 = DateTime.Now.AddHours(-6);

        // One source, many attempts, one destination -- the shape of a single
        // program doing something the firewall caught on every occasion.
        for (var i = 0; i < 28; i++)
        {
            // Three-minute steps give a dense burst from t0 to t0 plus 81 minutes. Source ports
            // 49000 to 49027 keep each attempt distinct.
            events.Add(new FirewallLogEntry
            {
                Timestamp = t0.AddMinutes(i * 3),
                Action = "DROP",
                Protocol = "TCP",
                SourceIp = "192.0.2.15",
                DestinationIp = "203.0.113.44",
                SourcePort = 49000 + i,
                DestinationPort = 4444,
                Size = 60,
                Info = "SEND",
                Path = @"C:\DEMO\Tools\screengrabber.exe",
                Pid = 7312,
            });
        }

        // A long sparse tail: many sources, one target, a couple of attempts
        // each -- a scan or sweep rather than a campaign.
        var sweepPorts = new[] { 22, 23, 445, 3389, 5900, 8080 };
        for (var i = 0; i < 24; i++)
        {
            // Inbound rows carry an empty Path and a null Pid, as no local process is attributed
            // to them. Code grouping by process must handle both.
            events.Add(new FirewallLogEntry
            {
                Timestamp = t0.AddMinutes(i * 13 + 4),
                Action = "DROP",
                Protocol = "TCP",
                SourceIp = $"198.51.100.{20 + (i % 9)}",
                DestinationIp = "192.0.2.15",
                SourcePort = 51000 + i,
                DestinationPort = sweepPorts[i % sweepPorts.Length],
                Size = 48,
                Info = "RECEIVE",
                Path = "",
                Pid = null,
            });
        }

        // A process no one asked for talking outbound.
        for (var i = 0; i < 9; i++)
        {
            // Steps of 31 minutes plus 7 place the nine rows from 7 to 255 minutes after t0. The
            // path is the same dispatch executable that recurs in the exclusions and the allow
            // rule.
            events.Add(new FirewallLogEntry
            {
                Timestamp = t0.AddMinutes(i * 31 + 7),
                Action = "DROP",
                Protocol = "TCP",
                SourceIp = "192.0.2.15",
                DestinationIp = "198.51.100.200",
                SourcePort = 52100 + i,
                DestinationPort = 1433,
                Size = 72,
                Info = "SEND",
                Path = @"C:\DEMO\LineOfBusiness\dispatch.exe",
                Pid = 4088,
            });
        }

        // One IPv6 destination, so the IPv6 encoding is exercised on both
        // the per-target and per-process sides rather than only one.
        for (var i = 0; i < 6; i++)
        {
            // Six UDP rows at 41-minute steps plus 11 (11 to 216 minutes) give both the source and
            // the destination an IPv6 form.
            events.Add(new FirewallLogEntry
            {
                Timestamp = t0.AddMinutes(i * 41 + 11),
                Action = "DROP",
                Protocol = "UDP",
                SourceIp = "2001:db8::a15",
                DestinationIp = "2001:db8::71c",
                SourcePort = 53000 + i,
                DestinationPort = 5353,
                Size = 96,
                Info = "SEND",
                Path = @"C:\DEMO\Tools\discovery.exe",
                Pid = 2210,
            });
        }

        // Returns 67 rows in block order; callers sort if they need time order.
        return events;
    }

    /// <summary>
    /// Six rules, one of them disabled. Inbound rules set LocalPort and outbound rules set
    /// RemotePort, and any property not set keeps its default.
    /// </summary>
    public static List<FirewallRule> FirewallRules() =>
    [
        new()
        {
            // The "DEMO -" prefix and the A1 to A6 suffix on Name keep each rule recognisably
            // synthetic and distinct.
            DisplayName = "DEMO - Block outbound RDP",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A1}",
            Direction = "Outbound",
            Action = "Block",
            Enabled = true,
            Profile = "Domain,Private,Public",
            Protocol = "TCP",
            RemotePort = "3389",
            Group = "DEMO Baseline",
            Description = "DEMO DATA. Synthetic rule.",
            InterfaceType = "All",
            PolicyStoreSource = "GroupPolicy",
            PolicyStoreSourceType = "DEMO Endpoint Baseline GPO",
        },
        new()
        {
            DisplayName = "DEMO - Block inbound SMB from untrusted",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A2}",
            Direction = "Inbound",
            Action = "Block",
            Enabled = true,
            Profile = "Public",
            Protocol = "TCP",
            LocalPort = "445",
            Group = "DEMO Baseline",
            Description = "DEMO DATA. Synthetic rule.",
            InterfaceType = "All",
            PolicyStoreSource = "GroupPolicy",
            PolicyStoreSourceType = "DEMO Endpoint Baseline GPO",
        },
        new()
        {
            DisplayName = "DEMO - Block outbound Telnet",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A3}",
            Direction = "Outbound",
            Action = "Block",
            Enabled = false,
            Profile = "Domain,Private,Public",
            Protocol = "TCP",
            RemotePort = "23",
            Group = "DEMO Baseline",
            Description = "DEMO DATA. Synthetic rule, deliberately disabled.",
            InterfaceType = "All",
            PolicyStoreSource = "GroupPolicy",
            PolicyStoreSourceType = "DEMO Endpoint Baseline GPO",
        },
        new()
        {
            DisplayName = "DEMO - Allow dispatch (temporary)",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A4}",
            Direction = "Inbound",
            Action = "Allow",
            Enabled = true,
            Profile = "Domain,Private,Public",
            Protocol = "Any",
            LocalPort = "Any",
            RemoteAddress = "Any",
            Program = @"C:\DEMO\LineOfBusiness\dispatch.exe",
            Group = "",
            Description = "DEMO DATA. Synthetic local rule with an over-broad scope.",
            InterfaceType = "All",
            PolicyStoreSource = "Local",
            PolicyStoreSourceType = "",
        },
        new()
        {
            DisplayName = "DEMO - Allow remote assistance",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A5}",
            Direction = "Inbound",
            Action = "Allow",
            Enabled = true,
            Profile = "Domain",
            Protocol = "TCP",
            LocalPort = "135,3389",
            RemoteAddress = "192.0.2.0/24",
            Group = "DEMO Support",
            Description = "DEMO DATA. Synthetic rule.",
            InterfaceType = "Lan",
            PolicyStoreSource = "MDM",
            PolicyStoreSourceType = "DEMO Intune Firewall Profile",
        },
        new()
        {
            DisplayName = "DEMO - Block outbound SMTP",
            Name = "{8F2A1C40-DEMO-4A21-9C3E-0000000000A6}",
            Direction = "Outbound",
            Action = "Block",
            Enabled = true,
            Profile = "Domain,Private,Public",
            Protocol = "TCP",
            RemotePort = "25",
            Group = "DEMO Baseline",
            Description = "DEMO DATA. Synthetic rule.",
            InterfaceType = "All",
            PolicyStoreSource = "MDM",
            PolicyStoreSourceType = "DEMO Intune Firewall Profile",
        },
    ];

    /// <summary>
    /// Twelve rows named after the enabled rules in FirewallRules plus a few built-in ones, so the
    /// two views can be cross-read. The disabled Telnet rule has no row. The two agent families
    /// hold 9616 of the 10884 filters, about 88 percent.
    /// </summary>
    public static WfpFilterSummary WfpFilters()
    {
        // Dominated by the agent's own WFP filter families and the big baseline
        // set, then a thin tail -- not a flat spread.
        var rows = new List<WfpRuleNameCount>
        {
            new("DEMO Endpoint Agent - Outbound", 4820),
            new("DEMO Endpoint Agent - Inbound", 4796),
            new("DEMO Baseline - Block outbound RDP", 312),
            new("DEMO Baseline - Block inbound SMB from untrusted", 288),
            new("DEMO Support - Allow remote assistance", 164),
            new("DEMO Baseline - Block outbound SMTP", 152),
            new("Core Networking - DNS (UDP-Out)", 96),
            new("Core Networking - DHCP (UDP-Out)", 88),
            new("DEMO - Allow dispatch (temporary)", 64),
            new("File and Printer Sharing (Echo Request)", 48),
            new("Windows Remote Management (HTTP-In)", 32),
            new("Network Discovery (WSD-In)", 24),
        };

        // Summed rather than written as a constant, so TotalFilterCount stays equal to the sum of
        // RuleCounts when rows are added or changed. Here the sum is 10884.
        long total = 0;
        // Counts are added into a long, so the total does not overflow int if large synthetic
        // counts are added later.
        foreach (var r in rows) total += r.Count;

        // FileSizeMb and SourceFilePath are fixed values, not derived from the rows. The
        // diagnostics text carries the same "DEMO DATA" marker as the other datasets.
        return new WfpFilterSummary
        {
            TotalFilterCount = total,
            FileSizeMb = 42.7,
            SourceFilePath = @"C:\DEMO\wfpstate.xml",
            Mode = WfpFilterCountMode.UniqueFilterIds,
            ModeDiagnostics = "DEMO DATA. Synthetic filter summary; wfpstate.xml was not read.",
            RuleCounts = rows,
            RemoteStatusNote = null,
        };
    }
}
