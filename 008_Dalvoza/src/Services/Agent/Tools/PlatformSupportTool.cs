/*
 * Answers questions about Defender and Defender for Endpoint capability support per platform by
 * looking them up in a fixed in-memory table and returning Markdown. ExecuteAsync lower-cases the
 * question once, then DetectPlatform and DetectFeatures each scan it independently by substring.
 * The pair of results picks one of five answer shapes: a server-version sentence, a per-feature
 * verdict, a feature table, a single-platform summary, or the full matrix. After that the body
 * always gets Microsoft's own cross-platform table and a provenance footer, plus a server
 * onboarding section when the question mentions servers. All helpers are static and read only the
 * immutable Features list, so calls share no mutable state and need no order.
 */
using Dalvoza.Models.Agent;

namespace Dalvoza.Services.Agent.Tools;

/// <summary>
/// Answers "which Defender / MDE capabilities are supported on which platform" from a curated,
/// Microsoft-sourced table.
///
/// There is no local probe here and that is deliberate. The matrix is a fact about Microsoft's
/// product, not about this device - nothing on disk can tell you whether ASR is supported on
/// Windows Server 2012 R2.
///
/// Where Microsoft is silent, that absence is carried into the table as "Microsoft does not
/// document this", which is the truthful answer and not a gap to fill.
/// </summary>
public sealed class PlatformSupportTool : IAgentTool
{
    public string Name => "get_platform_support";

    public string Description =>
        "Which Microsoft Defender and Defender for Endpoint capabilities are supported on which platform - " +
        "Windows client, Windows Server (2012 R2, 2016, 2019 and later), macOS and Linux - including " +
        "onboarding differences, the modern unified solution for down-level servers, and which " +
        "combinations Microsoft does not document.";

    /// <summary>
    /// Every entry is lower-case. "oracle linux" and "amazon linux" also contain "linux", so
    /// DetectPlatform maps them to the Linux column. "azure local" and "azure stack hci" map to no
    /// column, but MentionsServer still reacts to them.
    /// </summary>
    public IReadOnlyList<string> Triggers { get; } =
    [
        // Non-Windows platforms.
        "macos", "mac os", "osx", "apple", "macbook",
        "linux", "ubuntu", "rhel", "red hat", "centos", "debian", "suse", "fedora", "oracle linux", "amazon linux", "rocky", "alma",
        // Windows Server version coverage.
        "windows server", "server 2012", "server 2016", "server 2019", "server 2022", "server 2025",
        "server core", "on servers", "on a server", "azure local", "azure stack hci",
        // The unified-solution concept for down-level servers.
        "down-level", "downlevel", "unified solution", "unified agent", "modern unified",
        // The ask-the-question signals.
        "which platforms", "what platforms", "which operating systems", "cross platform", "cross-platform",
        "support matrix", "supported on", "platform support", "feature parity", "supported platforms", "non-windows",
    ];

    /// <summary>
    /// None is what DetectPlatform returns when no platform word is found. On maps it to
    /// Undocumented and Label renders it as "this platform".
    /// </summary>
    private enum PlatformColumn
    {
        None,
        WinClient,
        Server2012R2,
        Server2016,
        Server2019Plus,
        MacOs,
        Linux,
    }

    /// <summary>
    /// Cell turns these into the table glyphs Y, N, Preview, Partial and a bold question mark.
    /// Undocumented is reached through the default arm in both Cell and DirectAnswer.
    /// </summary>
    private enum Support
    {
        Yes,
        No,
        /// <summary>Only in preview; not generally available.</summary>
        Preview,
        /// <summary>Supported with material limits - read the note.</summary>
        Partial,
        /// <summary>Microsoft does not document this combination.</summary>
        Undocumented,
    }

    /// <summary>
    /// Note is optional. Every reader checks it with IsNullOrWhiteSpace before printing it, so a
    /// null or blank note simply adds nothing.
    /// </summary>
    private sealed record SupportState(Support State, string Note = null);

    /// <summary>
    /// One capability row. Any platform property a row does not set stays Undocumented, so a
    /// missing cell renders as "?" instead of an implied yes or no.
    /// </summary>
    private sealed record PlatformFeature
    {
        /// <summary>
        /// The same text is used as the table row label, the citation label and the subject of the
        /// DirectAnswer sentences.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        /// <summary>Lower-cased words a question might use for it. Matched as substrings.</summary>
        public string[] Aliases { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Undocumented default shared by all six platform columns below.
        /// </summary>
        public SupportState WinClient { get; init; } = new(Support.Undocumented);
        public SupportState Server2012R2 { get; init; } = new(Support.Undocumented);
        public SupportState Server2016 { get; init; } = new(Support.Undocumented);
        public SupportState Server2019Plus { get; init; } = new(Support.Undocumented);
        public SupportState MacOs { get; init; } = new(Support.Undocumented);
        public SupportState Linux { get; init; } = new(Support.Undocumented);

        /// <summary>
        /// Copied into the row's citation by Citations.
        /// </summary>
        public string Url { get; init; } = string.Empty;

        /// <summary>
        /// For None, or any value without an arm, it returns a fresh Undocumented state instead of
        /// throwing. Callers that produce verdicts only pass a real column, though.
        /// </summary>
        public SupportState On(PlatformColumn p) => p switch
        {
            PlatformColumn.WinClient => WinClient,
            PlatformColumn.Server2012R2 => Server2012R2,
            PlatformColumn.Server2016 => Server2016,
            PlatformColumn.Server2019Plus => Server2019Plus,
            PlatformColumn.MacOs => MacOs,
            PlatformColumn.Linux => Linux,
            _ => new(Support.Undocumented),
        };

        /// <summary>
        /// Yields the columns in the same left-to-right order as the AppendRows table header, so
        /// the notes list follows the table's column order.
        /// </summary>
        public IEnumerable<(PlatformColumn, SupportState)> AllStates()
        {
            yield return (PlatformColumn.WinClient, WinClient);
            yield return (PlatformColumn.Server2012R2, Server2012R2);
            yield return (PlatformColumn.Server2016, Server2016);
            yield return (PlatformColumn.Server2019Plus, Server2019Plus);
            yield return (PlatformColumn.MacOs, MacOs);
            yield return (PlatformColumn.Linux, Linux);
        }
    }

    /// <summary>
    /// The curated capability table. Each row links to the Microsoft Learn page it was taken from;
    /// where that page does not address a platform, the cell is Undocumented rather than a guess.
    /// </summary>
    private static readonly IReadOnlyList<PlatformFeature> Features =
    [
        new()
        {
            // Row order here is the row order of every rendered table. DetectFeatures keeps it
            // because Where preserves order, and Citations keeps only the first six rows in this
            // order.
            Name = "Microsoft Defender Antivirus",
            Aliases = ["antivirus", "real-time protection", "real time protection", "defender antivirus", "av engine", "mdav"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.Yes, "installed by the unified solution package"),
            Server2016 = new(Support.Yes, "built in, but must be enabled as a feature and fully updated before the sensor is installed"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.Yes),
            Linux = new(Support.Yes, "supported, but set to **passive by default** - it protects nothing until the enforcement level is changed to real_time"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/minimum-requirements",
        },
        new()
        {
            Name = "EDR sensor",
            // No bare "edr" alias: it would also match questions about EDR in block mode.
            Aliases = ["edr sensor", "sensor", "endpoint detection"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.Yes, "installed by the unified solution package"),
            Server2016 = new(Support.Yes, "installed by the unified solution package; not built in"),
            Server2019Plus = new(Support.Yes, "built in - onboarding package only"),
            MacOs = new(Support.Yes),
            Linux = new(Support.Yes, "eBPF-based, no kernel modules"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/onboard-server",
        },
        new()
        {
            Name = "ASR rules",
            Aliases = ["asr", "attack surface reduction"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.Partial, "requires the modern unified solution. The WMI-persistence and JavaScript/VBScript rules are not supported, and the Webshell rule is not available"),
            Server2016 = new(Support.Partial, "requires the modern unified solution. The WMI-persistence and JavaScript/VBScript rules are not supported"),
            Server2019Plus = new(Support.Yes, "the Webshell rule is Exchange servers only; \"Block Win32 API calls from Office macros\" is client-only"),
            MacOs = new(Support.No),
            Linux = new(Support.No),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/attack-surface-reduction-rules-reference",
        },
        new()
        {
            Name = "Network protection",
            Aliases = ["network protection"],
            WinClient = new(Support.Yes, "audit and block modes"),
            Server2012R2 = new(Support.Yes, "requires the unified solution and platform 4.18.2001.x or newer"),
            Server2016 = new(Support.Yes, "requires the unified solution and platform 4.18.2001.x or newer"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.Yes, "generally available. Microsoft's two pages disagree on the minimum - the main page says macOS 12 Monterey or later, the macOS page says Big Sur 11 or later - so verify against your fleet's floor"),
            Linux = new(Support.Preview, "insiders-slow or insiders-fast channel only, never production, AMD64 only, and the tenant must be opted in by emailing Microsoft. The block experience for end users does not exist yet"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/network-protection",
        },
        new()
        {
            Name = "Web content filtering",
            Aliases = ["web content filtering", "content filtering", "web filtering"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.Undocumented, "Microsoft's page lists Windows Server 2019 or later and stops. It does not say this is unsupported - it says nothing"),
            Server2016 = new(Support.Undocumented, "Microsoft's page lists Windows Server 2019 or later and stops"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.Yes, "delivered through network protection"),
            Linux = new(Support.Preview, "tied to the Linux network protection preview"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/web-content-filtering",
        },
        new()
        {
            Name = "Controlled folder access",
            Aliases = ["controlled folder access", "cfa", "ransomware protection folder"],
            WinClient = new(Support.Yes, "Pro and Enterprise editions"),
            Server2012R2 = new(Support.Yes),
            Server2016 = new(Support.Yes),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.No, "Microsoft states explicitly that this is a Windows feature and is not available on macOS even when onboarded"),
            Linux = new(Support.No, "Microsoft states explicitly that this is a Windows feature and is not available on Linux even when onboarded"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/controlled-folder-access-overview",
        },
        new()
        {
            Name = "Exploit protection",
            Aliases = ["exploit protection", "emet"],
            WinClient = new(Support.Yes, "Windows 10 1709 and later"),
            Server2012R2 = new(Support.Undocumented, "Microsoft's page says \"Windows Server, version 1803\" and never addresses 2012 R2"),
            Server2016 = new(Support.Undocumented, "Microsoft's page says \"Windows Server, version 1803\" and never addresses 2016"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.No),
            Linux = new(Support.No),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/exploit-protection",
        },
        new()
        {
            Name = "Device control",
            Aliases = ["device control", "removable storage", "removable media", "usb control"],
            WinClient = new(Support.Yes, "antimalware client 4.18.2103.3 or later. A device only counts as removable storage if it presents a drive letter"),
            Server2012R2 = new(Support.No, "Microsoft states plainly that servers are not supported"),
            Server2016 = new(Support.No, "Microsoft states plainly that servers are not supported"),
            Server2019Plus = new(Support.No, "Microsoft states plainly that servers are not supported - this catches people out, because every other control in this table works on 2019"),
            MacOs = new(Support.Yes, "a genuinely different implementation. macOS has no central device manager, so access is granted to *applications* rather than devices, and encryption conditions key off APFS rather than BitLocker. Needs 101.91.92 or later, Full Disk Access, and the DC_in_dlp feature flag"),
            Linux = new(Support.No),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/device-control-overview",
        },
        new()
        {
            Name = "Tamper protection",
            Aliases = ["tamper protection", "tamper"],
            WinClient = new(Support.Yes, "on or off, with no middle setting. Works even when antivirus is in passive mode"),
            Server2012R2 = new(Support.Yes, "requires the modern unified solution"),
            Server2016 = new(Support.Yes, "the Windows Security app will not show whether it is enabled, and may misreport real-time protection status"),
            Server2019Plus = new(Support.Yes, "on Server 2019 the Windows Security app does not show tamper protection state - absence of the indicator is not absence of the protection"),
            MacOs = new(Support.Yes, "three modes rather than two - disabled, audit and block - and **audit is the default after installation**, so an untouched Mac is detecting tampering rather than stopping it"),
            Linux = new(Support.Preview, "audit only. It records tampering, including by root, and blocks nothing. Requires an Insiders-Slow build and eBPF with BTF"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/tamper-protection-overview",
        },
        new()
        {
            Name = "EDR in block mode",
            Aliases = ["edr in block mode", "edr block mode", "block mode"],
            WinClient = new(Support.Yes, "requires Defender for Endpoint Plan 2"),
            Server2012R2 = new(Support.Yes, "requires the unified client solution"),
            Server2016 = new(Support.Yes, "requires the unified client solution"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.No, "Microsoft lists Windows as the entire set of supported operating systems"),
            Linux = new(Support.No, "Microsoft lists Windows as the entire set of supported operating systems"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/edr-in-block-mode",
        },
        new()
        {
            Name = "App Control for Business (WDAC)",
            Aliases = ["app control", "wdac", "application control", "code integrity", "applocker"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.No, "App Control needs Server 2016 or later. AppLocker is the option on 2012 R2"),
            Server2016 = new(Support.Partial, "base platform and kernel-mode policies only. Rule option 11 (disable script enforcement) is **not** supported and causes unpredictable script behaviour if set"),
            Server2019Plus = new(Support.Yes, "2019 unlocks managed installer, the Intelligent Security Graph, per-app rules, COM allowlisting and packaged app rules. Multiple simultaneous policies and path-based rules need **2022 or later**"),
            MacOs = new(Support.No, "there is no equivalent. Custom file indicators are a hash blocklist, not policy-based allowlisting"),
            Linux = new(Support.No, "there is no equivalent. Custom file indicators are a hash blocklist, not policy-based allowlisting"),
            Url = "https://learn.microsoft.com/en-us/windows/security/application-security/application-control/app-control-for-business/feature-availability",
        },
        new()
        {
            Name = "Live response",
            Aliases = ["live response"],
            WinClient = new(Support.Yes),
            Server2012R2 = new(Support.Yes, "requires the unified agent. With a static proxy it does not work reliably on offline down-level servers - use a system proxy"),
            Server2016 = new(Support.Yes, "requires the unified agent"),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.Yes, "101.43.84 or later, Intel and ARM"),
            Linux = new(Support.Yes, "101.45.13 or later"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/live-response",
        },
        new()
        {
            Name = "Behaviour monitoring",
            Aliases = ["behaviour monitoring", "behavior monitoring", "behavioural monitoring"],
            WinClient = new(Support.Yes, "on by default and protected by tamper protection"),
            Server2012R2 = new(Support.Yes),
            Server2016 = new(Support.Yes),
            Server2019Plus = new(Support.Yes),
            MacOs = new(Support.Yes, "opt-in today, moving to on-by-default. Needs 101.25032.0006 or later with real-time and cloud protection both on"),
            Linux = new(Support.Yes, "**disabled by default** and only works when enforcement is real_time. Needs 101.45.00 or later"),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/behavior-monitor",
        },
        new()
        {
            Name = "Automated investigation and response",
            // No bare "air" alias: it would also match "repair", "pair" and "air-gapped".
            Aliases = ["automated investigation", " air ", " air?", " air,", "(air)", "auto investigation", "automated remediation"],
            WinClient = new(Support.Partial, "**retired as a separate experience on 1 September 2026.** Its detection and response behaviour now runs automatically inside the antivirus stack; it can no longer be triggered manually"),
            Server2012R2 = new(Support.Partial, "was preview only, and requires the unified agent. See the retirement note"),
            Server2016 = new(Support.Partial, "was preview only, and requires the unified agent. See the retirement note"),
            Server2019Plus = new(Support.Partial, "see the retirement note"),
            MacOs = new(Support.No),
            Linux = new(Support.No),
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/automated-investigations",
        },
    ];

    /// <summary>
    /// Synchronous work wrapped in a completed task. The result is assembled from one answer branch
    /// plus three trailing sections that are always considered, in a fixed order.
    /// </summary>
    public Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken ct = default)
    {
        // The explicit "query" argument wins over the raw question. If both are null the empty
        // string matches nothing, so the request falls through to the full matrix. Lower-casing
        // here is what lets every later Contains check use lower-case literals.
        var q = (request.GetArgument("query") ?? request.Question ?? string.Empty).ToLowerInvariant();
        // Returns at most one column, the first match in DetectPlatform's order, so "macos or
        // linux" yields MacOs only.
        var platform = DetectPlatform(q);
        // Can return several rows. For example, "asr and device control on macos" yields both ASR
        // rules and Device control.
        var features = DetectFeatures(q);

        // Each branch writes its own section first. The shared sections are then appended after
        // it, in the same sb.
        var sb = new System.Text.StringBuilder();

        string heading;
        string direct;

        // Branches are tried in order. The server-version case must come first because a question
        // like "which server versions are supported" has no feature and no platform, and would
        // otherwise reach the full-matrix fallback.
        if (features.Count == 0 && platform == PlatformColumn.None && AsksWhichServerVersions(q))
        {
            // "Which Windows Server versions does Defender for Endpoint support?" names no
            // capability and no specific version, so it must be answered before the generic
            // None-platform branches below (which would otherwise produce the full
            // cross-platform matrix - true but not the question asked).
            direct = "Defender for Endpoint supports **Windows Server 2012 R2 and later**. 2012 R2 and 2016 need the modern unified solution installed; 2019 and later have the sensor built in and need only the onboarding package.";
            // sb is left empty in this branch. Because AsksWhichServerVersions requires "server",
            // MentionsServer is always true here, so the server onboarding table becomes the first
            // section of the body.
            heading = "Windows Server version support";
        }
        else if (features.Count > 0 && platform != PlatformColumn.None)
        {
            // Example: "is tamper protection supported on linux" reaches this branch with one
            // feature and the Linux column, giving the "Only in preview" verdict followed by the
            // Linux note.
            direct = DirectAnswer(features, platform);
            heading = $"{features.Count} feature(s) on {Label(platform)}";
            // All six columns are still shown even though one platform was named; only the section
            // heading names it.
            AppendRows(sb, features, $"{Label(platform)} support");
        }
        else if (features.Count > 0)
        {
            // With no platform there is nothing to give a yes or no about, so the result carries
            // no direct answer and the table speaks for itself.
            direct = null;
            heading = $"{features.Count} feature(s) across platforms";
            AppendRows(sb, features, "Support by platform");
        }
        else if (platform != PlatformColumn.None)
        {
            // The summary counts over the whole table, not over detected features, because none
            // were detected.
            direct = PlatformAnswer(platform);
            heading = $"capability summary for {Label(platform)}";
            // One column for every row, with the notes inline instead of in a separate list.
            AppendColumn(sb, platform);
        }
        else
        {
            // Reached for an empty query as well as for questions that match no alias and no
            // platform word.
            direct = "Here is the full capability matrix across Windows client, Windows Server, macOS and Linux.";
            heading = "full platform matrix";
            AppendRows(sb, Features, "Defender capabilities by platform");
        }

        // Runs after whichever branch was chosen. It writes nothing unless MentionsServer matches
        // the question.
        AppendServerAgentModel(sb, q);
        // Always appended, so every answer, including a single-feature verdict, ends with
        // Microsoft's table and the provenance footer.
        AppendMicrosoftTable(sb);
        AppendProvenance(sb);

        // TrimEnd removes the trailing blank line left by AppendProvenance. Citations receives the
        // detected features and platform, so the cited rows match what was asked.
        return Task.FromResult(AgentToolResult.Ok(sb.ToString().TrimEnd(), heading, Citations(features, platform), null, direct));
    }

    /// <summary>
    /// A yes/no question gets a yes/no answer in the first sentence. The table still follows,
    /// because the whole point of a curated table is that the nuance is not thrown away - but a
    /// question that asks "is X supported on macOS" should not have to survive 2,000 tokens of
    /// server prerequisites before it gets a yes or a no.
    /// </summary>
    private static string DirectAnswer(List<PlatformFeature> features, PlatformColumn p)
    {
        // A single feature gets a verdict that covers every Support value. Several features get a
        // summary limited to Yes and No.
        if (features.Count == 1)
        {
            var f = features[0];
            var state = f.On(p);
            var on = Label(p);
            // Example: Device control on Server2019Plus gives "**No - Device control is not
            // supported on Windows Server 2019 and later.**", followed by its note.
            string verdict = state.State switch
            {
                Support.Yes => $"**Yes - {f.Name} is supported on {on}.**",
                Support.No => $"**No - {f.Name} is not supported on {on}.**",
                Support.Preview => $"**Only in preview - {f.Name} on {on} is not generally available.**",
                Support.Partial => $"**Partly - {f.Name} runs on {on}, with limits that matter.**",
                _ => $"**Microsoft does not document whether {f.Name} is supported on {on}.**",
            };
            // The note is appended after a space and given a closing period only when its trimmed
            // text does not already end in '.', '!' or '?'. A blank note yields nothing, which
            // also keeps [^1] from indexing an empty string.
            var detail = string.IsNullOrWhiteSpace(state.Note) ? string.Empty : $" {state.Note.TrimEnd()}{(".!?".Contains(state.Note.TrimEnd()[^1]) ? string.Empty : ".")}";
            // Every single-feature verdict ends with the same disclaimer, naming the platform it
            // could not check.
            return $"{verdict}{detail} This is from Microsoft's documentation, not from a device - I read this Windows machine only, so I cannot confirm any of it on your {on} estate.";
        }

        // Only Yes and No rows are named in the sentence. Preview, Partial and Undocumented rows
        // are left for the table that follows.
        var supported = features.Where(f => f.On(p).State == Support.Yes).Select(f => f.Name).ToList();
        var unsupported = features.Where(f => f.On(p).State == Support.No).Select(f => f.Name).ToList();

        var parts = new List<string>();
        if (supported.Count > 0) parts.Add($"{Join(supported)} are supported");
        if (unsupported.Count > 0) parts.Add($"{Join(unsupported)} are not");

        // Example: ASR rules and Controlled folder access on macOS are both No, giving "**On
        // macOS: ASR rules and Controlled folder access are not.**". If no row is Yes or No, the
        // text points to the table instead.
        return $"**On {Label(p)}: {(parts.Count > 0 ? string.Join("; ", parts) : "see the table below")}.** "
             + "This is from Microsoft's documentation, not from a device.";
    }

    /// <summary>
    /// Counts the four states across all rows. Partial rows fall into none of the counts, so the
    /// numbers can add up to less than the total.
    /// </summary>
    private static string PlatformAnswer(PlatformColumn p)
    {
        var supported = Features.Count(f => f.On(p).State == Support.Yes);
        var unsupported = Features.Count(f => f.On(p).State == Support.No);
        var preview = Features.Count(f => f.On(p).State == Support.Preview);
        var undocumented = Features.Count(f => f.On(p).State == Support.Undocumented);

        // The supported count is always stated, even at zero. The other counts are only stated
        // when non-zero.
        var parts = new List<string> { $"{supported} {(supported == 1 ? "is" : "are")} supported" };
        if (preview > 0) parts.Add($"{preview} {(preview == 1 ? "is" : "are")} preview only");
        if (unsupported > 0) parts.Add($"{unsupported} {(unsupported == 1 ? "is" : "are")} not");
        if (undocumented > 0) parts.Add($"{undocumented} Microsoft does not document");

        // Example for macOS: 8 of the 14 rows are Yes and 6 are No, giving "of the 14 capabilities
        // tracked here, 8 are supported and 6 are not". The opening "Yes" does not depend on the
        // counts.
        return $"**Yes - Defender for Endpoint runs on {Label(p)}.** Not all of it does, though: "
             + $"of the {Features.Count} capabilities tracked here, {Join(parts)}. This is from "
             + "Microsoft's documentation, not from a device - I read this Windows machine only.";
    }

    /// <summary>
    /// Renders the given rows as a seven-column Markdown table. The cell order is fixed to match
    /// the header and AllStates.
    /// </summary>
    private static void AppendRows(System.Text.StringBuilder sb, IReadOnlyList<PlatformFeature> features, string heading)
    {
        sb.AppendLine($"### {heading}");
        sb.AppendLine();
        sb.AppendLine("| Capability | Windows 10/11 | Server 2012 R2 | Server 2016 | Server 2019+ | macOS | Linux |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        // Cell reduces each state to a short glyph; the full wording appears in the notes list
        // below.
        foreach (var f in features)
            sb.AppendLine($"| {f.Name} | {Cell(f.WinClient)} | {Cell(f.Server2012R2)} | {Cell(f.Server2016)} | {Cell(f.Server2019Plus)} | {Cell(f.MacOs)} | {Cell(f.Linux)} |");

        sb.AppendLine();
        sb.AppendLine("Y = supported, N = not supported, Preview = not generally available, **? = Microsoft does not document this combination**.");
        sb.AppendLine();

        // Flattens each row into (name, column, note) tuples, in row then column order, and keeps
        // only non-blank notes. Rows that are all bare Y produce no entries.
        var notes = features.SelectMany(f => f.AllStates().Select(s => (f.Name, s.Item1, s.Item2.Note)))
            .Where(x => !string.IsNullOrWhiteSpace(x.Note)).ToList();
        // The notes heading is omitted entirely when none of the shown rows carries a note.
        if (notes.Count > 0)
        {
            sb.AppendLine("**What the cells do not fit:**");
            sb.AppendLine();
            foreach (var n in notes)
                sb.AppendLine($"- **{n.Name} on {Label(n.Item2)}** - {n.Note}");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Always lists every row in Features, because this branch runs only when no feature was
    /// detected.
    /// </summary>
    private static void AppendColumn(System.Text.StringBuilder sb, PlatformColumn p)
    {
        sb.AppendLine($"### {Label(p)}");
        sb.AppendLine();
        sb.AppendLine("| Capability | Supported | Notes |");
        sb.AppendLine("|---|---|---|");
        foreach (var f in Features)
        {
            var s = f.On(p);
            // A missing note shows as "-", so the Notes column is never empty.
            sb.AppendLine($"| {f.Name} | {Cell(s)} | {(string.IsNullOrWhiteSpace(s.Note) ? "-" : s.Note)} |");
        }
        sb.AppendLine();
        sb.AppendLine("Y = supported, N = not supported, Preview = not generally available, **? = Microsoft does not document this combination**.");
        sb.AppendLine();
    }

    /// <summary>
    /// Static text about agents and onboarding. Whether it is shown depends only on the question
    /// wording, not on the chosen branch.
    /// </summary>
    private static void AppendServerAgentModel(System.Text.StringBuilder sb, string q)
    {
        // Example: "does device control work on servers" detects no platform column but does
        // contain "server", so this section is still appended.
        if (!MentionsServer(q)) return;

        sb.AppendLine("### What ships with which Windows Server");
        sb.AppendLine();
        sb.AppendLine("| Server version | Microsoft Defender Antivirus | EDR sensor | How it is onboarded |");
        sb.AppendLine("|---|---|---|---|");
        sb.AppendLine("| 2012 R2 | Installed by the unified solution package | Installed by the package | Installation package **and** onboarding package |");
        sb.AppendLine("| 2016 | Built in, but must be enabled as a feature and fully updated | Installed by the package | Installation package **and** onboarding package |");
        sb.AppendLine("| 2019 and later | Built in | Built in | Onboarding package only |");
        sb.AppendLine();
        sb.AppendLine("Server 2012 R2 and 2016 both require the **modern unified solution**. It replaced the Microsoft Monitoring Agent approach in April 2022, and MMA itself was retired on 31 August 2024 - no Windows Server version depends on MMA today. Windows 8.1 is the only platform that still does.");
        sb.AppendLine();
        sb.AppendLine("Two consequences that catch people out:");
        sb.AppendLine();
        sb.AppendLine("- **Server 2012 (non-R2) and Server 2008 (non-R2) are not supported at all.** Microsoft lists \"2012 R2 and later\"; it does not publish a sentence saying 2012 is unsupported, it simply never appears.");
        sb.AppendLine("- **In-place OS upgrades are not supported with Defender for Endpoint installed on Server 2016 and earlier.** You must offboard and uninstall first, upgrade, then reinstall. On Server 2019 and later the upgrade is supported.");
        sb.AppendLine();
        sb.AppendLine("Server licensing is separate: Defender for Endpoint Plan 1 and Plan 2 do not include server licences. Servers need Defender for Servers Plan 1 or 2, Defender for Endpoint Server, or the Defender for Business server licence.");
        sb.AppendLine();
    }

    /// <summary>
    /// The cells here are hard-coded and independent of Features, so editing a curated row leaves
    /// this table unchanged. It also carries rows, such as Web protection and Firewall reporting,
    /// that have no curated row.
    /// </summary>
    private static void AppendMicrosoftTable(System.Text.StringBuilder sb)
    {
        sb.AppendLine("### Microsoft's own cross-platform table");
        sb.AppendLine();
        sb.AppendLine("Reproduced verbatim from the attack surface reduction overview, which is now the **only** official cross-platform comparison table Microsoft still publishes. The consolidated \"supported capabilities by platform\" page was retired and redirects to prose containing no table.");
        sb.AppendLine();
        sb.AppendLine("| Feature | Windows | macOS | Linux |");
        sb.AppendLine("|---|---|---|---|");
        sb.AppendLine("| ASR rules | Y | N | N |");
        sb.AppendLine("| Controlled folder access | Y | N | N |");
        sb.AppendLine("| Exploit protection | Y | N | N |");
        sb.AppendLine("| Network protection | Y | Y | Y* |");
        sb.AppendLine("| Web protection | Y | Y | Y* |");
        sb.AppendLine("| Web content filtering | Y | Y | Y |");
        sb.AppendLine("| Device control | Y | Y | N |");
        sb.AppendLine("| Firewall reporting | Y | N | N |");
        sb.AppendLine();
        // The backslash is escaped in C#, so the output is "\*". Markdown then shows a literal
        // asterisk instead of starting emphasis or a list item.
        sb.AppendLine("\\* Currently in preview.");
        sb.AppendLine();
        sb.AppendLine("Note that Microsoft's table does not split Windows client from Windows Server. The breakdown above does, because that split is where most server questions actually live.");
        sb.AppendLine();
        sb.AppendLine("https://learn.microsoft.com/en-us/defender-endpoint/attack-surface-reduction-overview");
        sb.AppendLine();
    }

    /// <summary>
    /// The horizontal rule separates the footer from the sections above it. Its trailing blank line
    /// is removed by TrimEnd in ExecuteAsync.
    /// </summary>
    private static void AppendProvenance(System.Text.StringBuilder sb)
    {
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("This matrix is Microsoft's published documentation as of **September 2026**, not a measurement. I read this Windows machine; I cannot see your servers, Macs or Linux hosts, so treat every row as what Microsoft supports rather than what your estate is running. Support boundaries move - check the linked page before committing to a design.");
        sb.AppendLine();
    }

    /// <summary>
    /// The default arm covers Undocumented. Its bold question mark matches the legend printed under
    /// each table.
    /// </summary>
    private static string Cell(SupportState s) => s.State switch
    {
        Support.Yes => "Y",
        Support.No => "N",
        Support.Preview => "Preview",
        Support.Partial => "Partial",
        _ => "**?**",
    };

    /// <summary>
    /// Broader than DetectPlatform: a bare "server" with no year triggers it, as do the
    /// unified-solution and down-level terms, which map to no column.
    /// </summary>
    private static bool MentionsServer(string q) =>
        q.Contains("server") || q.Contains("azure local") || q.Contains("azure stack hci")
        || q.Contains("unified solution") || q.Contains("unified agent") || q.Contains("downlevel") || q.Contains("down-level");

    /// <summary>
    /// "Which Windows Server versions does Defender for Endpoint support?" - no specific
    /// version, no capability; the intent is version coverage, not this table's per-capability
    /// comparison. Fires only on an explicit version question, never on "server" alone.
    /// </summary>
    private static bool AsksWhichServerVersions(string q) =>
        q.Contains("version") && q.Contains("server") && (q.Contains("support") || q.Contains("which") || q.Contains("what"));

    /// <summary>
    /// First match wins, in the order macOS, Linux, 2012, 2016, then 2019-and-later. So "moving
    /// from 2016 to 2019" resolves to Server2016.
    /// </summary>
    private static PlatformColumn DetectPlatform(string q)
    {
        // q is not padded here, so a bare "mac" counts only when it sits between spaces or is the
        // last word.
        if (q.Contains("macos") || q.Contains("mac os") || q.Contains("osx") || q.Contains("macbook")
            || q.Contains(" mac ") || q.EndsWith(" mac") || q.Contains("apple"))
            return PlatformColumn.MacOs;
        if (q.Contains("linux") || q.Contains("ubuntu") || q.Contains("rhel") || q.Contains("red hat")
            || q.Contains("centos") || q.Contains("debian") || q.Contains("suse") || q.Contains("fedora")
            || q.Contains("rocky") || q.Contains("alma"))
            return PlatformColumn.Linux;
        // Any "2012" lands in the 2012 R2 column, including "server 2012" and "2012 r2".
        if (q.Contains("2012"))
            return PlatformColumn.Server2012R2;
        if (q.Contains("2016"))
            return PlatformColumn.Server2016;
        // 2022 and 2025 share the 2019-and-later column, because the table has no separate cells
        // for them.
        if (q.Contains("2019") || q.Contains("2022") || q.Contains("2025"))
            return PlatformColumn.Server2019Plus;
        return PlatformColumn.None;
    }

    // The question is padded with spaces, once, so an alias such as " air " also matches at either end.
    private static List<PlatformFeature> DetectFeatures(string q)
    {
        // A row matches when any one of its aliases is a substring. Rows come back in table order
        // and may overlap: "tamper" also matches "tampering".
        var padded = " " + q + " ";
        return Features.Where(f => f.Aliases.Any(a => padded.Contains(a))).ToList();
    }

    /// <summary>
    /// Cites the detected rows, or every row when none was detected, capped at six. The ASR
    /// overview is then always added, so the list holds at most seven entries.
    /// </summary>
    private static IReadOnlyList<AgentCitation> Citations(List<PlatformFeature> features, PlatformColumn platform)
    {
        var cites = (features.Count > 0 ? features : Features.ToList())
            .Select(f => new AgentCitation
            {
                Label = f.Name,
                Source = "Microsoft Learn",
                Detail = platform == PlatformColumn.None ? null : $"{Label(platform)}: {Cell(f.On(platform))}",
                Url = f.Url,
            })
            .Take(6)
            .ToList();

        // Added after Take(6), so the six-row cap never drops this entry.
        cites.Add(new AgentCitation
        {
            Label = "ASR overview - cross-platform table",
            Source = "Microsoft Learn",
            Detail = "The only official cross-platform capability table still published",
            Url = "https://learn.microsoft.com/en-us/defender-endpoint/attack-surface-reduction-overview",
        });
        return cites;
    }

    /// <summary>
    /// Joins with commas and a final "and" but no serial comma, for example ["A", "B", "C"] gives
    /// "A, B and C". An empty list gives the empty string.
    /// </summary>
    private static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        2 => $"{items[0]} and {items[1]}",
        _ => $"{string.Join(", ", items.Take(items.Count - 1))} and {items[^1]}",
    };

    /// <summary>
    /// The labels feed headings, verdict sentences, notes and citation details alike. None renders
    /// as "this platform".
    /// </summary>
    private static string Label(PlatformColumn p) => p switch
    {
        PlatformColumn.WinClient => "Windows 10/11",
        PlatformColumn.Server2012R2 => "Windows Server 2012 R2",
        PlatformColumn.Server2016 => "Windows Server 2016",
        PlatformColumn.Server2019Plus => "Windows Server 2019 and later",
        PlatformColumn.MacOs => "macOS",
        PlatformColumn.Linux => "Linux",
        _ => "this platform",
    };
}
