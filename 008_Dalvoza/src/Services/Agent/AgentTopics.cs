using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Services.Agent
{
    /// <summary>
    /// What a question is ABOUT, detected before any collection runs. Detection is a fixed list of
    /// phrases, not a model. A question with no operational object in it detects nothing and keeps
    /// the full sweep.
    /// </summary>
    public static class AgentTopics
    {
        /// <summary>
        /// These strings are used both as topic identifiers and as phrases in Map, so renaming one
        /// changes detection as well.
        /// </summary>
        public const string DeviceControl = "device control";
        public const string AppControl = "app control";
        public const string Firewall = "firewall";
        public const string Asr = "asr";
        public const string Antivirus = "antivirus";
        public const string NetworkProtection = "network protection";
        public const string Vulnerabilities = "vulnerabilities";
        public const string Activity = "activity";
        public const string ConfigGaps = "configuration";
        public const string Edr = "edr sensor";
        public const string Platform = "windows platform";

        /// <summary>
        /// Order only affects the order in which topics are tested; every family whose phrase
        /// appears is added, so more than one can match.
        /// </summary>
        private static readonly (string Topic, string[] Phrases)[] Map = new[]
        {
            (DeviceControl, new[] { "device control", "removable", "usb", "peripheral", "printer",
                                    "portable device", "pnp", "thumb drive", "external drive", "removable media" }),

            (AppControl, new[] { "app control", "application control", "wdac", "code integrity", "appcontrol",
                                  "smart app control", "ci", "kmci", "umci", "hvci", "memory integrity", "core isolation",
                                  "device guard", "vbs", "credential guard", "integrity state" }),

            // "asr" is matched as a WHOLE token.
            (Asr, new[] { "asr", "attack surface", "attack surface reduction" }),

            (Edr, new[] { "onboard", "onboarded", "onboarding", "offboard", "defender for endpoint", "mde",
                          "sense service", "edr sensor", "sensor", "edr in block mode", "orgid", "org id", "telemetry",
                          "checking in", "heartbeat" }),

            (Firewall, new[] { "firewall", "windows firewall", "defender firewall", "inbound rule",
                               "outbound rule", "firewall profile", "firewall rule", "blocked connection",
                               "port blocked", "netsh advfirewall" }),

            (Antivirus, new[] { "antivirus", "anti-virus", "malware", "quarantine", "virus",
                                "detection", "real-time protection", "realtime protection",
                                "threat", "threats", "trojan", "ransomware", "infected" }),

            (NetworkProtection, new[] { "network protection", "smartscreen", "exploit guard", "web protection",
                                        "web content filtering" }),

            (Vulnerabilities, new[] { "cve", "vulnerability", "vulnerabilities", "patch", "patching",
                                      "unpatched", "cvss", "exploit available" }),

            (Activity, new[] { "process", "command line", "powershell", "logon", "login", "sign in",
                               "network connection", "outbound", "file write", "persistence", "scheduled task" }),

            (ConfigGaps, new[] { "secure config", "configuration gap", "config gap", "hardening", "baseline",
                                 "benchmark", "scid", "misconfigured", "misconfiguration" }),

            (Platform, new[] { "bitlocker", "disk encryption", "secure boot", "tpm", "uefi",
                               "windows version", "windows build", "os build", "os version", "uptime",
                               "last reboot", "last rebooted", "last boot",
                               "disk space", "free space", "memory", "service", "services",
                               "domain joined", "entra joined", "azure ad joined", "join type", "workgroup",
                               "driver", "drivers", "windows update", "windows updates" }),
        };

        // Every family a universal collector covers.
        private static readonly string[] AnyTopic = { DeviceControl, AppControl, Firewall, Asr, Antivirus,
                                                      NetworkProtection, Vulnerabilities, Activity, ConfigGaps };

        // Tool name -> the topic families it answers. Universal tools carry every family.
        private static readonly Dictionary<string, string[]> ToolTopics = new(StringComparer.OrdinalIgnoreCase)
        {
            ["get_device_control"] = new[] { DeviceControl },
            ["get_app_control"] = new[] { AppControl },
            ["get_firewall"] = new[] { Firewall },
            ["get_asr_rules"] = new[] { Asr },
            ["get_defender_status"] = new[] { Antivirus },
            ["get_mde_onboarding"] = new[] { Edr },
            ["get_windows_basics"] = new[] { Platform },
            ["get_assistant_info"] = AnyTopic,
            ["get_threats"] = new[] { Antivirus },
            ["get_exclusions"] = new[] { Antivirus },
            ["get_av_coexistence"] = new[] { Antivirus },
            ["get_compliance"] = new[] { ConfigGaps },
            ["get_device_enforcement"] = new[] { DeviceControl, AppControl, NetworkProtection, Firewall, Asr, Antivirus },
            ["get_device_config_gaps"] = new[] { ConfigGaps, Firewall, Antivirus },
            ["get_device_vulnerabilities"] = new[] { Vulnerabilities },
            ["get_device_activity"] = new[] { Activity },
            ["get_device_alerts"] = new[] { Antivirus, Activity },
            ["get_device_findings"] = AnyTopic,
            ["run_local_analysis"] = AnyTopic,
        };

        // A tool serves the question when it covers at least one of the topics named; a tool with
        // no topic map serves none.
        public static bool ToolServes(string toolName, IReadOnlyCollection<string> topics) =>
            !string.IsNullOrWhiteSpace(toolName) && ToolTopics.TryGetValue(toolName, out var served)
            && served.Any(topics.Contains);

        // A tool is universal when it covers every family.
        public static bool IsUniversalTool(string toolName) =>
            !string.IsNullOrWhiteSpace(toolName) && ToolTopics.TryGetValue(toolName, out var topics)
            && topics.Length == AnyTopic.Length;

        /// <summary>
        /// TRUE when a topic is held BY A DEDICATED TOOL rather than only a universal collector.
        /// </summary>
        public static bool HasDedicatedTool(IReadOnlyCollection<string> topics) =>
            topics.Count > 0 && ToolTopics.Any(entry =>
                entry.Value.Length != AnyTopic.Length && entry.Value.Any(t => topics.Contains(t, StringComparer.OrdinalIgnoreCase)));

        public static IReadOnlyCollection<string> Detect(string? question)
        {
            // An empty question names no topic, which callers treat as a full sweep.
            if (string.IsNullOrWhiteSpace(question)) return Array.Empty<string>();
            var q = question.ToLowerInvariant();
            // A set, so a family hit by several of its phrases is counted once toward the
            // five-family limit.
            var hit = new HashSet<string>(StringComparer.Ordinal);

            foreach (var (topic, phrases) in Map)
                if (phrases.Any(p => PhraseInQuestion(q, p))) hit.Add(topic);

            // Naming five or more families is treated the same as naming nothing.
            return hit.Count >= 5 ? Array.Empty<string>() : hit;
        }

        /// <summary>
        /// WORD BOUNDARY FOR SHORT PHRASES, so that "ci" does not match inside "core(tm)". A phrase
        /// of three characters or fewer matches only where no letter sits directly before or after
        /// it. Longer phrases keep plain containment.
        /// </summary>
        private static bool PhraseInQuestion(string question, string phrase)
        {
            // Phrases longer than three characters match anywhere, so "sensor" also matches inside
            // "sensors".
            if (phrase.Length > 3) return question.Contains(phrase, StringComparison.Ordinal);
            var at = 0;
            // Every occurrence is tried, so for "ci" the text "ci in core(tm) ci" matches on the
            // standalone "ci" even though an earlier hit is embedded in a word.
            while ((at = question.IndexOf(phrase, at, StringComparison.Ordinal)) >= 0)
            {
                // Only letters count as word characters, so "asr-rule" and "usb3" still match; a
                // digit or hyphen next to the phrase counts as a boundary.
                var beforeIsWord = at > 0 && char.IsLetter(question[at - 1]);
                var end = at + phrase.Length;
                var afterIsWord = end < question.Length && char.IsLetter(question[end]);
                if (!beforeIsWord && !afterIsWord) return true;
                // Jumping past the whole hit is enough because only the standalone form needs to
                // be found.
                at = end;
            }
            return false;
        }

        /// <summary>
        /// Does this chunk of text belong to any of the detected topics? When no topics were
        /// detected, every chunk passes.
        /// </summary>
        public static bool Matches(string? text, IReadOnlyCollection<string> topics)
        {
            // No detected topics means no filter, the same as a full sweep.
            if (topics.Count == 0) return true;
            // With a filter active, blank text cannot belong to any topic.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Plain containment even for short phrases, unlike Detect, so "ci" here matches inside
            // longer words.
            var t = text.ToLowerInvariant();
            foreach (var (topic, phrases) in Map)
                if (topics.Contains(topic) && phrases.Any(p => t.Contains(p, StringComparison.Ordinal))) return true;
            return false;
        }

        /// <summary>
        /// Keeps the sections that answer a detected topic; if none do, all sections are kept.
        /// </summary>
        public static IReadOnlyList<string> Narrow(IReadOnlyList<string> sections, IReadOnlyCollection<string> topics)
        {
            // A single section, or none, is returned unchanged because narrowing it could only
            // leave nothing.
            if (topics.Count == 0 || sections.Count <= 1) return sections;
            // Sections missing from SectionTopic are dropped whenever a filter is active, unless
            // nothing at all is kept.
            var kept = sections.Where(s => SectionTopic.TryGetValue(s, out var t) && topics.Contains(t)).ToList();
            // Falls back to every section rather than an empty answer when no section maps to a
            // detected topic.
            return kept.Count == 0 ? sections : kept;
        }

        // Section name -> the topic it ANSWERS.
        private static readonly Dictionary<string, string> SectionTopic = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AsrEvents"] = Asr,
            ["AvDetections"] = Antivirus,
            ["AppControlEvents"] = AppControl,
            ["FirewallEvents"] = Firewall,
            ["DeviceControlEvents"] = DeviceControl,
            ["NetworkProtectionEvents"] = NetworkProtection,
            ["Vulnerabilities"] = Vulnerabilities,
            ["SecureConfigGaps"] = ConfigGaps,
            ["SuspiciousProcesses"] = Activity,
            ["Network"] = Activity,
            ["Logons"] = Activity,
            ["SuspiciousFileWrites"] = Activity,
            ["Persistence"] = Activity,
            ["PersistenceAndRecon"] = Activity,
        };
    }
}
