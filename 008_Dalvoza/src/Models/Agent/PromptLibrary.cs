/*
 * Holds the assistant's canned questions, grouped into PromptCategory entries, along with helpers
 * that pick from them. ForDevice builds a new device-specific set on each call by splicing the
 * device name into some of the text, while LocalMachine is one list that is built once and
 * returned as the same instance every time. Starters takes the first prompt of each category that
 * opts in and has prompts, stopping at count; a count of zero or less gives an empty list. Flatten
 * joins every prompt in category order, and it keeps repeated questions, so "What changed in the
 * last 24 hours?" from LocalMachine appears twice.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models.Agent;

/// <summary>
/// The canned question library. Pure data: parameterised over the device name, no WPF types,
/// unit-testable.
/// </summary>
public static class PromptLibrary
{
    /// <summary>
    /// Only the first category uses the name, in its description and in three of its five prompts.
    /// For device "PC01", the first prompt reads "What is the biggest risk on PC01?". The other two
    /// categories are the same for every device. Because the arrays are rebuilt on every call,
    /// callers never share category objects between devices.
    /// </summary>
    public static IReadOnlyList<PromptCategory> ForDevice(string device) => new[]
    {
        new PromptCategory
        {
            // Order matters here because Starters reads categories top to bottom and takes only
            // their first prompts. If all three categories are eligible, the default count of 3
            // yields "What is the biggest risk on PC01?", "Walk me through the notable activity
            // and whether it looks malicious." and "Which vulnerabilities should be patched first,
            // and why?".
            Name = "Start here",
            Icon = "Flag24",
            Description = "Triage questions about " + device + ".",
            Prompts =
            [
                "What is the biggest risk on " + device + "?",
                "Give me a full rundown of everything you found on " + device + ".",
                "What should I check next on this device?",
                "Is " + device + " compromised?",
                "Are the configuration gaps related to anything else you found?",
            ],
        },
        new PromptCategory
        {
            Name = "Activity",
            Icon = "Search24",
            Description = "What the hunting telemetry recorded, and whether it looks malicious.",
            Prompts =
            [
                "Walk me through the notable activity and whether it looks malicious.",
                "What did Defender actually block or audit here?",
                "Was there any suspicious network activity?",
                "Which processes are worth a second look?",
            ],
        },
        new PromptCategory
        {
            Name = "Exposure",
            Icon = "ShieldError24",
            Description = "Vulnerabilities and configuration weaknesses on this device.",
            Prompts =
            [
                "Which vulnerabilities should be patched first, and why?",
                "What configuration gaps did you find?",
                "Show me ASR rule coverage on this device.",
                "Is this device missing any protection it should have?",
            ],
        },
    };

    /// <summary>
    /// The first prompt from each category that is offered as a starter, skipping categories
    /// that opt out of the starter set or have no prompts.
    /// </summary>
    public static IReadOnlyList<string> Starters(IReadOnlyList<PromptCategory> categories, int count = 3) =>
        categories.Where(c => c.ShowInStarters && c.Prompts.Count > 0)
            .Select(c => c.Prompts[0])
            .Take(count)
            .ToList();

    /// <summary>Every canned prompt in category order.</summary>
    public static IReadOnlyList<string> Flatten(IReadOnlyList<PromptCategory> categories) =>
        categories.SelectMany(c => c.Prompts).ToList();

    /// <summary>
    /// The canned questions about the local machine, with no MDE device behind them.
    /// </summary>
    public static IReadOnlyList<PromptCategory> LocalMachine { get; } =
    [
        new PromptCategory
        {
            // Starters reads only the first prompt of each category, so reordering these prompts
            // or categories changes the starter set. "Write it up for someone else" opts out with
            // ShowInStarters = false, so it is skipped. If the other categories are eligible, the
            // default three starters are "Is this machine protected right now?", "Is BitLocker
            // enabled on this machine?" and "What can you help me with?". Several questions here
            // also appear in later categories, such as the drift and concepts groups, so Flatten
            // returns them more than once.
            Name = "Start here",
            Icon = "Flag24",
            Description = "The questions worth asking first: what is wrong, what changed, and what is quietly being undone.",
            Prompts =
            [
                "Is this machine protected right now?",
                "Give me a snapshot of this machine's settings and concerns.",
                "What should I fix first, and why that one?",
                "What changed in the last 24 hours?",
                "Are any settings being overwritten by another policy?",
                "What security controls are configured but not actually working?",
                "What is broken or degraded on this machine right now?",
                "Is there any evidence of an attack on this machine?",
                "Give me a posture summary I can paste into a ticket.",
                "What has changed on this machine in the last 7 days?",
                "What can't you tell me about this machine, and why?",
            ],
        },
        new PromptCategory
        {
            Name = "Write it up for someone else",
            Icon = "DocumentEdit24",
            Description = "The same evidence, re-shaped for the person who has to read it.",
            ShowInStarters = false,
            Prompts =
            [
                "Give me the one-line version for stand-up.",
                "Write a change request justifying the firewall fix you recommended.",
                "Draft an email to the person who uses this machine.",
                "Turn this into a ticket list, worst first.",
                "Explain this to my manager in plain English.",
                "Write me a PowerShell script to collect all this information.",
                "How would I automate this check across 500 machines?",
                "Give me a KQL query to find these events across my fleet.",
            ],
        },
        new PromptCategory
        {
            Name = "Windows platform",
            Icon = "Desktop24",
            Description = "Disk encryption, boot integrity, uptime, services and patch state - read live from this machine rather than from the dashboard.",
            Prompts =
            [
                "Is BitLocker enabled on this machine?",
                "Is Secure Boot enabled, and is there a TPM?",
                "When was this machine last rebooted?",
                "What version and build of Windows is this?",
                "How much disk space is left?",
                "What is using the most memory on this machine?",
                "Are any automatic services not running?",
                "Is this machine domain joined or Entra joined?",
                "When were updates last installed?",
            ],
        },
        new PromptCategory
        {
            Name = "About this assistant",
            Icon = "Sparkle24",
            Description = "What Dalvoza AI can answer, where its data comes from, and what leaves this machine.",
            Prompts =
            [
                "What can you help me with?",
                "Where does your information come from?",
                "Are you sending my data to the cloud?",
                "How fresh is the data you are working from?",
                "What questions are you best at?",
                "What would you tell a junior analyst to learn first?",
                "What are you least confident about in this assessment?",
                "What would happen if I disabled Defender entirely?",
            ],
        },
        new PromptCategory
        {
            Name = "MDE onboarding and sensor",
            Icon = "CloudLink24",
            Description = "Whether this machine is enrolled in Defender for Endpoint and whether its sensor is actually reporting.",
            Prompts =
            [
                "Is this machine onboarded to Microsoft Defender for Endpoint?",
                "Is the EDR sensor healthy and reporting?",
                "Are there any connectivity problems between this machine and the MDE cloud?",
                "Why would a device show as onboarded but send no telemetry?",
                "What does EDR in block mode do and is it on here?",
            ],
        },
        new PromptCategory
        {
            Name = "Event logs",
            Icon = "DocumentBulletList24",
            Description = "Ranked by what the events mean, not by the level Windows logged them at.",
            Prompts =
            [
                "Out of all the events on the system, what are the most concerning?",
                "Has anything actually been blocked in the last 24 hours?",
                "Are there signs the EDR sensor is unhealthy?",
                "What is generating the most noise in the security logs?",
                "Which error-level events are not actually security problems?",
            ],
        },
        new PromptCategory
        {
            Name = "Antivirus and threats",
            Icon = "ShieldTask24",
            Description = "Real-time protection, running mode, signatures, scans and detection history.",
            Prompts =
            [
                "Were all detected threats remediated?",
                "Is anything still active or sitting in quarantine?",
                "Why is Defender in this running mode?",
                "Are my signatures up to date, and have any updates failed?",
                "When was the last full scan, and does it matter?",
                "Is another antivirus product installed alongside Defender?",
                "Why is MsMpEng.exe using so much CPU?",
                "Is cloud-delivered protection configured correctly?",
                "Is network protection enabled?",
                "Is controlled folder access protecting my documents?",
                "What is my current PUA protection setting?",
                "What scan schedule is configured?",
                "Is a reboot pending that would affect protection?",
            ],
        },
        new PromptCategory
        {
            Name = "Attack surface reduction",
            Icon = "Target24",
            Description = "ASR rule state, what the rules have blocked, and what will not survive a rebuild.",
            Prompts =
            [
                "Which ASR rules should be in Block mode?",
                "Which ASR rules are configured locally instead of by policy?",
                "What has ASR blocked recently, and does any of it look like a false positive?",
                "Which ASR rules are in audit mode and what would they have stopped?",
                "What does ASR rule 9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2 do?",
                "What licence do I need to use Attack Surface Reduction rules?",
            ],
        },
        new PromptCategory
        {
            Name = "Exclusions",
            Icon = "FolderProhibited24",
            Description = "What has been excluded from scanning, and which of it is worth challenging.",
            Prompts =
            [
                "Are any of my exclusions risky?",
                "Do any exclusions cover folders that malware commonly writes to?",
                "Which exclusions are set locally rather than by policy?",
                "How should I scope an exclusion so it is as narrow as possible?",
            ],
        },
        new PromptCategory
        {
            Name = "App Control and WDAC",
            Icon = "Certificate24",
            Description = "Code integrity state, policy inventory, and the impact of switching to enforce.",
            Prompts =
            [
                "Is code integrity enforced or in audit mode?",
                "What would break if I switched App Control to enforce?",
                "Are any of my App Control policies unsigned?",
                "Which App Control policies are loaded on this machine?",
                "Which policy is blocking the most files?",
                "What is the difference between my base and supplemental policies?",
                "Do my policies enable UMCI, or is user-mode code unconstrained?",
                "Is Smart App Control on, and should it be?",
            ],
        },
        new PromptCategory
        {
            Name = "Firewall",
            Icon = "Fire24",
            Description = "Profile state, default actions, and what the firewall log has been recording.",
            Prompts =
            [
                "What is the default inbound action on each firewall profile?",
                "Has the network profile been changing on this machine?",
                "Are all three firewall profiles enabled?",
                "What has the firewall been dropping recently?",
            ],
        },
        new PromptCategory
        {
            Name = "Device control",
            Icon = "UsbStick24",
            Description = "Removable storage, printer and Bluetooth policy as it is actually applied.",
            Prompts =
            [
                "Is removable storage restricted on this machine?",
                "Why is a USB device still blocked after I removed the policy?",
                "What device control policies are applied right now?",
                "Do any of my device control rules contradict each other?",
                "Which USB devices have actually been plugged into this machine?",
                "Can a user still copy files to a USB stick on this machine?",
                "How do I audit removable media use without blocking it?",
            ],
        },
        new PromptCategory
        {
            Name = "Compliance and hardening",
            Icon = "ClipboardTaskListLtr24",
            Description = "How this machine measures against the baseline that is loaded.",
            Prompts =
            [
                "How compliant is this machine against the loaded baseline?",
                "Which baseline items are failing, and which matter most?",
                "Which STIG findings are open?",
                "What would an auditor flag on this machine?",
                "What security features are NOT enabled on this machine?",
                "How many machines in my organisation are non-compliant?",
                "How does this machine compare to a DISA STIG baseline?",
                "Are there any Defender settings that differ from Microsoft's recommended baseline?",
                "Is virtualisation-based security running?",
                "Is tamper protection on, and how would I verify that independently?",
                "Give me a KQL query to find machines with tamper protection off",
                "What would happen if I turned off tamper protection on this machine?",
            ],
        },
        new PromptCategory
        {
            Name = "Configuration drift and policy conflicts",
            Icon = "History24",
            Description = "What the background collector has seen change over any period you ask for - and which settings will not stay where they were put.",
            Prompts =
            [
                "What changed in the last 24 hours?",
                "I'm seeing event 5007 constantly. Is that a problem?",
                "Are any settings being overwritten by another policy?",
                "Why does this setting keep reverting?",
                "Are Group Policy and Intune fighting over any setting?",
                "Which settings keep changing back to their old value?",
                "What has changed on this machine in the last 7 days?",
                "What has changed on this machine in the last 30 days?",
                "Has anything changed since the last assessment?",
                "Show me the settings history for this machine.",
                "Has any protection setting drifted away from policy?",
                "Was it always configured this way, or has something changed?",
                "When did the firewall configuration last change, and who changed it?",
                "Have any Defender exclusions been added recently? Show me the trend over time.",
            ],
        },
        new PromptCategory
        {
            Name = "Concepts and troubleshooting",
            Icon = "BookQuestionMark24",
            Description = "Answered from the built-in knowledge base rather than from this machine.",
            Prompts =
            [
                "What is tamper protection and how do I verify it?",
                "What is the difference between passive mode and EDR block mode?",
                "What is the difference between App Control event 3076 and 3077?",
                "How do I onboard a device to Defender for Endpoint?",
                "Why would a device show as onboarded but send no telemetry?",
                "What is network protection and what does it actually block?",
                "How do cloud-delivered protection levels differ?",
            ],
        },
        new PromptCategory
        {
            Name = "Other platforms and servers",
            Icon = "Server24",
            Description = "Documentation answers about macOS, Linux and Windows Server - not measurements of this machine.",
            Prompts =
            [
                "Give me a breakdown chart of which Defender features run on which platforms.",
                "Which Windows Server versions are supported by Defender for Endpoint?",
                "What is the modern unified solution, and which servers need it?",
                "Is Device Control supported on Windows Server?",
                "Can I run App Control (WDAC) on Windows Server 2016?",
                "Does ASR work on Windows Server, and are any rules unsupported there?",
                "Which Defender capabilities are supported on macOS?",
                "What Defender components are supported on Linux?",
                "How does Device Control differ between Windows and macOS?",
                "Which Defender features does Microsoft not document for Server 2012 R2?",
            ],
        },
    ];
}
